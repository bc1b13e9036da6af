// Stand-in for DevExpress's ASPxTreeView (DevExpress.Web.ASPxTreeView): not the real product. It renders its nodes as
// nested lists, each node a link to its NavigateUrl (or plain text without one).
using System.Collections.ObjectModel;
using System.Web.UI;
using DevExpress.Web.ASPxClasses;

namespace DevExpress.Web.ASPxTreeView
{
    public class ASPxTreeView : ASPxWebControl
    {
        public ASPxTreeView()
            : base(HtmlTextWriterTag.Div)
        {
            Nodes = new TreeViewNodeCollection();
            Images = new ImagesBase();
        }

        public TreeViewNodeCollection Nodes { get; }

        public ImagesBase Images { get; }

        public StylesBase Styles
        {
            get { return StylesBase; }
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            RenderNodes(writer, Nodes);
        }

        private void RenderNodes(HtmlTextWriter writer, TreeViewNodeCollection nodes)
        {
            if (nodes.Count == 0)
            {
                return;
            }

            writer.RenderBeginTag(HtmlTextWriterTag.Ul);
            foreach (TreeViewNode node in nodes)
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Li);
                if (!string.IsNullOrEmpty(node.NavigateUrl))
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Href, ResolveUrl(node.NavigateUrl));
                    writer.RenderBeginTag(HtmlTextWriterTag.A);
                    writer.WriteEncodedText(node.Text ?? string.Empty);
                    writer.RenderEndTag();
                }
                else
                {
                    writer.WriteEncodedText(node.Text ?? string.Empty);
                }

                RenderNodes(writer, node.Nodes);
                writer.RenderEndTag();
            }

            writer.RenderEndTag();
        }
    }

    public class TreeViewNode
    {
        public TreeViewNode()
        {
            Nodes = new TreeViewNodeCollection();
        }

        public TreeViewNode(string text)
            : this()
        {
            Text = text;
        }

        public string Text { get; set; }

        public string NavigateUrl { get; set; }

        public TreeViewNodeCollection Nodes { get; }
    }

    public class TreeViewNodeCollection : Collection<TreeViewNode>
    {
    }
}
