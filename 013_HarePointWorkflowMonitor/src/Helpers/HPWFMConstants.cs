/*
 * Holds the shared names, URLs and limits used across the product: list and job names, Central
 * Administration page URLs, version strings, record and page limits, batch XML templates and the
 * navigation page list. Constants are fixed at compile time. The static fields are set when the
 * type is first used, and the log path is worked out then through reflection on the executing
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using Microsoft.SharePoint.Workflow;


namespace HarePoint.WorkflowMonitor
{
    internal static class Globals
    {
        public const string ProductId = "HWM";

        public const string PropertiesName = "HarePointWFMonitorProperties";

        public const string PropertiesConstName = "HarePointWFMonitorPropertiesConst";

        /// <summary>
        /// The graph list names are this prefix plus the job end names, for example prefix +
        /// jobEndNameHourly gives nameGraphListHourly.
        /// </summary>
        public const string nameGraphListPrefix = "HarePoint_WorkflowMonitor_Graph_";

        public const string nameGraphListMinutly = "HarePoint_WorkflowMonitor_Graph_Minutely";

        public const string jobEndNameHourly = "Hourly";

        public const string jobEndNameDayly = "Daily";

        public const string jobEndNameMinutly = "Minutely";

        public const string nameGraphListHourly = "HarePoint_WorkflowMonitor_Graph_Hourly";

        public const string nameGraphListDayly = "HarePoint_WorkflowMonitor_Graph_Daily";

        public const string nameDiagramArchive = "HarePoint_WorkflowMonitor_DiagramArchive";

        public const string nameVsosLog = "HarePoint_WorkflowMonitor_Vsos_Log";

        public const string nameActivityListPrefix = "HarePoint_WorkflowMonitor_Activity";

        public const string prefixFileName = "WorkflowMonitorLog";

        /// <summary>
        /// The feature receiver deletes every timer job whose name contains this value.
        /// jobNotificationName and jobGraphDataName both start with it, as do the list names.
        /// </summary>
        public const string jobWorkflowMonitorPrefix = "HarePoint_WorkflowMonitor_";

        public const string jobNotificationName = "HarePoint_WorkflowMonitor_Notification";

        /// <summary>
        /// Same text as nameGraphListPrefix, so a graph job name built from it can match a graph
        /// list name.
        /// </summary>
        public const string jobGraphDataName = "HarePoint_WorkflowMonitor_Graph_";

        /// <summary>
        /// These page URLs are server-relative paths under /_admin, the Central Administration
        /// layout folder.
        /// </summary>
        public const string activityPageUrl = "/_admin/HarePoint/WFMActivity.aspx";

        public const string graphPageUrl = "/_admin/HarePoint/WFMChart.aspx";

        public const string wfmsettingUrl = "/_admin/HarePoint/wfmsetting.aspx";

        public const string WFMLogManagerPageUrl = "/_admin/HarePoint/WFMLogManager.aspx";

        public const string WFMWorkflowsUrl = "/_admin/HarePoint/WFMWorkflows.aspx";

        public const string jobFeatureName = "JobFeatureName";

        /// <summary>
        /// The product version and the graph list compatibility version are currently the same
        /// string.
        /// </summary>
        public const string productVersion = "1.3.3225.1066";

        public const string graphListVersionCompatibility = "1.3.3225.1066";

        public const string eventReceiverNamePrefix = "WFMItemEventReceiver_";

        public const string eventReceiverNameAdded = "ItemAdded";

        public const string eventReceiverNameUpdated = "ItemUpdated";

        /// <summary>
        /// Unlike the const members, these are static fields, so code can reassign them at runtime.
        /// </summary>
        public static string productName = "HarePoint WorkflowMonitor";

        public static string solutionName = "HarePoint.workflowmonitor.wsp";

        /// <summary>
        /// Builds the log path from the hive LOGS folder with the value of the assembly's first
        /// GuidAttribute appended straight after it. If the assembly has no GuidAttribute,
        /// GetValue(0) throws, and the first use of this type fails with a
        /// TypeInitializationException.
        /// </summary>
        public static string pathLogDirectory = Microsoft.SharePoint.Utilities.SPUtility.GetGenericSetupPath(@"LOGS\HarePoint_WorkflowMonitor") + Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), true).GetValue(0).GetType().GetProperty("Value").GetValue(Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), true).GetValue(0), null).ToString();

        /// <summary>
        /// Both paths are built from the Common Program Files folder with hive number 14 fixed in
        /// the text.
        /// </summary>
        public static string pathResDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) + @"\Microsoft Shared\Web Server Extensions\14\Resources";

        public static string resFileName = "HPWFM.resx";

        public static string sharepointRootDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) + @"\Microsoft Shared\Web Server Extensions\14";

        /// <summary>
        /// Five navigation entries, each pairing a link text with an icon under /_layouts/images
        /// and one of the page URL constants above.
        /// </summary>
        public static List<CustomPage> pages = new List<CustomPage>()
        {
            new CustomPage() { Name = HPWFMMain.LinkTextActivity, ImageURL = @"/_layouts/images/WorkflowMonitor/Activity.png", URL = activityPageUrl },
            new CustomPage() { Name = HPWFMMain.LinkTextWorkflows, ImageURL = @"/_layouts/images/WorkflowMonitor/icon_associations.png", URL = Globals.WFMWorkflowsUrl },
            new CustomPage() { Name = HPWFMMain.LinkTextChart, ImageURL = @"/_layouts/images/WorkflowMonitor/Charts.png", URL = graphPageUrl },
            new CustomPage() { Name = HPWFMMain.LinkTextWFMLogManager, ImageURL = @"/_layouts/images/WorkflowMonitor/Log-management_01.png", URL = Globals.WFMLogManagerPageUrl },
            new CustomPage() { Name = HPWFMMain.LinkTextSettings, ImageURL = @"/_layouts/images/WorkflowMonitor/settings.png", URL = wfmsettingUrl }            
        };

        public class CustomPage

        {

            public string Name { get; set; }

            public string ImageURL { get; set; }

            public string URL { get; set; }

        }

        public const string batchFormat = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ows:Batch OnError=\"Return\">{0}</ows:Batch>";

        /// <summary>
        /// Placeholders are {0} method ID, {1} list, {2} command and {3} item ID, filled by
        /// string.Format.
        /// </summary>
        public const string methodFormatDelete = "<Method ID=\"{0}\"><SetList>{1}</SetList><SetVar Name=\"Cmd\">{2}</SetVar><SetVar Name=\"ID\">{3}</SetVar></Method>";

        /// <summary>
        /// This extends the delete template with field values {4} to {14}. string.Format inserts
        /// them without escaping, so callers must pass XML-ready text.
        /// </summary>
        public const string methodFormatAdd = "<Method ID=\"{0}\"><SetList>{1}</SetList><SetVar Name=\"Cmd\">{2}</SetVar><SetVar Name=\"ID\">{3}</SetVar>"
            + "<SetVar Name=\"urn:schemas-microsoft-com:office:office#Time\">{4}</SetVar>"
            + "<SetVar Name=\"urn:schemas-microsoft-com:office:office#IDa\">{5}</SetVar>"
            + "<SetVar Name=\"urn:schemas-microsoft-com:office:office#WFName\">{6}</SetVar>"
            + "<SetVar Name=\"urn:schemas-microsoft-com:office:office#ListID\">{7}</SetVar>"
            + "<SetVar Name=\"urn:schemas-microsoft-com:office:office#WebID\">{8}</SetVar>"
            + "<SetVar Name=\"urn:schemas-microsoft-com:office:office#SiteColID\">{9}</SetVar>"
            + "<SetVar Name=\"urn:schemas-microsoft-com:office:office#WebAppID\">{10}</SetVar>"
            + "<SetVar Name=\"urn:schemas-microsoft-com:office:office#ErrorOccurred\">{11}</SetVar>"
            + "<SetVar Name=\"urn:schemas-microsoft-com:office:office#Completed\">{12}</SetVar>"
            + "<SetVar Name=\"urn:schemas-microsoft-com:office:office#Canceled\">{13}</SetVar>"
            + "<SetVar Name=\"urn:schemas-microsoft-com:office:office#Total\">{14}</SetVar></Method>";

        /// <summary>
        /// With 50 rows per page, 10000 records give at most 200 pages for activity or workflows.
        /// </summary>
        public const int MaxRecordActivity = 10000;

        public const int MaxRecordWorkflows = 10000; 

        public const int MaxRecordQuery = 10000;

        public const int CountPageActivity = 50;

        public const int CountPageWorkflows = 50;

        //******notifications
        public const string messagePattern = "It is chart with workflow activity from {0} to {1}. You can go to the <a href='{2}/_admin/HarePoint/WFMChart.aspx'> chart page </a> and to use filters. <br/> <img src='{3}'/>";
        //{0} - from period
        //{1} - to period
        //{2} - web app addresses
        //{3} - Image URL

        public const string subjectPattern = "Chart from {0} to {1}";

        //{0} - from period
        //{1} - to period
    }

}
