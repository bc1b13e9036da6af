// Stand-in for DevExpress's ASPx control base v9.2 (DevExpress.Web.ASPxClasses): not the real product. Every ASPx control
// is a plain WebControl that renders ordinary HTML; a control with client-side behaviour declares a small JavaScript
// object named by its ClientInstanceName (or, without one, its ClientID).
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DevExpress.Web.ASPxClasses
{
    public abstract class ASPxWebControl : WebControl
    {
        protected ASPxWebControl(HtmlTextWriterTag tag)
            : base(tag)
        {
        }

        /// <summary>The name of the control's client-side object (window[name]); the ClientID when not set.</summary>
        public string ClientInstanceName
        {
            get { return (string)ViewState["ClientInstanceName"] ?? string.Empty; }
            set { ViewState["ClientInstanceName"] = value; }
        }

        internal string ClientObjectName
        {
            get { return string.IsNullOrEmpty(ClientInstanceName) ? ClientID : ClientInstanceName; }
        }
    }
}
