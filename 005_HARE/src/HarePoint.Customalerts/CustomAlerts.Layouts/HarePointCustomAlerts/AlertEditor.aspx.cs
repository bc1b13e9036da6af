/*
 * Declares the controls of an alert editor form: a subject text box, an event label, three
 * drop-down lists, a rich text box, four hidden fields, a user control and an OK button. The class
 * itself has no logic.
 */
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Taxonomy;
using HarePoint.CustomAlerts.Lib;
using Microsoft.SharePoint.WebControls;
using HarePoint.CustomAlerts.Lib.Properties;


namespace HarePoint.CustomAlerts.LAYOUTS.HarePointCustomAlerts
{
    public class AlertEditor
    {
        protected TextBox txtSubject;
        protected System.Web.UI.WebControls.Label lblEvent;
        protected DropDownList drpEventType;
        protected DropDownList drpMacrosIfElse;
        protected DropDownList drpMacrosFields;
        protected InputFormTextBox htmlEditor;
        /// <summary>
        /// Hidden fields carry string values that are posted back with the form but not displayed.
        /// </summary>
        protected HiddenField AddedField;
        protected HiddenField AllField;
        protected HiddenField ModField;
        protected HiddenField DeletedField;

        protected System.Web.UI.UserControl ButtonSection1;
        protected System.Web.UI.WebControls.Button cmdOK;

        /// <summary>
        /// The constructor does nothing, so every control field stays null until something assigns
        /// it.
        /// </summary>
        public AlertEditor()
        {
        }
    }
}
