/*
 * Reads SharePoint workflow definitions and subscriptions through the client object model, and
 * uploads a workflow rules file to a target site. GetWorkflows first checks that the deployment
 * service exists. It then loads definitions in pages, shrinking the page or backing off on errors,
 * and wraps each definition in a WorkflowItem13. The rules file reads its own content as XML and
 * rewrites list ids that are missing on the target. It then saves the XML into the target folder.
 * options.UnavailableLists is shared state: lists recorded there by one lookup pass are skipped by
 * later passes on the same options.
 */
namespace HarePoint.WorkflowManagement.Workflows
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Xml;
    using HarePoint.SharePoint.Common;
    using HarePoint.WorkflowMigrator.Common;
    using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
    using Ionic.Zip;
    using Microsoft.SharePoint.Client;
    using Microsoft.SharePoint.Client.WorkflowServices;
    using NLog;

    public static class WorkflowManager13
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public static IEnumerable<WorkflowItem13> GetWorkflows(ClientContextEx context, System.Action<int> updateProgress = null)
        {
            // Servers whose major version is below 15 get an empty array rather than an error.
            if (context.ServerVersion.Major < 15)
            {
                return new WorkflowItem13[0];
            }

            try
            {
                if (updateProgress != null)
                {
                    updateProgress(1);
                }

                // Two round trips are needed: the deployment service must come back before its
                // ServerObjectIsNull can be checked and definitions enumerated from it.
                WorkflowDeploymentService wds = null;
                WorkflowDefinitionCollection definitions = null;
                context.Execute(() =>
                    {
                        var workflowServicesManager = new WorkflowServicesManager(context, context.Web);
                        wds = workflowServicesManager.GetWorkflowDeploymentService();
                    });
                // ServerObjectIsNull is a nullable bool, so an unknown (null) state counts as
                // available here.
                if (wds.ServerObjectIsNull == true)
                {
                    logger.Info("Workflow deployment service is not available.");
                    return new WorkflowItem13[0];
                }

                context.Execute(() =>
                                    {
                                        definitions = wds.EnumerateDefinitionsByType(WorkflowType.Workflow);
                                    });
                // Each TooManyResourcesException takes 7 off the page size: 22, 15, 8, 1, then -6,
                // which throws, so a fourth such error ends the load.
                var pageSize = 22;
                // Counts consecutive non-resource failures and sets the back-off delay, 500 ms
                // plus 1000 ms per retry (500, 1500, 2500, ...); it goes back to zero after any
                // successful page.
                var retriesCount = 0;
                var pagedWorkflowDefinitions = new PagedItemCollection<WorkflowDefinition>(definitions);
                // Definitions are taken one at a time and their Id, DisplayName and Properties are
                // queued for load. The batch is sent when the queued count reaches pageSize or the
                // collection runs out, so the last partial page is still executed.
                while (pagedWorkflowDefinitions.Count > 0)
                {
                    var entry = pagedWorkflowDefinitions.GetPagedItem();
                    context.Load(entry, d => d.Id, d => d.DisplayName, d => d.Properties);

                    if (pagedWorkflowDefinitions.GetPageItemsCount() >= pageSize || pagedWorkflowDefinitions.Count == 0)
                    {
                        context.ExecutePagedQuery(
                            pagedWorkflowDefinitions,
                            items =>
                            {
                                retriesCount = 0;
                            },
                            ex =>
                            {
                                // The sleep comes before the exception type is checked, so both
                                // kinds of failure wait. A resource error does not bump
                                // retriesCount, so its delay stays the same.
                                System.Threading.Thread.Sleep(500 + (1000 * retriesCount));
                                if (ex is TooManyResourcesException)
                                {
                                    pageSize -= 7;
                                    if (pageSize <= 0)
                                    {
                                        throw ex;
                                    }
                                }
                                else
                                {
                                    // Post-increment compares the old count, so with MaxAttempts
                                    // of 3 the failures at counts 0 to 3 pass and the fifth one in
                                    // a row throws.
                                    if (retriesCount++ > Globals.MaxAttempts)
                                    {
                                        throw ex;
                                    }
                                }
                            });
                    }
                }

                var result = new List<WorkflowItem13>();
                var pos = 0;
                var list = new ListServiceForWorkflow(context);

                // A definition that fails to wrap is logged and skipped, so the result can hold
                // fewer items than definitions.
                foreach (WorkflowDefinition wd in definitions)
                {
                    try
                    {
                        result.Add(new WorkflowItem13(context, wd, list));
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Error loading workflow '" + wd.DisplayName + "'.");
                    }

                    if (updateProgress != null)
                    {
                        // Integer percentage: the 3rd of 7 definitions reports 300 / 7 = 42. Count
                        // cannot be zero here because the loop body is running.
                        updateProgress(((++pos) * 100) / definitions.Count);
                    }
                }

                if (updateProgress != null)
                {
                    updateProgress(100);
                }

                return result.ToArray();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Could not get workflows list.");
                // The bare throw keeps the original stack trace after logging.
                throw;
            }
        }

        /// <summary>
        /// Returns the subscriptions bound to one workflow definition. The service is fetched in
        /// one round trip, and the subscriptions are enumerated and loaded in a second.
        /// </summary>
        public static IEnumerable<WorkflowSubscription> GetSubscriptions(ClientContextEx context, Guid definitionId)
        {
            WorkflowSubscriptionCollection subscriptions = null;
            WorkflowSubscriptionService wss = null;
            context.Execute(() =>
            {
                var workflowServicesManager = new WorkflowServicesManager(context, context.Web);
                wss = workflowServicesManager.GetWorkflowSubscriptionService();
            });
            context.Execute(() =>
            {
                subscriptions = wss.EnumerateSubscriptionsByDefinition(definitionId);
                context.Load(subscriptions);
            });
            return subscriptions.ToArray();
        }

        /// <summary>
        /// Same two-step pattern as GetSubscriptions, but filtered by list instead of by
        /// definition.
        /// </summary>
        public static IEnumerable<WorkflowSubscription> GetListWokflows(ClientContextEx context, Guid listId)
        {
            WorkflowSubscriptionCollection subscriptions = null;
            WorkflowSubscriptionService wss = null;
            context.Execute(() =>
            {
                var workflowServicesManager = new WorkflowServicesManager(context, context.Web);
                wss = workflowServicesManager.GetWorkflowSubscriptionService();
            });
            context.Execute(() =>
            {
                subscriptions = wss.EnumerateSubscriptionsByList(listId);
                context.Load(subscriptions);
            });
            return subscriptions.ToArray();
        }

        public static IEnumerable<Guid> GetListWokflowIds(ClientContextEx context, Guid listId)
        {
            // The server calls run eagerly inside GetListWokflows. Only the projection to
            // DefinitionId is deferred.
            return GetListWokflows(context, listId).Select(w => w.DefinitionId);
        }

        public static void DeleteWorkflow(ClientContextEx context, Guid id)
        {
            // GetWds issues no request itself, so building the service and the delete go to the
            // server in this one Execute.
            context.Execute(() => GetWds(context).DeleteDefinition(id));
        }

        public static WorkflowDeploymentService GetWds(ClientContextEx context)
        {
            WorkflowServicesManager manager = new WorkflowServicesManager(context, context.Web);
            return manager.GetWorkflowDeploymentService();
        }

        /// <summary>
        /// Throws NoWorkflowServicesException when the server version is below 15, when the manager
        /// or deployment service loads as a null server object, or when loading raises a
        /// ServerException (which is logged first). Any other exception passes through unchanged.
        /// </summary>
        public static void ThrowIfNoWorkflowServices(ClientContextEx context)
        {
            if (context.ServerVersion.Major < 15)
            {
                throw new NoWorkflowServicesException();
            }

            try
            {
                WorkflowServicesManager manager = new WorkflowServicesManager(context, context.Web);
                WorkflowDeploymentService wds = manager.GetWorkflowDeploymentService();

                context.Execute(() =>
                {
                    context.Load(manager);
                    context.Load(wds);
                });

                // Only a loaded true value counts as missing; a ServerObjectIsNull with no value
                // does not throw.
                if ((manager.ServerObjectIsNull.HasValue && manager.ServerObjectIsNull.Value) || (wds.ServerObjectIsNull.HasValue && wds.ServerObjectIsNull.Value))
                {
                    throw new NoWorkflowServicesException();
                }
            }
            catch (ServerException e)
            {
                logger.Error(e);
                throw new NoWorkflowServicesException();
            }
        }
    }

    [DataContract(Namespace = "")]
    public class WorkflowRulesFile : WorkflowFile
    {
        public WorkflowRulesFile(WorkflowItem item, ClientContextEx context, Microsoft.SharePoint.Client.File file) : base(item, context, file)
        { }

        /// <summary>
        /// Adds nothing beyond the base loader.
        /// </summary>
        internal override void OnLoadFromZip(MigrationItem item, ZipEntry e)
        {
            base.OnLoadFromZip(item, e);
        }

        /// <summary>
        /// Order matters: the namespace version is updated before parsing, lists are rewritten
        /// next, and RulesText is captured after that. The document is then saved to a rewound
        /// stream and put into the target folder, overwriting any file there.
        /// </summary>
        internal override void Upload(WorkflowItemUploadOptions options, WorkflowItemUploadVariables vars)
        {
            var doc = new XmlDocument();
            using (Stream xomlStream = GetContentReadStream())
            {
                // The source stream is only needed for this read and is disposed right after.
                doc.LoadXml(UpdateNamespaceVersion(options, xomlStream));
            }

            var parser = new RulesFileParser(doc, options.TargetSiteContext);

            UpdateLookupLists(options, vars, parser);
            vars.RulesText = doc.OuterXml;

            using (MemoryStream rulesStream = new MemoryStream())
            {
                doc.Save(rulesStream);
                // Save leaves the position at the end; without the rewind PutDocument would read
                // no bytes.
                rulesStream.Position = 0;
                // TrimEnd prevents a double slash: "/sites/a/Wf/" and "x.rules" give
                // "/sites/a/Wf/x.rules".
                string docUrl = vars.TargetFolder.ServerRelativeUrl.TrimEnd('/') + "/" + FileName;
                AuthorDll.PutDocument(options.TargetSiteContext, docUrl, rulesStream, rulesStream.Length, true);
                options.WriteLogFull(".rules has been uploaded.");
            }
        }

        /// <summary>
        /// Walks the list ids the parser finds and checks each one on the target web. Ids that fail
        /// to load are resolved another way and rewritten in the parser. Ids that cannot be
        /// resolved are recorded as unavailable, with a warning.
        /// </summary>
        private void UpdateLookupLists(WorkflowItemUploadOptions options, WorkflowItemUploadVariables vars, XomlParser parser)
        {
            ClientContextEx context = options.TargetSiteContext;
            Web web = options.TargetSiteContext.Web;

            options.WriteLog(HarePoint.WorkflowMigrator.Common.LogLevel.Info, "Checking lookup field actions...");

            IEnumerable<Guid> lists = null;

            // An empty id stands for the associated list. It is kept only for list workflows that
            // have an associated list id, and dropped otherwise.
            if (options.AssociatedListId != Guid.Empty && Item.WorkflowType == WorkflowTemplateType.List)
            {
                lists = parser.GetLists();
            }
            else
            {
                lists = parser.GetLists().Where(id => id != Guid.Empty);
            }

            var resolvedLists = new Dictionary<Guid, List>();

            foreach (var xomlListId in lists)
            {
                var targetList = xomlListId;
                if (targetList == Guid.Empty)
                {
                    if (Item.WorkflowType != WorkflowTemplateType.List)
                    {
                        continue;
                    }
                    else
                    {
                        targetList = options.AssociatedListId;
                    }
                }

                // Lists recorded as unavailable, possibly by an earlier pass using the same
                // options, are skipped without another server call.
                if (options.UnavailableLists.Contains(targetList))
                {
                    continue;
                }

                string xomlListName = string.Empty;

                // The title is used only in the warning text.
                Item.LookupLists.TryGetListTitle(targetList, out xomlListName);

                var list = web.Lists.GetById(targetList);
                bool isReplace = false;
                try
                {
                    // Loading acts as an existence probe; a ServerException means the id is not on
                    // the target web.
                    context.Execute(() => context.Load(list, l => l.Title, l => l.Id));
                }
                catch (ServerException ex)
                {
                    // The cache is checked first, so a repeated id reuses the earlier resolution
                    // instead of calling TryResolveList again. On success, list is replaced with
                    // the resolved list.
                    if (resolvedLists.TryGetValue(targetList, out list) ||
                        WorkflowXomlFile.TryResolveList(Item, options, targetList, out list))
                    {
                        if (!resolvedLists.ContainsKey(targetList))
                        {
                            resolvedLists.Add(targetList, list);
                        }

                        isReplace = true;
                    }
                    else
                    {
                        // Recording the list lets later ids and later passes skip it instead of
                        // failing again.
                        if (!options.UnavailableLists.Contains(targetList))
                        {
                            options.UnavailableLists.Add(new WorkflowItemUploadOptions.UnavailableList(targetList, xomlListName));
                        }

                        options.WriteLogError(
                            "Warning: could not find list '{0}' (id={1}) on the target site '{2}', {3}",
                            xomlListName, targetList.ToString(), web.Title, ex.Message);
                        continue;
                    }
                }

                // Lists found under the same id need no rewrite; only lists resolved through the
                // fallback are replaced.
                if (isReplace)
                {
                    Guid listId = list.Id;
                    // If the resolved list is the associated list, Guid.Empty is written so the
                    // reference keeps meaning "the associated list". The log line still shows the
                    // real id.
                    if (options.AssociatedListId != Guid.Empty && options.AssociatedListId == list.Id)
                    {
                        listId = Guid.Empty;
                    }

                    parser.ReplaceListId(targetList, listId);

                    options.WriteLogFull(".xoml replacement: listId={0} with listId={1}", targetList, list.Id);
                }
            }
        }
    }
}
