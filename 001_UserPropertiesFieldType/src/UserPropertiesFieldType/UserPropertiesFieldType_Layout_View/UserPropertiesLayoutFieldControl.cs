/*
 * Edits a comma-separated list of property IDs through two list boxes from the "PropertiesLayout"
 * template, which is used only in New mode. CreateChildControls finds the boxes and buttons, fills
 * the selected box from the stored value, and fills the available box with PropertyInternalID
 * values from the property list that are not already chosen. The Add and Remove handlers move one
 * item between the boxes. Value joins the selected box's item values with commas, and
 * UpdateFieldValueInItem writes that result to the item.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Linq;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Text;

namespace Harepoint.UserCatalog.UserPropertiesFieldType
{
    [CLSCompliant(false)]
    public class UserPropertiesLayoutControl : BaseFieldControl
    {
        #region Global DECL
        /// <summary>
        /// Read from ListItemFieldValue in OnInit and again in CreateChildControls. Value returns
        /// it only when no selected box was found, as in every mode but New.
        /// </summary>
        private string _fieldValue;   // new field value, i.e. the selected values after Add/Remove

        protected System.Web.UI.WebControls.ListBox lstADProperties;
        protected System.Web.UI.WebControls.ListBox lstSelectedProperties;
        protected System.Web.UI.WebControls.Button btnADAdd;
        protected System.Web.UI.WebControls.Button btnADRemove;
        #endregion

        protected override string DefaultTemplateName
        {
            get
            {
                // The template's control IDs must match the FindControl lookups in
                // CreateChildControls.
                if (this.ControlMode == Microsoft.SharePoint.WebControls.SPControlMode.New)
                {
                    return "PropertiesLayout";
                }
                return base.DefaultTemplateName;
            }
        }

        public override void UpdateFieldValueInItem()
        {
            // Both item copies get the same joined result, so what is saved matches the selected
            // box.
            ItemFieldValue = this.Value;
            ListItemFieldValue = this.Value;
        }

        public override void Validate()
        {
            base.Validate();
        }

        public override object Value
        {
            get
            {
                // Makes CreateChildControls run first, so in New mode the selected box is found
                // and filled before it is read.
                this.EnsureChildControls();
                if (lstSelectedProperties != null)
                {
                    //ListboxItem up in Selection List are the Selected Properties
                    StringBuilder valueFieldList = new StringBuilder();
                    for (int i = 0; i < lstSelectedProperties.Items.Count; i++)
                    {
                        // Commas go only between items. For example, "mail" and "title" give
                        // "mail,title", and an empty box gives an empty result.
                        if (i > 0)
                        {
                            valueFieldList.Append(",");
                        }
                        valueFieldList.Append(lstSelectedProperties.Items[i].Value);
                    }
                    return valueFieldList;
                }

                return _fieldValue;
            }
            set
            {
                
            }
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            if (this.ControlMode == Microsoft.SharePoint.WebControls.SPControlMode.New)
            {
                //get user controls
                lstADProperties = (ListBox)TemplateContainer.FindControl("lstBoxADProperties");
                lstSelectedProperties = (ListBox)TemplateContainer.FindControl("lstBoxSelectedProperties");
                btnADAdd = (Button)TemplateContainer.FindControl("btnADAdd");
                btnADRemove = (Button)TemplateContainer.FindControl("btnADRemove");
                //register controls
                btnADAdd.Click += new EventHandler(btnADAdd_Click);
                btnADRemove.Click += new EventHandler(btnADRemove_Click);
                _fieldValue = this.ListItemFieldValue as string;
                // A null or empty stored value gives no entries. Otherwise each part is trimmed,
                // so " mail , title" fills the box with "mail" and "title".
                string[] comma_separated_values = string.IsNullOrEmpty(_fieldValue) ? new string[0] : _fieldValue.Split(',');
                for (int i = 0; i < comma_separated_values.Length; i++)
                {
                    comma_separated_values[i] = comma_separated_values[i].Trim();
                    lstSelectedProperties.Items.Add(comma_separated_values[i]);
                }
                SPWeb web = SPContext.Current.Web;
                SPList propertyList = web.Lists.TryGetList(Globals.PropertyListTitle);
                foreach (SPListItem li in propertyList.Items)
                {
                    string itemValue = (string)li["PropertyInternalID"];
                    // Contains compares exact, case-sensitive strings against the trimmed selected
                    // values, so a property is never offered in both boxes.
                    if (!comma_separated_values.Contains(itemValue))
                        lstADProperties.Items.Add(itemValue);
                }
                lstADProperties.SelectedIndex = 0;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }
        protected override void OnInit(EventArgs e)
        {
            this._fieldValue = this.ListItemFieldValue as string;
            base.OnInit(e);
        }
        protected void btnADAdd_Click(object sender, EventArgs e)
        {
            // With nothing chosen in the available box the click does nothing.
            if (lstADProperties.SelectedItem != null)
            {
                // The moved item keeps its selected flag, so the target box is cleared first and
                // ends up with only that item selected.
                lstSelectedProperties.ClearSelection();
                lstSelectedProperties.Items.Add(lstADProperties.SelectedItem);
                int selected = lstADProperties.SelectedIndex;
                //remove from sode of availabole Items
                lstADProperties.Items.Remove(lstADProperties.SelectedItem);
                //Keep list selected /jump to next one
                if ((lstADProperties.Items.Count >= selected) && (selected > 0))
                {
                    // Example: taking index 2 from five items leaves four, and 4 >= 2, so index 1,
                    // the item before the one removed, is selected. Taking index 0 falls through
                    // to the else branch, which selects index 0 while items remain.
                    selected -- ; // shift down by one
                    lstADProperties.SelectedIndex = selected;
                }
                else if (lstADProperties.Items.Count > 0)
                {
                    lstADProperties.SelectedIndex = 0;
                }
            }
        }
        protected void btnADRemove_Click(object sender, EventArgs e)
        {
            if (lstSelectedProperties.SelectedItem != null)
            {
                // Clearing the available box first leaves the returned item as its only selection.
                lstADProperties.ClearSelection();
                lstADProperties.Items.Add(lstSelectedProperties.SelectedItem);
                int selected = lstSelectedProperties.SelectedIndex;
                lstSelectedProperties.Items.Remove(lstSelectedProperties.SelectedItem);
                //Keep list selected /jump to next one
                if ((lstSelectedProperties.Items.Count >= selected) && (selected > 0))
                {
                    // Uses the same stepping as the Add handler: the item just above the removed
                    // one is selected, or the first item when the removed one was at the top.
                    selected -- ; // shift down by one
                    lstSelectedProperties.SelectedIndex = selected;
                }
                else if (lstSelectedProperties.Items.Count > 0)
                {
                    lstSelectedProperties.SelectedIndex = 0;
                }
            }
        }
   
    }
}
