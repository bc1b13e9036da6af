using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Text;
using FenmeBex.Installer.Core;


namespace LorvoDor
{
    static class Helper
    {
        /// <summary>
        /// Formats a DataTable as a padded text table.
        /// </summary>
        public static string DataTableToFormattedString(DataTable dt)
        {


            StringBuilder sb = new StringBuilder();

            //Set The Each Column to it's maximum length so we know how much to pad each colum with.
            List<int> maxLength = new List<int>();
            dt.Columns.Cast<DataColumn>().All((DataColumn col) =>
            {
                int columnMaxLength = col.ColumnName.Length;
                int valueMaxLength = 0;

                if (dt.Rows.Count > 0)
                    valueMaxLength = dt.Rows.Cast<DataRow>().Max((DataRow row) => row[col].ToString().Length);

                if (columnMaxLength > valueMaxLength) valueMaxLength = columnMaxLength;

                maxLength.Add(valueMaxLength);
                return true;
            });


            //Creates the Header with correct padding.
            StringBuilder headerRowLine = new StringBuilder();
            StringBuilder header = new StringBuilder();
            for (int i = 0; i < maxLength.Count; i++)
            {
                header.AppendFormat("{0} |", dt.Columns[i].ToString().PadRight(maxLength[i]));
                headerRowLine.AppendFormat("{0}|", "".PadRight(maxLength[i] + 1, '_'));
            }



            sb.AppendFormat("{1}{2}{0}", header, headerRowLine.ToString().Replace('|', '_'), Environment.NewLine);
            sb.AppendFormat("{0}{1}{0}", Environment.NewLine, headerRowLine);



            //Creates the Row with correct padding.
            foreach (DataRow dr in dt.Rows)
            {

                for (int i = 0; i < maxLength.Count; i++)
                    sb.AppendFormat("{0} |", dr[i].ToString().PadRight(maxLength[i]));

                sb.Append(Environment.NewLine);
            }

            //Adds a closing line after the last row.
            sb.AppendFormat("{0}{1}", headerRowLine, Environment.NewLine);

            return sb.ToString();
            
        }


        public static void AutoresizeDataGridView(DataGridView dgv)
        {
            if (dgv.ColumnCount == 0) return;
            
            foreach (DataGridViewColumn column in dgv.Columns)
            {
                column.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            }

            dgv.Columns[dgv.ColumnCount-1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; 

        }

        internal static void RunCopyAppBinContent()
        {
            try
            {
                using (var runspace = RunspaceFactory.CreateRunspace())
                {
                    runspace.Open();
                    PSSnapInException warning;
                    runspace.RunspaceConfiguration.AddPSSnapIn("Microsoft.Sharepoint.Powershell", out warning);
                    using (System.Management.Automation.Runspaces.Pipeline pipeline = runspace.CreatePipeline())
                    {
                        // Add Scripts
                        pipeline.Commands.AddScript("stsadm -o copyappbincontent");
                        pipeline.Invoke();
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException("CopyAppBinContent failed", e);
                MessageBox.Show("Error executing copyappbincontent command. See HelpDeskUtil.log for details. Try to run <stsadm -o copyappbincontent> manually in SharePoint Management Shell on each WFE server.", InterfaceStrings.MainFormTitle);
            }

        }

        internal static void RunReinstallFeature()
        {
            try
            {
                using (var runspace = RunspaceFactory.CreateRunspace())
                {
                    runspace.Open();
                    PSSnapInException warning;
                    runspace.RunspaceConfiguration.AddPSSnapIn("Microsoft.Sharepoint.Powershell", out warning);
                    using (System.Management.Automation.Runspaces.Pipeline pipeline = runspace.CreatePipeline())
                    {
                        // Add Scripts
                        pipeline.Commands.AddScript("Uninstall-SPFeature -Identity HarePointHelpDesk_HarePointHelpDesk -Confirm:$false -force");
                        pipeline.Commands.AddScript("Install-SPFeature -path HarePointHelpDesk_HarePointHelpDesk");
                        pipeline.Invoke();
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException("Reinstall feature failed", e);
                MessageBox.Show("Error executing copyappbincontent command. See HelpDeskUtil.log for details. Try to run <stsadm -o copyappbincontent> manually in SharePoint Management Shell on each WFE server.", InterfaceStrings.MainFormTitle);
            }

        }
    }
}
