/*
 * Gathers facts about the installation and the SharePoint farm into a two-column attribute/value
 * table, and renders that table as a text report. The values come from the license status in
 * MLGlobalConfig, the file version of the assembly that defines MLGlobalConfig, the farm's server
 * list, and a PowerShell query for the web applications a solution is deployed to. Most lookups
 * run through TripleAttempting, which retries a failing lookup and returns an error message
 * instead of throwing, so the report can still be built when one source fails. The
 * PowerShell-based properties catch and log their own errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.SharePoint;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using Microsoft.SharePoint.Administration;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Data;

using HarePoint.SharePoint.HelpDesk.Licensing;
using HarePoint.SharePoint.HelpDesk.Deployment.ProductSettings;
using FenmeBex.Installer.Core;

namespace LorvoDor
{
	internal class MLHelpDeskInfo
	{
		static MLGlobalConfig localConfig = null;
		/// <summary>
		/// Fills the cached field from MLGlobalConfig.Local on the first read and returns the same
		/// instance on later reads.
		/// </summary>
		static MLGlobalConfig LocalConfig
		{
			get
			{
				if (localConfig == null)
					localConfig = MLGlobalConfig.Local;
				return localConfig;
			}
		}

		public static string LicenseStatus
		{
			get
			{
				return TripleAttempting(() =>
					{
						MLLicenseStatus status = MLGlobalConfig.Local.LicenseStatus;
						// A trial that is also registered reports as registered. A trial that is
						// not registered gets MaxTrialLeft formatted into the trial text. Anything
						// else is reported as unregistered.
						if (status.TrialOrRegistered)
							if (status.Registered)
								return CommonStrings.LicRegistered;
							else
								return String.Format(CommonStrings.LicTrial, status.MaxTrialLeft);
						else
							return CommonStrings.LicUnregistered;
					});
			}
		}

		public static string InstallVersion
		{
			get
			{
				return TripleAttempting(() =>
					{
						// The version comes from the file version resource of the assembly file on
						// disk, not from the assembly's own version attribute.
						string pth = typeof(MLGlobalConfig).Assembly.Location;
						var fileVersion = FileVersionInfo.GetVersionInfo(pth);
						return fileVersion.FileVersion;
					});
			}
		}
		
		public static string ServersCount
		{
			get
			{
				return TripleAttempting(delegate()
				{
					return SPFarm.Local.Servers.Count.ToString();
				});
			}
		}

		public static string Servers
		{
			get
			{
				return TripleAttempting(delegate(){
					var sb = new StringBuilder();

					foreach (SPServer server in SPFarm.Local.Servers)
					{
						sb.AppendFormat("{0};", server.Name);
					}
					// Drops the trailing separator, so servers A and B give "A;B;" and then "A;B".
					// A farm with no servers yields an empty string.
					if (sb.Length > 0)
						sb.Remove(sb.Length - 1, 1);

					return sb.ToString();
				});
			}
		}

		public static string WebAppsHHDDeployedToString
		{
			get
			{
				string result = "";
				try
				{
					using (Runspace runSpace = RunspaceFactory.CreateRunspace())
					{
						runSpace.Open();
						PSSnapInException exp;
						// Loads the SharePoint cmdlets into this runspace so that Get-SPSolution
						// resolves in the script below.
						runSpace.RunspaceConfiguration.AddPSSnapIn("Microsoft.Sharepoint.Powershell", out exp);

						using (Pipeline invoker = runSpace.CreatePipeline())
						{
							StringBuilder sBuilder = new StringBuilder();
							sBuilder.Append("Get-SPSolution -Identity d73b1df4-260e-4ff6-b143-e123d8b8f1a5 | Select DeployedWebApplications");
							invoker.Commands.AddScript(sBuilder.ToString());
							// Each output object carries the DeployedWebApplications property
							// picked out by the Select in the script.
							Collection<PSObject> outObj = invoker.Invoke();
							runSpace.Close();

							foreach (PSObject item in outObj)
							{
								var web = item.Properties["DeployedWebApplications"].Value as Collection<SPWebApplication>;
								foreach (var webApp in web)
								{
									// Every entry ends with ", ", so two applications give "A
									// (uri), B (uri), " with the final separator kept.
									if (webApp is SPAdministrationWebApplication)
										result += "Central Administration (" + webApp.GetResponseUri(SPUrlZone.Default) + "), ";
									else
										result += webApp.Name + " (" + webApp.GetResponseUri(SPUrlZone.Default) + "), ";
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					Log.WriteException("GetWebAppsHHDDeployedTo", ex);
					// On failure the table cell shows this message instead of a partial list.
					result = "Error! See HelpDeskUtil.log for details";
				}

				return result;
			}
		}

		public static Collection<SPWebApplication> WebAppsHHDDeployedToCollection
		{
			get
			{
				try
				{
					using (Runspace runSpace = RunspaceFactory.CreateRunspace())
					{
						runSpace.Open();
						PSSnapInException exp;
						runSpace.RunspaceConfiguration.AddPSSnapIn("Microsoft.Sharepoint.Powershell", out exp);

						using (Pipeline invoker = runSpace.CreatePipeline())
						{
							StringBuilder sBuilder = new StringBuilder();
							sBuilder.Append("Get-SPSolution -Identity d73b1df4-260e-4ff6-b143-e123d8b8f1a5 | Select DeployedWebApplications");
							invoker.Commands.AddScript(sBuilder.ToString());
							Collection<PSObject> outObj = invoker.Invoke();
							runSpace.Close();

							foreach (PSObject item in outObj)
							{
								var web = item.Properties["DeployedWebApplications"].Value as Collection<SPWebApplication>;
								// Takes the collection from the first output object. If the script
								// returns nothing, control falls through to the empty collection
								// below.
								return web;
							}
						}
					}
				}
				catch (Exception ex)
				{
					Log.WriteException("GetWebAppsHHDDeployedToCollection", ex);
				}

				// Callers get an empty collection rather than null when there is no output or an
				// exception was caught.
				return new Collection<SPWebApplication>();
			}
		}
		
		public static string ReportOverallInformation()
		{
			StringBuilder report = new StringBuilder();

			report.AppendFormat("{0}:{1}", "General information", Environment.NewLine);

			report.Append(Helper.DataTableToFormattedString(GetInfoDataTable()));

			return report.ToString();
		}

		public static DataTable GetInfoDataTable()
		{
			DataTable dt = new DataTable("OverallInfo");
			dt.Columns.Add(CommonStrings.GnrlInfTblAttribute);
			dt.Columns.Add(CommonStrings.GnrlInfTblValue);

			var dr = dt.NewRow();
			dr[CommonStrings.GnrlInfTblAttribute] = CommonStrings.GnrlInfInstallVersion;
			dr[CommonStrings.GnrlInfTblValue] = InstallVersion;
			dt.Rows.Add(dr);

			// DataRowCollection.Add fills the columns in order, so the attribute goes into the
			// first column and the value into the second.
			dt.Rows.Add(CommonStrings.GnrlInfDeployedTo, WebAppsHHDDeployedToString);
			dt.Rows.Add(CommonStrings.GnrlInfServerCount, ServersCount);
			dt.Rows.Add(CommonStrings.GnrlInfServers, Servers);
			dt.Rows.Add(CommonStrings.GnrlInfLicStatus, LicenseStatus);

			return dt;
		}

		static string TripleAttempting(Func<string> func)
		{
			string result = string.Empty;
			// If the first call throws and the second succeeds, the second call's value is
			// returned. If all three calls throw, the third exception's message is returned.
			for (int i = 0; i < 3; i++)
			{
				try
				{
					return func.Invoke();
				}
				catch (Exception ex)
				{
					Log.WriteException("TripleAttempting ex:", ex);
					result = ex.Message;
				}
			}
			return result;
		}
	}
}
