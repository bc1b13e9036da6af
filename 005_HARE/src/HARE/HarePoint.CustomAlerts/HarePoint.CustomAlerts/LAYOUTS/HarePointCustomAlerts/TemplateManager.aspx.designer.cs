namespace HarePoint.CustomAlerts.LAYOUTS.HarePointCustomAlerts
{
    public partial class TemplateManager
    {
        protected global::Microsoft.SharePoint.WebControls.ListFormPageTitle ListFormPageTitle1;
        protected global::Microsoft.SharePoint.WebControls.ListProperty ID_LinkTitle;
        protected global::Microsoft.SharePoint.WebControls.CssRegistration CssRegistration1;
        protected global::Microsoft.SharePoint.WebControls.CssRegistration CssRegistration2;
        protected global::Microsoft.SharePoint.WebControls.ScriptLink ScriptLink1;
        protected global::Microsoft.SharePoint.WebControls.ScriptLink ScriptLink2;
        protected global::Microsoft.SharePoint.WebControls.UIVersionedContent UIVersionedContent1;
        protected global::Microsoft.SharePoint.WebPartPages.WebPartZone Main;
        protected global::Microsoft.SharePoint.WebControls.FormToolBar FormToolBar1;
        protected global::System.Web.UI.WebControls.HiddenField createdLists;
        protected global::System.Web.UI.WebControls.HiddenField createdLists2;
        protected global::Microsoft.SharePoint.WebControls.FormField fieldTitle;
        protected global::System.Web.UI.WebControls.HiddenField HiddenField1;
        protected global::Microsoft.SharePoint.WebControls.FormField field_TemplateType;
        protected global::Microsoft.SharePoint.WebControls.FieldDescription FieldDescription1;
        protected global::Microsoft.SharePoint.WebControls.FormField field_CTFieldList;
        protected global::Microsoft.SharePoint.WebControls.FormField field_ListType;
        protected global::Microsoft.SharePoint.WebControls.FieldDescription FieldDescription2;
        protected global::Microsoft.SharePoint.WebControls.FormField field_AlertType;
        protected global::Microsoft.SharePoint.WebControls.FieldDescription FieldDescription3;
        protected global::Microsoft.SharePoint.WebControls.FormField field_TemplateName;
        protected global::Microsoft.SharePoint.WebControls.FieldDescription FieldDescription4;
        protected global::Microsoft.SharePoint.WebControls.FieldDescription FieldDescription5;
        protected global::Microsoft.SharePoint.WebControls.FormField field_TemplateXml;
        protected global::Microsoft.SharePoint.WebControls.FormField field_Events;
        protected global::System.Web.UI.WebControls.Panel previewcontainerPanel;
        protected global::Microsoft.SharePoint.WebControls.SaveButton savebutton;
        protected global::Microsoft.SharePoint.WebControls.GoBackButton gobackbutton;
        protected global::Microsoft.SharePoint.WebControls.AttachmentUpload AttachmentUpload1;
        protected global::Microsoft.SharePoint.WebControls.ItemHiddenVersion ItemHiddenVersion1;
        protected global::Microsoft.SharePoint.WebControls.UIVersionedContent UIVersionedContent2;
        protected global::Microsoft.SharePoint.WebControls.DelegateControl DelegateControl1;
        protected global::Microsoft.SharePoint.WebControls.UIVersionedContent UIVersionedContent3;
    }
}
