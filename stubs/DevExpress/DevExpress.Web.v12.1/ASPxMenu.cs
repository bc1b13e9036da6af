// Stand-in for DevExpress's menus (DevExpress.Web.ASPxMenu): not the real product. A menu is a row of links: an item
// with a NavigateUrl goes there, another posts back its index and raises ItemClick. A popup menu is the same list,
// hidden until its client object's ShowAtPos(x, y) (or a right click on PopupElementID) shows it at the mouse.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Web.UI;
using DevExpress.Web.ASPxClasses;
using DevExpress.Web.ASPxClasses.Internal;

namespace DevExpress.Web.ASPxMenu
{
    public delegate void MenuItemEventHandler(object source, MenuItemEventArgs e);

    public class ASPxMenu : ASPxWebControl, IPostBackEventHandler
    {
        public ASPxMenu()
            : base(HtmlTextWriterTag.Div)
        {
            Items = new MenuItemCollection();
        }

        public event MenuItemEventHandler ItemClick;

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public MenuItemCollection Items { get; }

        /// <summary>The tag each item is put in (a span in a row; a popup menu lists them in divs).</summary>
        protected virtual HtmlTextWriterTag ItemTag
        {
            get { return HtmlTextWriterTag.Span; }
        }

        void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
            int index;
            if (int.TryParse(eventArgument, NumberStyles.Integer, CultureInfo.InvariantCulture, out index) && index >= 0 && index < Items.Count && ItemClick != null)
            {
                ItemClick(this, new MenuItemEventArgs(Items[index]));
            }
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            if (ID == null)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            }

            base.AddAttributesToRender(writer);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            for (int index = 0; index < Items.Count; index++)
            {
                MenuItem item = Items[index];
                if (!item.Visible)
                {
                    continue;
                }

                string href = !string.IsNullOrEmpty(item.NavigateUrl)
                    ? ResolveUrl(item.NavigateUrl)
                    : Page.ClientScript.GetPostBackClientHyperlink(this, index.ToString(CultureInfo.InvariantCulture));
                writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "2px 8px");
                writer.RenderBeginTag(ItemTag);
                writer.AddAttribute(HtmlTextWriterAttribute.Href, href);
                writer.RenderBeginTag(HtmlTextWriterTag.A);
                writer.WriteEncodedText(item.Text ?? item.Name ?? string.Empty);
                writer.RenderEndTag();
                writer.RenderEndTag();
            }
        }
    }

    public class ASPxPopupMenu : ASPxMenu
    {
        /// <summary>The ID of the control (or element) whose right click shows the menu.</summary>
        public string PopupElementID { get; set; }

        protected override HtmlTextWriterTag ItemTag
        {
            get { return HtmlTextWriterTag.Div; }
        }

        /// <summary>Declares the client object window[ClientInstanceName] with ShowAtPos(x, y) and Hide().</summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            string menu = "document.getElementById(" + RenderUtils.Quote(ClientID) + ")";
            string script = "window[" + RenderUtils.Quote(ClientInstanceName ?? ClientID) + "] = { "
                + "ShowAtPos: function(x, y) { var m = " + menu + "; m.style.left = x + 'px'; m.style.top = y + 'px'; m.style.display = 'block'; }, "
                + "Hide: function() { " + menu + ".style.display = 'none'; } }; "
                + "document.addEventListener('click', function() { " + menu + ".style.display = 'none'; });";
            if (!string.IsNullOrEmpty(PopupElementID))
            {
                Control target = NamingContainer != null ? NamingContainer.FindControl(PopupElementID) : null;
                script += " var t = document.getElementById(" + RenderUtils.Quote(target != null ? target.ClientID : PopupElementID) + "); "
                    + "if (t) { t.oncontextmenu = function(ev) { window[" + RenderUtils.Quote(ClientInstanceName ?? ClientID) + "].ShowAtPos(ev.pageX, ev.pageY); return false; }; }";
            }

            RenderUtils.RegisterStartupScript(this, script);
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "none");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "absolute");
            writer.AddStyleAttribute(HtmlTextWriterStyle.ZIndex, "1000");
            writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "#fff");
            writer.AddStyleAttribute("border", "1px solid #aaa");
            base.AddAttributesToRender(writer);
        }
    }

    public class MenuItem
    {
        public MenuItem()
        {
            Visible = true;
        }

        public MenuItem(string text, string name)
            : this()
        {
            Text = text;
            Name = name;
        }

        public string Name { get; set; }

        public string Text { get; set; }

        public string NavigateUrl { get; set; }

        public bool Visible { get; set; }
    }

    public class MenuItemCollection : Collection<MenuItem>
    {
    }

    public class MenuItemEventArgs : EventArgs
    {
        public MenuItemEventArgs(MenuItem item)
        {
            Item = item;
        }

        public MenuItem Item { get; }
    }
}
