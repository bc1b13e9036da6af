/*
 * Gathers the SharePoint workflow associations that point at one workflow template and flattens
 * them into a DataSet for display. The constructor picks a search scope from the template's type
 * and fills a dictionary that groups associations by association kind. The private Get helpers
 * walk webs, lists and content types and match each association's BaseId against the template ID,
 * and Add merges the results of each web. GetDataSet then reads that dictionary, builds one Main
 * row per distinct association and fills keyed lookup tables using the schema that CreateDataBase
 * defines. Construction must come first, since GetDataSet only reads the stored dictionary.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;

namespace HarePoint.WorkflowMonitor
{
    public class WFMAssociationCollection
    {
        /// <summary>
        /// Associations found for the template, grouped by kind. It starts empty and stays empty
        /// when the template is null or the search throws at once, so GetDataSet then returns a
        /// DataSet with no rows. Site and List searches store a single key, while the other scopes
        /// store all four.
        /// </summary>
        private Dictionary<WorkflowAssociationType, List<SPWorkflowAssociation>> associations = new Dictionary<WorkflowAssociationType, List<SPWorkflowAssociation>>();  

        /// <summary>
        /// Each branch returns right after filling the dictionary, so only one scope is searched.
        /// Any exception, such as a web or list GUID that no longer resolves, is logged and leaves
        /// the dictionary as it was at that point, so the object can still be used.
        /// </summary>
        public WFMAssociationCollection(WFMWorkflowTemplate template)
        {
            if (template != null)
            {
                WFMWorkflowTemplateType type = template.TemplateType;
                try
                {
                    using (SPSite site = new SPSite(template.SiteCollId))
                    {
                        // Feature and globally reusable templates are not tied to one web, so
                        // every web of the site collection is searched. This check comes before
                        // opening template.WebId, which these types hold as Guid.Empty.
                        if (type == WFMWorkflowTemplateType.Feature
                            || type == WFMWorkflowTemplateType.GloballyReusable)
                        {
                            associations = GetAssociationsWithSite(site, template.ID);
                            return;
                        }
                        // The web is opened only for the scopes below and is disposed when the
                        // block ends, including on the early returns.
                        using (SPWeb web = site.AllWebs[template.WebId])
                        {
                            if (type == WFMWorkflowTemplateType.Reusable)
                            {
                                associations = GetAssociationsWithWeb(web, template.ID);
                                return;
                            }
                            // Site templates are matched only against associations on the web
                            // itself, not on its lists or content types.
                            if (type == WFMWorkflowTemplateType.Site)
                            {
                                associations.Add(WorkflowAssociationType.Web, GetAssociationsWithWebOnly(web, template.ID));
                                return;
                            }
                            // List templates are matched only against the list's own associations;
                            // content type associations on that list are not searched.
                            if (type == WFMWorkflowTemplateType.List)
                            {
                                SPList list = web.Lists[template.ListId];
                                associations.Add(WorkflowAssociationType.List, GetAssociationsWithList(list, template.ID));
                                return;
                            }
                        }
                    }
                }
                catch (Exception error)
                {
                    LoggingService.LogError("Error", error.Message, error.StackTrace);
                }
            }
        }

        /// <summary>
        /// Merges the results of every web in the site collection into one dictionary. The four
        /// keys are created up front because Add iterates this dictionary's keys and indexes the
        /// incoming dictionary with them.
        /// </summary>
        private Dictionary<WorkflowAssociationType, List<SPWorkflowAssociation>> GetAssociationsWithSite(SPSite site, Guid TemplateId)
        {
            Dictionary<WorkflowAssociationType, List<SPWorkflowAssociation>> associations = new Dictionary<WorkflowAssociationType, List<SPWorkflowAssociation>>();
            associations.Add(WorkflowAssociationType.List, new List<SPWorkflowAssociation>());
            associations.Add(WorkflowAssociationType.ListContent, new List<SPWorkflowAssociation>());
            associations.Add(WorkflowAssociationType.Web, new List<SPWorkflowAssociation>());
            associations.Add(WorkflowAssociationType.WebContent, new List<SPWorkflowAssociation>());

            foreach (SPWeb web in site.AllWebs)
            {
                // Each SPWeb handed out by AllWebs is disposed after its lists have been read, so
                // only one web is held open at a time.
                using (web)
                {
                    associations = Add(associations, GetAssociationsWithWeb(web, TemplateId));
                }
            }
            return associations;
        }

        /// <summary>
        /// For one web, collects list-level and list content type associations from every list,
        /// plus the associations of the web itself and of its content types. All four keys are
        /// always present, which Add relies on.
        /// </summary>
        private Dictionary<WorkflowAssociationType, List<SPWorkflowAssociation>> GetAssociationsWithWeb(SPWeb web, Guid TemplateId)
        {
            Dictionary<WorkflowAssociationType, List<SPWorkflowAssociation>> associations = new Dictionary<WorkflowAssociationType, List<SPWorkflowAssociation>>();
            associations.Add(WorkflowAssociationType.List, new List<SPWorkflowAssociation>());
            associations.Add(WorkflowAssociationType.ListContent, new List<SPWorkflowAssociation>());
            associations.Add(WorkflowAssociationType.Web, new List<SPWorkflowAssociation>());
            associations.Add(WorkflowAssociationType.WebContent, new List<SPWorkflowAssociation>());
            foreach (SPList list in web.Lists)
            {
                associations[WorkflowAssociationType.List].AddRange(GetAssociationsWithList(list, TemplateId));
                associations[WorkflowAssociationType.ListContent].AddRange(GetAssociationsWithContentList(list, TemplateId));
            }
            associations[WorkflowAssociationType.Web].AddRange(GetAssociationsWithWebOnly(web, TemplateId));
            associations[WorkflowAssociationType.WebContent].AddRange(GetAssociationsWithContentWeb(web, TemplateId));
            return associations;
        }

        /// <summary>
        /// Exceptions are caught per association, so an association whose BaseId cannot be read is
        /// skipped while the remaining content types are still checked.
        /// </summary>
        private List<SPWorkflowAssociation> GetAssociationsWithContentWeb(SPWeb web, Guid TemplateId)
        {
            List<SPWorkflowAssociation> associations = new List<SPWorkflowAssociation>();
            foreach (SPContentType ct in web.ContentTypes)
            {
                foreach (SPWorkflowAssociation wa in ct.WorkflowAssociations)
                {
                    try
                    {
                        if (wa.BaseId == TemplateId)
                        {
                            associations.Add(wa);
                        }
                    }
                    catch { }
                }
            }
            return associations;
        }

        /// <summary>
        /// Matches on BaseId, the ID of the template an association was created from, not on the
        /// association's own Id.
        /// </summary>
        private List<SPWorkflowAssociation> GetAssociationsWithWebOnly(SPWeb web, Guid TemplateId)
        {
            List<SPWorkflowAssociation> associations = new List<SPWorkflowAssociation>();
            foreach (SPWorkflowAssociation wa in web.WorkflowAssociations)
            {
                if (wa.BaseId == TemplateId)
                {
                    associations.Add(wa);
                }
            }
            return associations;
        }

        /// <summary>
        /// Unlike the web content type search, the catch wraps the whole loop. An exception stops
        /// the scan of this list and returns the matches found before it, and the caller still
        /// searches the other lists.
        /// </summary>
        private List<SPWorkflowAssociation> GetAssociationsWithContentList(SPList list, Guid TemplateId)
        {
            List<SPWorkflowAssociation> associations = new List<SPWorkflowAssociation>();
            try
            {
                foreach (SPContentType ct in list.ContentTypes)
                {
                    foreach (SPWorkflowAssociation wa in ct.WorkflowAssociations)
                    {
                        if (wa.BaseId == TemplateId)
                        {
                            associations.Add(wa);
                        }
                    }
                }
            }
            catch
            {
            }
            return associations;
        }

        private List<SPWorkflowAssociation> GetAssociationsWithList(SPList list, Guid TemplateId)
        {
            List<SPWorkflowAssociation> associations = new List<SPWorkflowAssociation>();
            foreach (SPWorkflowAssociation wa in list.WorkflowAssociations)
            {
                if (wa.BaseId == TemplateId)
                {
                    associations.Add(wa);
                }
            }
            return associations;
        }        

        /// <summary>
        /// Builds the DataSet from the stored associations. Main gets one row per association Id,
        /// and an Id already present is skipped, so an association found under two kinds keeps the
        /// kind met first. Each descriptive value is also added once to its lookup table, keyed as
        /// CreateDataBase defines, and Main stores the key. Dates are converted from UTC to the
        /// time zone held in the saved properties; for example, a Created of 09:00 UTC becomes
        /// 12:00 in a UTC+3 zone.
        /// </summary>
        public DataSet GetDataSet()
        {
            PropertyCollectionConst propconst = new PropertyCollectionConst().GetSaveProperty();
            SPTimeZone SPTimeZone = propconst.TimeZone;
            DataSet ds = CreateDataBase();
            DataTable tblData = ds.Tables["Main"];

            foreach (WorkflowAssociationType wat in associations.Keys)
            {
                foreach (SPWorkflowAssociation wa in associations[wat])
                {
                    // Rows.Contains works here because Main's primary key is Id; it would throw
                    // without a primary key.
                    if (!tblData.Rows.Contains(wa.Id))
                    {
                        DataRow row = tblData.NewRow();

                        DataTable tblIds = ds.Tables["Ids"];
                        Guid tblValueId = wa.Id;
                        if (!tblIds.Rows.Contains(tblValueId))
                        {
                            DataRow tblRow = tblIds.NewRow();
                            tblRow.SetField<Guid>("Id", tblValueId);
                            tblIds.Rows.Add(tblRow);
                        }
                        row.SetField<Guid>("Id", tblValueId);
                        DataTable tblNames = ds.Tables["Names"];
                        String tblValueName = wa.Name;
                        if (!tblNames.Rows.Contains(tblValueName))
                        {
                            DataRow tblRow = tblNames.NewRow();
                            tblRow.SetField<String>("Name", tblValueName);
                            tblNames.Rows.Add(tblRow);
                        }
                        row.SetField<String>("Name", tblValueName);
                        DataTable tblContentTypes = ds.Tables["ContentTypes"];
                        // Associations without a parent content type are stored under the empty
                        // string, which then also becomes one row in ContentTypes.
                        String tblValueContentType = wa.ParentContentType != null ? wa.ParentContentType.Name : "";
                        if (!tblContentTypes.Rows.Contains(tblValueContentType))
                        {
                            DataRow tblRow = tblContentTypes.NewRow();
                            tblRow.SetField<String>("ContentType", tblValueContentType);
                            tblContentTypes.Rows.Add(tblRow);
                        }
                        row.SetField<String>("ContentType", tblValueContentType);
                        DataTable tblTypes = ds.Tables["Types"];
                        if (!tblTypes.Rows.Contains((int)wat))
                        {
                            DataRow tblRow = tblTypes.NewRow();
                            tblRow.SetField<int>("TypeId", (int)wat);
                            tblRow.SetField<String>("Type", wat.ToString());
                            tblTypes.Rows.Add(tblRow);
                        }
                        row.SetField<int>("Type", (int)wat);
                        // Created is marked as UTC before conversion so that the time zone shift
                        // is applied to it; Modified below is handled the same way.
                        row.SetField<DateTime>("Created", SPTimeZone.UTCToLocalTime(DateTime.SpecifyKind(wa.Created, DateTimeKind.Utc)));
                        DataTable tblWebs = ds.Tables["Webs"];
                        // Webs are keyed by ID, so two webs with the same title still get separate
                        // rows; Main refers to the web by ID only.
                        if (!tblWebs.Rows.Contains(wa.ParentWeb.ID))
                        {
                            DataRow tblRow = tblWebs.NewRow();
                            tblRow.SetField<String>("Web", wa.ParentWeb.Title );
                            tblRow.SetField<Guid>("WebId", wa.ParentWeb.ID);
                            tblWebs.Rows.Add(tblRow);
                        }
                        row.SetField<Guid>("Web", wa.ParentWeb.ID);
                        DataTable tblLists = ds.Tables["Lists"];
                        String tblValueList = wa.ParentList != null ? wa.ParentList.Title : "";
                        // Associations not attached to a list, such as web-level ones, share one
                        // Lists row with Guid.Empty as its ID and an empty title.
                        Guid tblValueListId = wa.ParentList != null ? wa.ParentList.ID : Guid.Empty;
                        if (!tblLists.Rows.Contains(tblValueListId))
                        {
                            DataRow tblRow = tblLists.NewRow();
                            tblRow.SetField<String>("List", tblValueList);
                            tblRow.SetField<Guid>("ListId", tblValueListId);
                            tblLists.Rows.Add(tblRow);
                        }
                        row.SetField<Guid>("List", tblValueListId);
                        
                        DataTable tblAuthors = ds.Tables["Authors"];
                        String tblValueAuthor = "";
                        // If the author ID cannot be resolved among the site users, the
                        // SPException is swallowed and the author is recorded as the empty string.
                        try { tblValueAuthor = wa.ParentWeb.SiteUsers.GetByID(wa.Author).Name; } catch (SPException) { }
                        if (!tblAuthors.Rows.Contains(tblValueAuthor))
                        {
                            DataRow tblRow = tblAuthors.NewRow();
                            tblRow.SetField<String>("Author", tblValueAuthor);
                            tblAuthors.Rows.Add(tblRow);
                        }
                        row.SetField<String>("Author", tblValueAuthor);
                        row.SetField<DateTime>("Modified", SPTimeZone.UTCToLocalTime(DateTime.SpecifyKind(wa.Modified, DateTimeKind.Utc)));
                        row.SetField<int>("RunningInstances", wa.RunningInstances);
                        row.SetField<String>("LinkAssoc", WebHelper.GetLinkAssociation(wa, false));
                        tblData.Rows.Add(row);
                    }
                }
            }
            return ds;
        }

        /// <summary>
        /// Defines the schema that GetDataSet fills: seven lookup tables and the Main table, each
        /// with a primary key so that Rows.Contains can look rows up by key. Main's Web, List,
        /// Type, Name, Author and ContentType columns hold the keys of the matching lookup tables,
        /// but no DataRelations are declared between them. Because it is static, it can also
        /// produce an empty DataSet of the same shape without any associations.
        /// </summary>
        public static DataSet CreateDataBase()
        {
            DataSet ds = new DataSet();
            DataTable dt;

            dt = new DataTable("Ids");
            dt.Columns.Add(new DataColumn("Id", typeof(Guid)));
            dt.PrimaryKey = new DataColumn[] { dt.Columns["Id"] };
            ds.Tables.Add(dt);

            dt = new DataTable("Webs");
            dt.Columns.Add(new DataColumn("Web", typeof(String)));
            dt.Columns.Add(new DataColumn("WebId", typeof(Guid)));
            dt.PrimaryKey = new DataColumn[] { dt.Columns["WebId"] };
            ds.Tables.Add(dt);

            dt = new DataTable("Lists");
            dt.Columns.Add(new DataColumn("List", typeof(String)));
            dt.Columns.Add(new DataColumn("ListId", typeof(Guid)));
            dt.PrimaryKey = new DataColumn[] { dt.Columns["ListId"] };
            ds.Tables.Add(dt);

            dt = new DataTable("Names");
            dt.Columns.Add(new DataColumn("Name", typeof(string)));
            dt.PrimaryKey = new DataColumn[] { dt.Columns["Name"] };
            ds.Tables.Add(dt);

            dt = new DataTable("Authors");
            dt.Columns.Add(new DataColumn("Author", typeof(String)));
            dt.PrimaryKey = new DataColumn[] { dt.Columns["Author"] };
            ds.Tables.Add(dt);

            // Types maps the numeric association kind (TypeId, stored in Main.Type) to its enum
            // name.
            dt = new DataTable("Types");
            dt.Columns.Add(new DataColumn("Type", typeof(String)));
            dt.Columns.Add(new DataColumn("TypeId", typeof(int)));
            dt.PrimaryKey = new DataColumn[] { dt.Columns["TypeId"] };
            ds.Tables.Add(dt);

            dt = new DataTable("ContentTypes");
            dt.Columns.Add(new DataColumn("ContentType", typeof(String)));
            dt.PrimaryKey = new DataColumn[] { dt.Columns["ContentType"] };
            ds.Tables.Add(dt);

            dt = new DataTable("Main");
            dt.Columns.Add(new DataColumn("Id", typeof(Guid)));            
            dt.Columns.Add(new DataColumn("Name", typeof(string)));
            dt.Columns.Add(new DataColumn("Created", typeof(DateTime)));
            dt.Columns.Add(new DataColumn("Modified", typeof(DateTime)));
            dt.Columns.Add(new DataColumn("Web", typeof(Guid)));
            dt.Columns.Add(new DataColumn("List", typeof(Guid)));
            dt.Columns.Add(new DataColumn("Author", typeof(String)));
            dt.Columns.Add(new DataColumn("RunningInstances", typeof(int)));
            dt.Columns.Add(new DataColumn("Type", typeof(Int32)));
            dt.Columns.Add(new DataColumn("ContentType", typeof(String)));
            dt.Columns.Add(new DataColumn("LinkAssoc", typeof(String)));
            dt.PrimaryKey = new DataColumn[] { dt.Columns["Id"] };
            ds.Tables.Add(dt);

            return ds;
        }

        /// <summary>
        /// Appends each list of dicAdd to the list under the same key in dic and returns dic
        /// itself. Only dic's keys are visited, so dicAdd must contain every one of them or the
        /// indexer throws KeyNotFoundException; keys found only in dicAdd are ignored. The lists in
        /// dic are changed in place.
        /// </summary>
        private Dictionary<WorkflowAssociationType, List<SPWorkflowAssociation>> Add(Dictionary<WorkflowAssociationType, List<SPWorkflowAssociation>> dic, Dictionary<WorkflowAssociationType, List<SPWorkflowAssociation>> dicAdd)
        {
            foreach (WorkflowAssociationType wat in dic.Keys)
            {
                dic[wat].AddRange((IEnumerable<SPWorkflowAssociation>)dicAdd[wat]);
            }
            return dic;
        }
    }
}
