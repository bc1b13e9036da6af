/*
 * Serves the AJAX cascading drop-downs of a workflow monitoring page: each web method parses the
 * category values the client sends (keys such as WebApp, SiteCol, Web, WFL and WFLPost) and
 * returns name/value pairs for the next level. The filtered chain GetWebApp, GetSiteCol, GetWeb,
 * GetWFL, GetWFLPost and GetAssoc hides items listed in the saved settings' Exclude table and
 * reads webs from a stored Web table. Its last steps take list IDs and workflow names from three
 * report lists on the first site collection of Central Administration, merged into a table built
 * by CreateDBData. The GetAll methods enumerate the farm directly with no exclusions, and further
 * methods serve the local time, the date pattern and a GUID-keyed job's progress and stop flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.Script.Services;
using AjaxControlToolkit;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Data;
using System.Collections.Specialized;
using System.Data.SqlClient;

namespace HarePoint.WorkflowMonitor
{

	/// <summary>
	/// ScriptService lets client script call these methods, which the cascading drop-down extender
	/// needs in order to fetch each level.
	/// </summary>
	[WebService(Namespace = "http://tempuri.org/harepoint")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[ScriptService]
	public class CascadingDropDownService : System.Web.Services.WebService
	{
		public CascadingDropDownService()
		{
		}

		/// <summary>
		/// Lists every web application in the farm and then Central Administration, skipping any
		/// whose Id string is found in the Exclude table. DataRowCollection.Contains looks rows up
		/// by primary key, so that table must have one defined, holding ids as strings.
		/// </summary>
		[WebMethod]
		public CascadingDropDownNameValue[] GetWebApp(string knownCategoryValues, string category)
		{
			string webAppName;
			string webAppId;
			// Saved settings are reloaded on every call, so a change to the exclusions shows up on
			// the next request without a restart.
			PropertyCollection propColl = (new PropertyCollection()).GetSaveProperty();
			DataSet ds = propColl.FilterDataJob;
			SPWebApplicationCollection webApps = SPFarm.Local.Services.GetValue<SPWebService>().WebApplications;
			var CA = SPAdministrationWebApplication.Local;
			List<SPWebApplication> allWebapps = new List<SPWebApplication>();
			allWebapps.AddRange(webApps);
			List<CascadingDropDownNameValue> values = new List<CascadingDropDownNameValue>();
			// The collection and the Central Administration object are obtained before elevation;
			// only the enumeration and exclusion checks run elevated.
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				foreach (SPWebApplication spWebApp in webApps) {
					if (! ds.Tables["Exclude"].Rows.Contains(spWebApp.Id.ToString()))
					{
						webAppName = spWebApp.DisplayName;
						webAppId = spWebApp.Id.ToString();
						values.Add(new CascadingDropDownNameValue(webAppName, webAppId));
					}
				}
				// Central Administration is handled after the loop, so when it is not excluded it
				// is always the last entry.
				webAppName = CA.DisplayName;
				webAppId = CA.Id.ToString();
				if (! ds.Tables["Exclude"].Rows.Contains(CA.Id.ToString()))
				{ 
					values.Add(new CascadingDropDownNameValue(webAppName, webAppId));
				}
			});
			return values.ToArray();
		}

		/// <summary>
		/// Returns null until the client has a WebApp value, which leaves the dependent list empty.
		/// A value that is not a GUID makes the Guid constructor throw a FormatException.
		/// </summary>
		[WebMethod]
		public CascadingDropDownNameValue[] GetSiteCol(string knownCategoryValues, string category)
		{
			PropertyCollection propColl = (new PropertyCollection()).GetSaveProperty();
			DataSet ds = propColl.FilterDataJob;

			// The toolkit parses the "Category:value;" pairs of the already-chosen drop-downs into
			// a dictionary keyed by category name.
			StringDictionary kv = CascadingDropDown.ParseKnownCategoryValuesString(knownCategoryValues);
			string webAppId;

			if (kv.ContainsKey("WebApp"))
			{
				webAppId = kv["WebApp"];
			} else {
				return null;
			}

			SPFarm farm = SPFarm.Local;
			SPWebService svc = farm.Services.GetValue<SPWebService>();
			SPWebApplicationCollection webApps = svc.WebApplications;
			SPWebApplication webApp = webApps[new Guid(webAppId)];
            SPSiteCollection siteCols = webApp.Sites;

			List<CascadingDropDownNameValue> values = new List<CascadingDropDownNameValue>();
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				foreach (SPSite tempSiteCol in siteCols)
				{
					// Each SPSite yielded by the enumeration is disposed right after its Url and
					// ID are read.
					using (tempSiteCol)
					{
						if (! ds.Tables["Exclude"].Rows.Contains(tempSiteCol.ID.ToString()))
						{
							values.Add(new CascadingDropDownNameValue(tempSiteCol.Url, tempSiteCol.ID.ToString()));
						}
					}
				}
			});
			return values.ToArray();
		}

		/// <summary>
		/// Webs come from the saved Web table rather than from SharePoint, so only webs recorded
		/// there are offered.
		/// </summary>
		[WebMethod]
		public CascadingDropDownNameValue[] GetWeb(string knownCategoryValues, string category)
		{
			PropertyCollection propColl = (new PropertyCollection()).GetSaveProperty();
			StringDictionary kv = CascadingDropDown.ParseKnownCategoryValuesString(knownCategoryValues);
			string siteColId;

			if (kv.ContainsKey("SiteCol"))
			{
				siteColId = kv["SiteCol"];
			} else {
				return null;
			}
			var ds = propColl.FilterDataJob;
			// This is a substring test, not equality: a selected id "abc" matches a SiteColId of
			// "abc" and also any longer value containing it.
			var dt = ds.Tables["Web"].AsEnumerable().Where(item => item.Field<string>("SiteColId").Contains(siteColId));
			List<CascadingDropDownNameValue> values = new List<CascadingDropDownNameValue>();
			foreach (DataRow r in dt)
			{
				values.Add(new CascadingDropDownNameValue((string)r["WebName"], (string)r["WebId"]));
			}
			return values.ToArray();
		}

		/// <summary>
		/// Once a Web is chosen, this offers two fixed kinds, "1" for list workflows and "2" for
		/// site workflows; the Web value is only checked for presence. GetWFLPost and GetAssoc
		/// branch on these codes.
		/// </summary>
		[WebMethod]
		public CascadingDropDownNameValue[] GetWFL(string knownCategoryValues, string category)
		{
			StringDictionary kv = CascadingDropDown.ParseKnownCategoryValuesString(knownCategoryValues);
			string webAppId;

			if (kv.ContainsKey("Web"))
			{
				webAppId = kv["Web"];
			} else {
				return null;
			}

			List<CascadingDropDownNameValue> values = new List<CascadingDropDownNameValue>();
			{
				values.Add(new CascadingDropDownNameValue("List workflow", "1"));
				values.Add(new CascadingDropDownNameValue("Site workflow", "2"));
			}

			return values.ToArray();
		}

		/// <summary>
		/// For kind "1", lists the lists of the chosen web that appear in the report data. Any
		/// other kind leaves the result empty, so null is returned. SiteCol and Web are read
		/// unchecked; a missing key yields null from the StringDictionary and the Guid constructor
		/// throws.
		/// </summary>
		[WebMethod]
		public CascadingDropDownNameValue[] GetWFLPost(string knownCategoryValues, string category)
		{
			StringDictionary kv = CascadingDropDown.ParseKnownCategoryValuesString(knownCategoryValues);
			string webAppId;

			if (kv.ContainsKey("WFL"))
			{
				webAppId = kv["WFL"];
			} else {
				return null;
			}
			List<CascadingDropDownNameValue> values = new List<CascadingDropDownNameValue>();
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				if (webAppId == "1")
				{
					using (SPSite tempSiteCol = new SPSite(new Guid(kv["SiteCol"])))
					{
						using (SPWeb tempWeb = tempSiteCol.AllWebs[new Guid(kv["Web"])])
						{
							SPList reportList;
							SPList reportListH;
							SPList reportListD;
							// Report rows from all three lists are merged into one table keyed on
							// Time and IDa, so a row with a key already present is merged into the
							// existing row rather than added twice.
							DataTable dt = CreateDBData();
							// The report lists live on the root web of the first site collection
							// of Central Administration; the ItemCount guards skip lists without
							// items.
							using (SPSite site = SPAdministrationWebApplication.Local.Sites[0])
							{
								reportList = WebHelper.GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Minutely");
								reportListH = WebHelper.GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Hourly");
								reportListD = WebHelper.GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Daily");
								if (reportList.ItemCount>0)
									dt.Merge(reportList.Items.GetDataTable());
								if (reportListH.ItemCount>0)
									dt.Merge(reportListH.Items.GetDataTable());
								if (reportListD.ItemCount>0)
									dt.Merge(reportListD.Items.GetDataTable());
							}
							var rows = dt.AsEnumerable();
							// String.Equals is ordinal, and Guid.ToString gives lowercase
							// hyphenated text, so stored WebId values must use that same form to
							// match.
							var filteredRows = rows.Where(record => string.Equals(record.Field<string>("WebId"), tempWeb.ID.ToString()));
							// Rows with the empty-GUID ListID are dropped here (GetAssoc treats
							// those as site workflows), and Distinct yields each list once however
							// many report rows it has.
							var selectedRow = filteredRows.Where(record => record.Field<string>("ListID") != Guid.Empty.ToString()).Select(
								record => record.Field<string>("ListID")).Distinct();
							foreach (var selectListId in selectedRow.ToArray())
							{
								// A list id from the reports that no longer exists in the web is
								// skipped, so deleted lists do not appear.
								SPList tmpList = tempWeb.Lists.Cast<SPList>().FirstOrDefault(l => l.ID == new Guid(selectListId));
								if (tmpList != null)
								{
									values.Add(new CascadingDropDownNameValue(tmpList.Title, selectListId));
								}
							}
						}
					}
				}

			});

			// An empty result is sent as null rather than an empty array.
			if (values.Count > 0)
			{
				return values.ToArray();
			} else {
				return null;
			}
		}
		/// <summary>
		/// Returns workflow names, either for the chosen list (kind "1") or for the site workflows
		/// of the chosen web (kind "2"). wflId starts as " " so that neither branch runs when WFL
		/// is missing, and the method then returns null.
		/// </summary>
		[WebMethod]
		public CascadingDropDownNameValue[] GetAssoc(string knownCategoryValues, string category)
		{
			List<CascadingDropDownNameValue> values = new List<CascadingDropDownNameValue>();

			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				StringDictionary kv = CascadingDropDown.ParseKnownCategoryValuesString(knownCategoryValues);
				var wflId = " ";
				if (kv.ContainsKey("WFL"))
				{
					wflId = kv["WFL"];
				}
				if (wflId == "1")
				{
					SPList reportList;
					SPList reportListH;
					SPList reportListD;
					DataTable dt = CreateDBData();
					using (SPSite site = SPAdministrationWebApplication.Local.Sites[0])
					{
						reportList = WebHelper.GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Minutely");
						reportListH = WebHelper.GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Hourly");
						reportListD = WebHelper.GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Daily");
						if (reportList.ItemCount > 0)
							dt.Merge(reportList.Items.GetDataTable());
						if (reportListH.ItemCount > 0)
							dt.Merge(reportListH.Items.GetDataTable());
						if (reportListD.ItemCount > 0)
							dt.Merge(reportListD.Items.GetDataTable());
					}
					// Name and value are both the workflow name passed through
					// WebHelper.WithoutVersion; anonymous types compare by value, so Distinct
					// keeps one entry per stripped name. If WFLPost is absent, the lookup gives
					// null, no row matches and null is returned.
					var assoc = dt.AsEnumerable().Where(item => item.Field<string>("ListID") == kv["WFLPost"]).Select(item => new { AssocName = WebHelper.WithoutVersion(item.Field<string>("WFName")), AssocId = WebHelper.WithoutVersion(item.Field<string>("WFName")) }).Distinct();
					foreach (var asocv in assoc)
					{
						values.Add(new CascadingDropDownNameValue(asocv.AssocName, asocv.AssocId));
					}
				}
				if (wflId == "2")
				{
					using (SPSite tempSiteCol = new SPSite(new Guid(kv["SiteCol"])))
					{
						using (SPWeb tempWeb = tempSiteCol.AllWebs[new Guid(kv["Web"])])
						{
							SPList reportList;
							SPList reportListH;
							SPList reportListD;
							DataTable dt = CreateDBData();
							using (SPSite site = SPAdministrationWebApplication.Local.Sites[0])
							{
								reportList = WebHelper.GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Minutely");
								reportListH = WebHelper.GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Hourly");
								reportListD = WebHelper.GetReportList(site.RootWeb, "HarePoint_WorkflowMonitor_Graph_Daily");
								if (reportList.ItemCount > 0)
									dt.Merge(reportList.Items.GetDataTable());
								if (reportListH.ItemCount > 0)
									dt.Merge(reportListH.Items.GetDataTable());
								if (reportListD.ItemCount > 0)
									dt.Merge(reportListD.Items.GetDataTable());
							}
							// DataRow column lookup by name ignores case, so "WebID" here reaches
							// the same column as "WebId" above. Site workflows are the rows for
							// this web whose ListID is the empty-GUID string.
							var assoc = dt.AsEnumerable().Where(item => ((item.Field<string>("WebID") == kv["Web"]) && (item.Field<string>("ListID") == Guid.Empty.ToString()))).Select(item => new { AssocName = WebHelper.WithoutVersion(item.Field<string>("WFName")), AssocId = WebHelper.WithoutVersion(item.Field<string>("WFName")) }).Distinct();
							foreach (var asocv in assoc)
							{
								values.Add(new CascadingDropDownNameValue(asocv.AssocName, asocv.AssocId));
							}
							
						}
					}
				}

			});

			if (values.Count > 0)
			{
				return values.ToArray();
			}
			else
			{
				return null;
			}
		}




		/// <summary>
		/// Like GetWebApp but with no exclusion check and no elevation; Central Administration is
		/// again appended last.
		/// </summary>
		[WebMethod]
		public CascadingDropDownNameValue[] GetAllWebApp(string knownCategoryValues, string category)
		{
			SPWebApplicationCollection webApps = SPFarm.Local.Services.GetValue<SPWebService>().WebApplications;
			var CA = SPAdministrationWebApplication.Local;
			List<SPWebApplication> allWebapps = new List<SPWebApplication>();
			allWebapps.AddRange(webApps);
			List<CascadingDropDownNameValue> values = new List<CascadingDropDownNameValue>();
			string webAppApp;
			string webAppId;
			foreach (SPWebApplication spWebApp in webApps)
			{
				webAppApp = spWebApp.DisplayName;
				webAppId = spWebApp.Id.ToString();
				values.Add(new CascadingDropDownNameValue(webAppApp, webAppId));
			}
			webAppApp = CA.DisplayName;
			webAppId = CA.Id.ToString();
			values.Add(new CascadingDropDownNameValue(webAppApp, webAppId));
			return values.ToArray();
		}

		/// <summary>
		/// Lists every site collection of the chosen web application, ignoring exclusions; returns
		/// null while no WebApp is chosen.
		/// </summary>
		[WebMethod]
        public CascadingDropDownNameValue[] GetAllSiteCol(string knownCategoryValues, string category)
		{
			StringDictionary kv = CascadingDropDown.ParseKnownCategoryValuesString(knownCategoryValues);
			string webAppId;
			if (kv.ContainsKey("WebApp"))
			{
				webAppId = kv["WebApp"];
			}
			else
			{
				return null;
			}
			SPFarm farm = SPFarm.Local;
			SPWebService svc = farm.Services.GetValue<SPWebService>();
			SPWebApplicationCollection webApps = svc.WebApplications;
			SPWebApplication webApp = webApps[new Guid(webAppId)];
			SPSiteCollection siteCols = webApp.Sites;

			List<CascadingDropDownNameValue> values = new List<CascadingDropDownNameValue>();
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				foreach (SPSite tempSiteCol in siteCols)
				{
					using (tempSiteCol)
					{
						{
							values.Add(new CascadingDropDownNameValue(tempSiteCol.Url, tempSiteCol.ID.ToString()));
						}
					}
				}
			});
			return values.ToArray();
		}

		/// <summary>
		/// Opens the chosen site collection by id under elevation and offers every web from AllWebs
		/// by title, disposing each SPWeb after use.
		/// </summary>
		[WebMethod]
        public CascadingDropDownNameValue[] GetAllWeb(string knownCategoryValues, string category)
		{
			StringDictionary kv = CascadingDropDown.ParseKnownCategoryValuesString(knownCategoryValues);
			string siteId;

			if (kv.ContainsKey("SiteCol"))
			{
				siteId = kv["SiteCol"];
			} else {
				return null;
			}
			List<CascadingDropDownNameValue> values = new List<CascadingDropDownNameValue>();
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (SPSite site = new SPSite(new Guid(siteId)))
				{
					SPWebCollection webs = site.AllWebs;
					foreach (SPWeb item in webs)
					{
						using (item)
						{
							values.Add(new CascadingDropDownNameValue(item.Title, item.ID.ToString()));
						}
					}
				}
			});

			return values.ToArray();
		}

		/// <summary>
		/// Needs both SiteCol and Web and returns null if either is missing; webAppId holds the
		/// SiteCol value here. Every list of the web is offered, with no filtering.
		/// </summary>
		[WebMethod]
        public CascadingDropDownNameValue[] GetAllList(string knownCategoryValues, string category)
		{
			StringDictionary kv = CascadingDropDown.ParseKnownCategoryValuesString(knownCategoryValues);
			var webAppId = " ";
			string webId;

			if (kv.ContainsKey("SiteCol"))
			{
				webAppId = kv["SiteCol"];
				if (kv.ContainsKey("Web"))
				{
					webId = kv["Web"];
				} else {
					return null;
				}
			} else {
				return null;
			}

			List<CascadingDropDownNameValue> values = new List<CascadingDropDownNameValue>();
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (SPSite tempSiteCol = new SPSite(new Guid(webAppId)))
				{
					using (SPWeb tempWeb = tempSiteCol.AllWebs[new Guid(webId)])
					{
						SPListCollection lists = tempWeb.Lists;
						foreach (SPList item in lists)
						{
							values.Add(new CascadingDropDownNameValue(item.Title, item.ID.ToString()));
						}
					}
				}
			});

			return values.ToArray();
		}

		/// <summary>
		/// Builds the empty schema that report list data is merged into. The composite key of Time
		/// and IDa is what lets Merge match rows, and the counter columns are doubles.
		/// </summary>
		private DataTable CreateDBData()
		{
			DataTable dt = new DataTable();
			dt.Columns.Add("Time", typeof(DateTime));
			dt.Columns.Add("IDa");
			dt.Columns.Add("WFName");
			dt.Columns.Add("ListID");
			dt.Columns.Add("WebID");
			dt.Columns.Add("SiteColID");
			dt.Columns.Add("WebAppID");
			dt.Columns.Add("ErrorOccurred", typeof(double));
			dt.Columns.Add("Canceled", typeof(double));
			dt.Columns.Add("Completed", typeof(double));
			dt.Columns.Add("Total", typeof(double));

			dt.PrimaryKey = new DataColumn[] { dt.Columns["Time"], dt.Columns["IDa"] };
			return dt;
		}

		/// <summary>
		/// Returns the current time in the configured SharePoint time zone as milliseconds since
		/// 1970-01-01, as text. Both dates are marked Local, so the subtraction is a plain tick
		/// difference: a local time of 1970-01-02 00:00 would give "86400000".
		/// </summary>
		[WebMethod]
		public string GetLocalTimeTZ()
		{
			PropertyCollectionConst propColl = (new PropertyCollectionConst()).GetSaveProperty();

			SPTimeZone timeZone = propColl.TimeZone;
			var d = DateTime.UtcNow;
			var d1 = new DateTime(1970, 1, 1, 0, 0, 0);

			var di = timeZone.UTCToLocalTime(d);
			di = DateTime.SpecifyKind(di, DateTimeKind.Local);
			d1 = DateTime.SpecifyKind(d1, DateTimeKind.Local);
			return di.Subtract(d1).TotalMilliseconds.ToString();
		}

		/// <summary>
		/// Uses the locale of the root web of the first Central Administration site collection, for
		/// example "M/d/yyyy" for en-US.
		/// </summary>
		[WebMethod]
		public string GetLocalDatePattern()
		{
			using (SPSite site = SPAdministrationWebApplication.Local.Sites[0])
			{
				return site.RootWeb.Locale.DateTimeFormat.ShortDatePattern;
			}
		}

		/// <summary>
		/// Looks up the template's config file under elevation and applies the status to it;
		/// returns false when no file is found.
		/// </summary>
		bool ActivitiesDetailEnable(Microsoft.SharePoint.Workflow.SPWorkflowTemplate wf, SPWeb web, bool status)
		{
			bool good = false;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPFile file = null;
				if (TryFindTemplateFolder(wf, web, out file))
				{
					good = ActivitiesDetailEnable(wf, web, status, file);
				}
			});
			return good;
		}

		/// <summary>
		/// Writes status ("True" or "False") to the ShowPreview attribute of each Template child of
		/// the config root, saves the file, then sets the same value on the template. Any exception
		/// is swallowed and gives false.
		/// </summary>
		bool ActivitiesDetailEnable(Microsoft.SharePoint.Workflow.SPWorkflowTemplate wf, SPWeb web, bool status, SPFile file)
		{
			var list = web.Lists["Workflows"];
			bool result = false;
			// Versioning on the Workflows list is switched off during the save so the write adds
			// no new file version. Both settings are put back in finally, even on failure.
			var prevAllowUnsafeUpdates = web.AllowUnsafeUpdates;
			var prevVersioning = list.EnableVersioning;
			try
			{
				web.AllowUnsafeUpdates = true;
				web.Update();
				list.EnableVersioning = false;
				list.Update();
				if (file != null)
				{
					System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
					doc.LoadXml(System.Text.Encoding.UTF8.GetString(file.OpenBinary()));
					foreach (System.Xml.XmlNode node in doc.DocumentElement.ChildNodes)
					{
						if (node.Name == "Template")
						{
							System.Xml.XmlAttribute tmpAttr;
							if (node.Attributes["ShowPreview"] != null)
							{
								tmpAttr = node.Attributes["ShowPreview"];
							}
							else
							{
								tmpAttr = doc.CreateAttribute("ShowPreview");
								node.Attributes.Append(tmpAttr);
							}
							tmpAttr.Value = status.ToString();
						}
					}
					file.SaveBinary(System.Text.Encoding.UTF8.GetBytes(doc.InnerXml));

					// The ShowPreview property is written while IsPrivateTemplate is false, and
					// its original value is restored afterwards.
					bool saved = GetPrivatePropertyValue<bool>(wf, "IsPrivateTemplate");
					SetPrivatePropertyValue<bool>(wf, "IsPrivateTemplate", false);
					wf["ShowPreview"] = status.ToString();
					SetPrivatePropertyValue<bool>(wf, "IsPrivateTemplate", saved);
					result = true;
				}
			}
			catch { }
			finally
			{
				list.EnableVersioning = prevVersioning;
				list.Update();
				web.AllowUnsafeUpdates = prevAllowUnsafeUpdates;
				web.Update();
			}

			return result;
		}

		/// <summary>
		/// Sets a property by reflection, public or not. The existence check only sees members
		/// reachable from the runtime type, and a missing name throws ArgumentOutOfRangeException
		/// before any set is tried.
		/// </summary>
		private void SetPrivatePropertyValue<T>(object obj, string propName, T val)
		{
			Type t = obj.GetType();
			if (t.GetProperty(propName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public) == null)
				throw new ArgumentOutOfRangeException("propName", string.Format("Property {0} was not found in Type {1}", propName, obj.GetType().FullName));
			t.InvokeMember(propName, System.Reflection.BindingFlags.SetProperty | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public, null, obj, new object[] { val });
		}

		/// <summary>
		/// Walks up the base types until a property with this name is found, so non-public
		/// properties declared on a base class are found; the most-derived match wins.
		/// </summary>
		private T GetPrivatePropertyValue<T>(object obj, string propName)
		{
			if (obj == null) throw new ArgumentNullException("obj");
			Type t = obj.GetType();
			System.Reflection.PropertyInfo pi = null;
			while (pi == null && t != null)
			{
				pi = t.GetProperty(propName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
				t = t.BaseType;
			}
			if (pi == null)
				throw new ArgumentOutOfRangeException("propName", string.Format("Property {0} was not found in Type {1}", propName, obj.GetType().FullName));
			return (T)pi.GetValue(obj, null);
		}

		/// <summary>
		/// Scans the files in each direct subfolder of the Workflows list root (not files in the
		/// root itself) whose names contain "xoml.wfconfig.xml". It returns the first whose
		/// Template BaseID contains the template id, compared case-insensitively, and returns false
		/// when the web has no Workflows list.
		/// </summary>
		bool TryFindTemplateFolder(Microsoft.SharePoint.Workflow.SPWorkflowTemplate wft, SPWeb web, out SPFile file)
		{
			file = null;
			if (web.Lists.TryGetList("Workflows") == null) return false;
			SPFolder spf = web.Lists["Workflows"].RootFolder;
			foreach (SPFolder tmp in spf.SubFolders)
			{
				foreach (SPFile f in tmp.Files)
				{
					if (f.Name.Contains("xoml.wfconfig.xml"))
					{
						System.IO.TextReader sr = new System.IO.StringReader(System.Text.Encoding.UTF8.GetString(f.OpenBinary()));
						System.Xml.Linq.XDocument xmlDoc = System.Xml.Linq.XDocument.Load(sr);
						string baseId = xmlDoc.Root.Element("Template").Attribute("BaseID").Value;
						if (baseId.ToUpper().Contains(wft.Id.ToString().ToUpper()))
						{
							file = f;
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the stored value for the job GUID; any failure, including an invalid GUID,
		/// yields "0".
		/// </summary>
		[WebMethod]
		public string GetPercantage(string parameter1)
		{
			try
			{
				return PropertyReaderWriter.GetValue(new Guid(parameter1));
			}
			catch {
				return 0.ToString();
			}
		}

        /// <summary>
        /// Sets the stop flag for the job GUID and returns "True", or "False" if anything throws,
        /// including an invalid GUID.
        /// </summary>
        [WebMethod]
        public string StopSbor(string parameter1)
        {
			try
			{
				PropertyReaderWriter.SetStop(new Guid(parameter1));
				bool result = true;
				return result.ToString();
			}
			catch
			{
				bool result = false;
				return result.ToString();
			}
        }

	}
}
