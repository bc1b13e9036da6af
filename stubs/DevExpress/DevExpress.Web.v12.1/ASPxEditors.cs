// Stand-in for DevExpress's ASPx editors (DevExpress.Web.ASPxEditors): not the real product. A button is an input that
// posts back (or only runs its client Click), a text box an input, a combo box a select; posted values are read back.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Web;
using System.Web.UI;
using DevExpress.Web.ASPxClasses;

namespace DevExpress.Web.ASPxEditors
{
    public class ASPxButton : ASPxWebControl, IPostBackEventHandler
    {
        public ASPxButton()
            : base(HtmlTextWriterTag.Input)
        {
            AutoPostBack = true;
            ClientSideEvents = new ButtonClientSideEvents();
        }

        public event EventHandler Click;

        public string Text { get; set; }

        /// <summary>True: the button submits the form and raises Click; false: it only runs ClientSideEvents.Click.</summary>
        public bool AutoPostBack { get; set; }

        public ButtonClientSideEvents ClientSideEvents { get; }

        void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
            if (Click != null)
            {
                Click(this, EventArgs.Empty);
            }
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Type, AutoPostBack ? "submit" : "button");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, Text ?? string.Empty);
            if (!string.IsNullOrEmpty(ClientSideEvents.Click))
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Onclick,
                    "var e = { processOnServer: true }; (" + ClientSideEvents.Click + ")(this, e); return e.processOnServer;");
            }

            base.AddAttributesToRender(writer);
        }
    }

    public class ButtonClientSideEvents
    {
        /// <summary>A JavaScript function(s, e) run on click.</summary>
        public string Click { get; set; }
    }

    public class ASPxLabel : ASPxWebControl
    {
        public ASPxLabel()
            : base(HtmlTextWriterTag.Span)
        {
        }

        public string Text { get; set; }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.WriteEncodedText(Text ?? string.Empty);
        }
    }

    public class ASPxTextBox : ASPxWebControl, IPostBackDataHandler
    {
        public ASPxTextBox()
            : base(HtmlTextWriterTag.Input)
        {
        }

        public string Text { get; set; }

        bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            Text = postCollection[postDataKey];
            return false;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, Text ?? string.Empty);
            base.AddAttributesToRender(writer);
        }
    }

    /// <summary>A select whose options post their index, so that item values of any type come back.</summary>
    public class ASPxComboBox : ASPxWebControl, IPostBackDataHandler
    {
        public ASPxComboBox()
            : base(HtmlTextWriterTag.Select)
        {
            Items = new ListEditItemCollection();
            SelectedIndex = -1;
        }

        public ListEditItemCollection Items { get; }

        public int SelectedIndex { get; set; }

        public ListEditItem SelectedItem
        {
            get { return SelectedIndex >= 0 && SelectedIndex < Items.Count ? Items[SelectedIndex] : null; }
        }

        bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            int index;
            SelectedIndex = int.TryParse(postCollection[postDataKey], NumberStyles.Integer, CultureInfo.InvariantCulture, out index) && index < Items.Count ? index : -1;
            return false;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            base.AddAttributesToRender(writer);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            if (SelectedItem == null)
            {
                writer.Write("<option value=\"-1\" selected=\"selected\"></option>");
            }

            foreach (ListEditItem item in Items)
            {
                writer.Write(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\"{1}>{2}</option>",
                    item.Index, item.Index == SelectedIndex ? " selected=\"selected\"" : string.Empty, HttpUtility.HtmlEncode(item.Text)));
            }
        }
    }

    /// <summary>A combo box's items: listed, or the rows of DataSource read by ValueField and TextField.</summary>
    public class ComboBoxProperties
    {
        public ComboBoxProperties()
        {
            Items = new ListEditItemCollection();
        }

        public object DataSource { get; set; }

        public string TextField { get; set; }

        public string ValueField { get; set; }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ListEditItemCollection Items { get; }
    }

    public class ListEditItem
    {
        internal ListEditItemCollection Owner;
        private object value;

        public ListEditItem()
        {
        }

        public ListEditItem(string text, object value)
        {
            Text = text;
            Value = value;
        }

        public string Text { get; set; }

        /// <summary>In a combo box, the value as the box's value type: a string.</summary>
        public object Value
        {
            get { return Owner != null && value != null && !(value is string) ? Convert.ToString(value, CultureInfo.InvariantCulture) : value; }
            set { this.value = value; }
        }

        public int Index
        {
            get { return Owner != null ? Owner.IndexOf(this) : -1; }
        }
    }

    public class ListEditItemCollection : Collection<ListEditItem>
    {
        protected override void InsertItem(int index, ListEditItem item)
        {
            item.Owner = this;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, ListEditItem item)
        {
            item.Owner = this;
            base.SetItem(index, item);
        }
    }
}
