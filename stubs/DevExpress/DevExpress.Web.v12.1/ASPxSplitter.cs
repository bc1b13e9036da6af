// Stand-in for DevExpress's ASPxSplitter (DevExpress.Web.ASPxSplitter): not the real product. Each pane is a div in
// the splitter holding the pane's controls; the panes stand side by side.
using System.Collections.ObjectModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using DevExpress.Web.ASPxClasses;

namespace DevExpress.Web.ASPxSplitter
{
    public class ASPxSplitter : ASPxWebControl
    {
        public ASPxSplitter()
            : base(HtmlTextWriterTag.Div)
        {
            Panes = new SplitterPaneCollection(this);
        }

        public SplitterPaneCollection Panes { get; }
    }

    public class SplitterPane
    {
        internal readonly Panel Content = new Panel();

        public SplitterPane()
        {
            Content.Style[HtmlTextWriterStyle.Display] = "inline-block";
            Content.Style[HtmlTextWriterStyle.VerticalAlign] = "top";
        }

        public ControlCollection Controls
        {
            get { return Content.Controls; }
        }
    }

    public class SplitterPaneCollection : Collection<SplitterPane>
    {
        private readonly ASPxSplitter owner;

        internal SplitterPaneCollection(ASPxSplitter owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, SplitterPane item)
        {
            base.InsertItem(index, item);
            owner.Controls.AddAt(index, item.Content);
        }

        protected override void RemoveItem(int index)
        {
            owner.Controls.Remove(this[index].Content);
            base.RemoveItem(index);
        }
    }
}
