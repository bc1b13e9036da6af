/*
 * Collects workflow templates from three sources: the "Workflows" list of a web, the "wfpub" list
 * of a site collection's root web, and the workflow elements of the site collection's activated
 * features. Each template is kept only if its type is enabled in the filter, and templates are
 * grouped by site collection ID. The Get methods increase Count and raise Progress as they accept
 * templates, and Add trims any batch that pushes Count past Limit. After filling,
 * FillAssociationCountWithSite removes duplicate templates and adds up association and
 * running-instance counts, and GetDataSet turns the result into a main table plus deduplicated
 * lookup tables. The Stop and LimitExceed flags make later scans and fills do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using System.Collections;
using System.Data;
using System.Globalization;
using Microsoft.SharePoint.Administration;
using System.Reflection;

namespace HarePoint.WorkflowMonitor
{
    public class WFMWorkflowTemplateCollection
    {
        // PRIVATE DATA
        private Dictionary<WFMWorkflowTemplateType, bool> filter = new Dictionary<WFMWorkflowTemplateType, bool>();
        /// <summary>
        /// Keyed by site collection ID. All three Fill methods for the same site collection append
        /// to one list, so a template reached twice appears twice until DeleteNoUniqTemplates runs.
        /// </summary>
        private Dictionary<Guid, List<WFMWorkflowTemplate>> templates = new Dictionary<Guid, List<WFMWorkflowTemplate>>();
        /// <summary>
        /// Time of the last Progress event, in UTC. It is set in the constructor, so the first
        /// event comes no sooner than about two seconds after construction.
        /// </summary>
        private DateTime pastRaiseProgress;

        /// <summary>                                                                                            
        /// An event that indicate about the Progress.
        /// </summary>  
        public event EventHandler Progress;

        /// <summary>
        /// Indicate about uploading N templates.
        /// </summary>
        public bool LimitExceed = false;

        // PROPERTIES
        public int Count { private set; get; }
        /// <summary>
        /// Upper bound on Count. Count is increased by the Get methods for each template the filter
        /// accepts and is never decreased, even when Add trims templates above the limit.
        /// </summary>
        public int Limit { private set; get; }
        /// <summary>
        /// Indicate about forbidding to create templates.
        /// </summary>
        public bool Stop { set; get; }

        // PUBLIC METHODS
        public WFMWorkflowTemplateCollection() : this(WFMWorkflowTemplateType.All, Int32.MaxValue) { }
        /// <summary>
        /// The filter gets one entry per enum value other than All. Passing All enables every type,
        /// and any other value enables only that type.
        /// </summary>
        public WFMWorkflowTemplateCollection(WFMWorkflowTemplateType type, Int32 limit)
        {
            foreach (WFMWorkflowTemplateType item in Enum.GetValues(typeof(WFMWorkflowTemplateType)))
            {
                if (item != WFMWorkflowTemplateType.All)
                {
                    // For example, passing a single non-All type X stores true for X and false for
                    // every other type, so NoFilter then keeps only templates of type X.
                    filter.Add(item, (type == WFMWorkflowTemplateType.All || type == item));
                }
            }
            this.Limit = limit;
            this.Stop = false;
            pastRaiseProgress = DateTime.UtcNow;
        }
        private void Add(Guid id, IEnumerable<WFMWorkflowTemplate> col)
        {
            // An empty batch creates no dictionary key, so later association counting and
            // GetDataSet see nothing for that site collection.
            if (col.Count() > 0)
            {
                if (!templates.Keys.Contains(id))
                {
                    templates.Add(id, new List<WFMWorkflowTemplate>());
                }
                templates[id].AddRange(col);
                // Count already includes this batch, because the Get methods increased it. For
                // example, with Limit 10, Count at 7 before the batch and a batch of 5, Count is
                // 12 and loss is 2, so the last 2 entries of this site collection's list are
                // removed.
                Int32 loss = Count - Limit;
                if (loss > 0)
                {
                    Int32 count = templates[id].Count;
                    templates[id].RemoveRange(count - loss, loss);
                    // Once this is set, every Fill method skips its work, and no code here clears
                    // it.
                    LimitExceed = true;
                }
            }
        }
        /// <summary>
        /// Add the templates of the web to the collection.
        /// </summary>
        /// <param name="web">An instance of the SPWeb class.</param>
        public void FillTemplateWithWeb(SPWeb web)
        {
            // Fills stop once the limit has been passed or Stop has been set by the caller.
            if (!LimitExceed && !Stop)
            {
                // Keyed by the owning site collection's ID rather than the web's ID, so templates
                // from every web are grouped with that site collection's global and feature
                // templates and can be matched by FillAssociationCountWithSite.
                Add(web.Site.ID, GetWebTemplates(web));
            }
        }
        /// <summary>
        /// Add the globally published templates of the site to the collection.
        /// </summary>
        /// <param name="site">An instance of the SPSite class.</param>
        public void FillGlobalTemplateWithSite(SPSite site)
        {
            if (!LimitExceed && !Stop)
            {
                Add(site.ID, GetGlobalTemplates(site));
            }
        }
        /// <summary>
        /// Add the feature deployed templates of the site to the collection.
        /// </summary>
        /// <param name="site">An instance of the SPSite class.</param>
        public void FillFeatureTemplateWithSite(SPSite site)
        {
            if (!LimitExceed && !Stop)
            {
                Add(site.ID, GetFeatureTemplates(site));
            }
        }
        /// <summary>
        /// Keeps the first template of each ID group and drops the rest. This is needed because
        /// FillAssociationCountWithSite builds a dictionary keyed by ID, and ToDictionary throws on
        /// duplicate keys.
        /// </summary>
        private void DeleteNoUniqTemplates(SPSite site)
        {
            if (templates.Keys.Contains(site.ID))
            {
                // Delete trash templates
                List<WFMWorkflowTemplate> noUnique = templates[site.ID].
                                                        GroupBy(y => y.ID).
                                                        Select(y => y.First()).
                                                        ToList();
                templates[site.ID] = noUnique;
            }
        }
        /// <summary>
        /// Intended to run after the Fill methods for the same site collection. Counts are added to
        /// the values already on the template objects, so calling this twice for one site doubles
        /// them.
        /// </summary>
        public void FillAssociationCountWithSite(SPSite site)
        {
            if (templates.Keys.Contains(site.ID))
            {
                DeleteNoUniqTemplates(site);

                // Count association
                Dictionary<Guid, WFMWorkflowTemplate> templatesDic = templates[site.ID].ToDictionary(f => f.ID);
                // Each web returned by AllWebs is disposed in the finally block after its lists
                // and content types are scanned.
                foreach (SPWeb web in site.AllWebs)
                {
                    try
                    {
                        foreach (SPList list in web.Lists)
                        {
                            // An association counts only if its BaseId equals a collected
                            // template's ID. Associations of templates that were filtered out or
                            // trimmed are ignored.
                            foreach (SPWorkflowAssociation association in list.WorkflowAssociations)
                            {
                                if (templatesDic.Keys.Contains(association.BaseId))
                                {
                                    templatesDic[association.BaseId].AssociationCount += 1;
                                    templatesDic[association.BaseId].RunningInstances += association.RunningInstances;
                                }
                            }
                            // Errors while reading a list's content types are swallowed, so that
                            // list's content-type associations are skipped and the scan goes on to
                            // the next list.
                            try
                            {
                                foreach (SPContentType contentType in list.ContentTypes)
                                {
                                    foreach (SPWorkflowAssociation association in contentType.WorkflowAssociations)
                                    {
                                        if (templatesDic.Keys.Contains(association.BaseId))
                                        {
                                            templatesDic[association.BaseId].AssociationCount += 1;
                                            templatesDic[association.BaseId].RunningInstances += association.RunningInstances;
                                        }
                                    }
                                } 
                            }
                            catch { }
                        }
                    
                        // Web-level associations and the web's own content-type associations are
                        // counted as well, in addition to the list-level ones above.
                        foreach (SPWorkflowAssociation association in web.WorkflowAssociations)
                        {
                            if (templatesDic.Keys.Contains(association.BaseId))
                            {
                                templatesDic[association.BaseId].AssociationCount += 1;
                                templatesDic[association.BaseId].RunningInstances += association.RunningInstances;
                            }
                        }
                        foreach (SPContentType contentType in web.ContentTypes)
                        {
                            foreach (SPWorkflowAssociation association in contentType.WorkflowAssociations)
                            {
                                // Here each association is guarded on its own, so one failing
                                // association does not stop the rest of that content type.
                                try
                                {
                                    if (templatesDic.Keys.Contains(association.BaseId))
                                    {
                                        templatesDic[association.BaseId].AssociationCount += 1;
                                        templatesDic[association.BaseId].RunningInstances += association.RunningInstances;
                                    }
                                }
                                catch { }
                            }
                        } 
                    }
                    finally
                    {
                        if (web != null)
                        {
                            web.Dispose();
                        }
                    }
                }
                // Replaces the list with the deduplicated template objects that now carry the
                // updated counts.
                templates[site.ID] = templatesDic.Values.ToList();
            }
        }        

        /// <summary>
        /// Get all the templates from the site.
        /// </summary>
        /// <param name="site">An instance of the SPSite class.</param>
        /// <returns>The templates found; an empty list if there are none.</returns>
        private List<WFMWorkflowTemplate> GetGlobalTemplates(SPSite site)
        {
            List<WFMWorkflowTemplate> list = new List<WFMWorkflowTemplate>();
            // Looks only in the root web. If the list is absent, the result is the empty list
            // created above.
            SPList sPList = site.RootWeb.Lists.TryGetList("wfpub");
            if (sPList != null) 
            {
                // The true flag tells each template it comes from the published list. The
                // web-level path passes false.
                list = GetTemplatesWithList(sPList, true);
            }
            return list;
        }

        private List<WFMWorkflowTemplate> GetFeatureTemplates(SPSite site)
        {
            // This local list hides the field of the same name. Matches here are returned to the
            // caller, who passes them to Add.
            List<WFMWorkflowTemplate> templates = new List<WFMWorkflowTemplate>();
            // Keeps only features whose definition exists and contains a workflow element, which
            // is checked through reflection. GetWorkflowElementType reads SPContext.Current, so
            // this path needs a current SharePoint request context.
            List<SPFeature> features = site.Features.Where(f => 
                                        f.Definition != null && FDContainsWFElement(f.Definition)).ToList();
            foreach (SPFeature feature in features)
            {
                foreach (SPElementDefinition element in feature.Definition.GetElementDefinitions(CultureInfo.InvariantCulture))
                {
                    // Stop is checked again for each element, so setting it during a scan ends the
                    // accepting of templates, although the loops still run through to the end. The
                    // element type is compared without regard to case.
                    if (!Stop && String.Compare(element.ElementType, "Workflow", true) == 0)
                    {
                        try
                        {
                            WFMWorkflowTemplate template = new WFMWorkflowTemplate(element, feature);
                            if (NoFilter(template))
                            {
                                templates.Add(template);
                                Count += 1;                                
                                // Throttles Progress to at most one event for every two seconds of
                                // scanning, however many templates are accepted in that time.
                                if (DateTime.UtcNow.Subtract(pastRaiseProgress).TotalSeconds > 2)
                                {
                                    if (Progress != null)
                                    {
                                        Progress(this, new EventArgs());
                                    }
                                    pastRaiseProgress = DateTime.UtcNow;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A template that fails to build or filter is logged with its
                            // feature's name and skipped. It adds nothing to Count.
                            LoggingService.LogError("Error", String.Format("Workflow deployed feature {0} not processed. Error: {1}",
                                            feature.Definition.DisplayName, ex.Message), ex.StackTrace);
                        }
                    }
                }
            }
            return templates;
        }

        /// <summary>
        /// Get all the templates from the web.
        /// </summary>
        /// <param name="web">An instance of the SPWeb class.</param>
        /// <returns>The templates found; an empty list if there are none.</returns>
        private List<WFMWorkflowTemplate> GetWebTemplates(SPWeb web)
        {
            List<WFMWorkflowTemplate> list = new List<WFMWorkflowTemplate>();

            // Looks up the web's "Workflows" list. If it is missing, an empty list is returned.
            SPList sPList = web.Lists.TryGetList("Workflows");
            if (sPList != null)
            {
                list = GetTemplatesWithList(sPList);
            }

            return list;
        }

        /// <summary>
        /// Get all the templates from the list.
        /// </summary>
        /// <param name="list">An instance of the SPList class.</param>
        /// <returns>The templates found; an empty list if there are none.</returns>
        private List<WFMWorkflowTemplate> GetTemplatesWithList(SPList list)
        {
            return GetTemplatesWithList(list, false);
        }
        /// <summary>
        /// The globally flag is passed to each template's constructor. The overload above always
        /// passes false.
        /// </summary>
        private List<WFMWorkflowTemplate> GetTemplatesWithList(SPList list, bool globally)
        {
            List<WFMWorkflowTemplate> templates = new List<WFMWorkflowTemplate>();
            SPFolder parentFolder = list.RootFolder;
            // Only files in direct subfolders of the list's root folder are scanned. Files in the
            // root folder itself or in deeper folders are not.
            foreach (SPFolder folder in parentFolder.SubFolders)
            {
                foreach (SPFile file in folder.Files)
                {
                    if (!Stop)
                    {
                        // Matches the marker anywhere in the file name, not only at its end. Other
                        // files in the folder are ignored.
                        if (file.Name.Contains(".xoml.wfconfig.xml"))
                        {
                            try
                            {
                                WFMWorkflowTemplate template = new WFMWorkflowTemplate(file, globally);
                                if (NoFilter(template))
                                {
                                    templates.Add(template);
                                    Count += 1;
                                    if (DateTime.UtcNow.Subtract(pastRaiseProgress).TotalSeconds > 2)
                                    {
                                        if (Progress != null)
                                        {
                                            Progress(this, new EventArgs());
                                        }
                                        pastRaiseProgress = DateTime.UtcNow;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // The log names the file's folder, not the file. The failing
                                // template is skipped and does not count.
                                LoggingService.LogError("Error", String.Format("Workflow {0} not processed. Error: {1}",
                                                file.ParentFolder.Name, ex.Message), ex.StackTrace);
                            }
                        }
                    }    
                }
            }
            return templates;
        }

        /// <summary>
        /// Returns true when the template's type is enabled, which means the template should be
        /// kept. A type with no entry in the filter makes the dictionary indexer throw, and the
        /// callers' catch blocks log that.
        /// </summary>
        private Boolean NoFilter(WFMWorkflowTemplate template)
        {
            return filter[template.TemplateType];
        }
        /// <summary>
        /// Builds one Main row per collected template. For every lookup value, the matching lookup
        /// table gets a row the first time the value appears. Main stores only the key (ID, name,
        /// user, flag text or type number), while the lookup tables hold the display names where
        /// they have them.
        /// </summary>
        public DataSet GetDataSet()
        {
            DataSet result = CreateDataBase();
            DataTable main = result.Tables["Main"];
            foreach (Guid siteCollId in templates.Keys)
            {                
                foreach (WFMWorkflowTemplate template in templates[siteCollId])
                {
                    DataRow row = main.NewRow();
                    // A new GUID serves as the Main key, because the same template ID can appear
                    // under more than one site collection and so cannot be the key.
                    row.SetField<Guid>("UniqId", Guid.NewGuid());

                    DataTable currentTable = result.Tables["Ids"];
                    // Rows.Contains searches by the table's primary key, which was set in
                    // CreateDataBase. Without that key, Contains would throw.
                    if (!currentTable.Rows.Contains(template.ID))
                    {
                        DataRow currentRow = currentTable.NewRow();
                        currentRow.SetField<Guid>("Id", template.ID);
                        currentTable.Rows.Add(currentRow);
                    }
                    row.SetField<Guid>("Id", template.ID);

                    currentTable = result.Tables["Names"];
                    if (!currentTable.Rows.Contains(template.Name))
                    {
                        DataRow currentRow = currentTable.NewRow();
                        currentRow.SetField<String>("Name", template.Name);
                        currentTable.Rows.Add(currentRow);
                    }
                    row.SetField<String>("Name", template.Name);

                    currentTable = result.Tables["WebApps"];
                    if (!currentTable.Rows.Contains(template.WebAppId))
                    {
                        DataRow currentRow = currentTable.NewRow();
                        currentRow.SetField<Guid>("WebAppId", template.WebAppId);
                        currentRow.SetField<String>("WebApp", template.WebAppName);
                        currentTable.Rows.Add(currentRow);
                    }
                    row.SetField<Guid>("WebApp", template.WebAppId);

                    currentTable = result.Tables["SiteCols"];
                    if (!currentTable.Rows.Contains(template.SiteCollId))
                    {
                        DataRow currentRow = currentTable.NewRow();
                        currentRow.SetField<Guid>("SiteColId", template.SiteCollId);
                        currentRow.SetField<String>("SiteCol", template.SiteCollName);
                        currentTable.Rows.Add(currentRow);
                    }
                    row.SetField<Guid>("SiteCol", template.SiteCollId);

                    currentTable = result.Tables["Webs"];
                    if (!currentTable.Rows.Contains(template.WebId))
                    {
                        DataRow currentRow = currentTable.NewRow();
                        currentRow.SetField<Guid>("WebId", template.WebId);
                        currentRow.SetField<String>("Web", template.WebName);
                        currentTable.Rows.Add(currentRow);
                    }
                    row.SetField<Guid>("Web", template.WebId);

                    currentTable = result.Tables["Lists"];
                    if (!currentTable.Rows.Contains(template.ListId))
                    {
                        DataRow currentRow = currentTable.NewRow();
                        currentRow.SetField<Guid>("ListId", template.ListId);
                        currentRow.SetField<String>("List", template.ListName);
                        currentTable.Rows.Add(currentRow);
                    }
                    row.SetField<Guid>("List", template.ListId);

                    currentTable = result.Tables["Authors"];
                    if (!currentTable.Rows.Contains(template.UserCreated))
                    {
                        DataRow currentRow = currentTable.NewRow();
                        currentRow.SetField<String>("Author", template.UserCreated);
                        currentTable.Rows.Add(currentRow);
                    }
                    row.SetField<String>("Author", template.UserCreated);

                    row.SetField<DateTime>("Created", template.TimeCreated);

                    currentTable = result.Tables["ModifiedUsers"];
                    if (!currentTable.Rows.Contains(template.UserModified))
                    {
                        DataRow currentRow = currentTable.NewRow();
                        currentRow.SetField<String>("ModifiedUser", template.UserModified);
                        currentTable.Rows.Add(currentRow);
                    }
                    row.SetField<String>("ModifiedUser", template.UserModified);

                    row.SetField<DateTime>("Modified", template.TimeModified);

                    row.SetField<String>("Description", template.Description);

                    currentTable = result.Tables["IsPublishs"];
                    // The publish flag is stored as its string form, both in the lookup table and
                    // in Main.
                    if (!currentTable.Rows.Contains(template.IsPublish.ToString()))
                    {
                        DataRow currentRow = currentTable.NewRow();
                        currentRow.SetField<String>("IsPublish", template.IsPublish.ToString());
                        currentTable.Rows.Add(currentRow);
                    }
                    row.SetField<String>("IsPublish", template.IsPublish.ToString());
                    row.SetField<Int32>("RunningInstances", template.RunningInstances);
                    row.SetField<Int32>("AssociationCount", template.AssociationCount);
                    
                    currentTable = result.Tables["Types"];
                    // Types are keyed by the enum's numeric value, and the table also holds the
                    // enum's name for display.
                    if (!currentTable.Rows.Contains((Int32)template.TemplateType))
                    {
                        DataRow currentRow = currentTable.NewRow();
                        currentRow.SetField<Int32>("TypeId", (Int32)template.TemplateType);
                        currentRow.SetField<String>("Type", template.TemplateType.ToString());
                        currentTable.Rows.Add(currentRow);
                    }
                    row.SetField<Int32>("Type", (Int32)template.TemplateType);

                    main.Rows.Add(row);
                }
            }
            return result;
        }
        /// <summary>
        /// Creates the empty schema with each table's name, columns and primary key. Columns added
        /// without a type hold strings. No DataRelations are created, so Main columns such as
        /// WebApp, SiteCol, Web and List link to their lookup tables only by matching GUID values.
        /// </summary>
        public static DataSet CreateDataBase()
        {
            DataSet result = new DataSet();

            DataTable idTable = new DataTable("Ids");
            idTable.Columns.Add(new DataColumn("Id", typeof(Guid)));
            // The primary key on each lookup table is what GetDataSet relies on to find duplicates
            // with Rows.Contains.
            idTable.PrimaryKey = new DataColumn[] { idTable.Columns["Id"] };
            result.Tables.Add(idTable);

            DataTable webAppTable = new DataTable("WebApps");
            webAppTable.Columns.Add(new DataColumn("WebApp"));
            webAppTable.Columns.Add(new DataColumn("WebAppId", typeof(Guid)));
            webAppTable.PrimaryKey = new DataColumn[] { webAppTable.Columns["WebAppId"] };
            result.Tables.Add(webAppTable);

            DataTable siteColTable = new DataTable("SiteCols");
            siteColTable.Columns.Add(new DataColumn("SiteCol"));
            siteColTable.Columns.Add(new DataColumn("SiteColId", typeof(Guid)));
            siteColTable.PrimaryKey = new DataColumn[] { siteColTable.Columns["SiteColId"] };
            result.Tables.Add(siteColTable);

            DataTable webTable = new DataTable("Webs");
            webTable.Columns.Add(new DataColumn("Web"));
            webTable.Columns.Add(new DataColumn("WebId", typeof(Guid)));
            webTable.PrimaryKey = new DataColumn[] { webTable.Columns["WebId"] };
            result.Tables.Add(webTable);

            DataTable listTable = new DataTable("Lists");
            listTable.Columns.Add(new DataColumn("List"));
            listTable.Columns.Add(new DataColumn("ListId", typeof(Guid)));
            listTable.PrimaryKey = new DataColumn[] { listTable.Columns["ListId"] };
            result.Tables.Add(listTable);

            DataTable nameTable = new DataTable("Names");
            nameTable.Columns.Add(new DataColumn("Name"));
            nameTable.PrimaryKey = new DataColumn[] { nameTable.Columns["Name"] };
            result.Tables.Add(nameTable);

            DataTable authorTable = new DataTable("Authors");
            authorTable.Columns.Add(new DataColumn("Author"));
            authorTable.PrimaryKey = new DataColumn[] { authorTable.Columns["Author"] };
            result.Tables.Add(authorTable);

            DataTable modifiedUserTable = new DataTable("ModifiedUsers");
            modifiedUserTable.Columns.Add(new DataColumn("ModifiedUser"));
            modifiedUserTable.PrimaryKey = new DataColumn[] { modifiedUserTable.Columns["ModifiedUser"] };
            result.Tables.Add(modifiedUserTable);

            DataTable ispublishTable = new DataTable("IsPublishs");
            ispublishTable.Columns.Add(new DataColumn("IsPublish"));
            ispublishTable.PrimaryKey = new DataColumn[] { ispublishTable.Columns["IsPublish"] };
            result.Tables.Add(ispublishTable);

            DataTable typeTable = new DataTable("Types");
            typeTable.Columns.Add(new DataColumn("Type"));
            typeTable.Columns.Add(new DataColumn("TypeId", typeof(Int32)));
            typeTable.PrimaryKey = new DataColumn[] { typeTable.Columns["TypeId"] };
            result.Tables.Add(typeTable);

            // Main holds one row per template. Its WebApp, SiteCol, Web and List columns hold
            // GUIDs, and Type holds the enum number, instead of names.
            DataTable mainTable = new DataTable("Main");
            mainTable.Columns.Add(new DataColumn("UniqId", typeof(Guid)));
            mainTable.Columns.Add(new DataColumn("Id", typeof(Guid)));
            mainTable.Columns.Add(new DataColumn("Name"));
            mainTable.Columns.Add(new DataColumn("Created", typeof(DateTime)));
            mainTable.Columns.Add(new DataColumn("Modified", typeof(DateTime)));
            mainTable.Columns.Add(new DataColumn("WebApp", typeof(Guid)));
            mainTable.Columns.Add(new DataColumn("SiteCol", typeof(Guid)));
            mainTable.Columns.Add(new DataColumn("Web", typeof(Guid)));
            mainTable.Columns.Add(new DataColumn("List", typeof(Guid)));
            mainTable.Columns.Add(new DataColumn("Author"));
            mainTable.Columns.Add(new DataColumn("ModifiedUser"));
            mainTable.Columns.Add(new DataColumn("Description"));
            mainTable.Columns.Add(new DataColumn("AssociationCount", typeof(Int32)));
            mainTable.Columns.Add(new DataColumn("RunningInstances", typeof(Int32)));
            mainTable.Columns.Add(new DataColumn("IsPublish"));
            mainTable.Columns.Add(new DataColumn("Type", typeof(Int32)));
            mainTable.PrimaryKey = new DataColumn[] { mainTable.Columns["UniqId"] };
            result.Tables.Add(mainTable);

            return result;
        }

		/// <summary>
		/// Calls the non-public instance method HasElementType on the feature definition through
		/// reflection. If no such method is found, the feature is treated as having no workflow
		/// element.
		/// </summary>
		private static bool HasElementType(SPFeatureDefinition featureDef, Type type)
        {
            Type featureType = featureDef.GetType();
            MethodInfo hasElementTypeMethod = featureType.GetMethod("HasElementType", BindingFlags.Instance | BindingFlags.NonPublic);
            if (hasElementTypeMethod == null)
                return false;

            bool result = (bool)hasElementTypeMethod.Invoke(featureDef, new object[] { type });
			return result;
        }
        private static Type GetWorkflowElementType()
        {
            // Loads the type from the assembly that defines the current web's type, which requires
            // SPContext.Current to be set. The type is looked up by its full name because it
            // cannot be named directly here.
            Assembly sVLibAssembly = Assembly.GetAssembly(SPContext.Current.Web.GetType());
            return sVLibAssembly.GetType("Microsoft.SharePoint.SPWorkflowElement");
        }
        private static bool FDContainsWFElement(SPFeatureDefinition featureDef)
        {
            return HasElementType(featureDef, GetWorkflowElementType());
        }

        /// <summary>
        /// Each static lookup builds a fresh collection with every type enabled and no practical
        /// limit, scans one source and returns the first template with the given ID, or null if
        /// there is none.
        /// </summary>
        private static WFMWorkflowTemplate GetGlobalTemplate (SPSite site, Guid id)
        {
            return new WFMWorkflowTemplateCollection().GetGlobalTemplates(site).
                        Find(y => y.ID == id);
        }
        public static WFMWorkflowTemplate GetWebTemplate(SPWeb web, Guid id)
        {
            return new WFMWorkflowTemplateCollection().GetWebTemplates(web).
                        Find(y => y.ID == id);
        }
        private static WFMWorkflowTemplate GetFeatureTemplate(SPSite site, Guid id)
        {
            return new WFMWorkflowTemplateCollection().GetFeatureTemplates(site).
                        Find(y => y.ID == id);
        }
        /// <summary>
        /// Checks the site collection's published templates first and falls back to
        /// feature-deployed templates only when no published one matches. Web-level templates are
        /// not searched here.
        /// </summary>
        public static WFMWorkflowTemplate GetSiteTemplate(SPSite site, Guid id)
        {
            WFMWorkflowTemplate result = null;

            result = GetGlobalTemplate(site, id);
            if (result != null)
            {
                return result;
            }

            result = GetFeatureTemplate(site, id);           
            return result;
        }
    }
}
