/*
 * Edits one alert message template stored as serialized XML in a property of the current
 * SharePoint web. On the first load it reads the list type and alert type from the query string
 * and loads the template collection. It then fills four hidden fields, the subject box and the
 * HTML editor from the chosen template, a predefined template or a temporary copy. On postback the
 * client sends the edited bodies in the event argument, which are saved back into the collection,
 * re-serialized into the same web property, and the hosting dialog is closed. The macros dropdown
 * is rebuilt on every request.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;


using System.Collections.Generic;
using HarePoint.CustomAlerts.CONTROLTEMPLATES.HarepointCusomAlerts;
using HarePoint.CustomAlerts.Lib;

namespace HarePoint.CustomAlerts.LAYOUTS.HarePointCustomAlerts
{
    public class AlertTemplateEditor : LayoutsPageBase
    {
        protected global::Microsoft.SharePoint.WebControls.CssRegistration CssRegistration1;
        protected global::Microsoft.SharePoint.WebControls.CssRegistration CssRegistration2;
        protected global::Microsoft.SharePoint.WebControls.ScriptLink ScriptLink1;
        protected global::Microsoft.SharePoint.WebControls.ScriptLink ScriptLink2;
        protected global::System.Web.UI.WebControls.TextBox txtSubject;
        protected global::System.Web.UI.WebControls.Label lblEvent;
        protected global::System.Web.UI.WebControls.DropDownList drpEventType;
        protected global::System.Web.UI.WebControls.DropDownList drpMacrosIfElse;
        protected global::System.Web.UI.WebControls.DropDownList drpMacrosFields;
        protected global::Microsoft.SharePoint.WebControls.InputFormTextBox htmlEditor;
        protected global::System.Web.UI.WebControls.HiddenField AddedField;
        protected global::System.Web.UI.WebControls.HiddenField AllField;
        protected global::System.Web.UI.WebControls.HiddenField ModField;
        protected global::System.Web.UI.WebControls.HiddenField sel;
        protected global::System.Web.UI.WebControls.HiddenField DeletedField;
        protected global::System.Web.UI.UserControl ButtonSection1;
        protected global::System.Web.UI.WebControls.Button cmdOK;

        /// <summary>
        /// Set only on an initial load that finds stored templates, to the list type name and the
        /// alert type; left empty otherwise, including on every postback.
        /// </summary>
        public string AlertTemplate = "";
        public string AlertTemplateType = "";

        /// <summary>
        /// True only when all eight string parts are null or empty; a single non-empty part, such
        /// as only a subject, makes it false. Used to choose where the subject text comes from.
        /// </summary>
        public bool IsTemplateEmpty(AlertTemplate template)
        {
            return string.IsNullOrEmpty(template.CurrentXml)
                               && string.IsNullOrEmpty(template.newXml)
                               && string.IsNullOrEmpty(template.ObjectAddedXml)
                               && string.IsNullOrEmpty(template.ObjectDeletedXml)
                               && string.IsNullOrEmpty(template.ObjectModifyXml)
                               && string.IsNullOrEmpty(template.OldXml)
                               && string.IsNullOrEmpty(template.PredifinedTemplate)
                               && string.IsNullOrEmpty(template.Subject);
        }



        /// <summary>
        /// Per-request state, filled from the web property on the initial load and not kept across
        /// postbacks.
        /// </summary>
        CustomAlertTemplateCollection _templates;
        AlertTemplate currenttemplate;
        protected void Page_Load(object sender, EventArgs e)
        {
            SPWeb web = SPContext.Current.Web;
            var MacrosFields = new MacrosFields();
            var fields = MacrosFields.GetStandartFields();


            // Runs on every request, postbacks included. Each standard field becomes an item whose
            // value wraps the field name in macro markers, for example Title gives #!Title!#.
            foreach (var field in fields)
            {

                this.drpMacrosFields.Items.Add(new ListItem(Helpers.InsertSpaceBetwinCapitalLetters(field), string.Format("#!{0}!#", field)));
            }
            // Only the exact value New selects the new-template branch; any other value, or no
            // parameter, takes the branch that reads TemplateTempValue.
            string NewVal = Request.QueryString["Mode"];

            if (!Page.IsPostBack)
            {
                // Each of these parameters must be present, since Trim is called directly on the
                // value returned.
                string alerttype = Request.QueryString["alertyype"].Trim();
                string ListType = Request.QueryString["alertlisttypevalue"].Trim();
                string templatetype = Request.QueryString["templatetype"].Trim();

                // Fixed key for the whole serialized template collection in the web's property
                // bag; the postback branch rebuilds the same key and must match it.
                string PropTemplatesKey = string.Format("{0}_AlertTemplates", "8415c204-302c-436c-9f10-e8aefe3d0fed");



                // Without the stored collection nothing below runs, and the controls keep their
                // markup defaults.
                if (SPContext.Current.Web.AllProperties.ContainsKey(PropTemplatesKey))
                {
                    _templates = XmlSerilizeUtility.XmlStr2Obj<CustomAlertTemplateCollection>(SPContext.Current.Web.AllProperties[PropTemplatesKey] as string);
                    var Template = _templates.FindByTemplateName(ListType);
                    // Template is the entry for the list type; currenttemplate is its variant for
                    // the alert type.
                    currenttemplate = Template.GetAlertTemplateByType(alerttype);
                    AlertTemplate = ListType;
                    AlertTemplateType = alerttype;
                    // Event type selection applies only to Immediate alerts, so for any other type
                    // the label and dropdown are hidden.
                    if (AlertTemplateType != "Immediate")
                    {
                        lblEvent.Visible = false;
                        drpEventType.Visible = false;
                    }
                    // Each hidden field is overwritten only when its stored part is non-empty.
                    if (!string.IsNullOrEmpty(currenttemplate.newXml))
                    {
                        AllField.Value = currenttemplate.newXml;                        
                    }
                    if (!string.IsNullOrEmpty(currenttemplate.ObjectAddedXml))
                    {
                        AddedField.Value = currenttemplate.ObjectAddedXml;                        
                    }
                    if (!string.IsNullOrEmpty(currenttemplate.ObjectModifyXml))
                    {
                        ModField.Value = currenttemplate.ObjectModifyXml;                        
                    }
                    if (!string.IsNullOrEmpty(currenttemplate.ObjectDeletedXml))
                    {
                        DeletedField.Value = currenttemplate.ObjectDeletedXml;                        
                    }
                  

                    if (NewVal == "New")
                    {

                        // Empty, <DIV></DIV> and <P>&nbsp;</P> all count as blank editor output. A
                        // blank general body loads the predefined template for this template name
                        // and alert type, and the subject box is then left untouched.
                        if (string.IsNullOrEmpty(AllField.Value) || AllField.Value == "<DIV></DIV>" || AllField.Value == "<P>&nbsp;</P>")
                        {
                            var read = new PredifinedAlertTemplates();
                            htmlEditor.Text = read.GetPredifinedTemplate(Template.AlertTemplateName, currenttemplate.AlertType);
                        }
                        else
                        {
                            htmlEditor.Text =  currenttemplate.newXml;
                            txtSubject.Text = currenttemplate.Subject;
                        }
                    }
                    else
                    {
                        // TemplateTempValue is a second web property holding one serialized
                        // template. It fills each hidden field that is still blank, using the same
                        // three-way test field by field.
                        var Temp = XmlSerilizeUtility.XmlStr2Obj<AlertTemplate>(SPContext.Current.Web.AllProperties["TemplateTempValue"].ToString());
                        var web2 = SPContext.Current.Web;
                        var useUnsafeUpdate = web2.AllowUnsafeUpdates;

                        if(string.IsNullOrEmpty(AllField.Value)|| AllField.Value=="<DIV></DIV>"|| AllField.Value=="<P>&nbsp;</P>")
                        AllField.Value = Temp.newXml;
                        if(string.IsNullOrEmpty(AddedField.Value) || AddedField.Value=="<DIV></DIV>" || AddedField.Value=="<P>&nbsp;</P>")
                        AddedField.Value = Temp.ObjectAddedXml;
                        if(string.IsNullOrEmpty(ModField.Value)|| ModField.Value=="<DIV></DIV>" || ModField.Value=="<P>&nbsp;</P>")
                        ModField.Value = Temp.ObjectModifyXml;
                        if(string.IsNullOrEmpty(DeletedField.Value) || DeletedField.Value=="<DIV></DIV>" || DeletedField.Value=="<P>&nbsp;</P>")
                        DeletedField.Value = Temp.ObjectDeletedXml;

                        htmlEditor.Text = AllField.Value;
                        // The stored subject is kept unless every part of currenttemplate is
                        // empty, in which case the temporary copy's subject is used.
                        txtSubject.Text = IsTemplateEmpty(currenttemplate) ? Temp.Subject: currenttemplate.Subject;
                    }
                    // get content types from curretn template
                    foreach (var contenttype in Template.ContentTypeFields)
                    {
                        if (drpMacrosFields.Items.FindByText(contenttype.DispalyName) == null)
                            drpMacrosFields.Items.Add(new ListItem(contenttype.DispalyName, string.Format("{0}{{{1}}}!#", "#!Field", contenttype.Name)));
                    }
                    // End of filling data

                }
            }
            else
            {
                // On postback the event argument carries the edited bodies joined by #!!#.
                string parameters = Request["__EVENTARGUMENT"].ToString();

                if (!string.IsNullOrEmpty(parameters))
                {
                    // Builds the page's absolute URL, restores two encoded spaces and HTML-encodes
                    // it. Every copy of that link is then removed from the posted text before
                    // splitting.
                    string Baselink = SPContext.Current.Web.Url + System.Web.HttpContext.Current.Request.Url.PathAndQuery;
                    Baselink = Baselink.Replace("Content%20Type", "Content Type");
                    Baselink = Baselink.Replace("List%20Instance", "List Instance");
                    Baselink = System.Web.HttpUtility.HtmlEncode(Baselink);
                    parameters = parameters.Replace(Baselink, "");
                    string[] sql_data = { "#!!#" };
                    // StringSplitOptions.None keeps empty segments, so a blank body keeps its
                    // position; the indexes below need at least four segments.
                    string[] values = parameters.Split(sql_data, StringSplitOptions.None);

                   

                    string alerttype = Request.QueryString["alertyype"].Trim();
                    string ListType = Request.QueryString["alertlisttypevalue"].Trim();
                    string templatetype = Request.QueryString["templatetype"].Trim();

                    string PropTemplatesKey = string.Format("{0}_AlertTemplates", "8415c204-302c-436c-9f10-e8aefe3d0fed");



                    if (SPContext.Current.Web.AllProperties.ContainsKey(PropTemplatesKey))
                    {
                        _templates = XmlSerilizeUtility.XmlStr2Obj<CustomAlertTemplateCollection>(SPContext.Current.Web.AllProperties[PropTemplatesKey] as string);
                        var Template = _templates.FindByTemplateName(ListType);
                        // The first four segments go to SaveChanges in order, together with the
                        // posted subject. The whole collection is then re-serialized under the
                        // same key, and Update persists the web.
                        Template.SaveChanges(alerttype, values[0], values[1], values[2], values[3], txtSubject.Text);
                        SPContext.Current.Web.SetProperty(PropTemplatesKey, XmlSerilizeUtility.Obj2XmlStr(_templates));
                        SPContext.Current.Web.Update();
                    }
                }
                // Runs on every postback, even when the argument was empty and nothing was saved.
                // The emitted script commits the surrounding dialog, and Response.End stops
                // further page processing.
                Context.Response.Write("<script type='text/javascript'>window.frameElement.commitPopup();</script>");
                Context.Response.Flush();
                Context.Response.End();
            }


        }

    }

}
