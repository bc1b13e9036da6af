/*
 * Defines a text-based SharePoint field whose forms are drawn by UserPropertiesLayoutControl.
 * OnAdded adds nothing of its own, and OnUpdated saves the field again, with a flag that stops
 * that save from recursing.
 */
using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Security;

namespace Harepoint.UserCatalog.Fields
{
    [CLSCompliant(false)]
    [SharePointPermission(SecurityAction.Demand, ObjectModel = true)]
    public class UserPropertiesLayoutField : SPFieldText
    {
        public UserPropertiesLayoutField(SPFieldCollection fields, string fName) : base(fields, fName)
        {

        }

        public UserPropertiesLayoutField(SPFieldCollection fields, string tName, string dName) : base(fields, tName, dName)
        { }

        public override void OnAdded(SPAddFieldOptions op)
        {
            //Empty - see DropDown e.g - only Choice Values needed
        }
        public override BaseFieldControl FieldRenderingControl
        {
            get
            {
                // A new control is built on every read of this property and bound to this field by
                // its internal name, so it reads and writes this field's value on the item.
                Harepoint.UserCatalog.UserPropertiesFieldType.UserPropertiesLayoutControl control = new Harepoint.UserCatalog.UserPropertiesFieldType.UserPropertiesLayoutControl();
                control.FieldName = InternalName;
                return control;
            }
        }

        /// <summary>
        /// Set only while OnUpdated runs its own Update call.
        /// </summary>
        private bool _updating;

        public override void OnUpdated()
        {
            // If Update calls back into OnUpdated, the nested call sees the flag and returns at
            // once. The finally block clears the flag even when Update throws, so later updates
            // are saved again.
            if (_updating)
                return;
            _updating = true;
            try
            {
                this.Update();
            }
            finally
            {
                _updating = false;
            }
        }
    }
}
