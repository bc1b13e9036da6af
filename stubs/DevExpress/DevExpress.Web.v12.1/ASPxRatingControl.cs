// Stand-in for DevExpress's ASPxRatingControl (DevExpress.Web.ASPxRatingControl): not the real product. It renders
// ItemCount stars, Value of them filled; unless ReadOnly, a click on a star sets a hidden input that posts the value.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Web.UI;
using DevExpress.Web.ASPxClasses;
using DevExpress.Web.ASPxClasses.Internal;

namespace DevExpress.Web.ASPxRatingControl
{
    public class ASPxRatingControl : ASPxWebControl, IPostBackDataHandler
    {
        private const string Script =
            "function dxRatingSet(id, value) { document.getElementById(id + '_V').value = value; " +
            "var stars = document.getElementById(id).getElementsByTagName('span'); " +
            "for (var i = 0; i < stars.length; i++) { stars[i].innerHTML = i < value ? '\\u2605' : '\\u2606'; } }";

        public ASPxRatingControl()
            : base(HtmlTextWriterTag.Span)
        {
            ItemCount = 5;
        }

        public decimal Value { get; set; }

        public int ItemCount { get; set; }

        public bool ReadOnly { get; set; }

        public string ImageMapUrl { get; set; }

        bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            decimal value;
            if (!ReadOnly && decimal.TryParse(postCollection[postDataKey], NumberStyles.Number, CultureInfo.InvariantCulture, out value))
            {
                Value = Math.Max(0, Math.Min(ItemCount, value));
            }

            return false;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (!ReadOnly)
            {
                Page.ClientScript.RegisterClientScriptBlock(typeof(ASPxRatingControl), "dxRatingSet", Script, true);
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
            if (!ReadOnly)
            {
                writer.Write(string.Format(CultureInfo.InvariantCulture, "<input type=\"hidden\" name=\"{0}\" id=\"{1}_V\" value=\"{2}\" />", UniqueID, ClientID, Value));
            }

            int filled = (int)Math.Round(Value, MidpointRounding.AwayFromZero);
            for (int star = 1; star <= ItemCount; star++)
            {
                string click = ReadOnly
                    ? string.Empty
                    : string.Format(CultureInfo.InvariantCulture, " style=\"cursor:pointer\" onclick=\"dxRatingSet({0}, {1})\"", RenderUtils.Quote(ClientID), star);
                writer.Write("<span" + click + ">" + (star <= filled ? "\u2605" : "\u2606") + "</span>");
            }
        }
    }
}
