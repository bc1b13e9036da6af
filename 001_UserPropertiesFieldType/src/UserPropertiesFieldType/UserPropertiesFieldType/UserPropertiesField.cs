using System;
using System.ComponentModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace Harepoint.UserCatalog.Fields
{
    class UserPropertiesField : SPFieldChoice
    {
        public UserPropertiesField(SPFieldCollection fields, string fName)
            : base(fields, fName)
        {
        }

        public UserPropertiesField(SPFieldCollection fields, string fName, string dName)
            : base(fields, fName, dName)
        {
        }

        public override void OnUpdated()
        {
            base.OnUpdated();
        }
        public override string GetValidatedString(object value)
        {
            return base.GetValidatedString(value);
        }
        public override string DefaultValue
        {
            get
            {
                switch (Title)
                {
                    case "Property Type":
                        return "Active Directory";
                }
                return base.DefaultValue;
            }
            set
            {
                base.DefaultValue = value;
            }
        }
        public override BaseFieldControl FieldRenderingControl
        {
            get
            {
                Harepoint.UserCatalog.UserPropertiesFieldType.UserPropertiesFieldControl control = new Harepoint.UserCatalog.UserPropertiesFieldType.UserPropertiesFieldControl();
                control.FieldName = InternalName;
                return control;
            }
        }
    }
}
