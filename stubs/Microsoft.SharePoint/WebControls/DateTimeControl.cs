// Stand-in for SharePoint's date picker and page status bar (Microsoft.SharePoint.WebControls). Not the real product.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>A date and time box: its posted value is the selected date (invariant "yyyy-MM-dd HH:mm").</summary>
    public class DateTimeControl : Control, IPostBackDataHandler
    {
        public DateTime SelectedDate
        {
            get { return ViewState["SelectedDate"] == null ? DateTime.Now : (DateTime)ViewState["SelectedDate"]; }
            set { ViewState["SelectedDate"] = value; }
        }

        public bool LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
        {
            DateTime date;
            if (DateTime.TryParse(postCollection[postDataKey], CultureInfo.InvariantCulture, DateTimeStyles.None, out date) && date != SelectedDate)
            {
                SelectedDate = date;
                return true;
            }

            return false;
        }

        public void RaisePostDataChangedEvent()
        {
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            Page.RegisterRequiresPostBack(this);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write(string.Format("<input type=\"text\" name=\"{0}\" id=\"{1}\" value=\"{2}\" />", UniqueID, ClientID, SelectedDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)));
        }
    }

    public enum SPPageStatusColor
    {
        Blue,
        Green,
        Yellow,
        Red
    }

    /// <summary>The status bar of a page: its statuses, each a title, a text and a color.</summary>
    public class SPPageStatusSetter : Control
    {
        private readonly List<string> statuses = new List<string>();

        public void AddStatus(string title, string body, SPPageStatusColor color)
        {
            statuses.Add(string.Format("<div class=\"ms-status-{0}\"><b>{1}</b> {2}</div>", color.ToString().ToLowerInvariant(), HttpUtility.HtmlEncode(title), body));
        }

        protected override void Render(HtmlTextWriter writer)
        {
            statuses.ForEach(writer.Write);
        }
    }
}
