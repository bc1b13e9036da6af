/*
 * Renders a choice drop-down for list items whose options, for the "Property Name" field on a new
 * item, are narrowed by the item's PropertyType value. For "Active Directory" only choices
 * starting with a non-uppercase character stay, and for "SharePoint" only choices starting with an
 * uppercase one stay. Every other override just passes through to the base drop-down.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Harepoint.UserCatalog.UserPropertiesFieldType
{
    class UserPropertiesFieldControl : DropDownChoiceField
    {
        protected override string DefaultTemplateName
        {
            get
            {
                return base.DefaultTemplateName;
            }
        }
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
        }

        public override object Value
        {
            get
            {
                return base.Value;
            }
            set
            {
                base.Value = value;
            }
        }

        protected override void CreateChildControls()
        {
            // filtering possible choice values owing to PropertyType (Active Directory/SharePoint)
            if (Field.Title == "Property Name" && ControlMode == SPControlMode.New)
            {
                // The choices are trimmed here, before base.CreateChildControls builds the
                // drop-down, so the rendered list shows only what is left; any other PropertyType
                // value leaves all choices.
                if (Convert.ToString(ListItem["PropertyType"]) == "Active Directory")
                {
                    SPFieldChoice choiceField = this.Field as SPFieldChoice;
                    // Example: choices "Department", "mail", "Title" with Active Directory keep
                    // only "mail".
                    for (int i = 0; i < choiceField.Choices.Count; i++)
                    {
                        if (char.IsUpper(choiceField.Choices[i], 0))
                        {
                            choiceField.Choices.RemoveAt(i);
                            // After RemoveAt the later choices shift down one place, so stepping i
                            // back makes the next pass check the choice that moved into slot i
                            // instead of skipping it.
                            i--;
                        }
                    }
                }
                else if (Convert.ToString(ListItem["PropertyType"]) == "SharePoint")
                {
                    // The mirror case keeps only choices whose first character is uppercase; the
                    // same i-- step keeps the loop from skipping shifted entries.
                    SPFieldChoice choiceField = this.Field as SPFieldChoice;
                    for (int i = 0; i < choiceField.Choices.Count; i++)
                    {
                        if (!char.IsUpper(choiceField.Choices[i], 0))
                        {
                            choiceField.Choices.RemoveAt(i);
                            i--;
                        }
                    }
                }
            }
      
            // Runs in every mode and for every field, after any filtering.
            base.CreateChildControls();

        }

    }

}
