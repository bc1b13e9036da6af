/*
 * Backs a WinForms screen for creating, editing, deploying and deleting .resx string-resource
 * files under the SharePoint setup folder Resources\HarePointHelpdesk. MLResModifications is
 * driven by the form's button events and keeps the current ModificationType (None, New or Change)
 * as its mode. The left, center and right panel classes show or hide their controls for each step:
 * the left panel picks New or Change, the center panel picks a source, and the right panel edits,
 * searches, deploys or deletes. Loaded entries are held in one key/value dictionary that the grid
 * displays, search filters and Deploy writes back out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Windows.Forms;
using Microsoft.SharePoint.Utilities;

namespace LorvoDor
{
    public static class FormExtensions
    {
        /// <summary>
        /// Depth-first search by Name, starting with the control itself and then each child's
        /// subtree in order, so the first match found wins; returns null when nothing in the tree
        /// has that name.
        /// </summary>
        public static Control FindControl(this Control control, string name)
        {
            if (control.Name.Equals(name))
                return control;

            foreach (Control child in control.Controls)
            {
                Control result = child.FindControl(name);
                if (result != null)
                    return result;
            }
            return null;
        }
    }

    /// <summary>
    /// Wraps the three deploy-scope radio buttons, found by name on the form.
    /// </summary>
    class PanelRadioButtons
    {
        private RadioButton radioBtn1;
        private RadioButton radioBtn2;
        private RadioButton radioBtn3;


        public PanelRadioButtons(MainForm form)
        {
            radioBtn1 = (RadioButton)form.FindControl("radioButton1");
            radioBtn2 = (RadioButton)form.FindControl("radioButton2");
            radioBtn3 = (RadioButton)form.FindControl("radioButton3");
        }

        /// <summary>
        /// Returns the index of the checked button; when neither of the first two is checked the
        /// answer is 2, even if no button is checked.
        /// </summary>
        public int ActiveRadioButton()
        {
            if (radioBtn1.Checked)
                return 0;

            if (radioBtn2.Checked)
                return 1;

            return 2;
        }

        /// <summary>
        /// The URL box is needed only when the first button is not checked.
        /// </summary>
        public bool IsUrlTextBoxActive
        {
            get { return !radioBtn1.Checked; }
        }

        public void Activate()
        {
            radioBtn1.Visible = true;
            radioBtn2.Visible = true;
            radioBtn3.Visible = true;
        }

        public void Deactivate()
        {
            radioBtn1.Visible = false;
            radioBtn2.Visible = false;
            radioBtn3.Visible = false;
        }
    }

    class LeftResModPanel
    {
        private Control newBtn;
        private Control changeBtn;
        private Control retractAllBtn;


        public LeftResModPanel(MainForm form)
        {
            newBtn = form.FindControl("newBtn");
            changeBtn = form.FindControl("changeBtn");
            retractAllBtn = form.FindControl("retractAllRes");
        }

        public void Activate()
        {
            newBtn.Visible = true;
            changeBtn.Visible = true;
            retractAllBtn.Visible = true;
        }

        public void Deactivate()
        {
            newBtn.Visible = false;
            changeBtn.Visible = false;
            retractAllBtn.Visible = false;
        }
    }

    /// <summary>
    /// Shows the source list: built-in resource names in New mode, or already deployed files in
    /// Change mode.
    /// </summary>
    class CenterResModPanel
    {
        private Control okBtn;
        private Control cancelBtn;
        private ComboBox commonBox;

        /// <summary>
        /// Maps each display string in the combo box to the file name on disk, so GetValue can turn
        /// a selection back into a file.
        /// </summary>
        Dictionary<string, string> urlToFileName;


        public CenterResModPanel(MainForm form)
        {
            commonBox = (ComboBox)form.FindControl("commonBox");
            okBtn = form.FindControl("okBtn");
            cancelBtn = form.FindControl("cancelBtn1");

            urlToFileName = new Dictionary<string, string>();
        }

        public void Activate(ModificationType type)
        {
            commonBox.Visible = true;
            okBtn.Visible = true;
            cancelBtn.Visible = true;

            commonBox.Items.Clear();
            if (type.Equals(ModificationType.New))
            {
                foreach (string defaultResName in MLResModificatonsHelpers.defaultResourcesNames)
                    commonBox.Items.Add(defaultResName);
                // Setting SelectedIndex to 0 needs at least one item; the names array here always
                // has four.
                commonBox.SelectedIndex = 0;
            }
            else
            {
                urlToFileName.Clear();
                // ChangeClick only calls Activate in Change mode after checking that this folder
                // exists and has files, so the list below is not empty when index 0 is selected.
                string[] existedResources = Directory.GetFiles(MLResModificatonsHelpers.mainFolderPath);
                foreach (string resourse in existedResources)
                {
                    string fileName = Path.GetFileName(resourse);
                    string url = MLResModificatonsHelpers.SiteUrlFromFileName(fileName);
                    if (urlToFileName.ContainsKey(url))
                        url = url + " (" + fileName + ")";

                    urlToFileName[url] = fileName;
                    commonBox.Items.Add(url);
                }

                commonBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// In Change mode the combo text must be exactly one of the display strings added in
        /// Activate, or the dictionary lookup throws. The combo box keeps its value after
        /// Deactivate, which only hides it, so later steps can still call this.
        /// </summary>
        public string GetValue(ModificationType type)
        {
            if (type.Equals(ModificationType.New))
                return commonBox.Text;
            return urlToFileName[commonBox.Text];
        }

        public void Deactivate()
        {
            commonBox.Visible = false;
            okBtn.Visible = false;
            cancelBtn.Visible = false;
        }
    }

    class RightResModPanel
    {
        private Control deployBtn;
        private Control cancelBtn;
        private Control deleteBtn;
        private PanelRadioButtons radioButtons;
        private TextBox urlTextBox;
        private TextBox searchTextBox;
        private Label changeLabel;

        public RightResModPanel(MainForm form)
        {
            urlTextBox = (TextBox)form.FindControl("urlTextBox");
            deployBtn = form.FindControl("deployRes");
            cancelBtn = form.FindControl("cancelBtn2");
            searchTextBox = (TextBox)form.FindControl("searchTextBox");
            changeLabel = (Label)form.FindControl("changeLabel");
            deleteBtn = form.FindControl("deleteBtn");

            radioButtons = new PanelRadioButtons(form);
        }

        public string ChangeLabel
        {
            get
            {
                return changeLabel.Text;
            }
            set
            {
                changeLabel.Text = value;
            }
        }

        public DeployType GetDeployType()
        {
            // The index 0, 1 or 2 is cast straight to DeployType, so the enum's member order must
            // match the order of the buttons.
            return (DeployType)radioButtons.ActiveRadioButton();
        }

        public string GetUrlTextBoxValue()
        {
            return urlTextBox.Text;
        }

        public string GetSearchTextBoxValue()
        {
            return searchTextBox.Text;
        }

        public void RadioButtonsChange()
        {
            urlTextBox.Enabled = radioButtons.IsUrlTextBoxActive;
        }

        /// <summary>
        /// New mode needs the URL box and scope buttons to choose where to deploy. Change mode
        /// reuses the existing file, so it shows the target label and a delete button instead.
        /// </summary>
        public void Activate(ModificationType type)
        {
            if (type.Equals(ModificationType.New))
            {
                urlTextBox.Visible = true;
                deployBtn.Visible = true;
                cancelBtn.Visible = true;
                searchTextBox.Visible = true;

                radioButtons.Activate();
            }
            else
            {
                searchTextBox.Visible = true;
                deployBtn.Visible = true;
                cancelBtn.Visible = true;
                changeLabel.Visible = true;
                deleteBtn.Visible = true;
            }
        }

        public void Deactivate()
        {
            urlTextBox.Visible = false;
            deployBtn.Visible = false;
            cancelBtn.Visible = false;
            searchTextBox.Visible = false;
            changeLabel.Visible = false;
            deleteBtn.Visible = false;

            radioButtons.Deactivate();
        }
    }

    public static class MLResModificatonsHelpers
    {
        /// <summary>
        /// Every resource file this screen lists, writes or deletes is at the top level of this
        /// folder.
        /// </summary>
        public static string mainFolderPath = SPUtility.GetGenericSetupPath(@"Resources\HarePointHelpdesk");

        public static string[] defaultResourcesNames = { "HelpdeskEN", "HelpdeskDE", "HelpdeskRU", "HelpdeskFR" };

        public static string UrlTip = "Type URL";
        public static string SearchTip = "Type Name";

        /// <summary>
        /// Builds the deploy file name from the scope. Global gives "custom.resx". Site and web
        /// scopes give "custom.site.&lt;b64&gt;.resx" or "custom.web.&lt;b64&gt;.resx", where
        /// &lt;b64&gt; is the Base64 of the URL SharePoint reports for the site or web. Returns
        /// null after showing a message if the URL is malformed or cannot be resolved.
        /// </summary>
        public static string GenerateFileName(DeployType type, string siteUrl)
        {
            string fileName = "custom";

            if (!type.Equals(DeployType.Global))
            {
                fileName += type.Equals(DeployType.Site) ? ".site" : ".web";
                try
                {
                    string currentUrl = string.Empty;
                    Uri siteUri = new Uri(siteUrl);
                    using (Microsoft.SharePoint.SPSite site = new Microsoft.SharePoint.SPSite(siteUrl))
                    {
                        if (type.Equals(DeployType.Site))
                        {
                            // A site collection is accepted only if SharePoint reports that it
                            // exists; throwing sends control to the shared catch below.
                            if (Microsoft.SharePoint.SPSite.Exists(siteUri))
                                currentUrl = site.Url;
                            else
                                throw new Exception();
                        }
                        else
                        {
                            // The bool argument requires an exact URL match, so a path that only
                            // falls inside a web is rejected instead of opening its parent.
                            using (Microsoft.SharePoint.SPWeb web = site.OpenWeb(siteUri.AbsolutePath, true))
                            {
                                currentUrl = web.Url;
                            }
                        }
                        // Base64 output never contains '.', so the encoded URL stays a single
                        // dot-separated segment that SiteUrlFromFileName can find again.
                        fileName += "." + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(currentUrl));
                    }
                }
                catch
                {
                    MessageBox.Show(siteUrl + " doesn't exists.");
                    return null;
                }
            }

            return fileName += ".resx";
        }

        /// <summary>
        /// Reverses GenerateFileName. "custom.web.&lt;b64&gt;.resx" splits into four parts and part
        /// 2 is decoded back to the URL. "custom.resx" has only two parts and is returned
        /// unchanged. A bad Base64 segment gives an empty string.
        /// </summary>
        public static string SiteUrlFromFileName(string fileName)
        {
            try
            {
                string[] parts = fileName.Split('.');
                if (parts.Length > 3)
                    return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));
                return fileName;
            }
            catch
            {
                return string.Empty;
            }
        }
    }

    public class MLResModifications
    {
        private MainForm form;

        private ModificationType type;

        private LeftResModPanel leftPanel;
        private CenterResModPanel centerPanel;
        private RightResModPanel rightPanel;

        private DataGridView resourcesDataGrid;

        /// <summary>
        /// The working copy of the loaded entries. The grid is rebuilt from it on search, and it is
        /// the only source Deploy writes.
        /// </summary>
        private Dictionary<string, string> resxDict;

        public MLResModifications(MainForm form)
        {
            this.form = form;

            resxDict = new Dictionary<string, string>();

            type = ModificationType.None;

            leftPanel = new LeftResModPanel(form);
            centerPanel = new CenterResModPanel(form);
            rightPanel = new RightResModPanel(form);

            resourcesDataGrid = (DataGridView)form.FindControl("resourcesDataGrid");
            resourcesDataGrid.Columns.Add("Name", "Name");
            resourcesDataGrid.Columns.Add("Value", "Value");
            resourcesDataGrid.Columns[0].ReadOnly = true;
            resourcesDataGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        }

        public void RadioButtonsChange()
        {
            rightPanel.RadioButtonsChange();
        }

        public void NewClick()
        {
            type = ModificationType.New;

            leftPanel.Deactivate();
            centerPanel.Activate(type);
        }

        /// <summary>
        /// The mode is set to Change even when the folder is missing or empty; in that case the
        /// panels stay as they are and nothing is listed.
        /// </summary>
        public void ChangeClick()
        {
            type = ModificationType.Change;

            if (Directory.Exists(MLResModificatonsHelpers.mainFolderPath))
            {
                if (Directory.GetFiles(MLResModificatonsHelpers.mainFolderPath).Length != 0)
                {
                    type = ModificationType.Change;

                    leftPanel.Deactivate();
                    centerPanel.Activate(type);
                }
            }
        }

        /// <summary>
        /// Loads the selected source into the grid and the dictionary. resxDict must be empty on
        /// entry, since Add throws on a repeated key; CancelClick is what clears it between
        /// sessions.
        /// </summary>
        public void OkClick()
        {
            resourcesDataGrid.Rows.Clear();

            string value = centerPanel.GetValue(type);

            centerPanel.Deactivate();
            rightPanel.Activate(type);

            if (type.Equals(ModificationType.New))
            {
                // Embedded resources are named after the default namespace and folder, so a choice
                // such as "HelpdeskEN" maps to "LorvoDor.Resources.HelpdeskEN.resources".
                string resoursePath = "LorvoDor.Resources." + value + ".resources";
                using (System.IO.Stream resSetStream = this.GetType().Assembly.GetManifestResourceStream(resoursePath))
                {
                    using (ResourceSet resSet = new ResourceSet(resSetStream))
                    {
                        foreach (System.Collections.DictionaryEntry entry in resSet)
                        {
                            // the keys in a .resx file are always strings - but when getting the 
                            // value of an entry, they are automatically casted to their appropriate type
                            string key = (string)entry.Key;
                            // The cast assumes every value is a string; any other resource type
                            // would throw here.
                            string val = (string)entry.Value;

                            resourcesDataGrid.Rows.Add(key, val);
                            resxDict.Add(key, val);
                        }
                    }
                }
            }
            else
            {
                string filePath = Path.Combine(MLResModificatonsHelpers.mainFolderPath, value);

                // The whole file is read into memory before parsing, so the file handle is already
                // closed while the entries are read.
                var reader = new MemoryStream(File.ReadAllBytes(filePath));

                using (ResXResourceReader rr = new ResXResourceReader(reader))
                {
                    foreach (System.Collections.DictionaryEntry entry in rr)
                    {
                        // the keys in a .resx file are always strings - but when getting the 
                        // value of an entry, they are automatically casted to their appropriate type
                        string key = (string)entry.Key;
                        string val = (string)entry.Value;

                        resourcesDataGrid.Rows.Add(key, val);
                        resxDict.Add(key, val);
                    }
                }


                // Shows the decoded site or web URL, or the plain file name for a global file.
                rightPanel.ChangeLabel = MLResModificatonsHelpers.SiteUrlFromFileName(value);
            }
        }

        /// <summary>
        /// Filters by a case-insensitive prefix of the key. Because the prompt text stays in the
        /// box while it is unfocused, it is treated as an empty search, which matches every key.
        /// </summary>
        public void SearchClick()
        {
            string searchString = rightPanel.GetSearchTextBoxValue();
            if (searchString.Equals(MLResModificatonsHelpers.SearchTip))
                searchString = "";

            resourcesDataGrid.Rows.Clear();

            foreach (KeyValuePair<string, string> line in resxDict)
            {
                if (line.Key.ToLower().StartsWith(searchString.ToLower()))
                    resourcesDataGrid.Rows.Add(line.Key, line.Value);
            }
        }

        /// <summary>
        /// Resets to the starting state. This is the only place the dictionary and grid rows are
        /// cleared between sessions.
        /// </summary>
        public void CancelClick()
        {
            type = ModificationType.None;

            leftPanel.Activate();
            centerPanel.Deactivate();
            rightPanel.Deactivate();

            resxDict.Clear();
            resourcesDataGrid.Rows.Clear();
        }

        public void DeleteClick()
        {
            DialogResult result = MessageBox.Show("Delete file?", "Sure?", MessageBoxButtons.YesNo);
            if (result == DialogResult.Yes)
            {
                // Uses the file still selected in the hidden combo box; this is reachable only in
                // Change mode, the only mode in which the delete button is shown.
                string filePath = Path.Combine(MLResModificatonsHelpers.mainFolderPath, centerPanel.GetValue(type));
                File.Delete(filePath);
                CancelClick();
            }
        }

        public void RetractAll()
        {
            DialogResult result = MessageBox.Show("Delete all existing files?", "Sure?", MessageBoxButtons.YesNo);
            if (result == DialogResult.Yes && Directory.Exists(MLResModificatonsHelpers.mainFolderPath))
            {
                // Deletes only files at the top level of the folder; the folder itself is kept.
                string[] existedResources = Directory.GetFiles(MLResModificatonsHelpers.mainFolderPath);
                foreach (string resourse in existedResources)
                    File.Delete(resourse);
            }
        }

        /// <summary>
        /// Keeps the dictionary in step with grid edits, so both search and Deploy see the edited
        /// values.
        /// </summary>
        public void DataGridCellChanged(string key, string value)
        {
            resxDict[key] = value;
        }

        public void Deploy()
        {
            var stream = new System.IO.MemoryStream();
            // Disposing the writer is what makes it emit the XML, so the bytes are read only after
            // this block. MemoryStream.ToArray still works after the stream is closed.
            using (ResXResourceWriter writer = new ResXResourceWriter(stream))
            {
                foreach (KeyValuePair<string, string> line in resxDict)
                {
                    writer.AddResource(line.Key, line.Value);
                }
            }

            // New mode builds a name from the chosen scope and URL. Change mode overwrites the
            // file that was loaded.
            string fileName = type.Equals(ModificationType.New) ?
                 MLResModificatonsHelpers.GenerateFileName(rightPanel.GetDeployType(), rightPanel.GetUrlTextBoxValue()) :
                 centerPanel.GetValue(type);

            // A null name means GenerateFileName has already told the user the URL could not be
            // resolved.
            if (string.IsNullOrEmpty(fileName))
                return;


            if (!Directory.Exists(MLResModificatonsHelpers.mainFolderPath))
                Directory.CreateDirectory(MLResModificatonsHelpers.mainFolderPath);

            string filePath = Path.Combine(MLResModificatonsHelpers.mainFolderPath, fileName);
            // The old file is deleted only after the user confirms; answering No leaves it
            // untouched and ends the deploy.
            if (File.Exists(filePath))
            {
                DialogResult result = MessageBox.Show("File already exists. Replace?", "Sure?", MessageBoxButtons.YesNo);
                if (result == DialogResult.Yes)
                    File.Delete(filePath);
                else
                {
                    MessageBox.Show("Deploying was canceled");
                    return;
                }
            }

            using (var fs = File.Create(filePath))
            {
                var bytes = stream.ToArray();
                fs.Write(bytes, 0, bytes.Length);
            }

            MessageBox.Show("Deploy succeded! " + fileName);
        }
    }


    public static class MLTextBoxExtensions
    {
        /// <summary>
        /// Shows a gray prompt until the user types. isDefaultValue is captured by all three
        /// handlers, so each box gets its own flag.
        /// </summary>
        public static void Init(this TextBox textBox, string prompt)
        {
            textBox.Text = prompt;
            bool isDefaultValue = true;
            textBox.ForeColor = System.Drawing.Color.Gray;

            textBox.GotFocus += (source, ex) =>
            {
                // Black text is the user's own, so focusing the box must not clear it.
                if (((TextBox)source).ForeColor == System.Drawing.Color.Black)
                    return;

                if (isDefaultValue)
                {
                    isDefaultValue = false;
                    textBox.Text = "";
                    textBox.ForeColor = System.Drawing.Color.Black;
                }
            };

            // Leaving the box empty puts the prompt back.
            textBox.LostFocus += (source, ex) =>
            {
                TextBox thisTextBox = (TextBox)source;
                if (thisTextBox.Text.Length == 0)
                {
                    isDefaultValue = true;
                    // Setting Text raises TextChanged, which turns the text black, so the gray
                    // color must be set after the text.
                    thisTextBox.Text = prompt;
                    thisTextBox.ForeColor = System.Drawing.Color.Gray;
                }
                else if (!isDefaultValue && string.IsNullOrEmpty(textBox.Text))
                {
                    isDefaultValue = true;
                    textBox.Text = prompt;
                    textBox.ForeColor = System.Drawing.Color.Gray;
                }
            };

            // Any non-empty text turns black, including the prompt itself until the handler that
            // set it makes it gray again.
            textBox.TextChanged += (source, ex) =>
            {
                if (((TextBox)source).Text.Length > 0)
                {
                    textBox.ForeColor = System.Drawing.Color.Black;
                }
            };
        }
    }
}
