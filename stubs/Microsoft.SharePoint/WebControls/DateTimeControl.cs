// Stand-in for SharePoint's date picker and page status bar (Microsoft.SharePoint.WebControls). Not the real product.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// A date and time box: its posted value is the selected date (invariant "yyyy-MM-dd HH:mm"; "yyyy-MM-dd" for a date
    /// only, "HH:mm" for a time only). An empty box is an empty date (IsDateEmpty); a box not posted (disabled) keeps its date.
    /// </summary>
    public class DateTimeControl : Control, IPostBackDataHandler
    {
        public DateTimeControl()
        {
            Enabled = true;
        }

        public DateTime SelectedDate
        {
            get { return ViewState["SelectedDate"] == null ? DateTime.Now : (DateTime)ViewState["SelectedDate"]; }
            set
            {
                ViewState["SelectedDate"] = value;
                ViewState["DateEmpty"] = false;
            }
        }

        /// <summary>Whether the box is empty: cleared, or emptied by the user.</summary>
        public bool IsDateEmpty
        {
            get { return ViewState["DateEmpty"] != null && (bool)ViewState["DateEmpty"]; }
        }

        public bool DateOnly { get; set; }

        public bool TimeOnly { get; set; }

        /// <summary>Whether the box takes input; false, or a disabled WebControl around it, renders it disabled.</summary>
        public bool Enabled { get; set; }

        public bool IsRequiredField { get; set; }

        /// <summary>SharePoint's id of the time zone the date is shown in (SPTimeZone.ID); the date is kept as it is given.</summary>
        public int TimeZoneID { get; set; }

        public SPCalendarType Calendar { get; set; }

        /// <summary>Empties the box.</summary>
        public void ClearSelection()
        {
            ViewState["SelectedDate"] = null;
            ViewState["DateEmpty"] = true;
        }

        public bool LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
        {
            string posted = postCollection[postDataKey];
            if (posted != null && posted.Trim().Length == 0)
            {
                if (IsDateEmpty)
                {
                    return false;
                }

                ClearSelection();
                return true;
            }

            DateTime date;
            if (DateTime.TryParse(posted, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) && (date != SelectedDate || IsDateEmpty))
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
            string format = DateOnly ? "yyyy-MM-dd" : TimeOnly ? "HH:mm" : "yyyy-MM-dd HH:mm";
            bool enabled = Enabled;
            for (Control parent = Parent; parent != null && enabled; parent = parent.Parent)
            {
                enabled = !(parent is System.Web.UI.WebControls.WebControl) || ((System.Web.UI.WebControls.WebControl)parent).Enabled;
            }

            writer.Write(string.Format("<input type=\"text\" name=\"{0}\" id=\"{1}\" value=\"{2}\"{3} />", UniqueID, ClientID, IsDateEmpty ? string.Empty : SelectedDate.ToString(format, CultureInfo.InvariantCulture), enabled ? string.Empty : " disabled=\"disabled\""));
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
