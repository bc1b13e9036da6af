using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Security;

namespace Harepoint.UserCatalog.Fields.UserPropertiesFieldType
{
    #region LayoutEDITOR
    // this control is our property field "Choices" Editor control
    //being deployed and called in FIELDTYPES.xml
    // Editor attributes for overwriting "Choices" - as default FIELD XML Overwrite wouldnt work - due to enhanced structure
    public class UserPropertiesLayoutEditor : UserControl, IFieldEditor 
    {
        protected RenderingTemplate PropertiesLayout;

        protected void Page_Load(object sender, EventArgs e)
        {
        }

        //IFieldEditor members - 
        bool IFieldEditor.DisplayAsNewSection
        {
            get { return false; }
        }

        // IFIeldEditor members
        void IFieldEditor.InitializeWithField(Microsoft.SharePoint.SPField field)
        {
            throw new ArgumentException();
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
        }

        // Method to handle save actions for field changes on WebContext
        public void OnSaveChange(Microsoft.SharePoint.SPField field, bool isNewField)
        {
        }
    }
    #endregion
}
