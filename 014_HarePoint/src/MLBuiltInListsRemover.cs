/*
 * Deletes a fixed set of lists and libraries from a SharePoint site under elevated privileges and
 * reports each outcome in a message box. The constructor normalizes the site URL, and every list
 * path is appended to it. DeleteLists opens the site's web and calls PreDelete to strip lookup
 * fields from the related lists. It then deletes each entry of Lists in order, appending one line
 * per list to a shared log string that is shown at the end. IsSharePointConntectionOk can be
 * checked first to see whether the site opens at all.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.IO;
using System.Windows.Forms;

namespace LorvoDor
{
	/// <summary>
	/// Удаление встроенных в HelpDesk списков.
	/// </summary>
	public class MLBuiltInListsRemover
	{
		/// <summary>
		/// Lists whose lookup fields PreDelete removes before any deletion; all four also head the
		/// Lists array.
		/// </summary>
		private static string[] RelatedLists = {
													"Lists/HHDRequests",
													"Lists/HHDHiddenComments",
													"Lists/HHDRequestComments",
													"Lists/HHDRequestsState"
												};
		private static string[] Lists = {
											// HHD Built In and Workflow Lists
											"Lists/HHDRequests",
											"Lists/HHDHiddenComments",
											"Lists/HHDRequestComments",
											"Lists/HHDRequestsState",
											"Lists/HHDCategory",
											"Lists/HHDCompanyAccounts",
											"Lists/HHDContacts",
											"Lists/HHDContracts",
											"Lists/HHDEvents",
											"Lists/HHDIndustry",
											"Lists/HHDLevel",
											"Lists/HHDMode",
											"Lists/HHDPriority",
											"Lists/HHDProductType",
											"Lists/HHDSolutions",
											"Lists/HHDStatus",
											"Lists/HHDStatusType",
											"Lists/HHDSupportPlan",
											"Lists/HHDSupportServices",
											"Lists/HHDSupportType",
											"Lists/HHDTasks",
											"Lists/HHDTimeEntryType",
											"Lists/HHDTimeZone",
											"Lists/HHDSessions",
											"Lists/HHDProducts",
										
											// Wf1.x and Wf2.x Email Support
											"HHDInbox", // msg library
											"HHDOutbox", // msg library
											"Lists/HHDSendingStatus",
											"HHDSLASettings",	// doc library
											"HHDReports",		// doc library
											"Lists/HHDReplyTemplates",
											"Lists/HHDKnowledgebase", // wiki
											"Lists/HHDSignature",

											// Wf2.x Email Support Only
											"Lists/HHDInboxParserRules",
											"Lists/HHDHiddenReportGroups",
											"HHDUploadedImages" // library
										};

		private string siteUrl;

		/// <summary>
		/// Opens and immediately disposes the site and web; an exception of any kind gives false.
		/// </summary>
		public bool IsSharePointConntectionOk
		{
			get
			{
				bool isOk;
				try
				{
					SPSecurity.RunWithElevatedPrivileges(delegate()
					{
						using (SPSite mySite = new SPSite(siteUrl))
						{
							using (SPWeb myWeb = mySite.OpenWeb())
							{
							}
						}
					});
					isOk = true;
				}
				catch
				{
					isOk = false;
				}

				return isOk;
			}
		}

		/// <summary>
		/// Never cleared, so a second DeleteLists call shows the earlier lines as well.
		/// </summary>
		private string logString = "";

		public MLBuiltInListsRemover(string siteUrl)
		{
			// For example, a URL ending in two slashes keeps exactly one, so "Lists/HHDRequests"
			// appends directly.
			this.siteUrl = siteUrl.TrimEnd('/') + "/";
		}

		private void PreDelete(SPWeb web)
		{
			try
			{
				foreach (var listName in RelatedLists)
				{
					// If any related list is missing, the exception leaves the whole loop and the
					// remaining related lists are skipped.
					SPList list = web.GetList(siteUrl + listName);

					var lookupFields = new List<SPField>();
					foreach (SPField field in list.Fields)
					{
						if (field is SPFieldLookup)
							lookupFields.Add(field);
					}

					// A failure on one field is swallowed so the remaining lookup fields are still
					// tried.
					for (int i = 0; i < lookupFields.Count; i++)
					{
						try
						{
							lookupFields[i].Delete();
						}
						catch
						{}
					}
				}
			}
			catch (FileNotFoundException)
			{
				logString += "PreDelete: Lists not found" + Environment.NewLine;
			}
			catch (Exception ex)
			{
				logString += "PreDelete: Failed! " + ex.Message + Environment.NewLine;
			}
			finally
			{
				// Runs in every case, so this line is appended even after one of the failure lines
				// above.
				logString += "PreDelete: OK" + Environment.NewLine;
			}
		}

		public void DeleteLists()
		{
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (SPSite mySite = new SPSite(siteUrl))
				{
					using (SPWeb myWeb = mySite.OpenWeb())
					{
						// Runs on the same web before any list in Lists is deleted.
						PreDelete(myWeb);

						foreach (var listName in Lists)
						{
							// The try sits inside the loop, so a missing or failing list does not
							// stop the rest.
							try
							{
								SPList list = myWeb.GetList(siteUrl + listName);
								list.Delete();
								logString += listName + ": OK" + Environment.NewLine;
							}
							catch (FileNotFoundException)
							{
								logString += listName + ": List not found" + Environment.NewLine;
							}
							catch (Exception ex)
							{
								logString += listName + ": " + ex.Message + Environment.NewLine;
							}
						}
					}
				}

				// Shown inside the elevated delegate, after the site and web are disposed.
				MessageBox.Show(logString);
			});
		}
	}
}
