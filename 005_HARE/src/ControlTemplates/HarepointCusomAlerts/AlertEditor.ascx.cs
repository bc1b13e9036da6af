/*
 * Holds the controls of an alert editor user control: a label, event type and macro field
 * dropdowns, and an HTML text box. Its load handler does nothing.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using HarePoint.CustomAlerts.Lib;

namespace HarePoint.CustomAlerts.CONTROLTEMPLATES.HarepointCusomAlerts
{
    public class AlertEditor : UserControl
    {
        protected global::System.Web.UI.WebControls.Label Label1;
        protected global::System.Web.UI.WebControls.DropDownList drpEventType;
        protected global::System.Web.UI.WebControls.DropDownList drpMacrosFields;
        protected global::Microsoft.SharePoint.WebControls.InputFormTextBox htmlEditor;

        /// <summary>
        /// Left empty, so the declared controls keep whatever values their markup gives them.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
