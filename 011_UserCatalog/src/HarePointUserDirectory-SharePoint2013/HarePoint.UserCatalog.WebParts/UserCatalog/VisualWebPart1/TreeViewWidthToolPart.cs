using System;
using System.Linq;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Web.UI;

namespace HarePoint.UserCatalog { 
    public class TreeViewWidthToolPart : ToolPart
    {
        HarePoint.UserCatalog.VisualWebPart.UserCatalogWebPart webpart;
        
        //txtBox control gives the width of the content area  
        TextBox txtBox;
        DropDownList ddl;

        protected override void CreateChildControls()
        {
            // Always add controls to the ChildControlsCollection. 
            base.ParentToolPane.Cancel.CausesValidation = false;
            webpart = (HarePoint.UserCatalog.VisualWebPart.UserCatalogWebPart)
                (base.ParentToolPane.SelectedWebPart);

            // Give the ToolPart a title. 
            this.Title = "Tree View Appearance";

            Label label = new Label();
            
            label.Text = "Set desired tree view width: ";

            
            // Create a new Table control. 
            Table tbl = new Table();
            
            
            /// ============== Row 2 ================ 
            TableRow tr = new TableRow();
            
            
            // Column 2.1 
            TableCell tc = new TableCell();
            
            
            // Add a TextBox control to the table cell 
            txtBox = new TextBox();

            txtBox.CssClass = "UserInput";
            
            txtBox.MaxLength = 5;
            txtBox.Columns = 5;
            txtBox.ID = "txtBox";

            RequiredFieldValidator requiredValidator = new RequiredFieldValidator(); 
            requiredValidator.ErrorMessage = "The specified value must be integer.";
            requiredValidator.Display = ValidatorDisplay.Dynamic;
            requiredValidator.ControlToValidate = "txtBox";

            
            // Create a RangeValidator and the necessary values to insure input is within the specified range
            RangeValidator regexintCheck = new RangeValidator();
            regexintCheck.Display = ValidatorDisplay.Dynamic;
            regexintCheck.ErrorMessage = "The specified value must be integer.";
            regexintCheck.Type = ValidationDataType.Integer;
            regexintCheck.ControlToValidate = "txtBox";
            regexintCheck.MaximumValue="50000";
            regexintCheck.MinimumValue="0";


            // Add the TextBox control to the table cell 
            tc.Controls.Add(txtBox);
            
            // Add column 2.1 to the table row. 
            tr.Cells.Add(tc);
             
            // Column 2.2 
            this.ddl = new DropDownList();
            ddl.Items.Add(new ListItem("Inches", "in"));
            ddl.Items.Add(new ListItem("Millimeters", "mm"));
            ddl.Items.Add(new ListItem("Percent", "%"));
            ddl.Items.Add(new ListItem("Points", "pt"));
            ddl.Items.Add(new ListItem("Picas", "pc"));
            ddl.Items.Add(new ListItem("Pixels", "px"));
            ddl.SelectedIndex = 2;

            //drop down list for width measurement
            
            //add dropdownlist to view
            TableCell tc2 = new TableCell();
            tc2.Controls.Add(ddl);

            tr.Cells.Add(tc2);

            //add row to the table
            tbl.Rows.Add(tr);
            TableCell labelWarning = new TableCell();
            labelWarning.ColumnSpan = 2; 

            labelWarning.Controls.Add(regexintCheck);
            labelWarning.Controls.Add(requiredValidator);

            TableRow labelWarningRow =  new TableRow();

            labelWarningRow.Cells.Add(labelWarning);


            tbl.Rows.Add(labelWarningRow); 


                

                

                Panel wrapper = new Panel();
                wrapper.Controls.Add(label);
                wrapper.Controls.Add(tbl);

                // extract the number and measurement from string...

                string tmpvalue = webpart.WidhtTreeview;

                if (string.IsNullOrEmpty(tmpvalue)) {
                    // if there is nothing on the webpart, just set this default value....
                    SetWight("22%");
                }
                else
                {
                    // if there is something in webpart, set this 
                    SetWight(tmpvalue);
                }
                // Add the table to the ChildControlsCollection. 
                

                // Add the table to the ChildControlsCollection. 

                this.Controls.Add(wrapper);



                // Render the child controls. 
            base.CreateChildControls();
        }

        //This function extracts the measurement and width from the setting string if there was a set width from previous
        private void SetWight(string tmpvalue)
        {
            //get number
            Regex r = new Regex(@"\D+");
            string[] resultString = r.Split(tmpvalue);
            if (resultString.Length > 0)
            {
                txtBox.Text = resultString[0];
                string measurement = tmpvalue.Substring(resultString[0].Length);
                ddl.SelectedValue = measurement; 
            }
        }

        // Override ApplyChanges to handle changes made by using the 
        // WebPart.WebPartChanging event alternative.  
        public override void ApplyChanges()
        {
            
            webpart.WidhtTreeview = txtBox.Text + ddl.SelectedValue;
        }

        public override void CancelChanges()
        {
            base.CancelChanges();
        }

        public override void SyncChanges()
        {
        }
    }
}
