using System;
using System.Drawing;
using System.Windows.Forms;

namespace LorvoDor
{
    /// <summary>
    /// The HelpDesk utility's main window: a tab for each of its jobs.
    /// </summary>
    public class MainForm : Form
    {
        private readonly TextBox report = new TextBox { Name = "reportTextBox", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font(FontFamily.GenericMonospace, 9), Dock = DockStyle.Fill };
        private readonly TextBox listsUrl = new TextBox { Name = "listsUrlTextBox", Width = 400, Text = "http://localhost/" };
        private readonly MLResModifications resModifications;

        public MainForm()
        {
            Text = InterfaceStrings.MainFormTitle;
            Size = new Size(1000, 700);

            Button generalInfo = new Button { Name = "generalInfoBtn", Text = InterfaceStrings.GeneralInfoTb, AutoSize = true };
            generalInfo.Click += (sender, e) => report.Text = MLHelpDeskInfo.ReportOverallInformation();
            Button installationCheck = new Button { Name = "installationCheckBtn", Text = InterfaceStrings.InstallationCheckBtn, AutoSize = true };
            installationCheck.Click += (sender, e) => report.Text = MLInstallationChecker.ReportInstallationCheck();
            Panel reportButtons = Row(generalInfo, installationCheck);
            TabPage reportsPage = Page("reportsTab", InterfaceStrings.InstallationTb, report, reportButtons);

            DataGridView grid = new DataGridView { Name = "resourcesDataGrid", Dock = DockStyle.Fill, AllowUserToAddRows = false };
            TextBox urlTextBox = new TextBox { Name = "urlTextBox", Width = 300 };
            TextBox searchTextBox = new TextBox { Name = "searchTextBox", Width = 200 };
            RadioButton[] deployTo = { new RadioButton { Name = "radioButton1", Text = "Global", Checked = true, AutoSize = true }, new RadioButton { Name = "radioButton2", Text = "Site", AutoSize = true }, new RadioButton { Name = "radioButton3", Text = "Web", AutoSize = true } };
            Panel resourceButtons = Row(
                new Button { Name = "newBtn", Text = "New", AutoSize = true },
                new Button { Name = "changeBtn", Text = "Change", AutoSize = true },
                new Button { Name = "retractAllRes", Text = "Retract all", AutoSize = true },
                new ComboBox { Name = "commonBox", Width = 250, DropDownStyle = ComboBoxStyle.DropDownList },
                new Button { Name = "okBtn", Text = "OK", AutoSize = true },
                new Button { Name = "cancelBtn1", Text = "Cancel", AutoSize = true });
            Panel deployButtons = Row(deployTo[0], deployTo[1], deployTo[2], urlTextBox, searchTextBox, new Label { Name = "changeLabel", AutoSize = true },
                new Button { Name = "deployRes", Text = "Deploy", AutoSize = true },
                new Button { Name = "deleteBtn", Text = "Delete", AutoSize = true },
                new Button { Name = "cancelBtn2", Text = "Cancel", AutoSize = true });
            TabPage resourcesPage = Page("resourcesTab", "Localization", grid, deployButtons, resourceButtons);

            Button deleteLists = new Button { Name = "deleteListsBtn", Text = "Delete HelpDesk lists", AutoSize = true };
            deleteLists.Click += (sender, e) => DeleteLists();
            Button repairResources = new Button { Name = "repairResourcesBtn", Text = InterfaceStrings.btnRepairResources, AutoSize = true };
            repairResources.Click += (sender, e) => Helper.RunCopyAppBinContent();
            Button reinstallFeature = new Button { Name = "reinstallFeatureBtn", Text = InterfaceStrings.btnReinstallFeature, AutoSize = true };
            reinstallFeature.Click += (sender, e) => Helper.RunReinstallFeature();
            TabPage repairPage = Page("repairTab", "Repair", Row(repairResources, reinstallFeature), Row(listsUrl, deleteLists));

            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.AddRange(new[] { reportsPage, resourcesPage, repairPage });
            Controls.Add(tabs);

            resModifications = new MLResModifications(this);
            this.FindControl("newBtn").Click += (sender, e) => resModifications.NewClick();
            this.FindControl("changeBtn").Click += (sender, e) => resModifications.ChangeClick();
            this.FindControl("retractAllRes").Click += (sender, e) => resModifications.RetractAll();
            this.FindControl("okBtn").Click += (sender, e) => resModifications.OkClick();
            this.FindControl("cancelBtn1").Click += (sender, e) => resModifications.CancelClick();
            this.FindControl("cancelBtn2").Click += (sender, e) => resModifications.CancelClick();
            this.FindControl("deployRes").Click += (sender, e) => resModifications.Deploy();
            this.FindControl("deleteBtn").Click += (sender, e) => resModifications.DeleteClick();
            searchTextBox.TextChanged += (sender, e) => resModifications.SearchClick();
            foreach (RadioButton radio in deployTo)
            {
                radio.CheckedChanged += (sender, e) => resModifications.RadioButtonsChange();
            }

            grid.CellEndEdit += (sender, e) =>
            {
                if (e.ColumnIndex == 1)
                {
                    resModifications.DataGridCellChanged((string)grid.Rows[e.RowIndex].Cells[0].Value, (string)grid.Rows[e.RowIndex].Cells[1].Value);
                }
            };
            urlTextBox.Init(MLResModificatonsHelpers.UrlTip);
            searchTextBox.Init(MLResModificatonsHelpers.SearchTip);
            resModifications.CancelClick();
            resModifications.RadioButtonsChange();
        }

        private void DeleteLists()
        {
            MLBuiltInListsRemover remover = new MLBuiltInListsRemover(listsUrl.Text);
            if (!remover.IsSharePointConntectionOk)
            {
                MessageBox.Show(InterfaceStrings.SharepointErrorMsg, InterfaceStrings.MainFormTitle);
                return;
            }

            remover.DeleteLists();
        }

        private static Panel Row(params Control[] controls)
        {
            FlowLayoutPanel row = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            row.Controls.AddRange(controls);
            return row;
        }

        private static TabPage Page(string name, string text, params Control[] controls)
        {
            TabPage page = new TabPage(text) { Name = name };
            page.Controls.AddRange(controls);
            return page;
        }
    }
}
