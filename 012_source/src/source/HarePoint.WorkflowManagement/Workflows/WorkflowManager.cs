/*
 * Finds, checks and deletes declarative workflows that live as folders in a site's workflow lists,
 * using the SharePoint client object model and SOAP web-part services. GetWorkflowsLists supplies
 * the lists that every other method works on. GetWorkflows walks those lists through
 * GetWorkflowsFromList, which loads file authors and editors in paged batches and then builds a
 * WorkflowItem for each qualifying folder. DeleteWorkflow and IsWorkflowFolderExist search the
 * same lists for folders by name. Failures are logged and rethrown.
 */
using HarePoint.SharePoint.Common;
using HarePoint.SharePoint.SharePointWebServices;
using HarePoint.WorkflowManagement.WebServiceWrappers;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Web.Services.Protocols;

namespace HarePoint.WorkflowManagement.Workflows
{
    using HarePoint.SharePoint;

    /// <summary>
    /// Holds no state apart from the shared logger; every method takes the ClientContextEx it works
    /// on.
    /// </summary>
    public static class WorkflowManager
    {
        static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Deletes by the item's online folder name with no collision check, so every matching
        /// folder in every workflow list is removed.
        /// </summary>
        public static void DeleteWorkflow(ClientContextEx context, WorkflowItem workflow)
        {
            DeleteWorkflow(context, workflow.OnlineFolderName);
        }

        /// <summary>
        /// Removes every folder named onlineFolderName from each workflow list. For each folder it
        /// first detaches the workflow association of each .wfconfig.xml file over SOAP, then
        /// deletes the folder. When collisionId is given, a folder whose parsed WorkflowItem has
        /// that Id stops the whole call with an exception; folders handled earlier in the loop have
        /// already been deleted by then.
        /// </summary>
        public static void DeleteWorkflow(ClientContextEx context, string onlineFolderName, Guid? collisionId = null)
        {
            try
            {
                logger.Info("Deleting workflow " + onlineFolderName);

                foreach (var list in GetWorkflowsLists(context))
                {
                    // Files are included in the same query because the association step below
                    // walks folder.Files.
                    var q = list.RootFolder.Folders.Where(f => f.Name == onlineFolderName).
                        IncludeWithDefaultProperties(f => f.Files);
                    IEnumerable<Folder> foldersToDelete = null;

                    context.Execute(() => foldersToDelete = context.LoadQuery(q));

                    var listService = new ListServiceForWorkflow(context);
                    foreach (Folder folder in foldersToDelete)
                    {
                        if (collisionId != null)
                        {
                            WorkflowItem folderWorkflow = null;
                            // A folder that cannot be parsed as a WorkflowItem leaves
                            // folderWorkflow null, so it never counts as a collision.
                            try
                            {
                                folderWorkflow = new WorkflowItem(context, folder, false, listService);
                            }
                            catch { }
                            if (folderWorkflow != null && folderWorkflow.Id == collisionId.GetValueOrDefault())
                            {
                                throw new Exception(Resource.StrWorkflowDeleteCollision);
                            }
                        }
                        foreach (File file in folder.Files)
                        {
                            if (file.Name.EndsWith(".wfconfig.xml", StringComparison.OrdinalIgnoreCase))
                            {
                                // The leading slash is trimmed from the site-relative URL before
                                // it is passed to RemoveWorkflowAssociation.
                                var convertedUrl = Helpers.ConvertToSiteRelativeUrl(context, file.ServerRelativeUrl).TrimStart('/');
                                using (var webPartPages = new WebPartPages(context))
                                {
                                    logger.Info("Removing workflow association.");
                                    try
                                    {
                                        webPartPages.RemoveWorkflowAssociation(convertedUrl);
                                    }
                                    catch (SoapException exception)
                                    {
                                        logger.Error(exception.GetErrorText());
                                        logger.Error(exception, "Could not remove workflow association.");
                                    }
                                }
                            }
                        }

                        logger.Info("Deleting workflow folder.");
                        // Each folder is deleted in its own Execute call, after all its
                        // association files have been handled.
                        context.Execute(folder.DeleteObject);
                    }
                }

                logger.Info("Workflow has been deleted.");
            }
            catch (Exception exception)
            {
                logger.Info(exception, "Could delete workflow.");
                throw;
            }

        }

        /// <summary>
        /// Reports progress values 1 before the lists load and 5 after. During GetWorkflowsFromList
        /// it reports a share of the remaining 95, and it reports 100 at the end.
        /// </summary>
        public static WorkflowItemCollection GetWorkflows(ClientContextEx context, Action<int> updateProgress = null)
        {
            try
            {
                updateProgress?.Invoke(1);
                var lists = GetWorkflowsLists(context);
                logger.Info($"Workflow lists: {lists.Count()}");
                updateProgress?.Invoke(5);
                int total = 0;
                // Sums folder counts across the lists to form the progress denominator.
                // RootFolder.Folders is readable here because GetWorkflowsLists includes it in
                // every list it loads.
                foreach (var list in lists)
                {
                    int folderCount = list.RootFolder.Folders.Count;
                    total += folderCount;
                }
                var items = new WorkflowItemCollection();
                int lastProgress = 0;
                foreach (var list in lists)
                {
                    var listItems = 
                        GetWorkflowsFromList(context, list, total, lastProgress, updateProgress);
                    // lastProgress grows by the number of workflows each list returned;
                    // GetWorkflowsFromList adds its own folder counter to this offset.
                    lastProgress += listItems.Count;
                    items.AddRange(listItems);
                }
                updateProgress?.Invoke(100);
                return items;
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Could not get workflows list.");
                throw;
            }
        }

        /// <summary>
        /// Returns the current web's no-code workflow lists. If the permission check or the list
        /// query throws a ServerException, it falls back to the list titled "Workflows". The root
        /// web's globally reusable lists are queried only when the user can manage lists there. The
        /// result keeps only lists whose parent web is the current web.
        /// </summary>
        public static IEnumerable<List> GetWorkflowsLists(ClientContextEx context, bool preloadFolders = true)
        {
            try
            {
                // These properties are included in every list query below and in the fallback
                // load, so callers can read RootFolder.Folders and ParentWeb without another round
                // trip.
                var properties = new Expression<Func<List, object>>[]
                {
                    l => l.Title,
                    l => l.BaseTemplate,
                    l => l.RootFolder,
                    l => l.RootFolder.Folders,
                    l => l.ParentWeb,
                    l => l.Id
                };
                var workflows = new List<List>();
                bool rootWebHasPermissions = false;
                ClientResult<bool> rootWebPermissionResult = null, webPermissionResult = null;

                try
                {
                    // Both ManageLists checks are queued in the same Execute call that loads
                    // context.Web; the final filter compares against that web's Id.
                    context.Execute(() =>
                    {
                        context.Load(context.Web);
                        var permissions = new BasePermissions();
                        permissions.Set(PermissionKind.ManageLists);
                        rootWebPermissionResult = context.Site.RootWeb.DoesUserHavePermissions(permissions);
                        webPermissionResult = context.Web.DoesUserHavePermissions(permissions);
                    });
                    logger.Info($"Has current web permissions: {webPermissionResult.Value}");
                    logger.Info($"Has root web permissions: {rootWebPermissionResult.Value}");

                    // Only the root web result decides whether globally reusable lists are read;
                    // the current web result is only logged.
                    rootWebHasPermissions = rootWebPermissionResult.Value;

                    IEnumerable<List> lists = null;
                    context.Execute(() =>
                        lists = context.LoadQuery(
                            context.Web.Lists.Where(l => l.BaseTemplate == (int) ListTemplateType.NoCodeWorkflows).
                                Include(properties)
                        ));
                    workflows.AddRange(lists);
                    logger.Info($"NoCodeWorkflows lists: {lists.Count()}");
                }
                catch (ServerException exception)
                {
                    logger.Error(exception, "Could not get workflow lists, list with title 'Workflows' will be used instead.");
                    List workflowsList = null;
                    context.Execute(() =>
                    {
                        workflowsList = context.Web.Lists.GetByTitle("Workflows");
                        context.Load(workflowsList, properties);
                    });
                    workflows.Add(workflowsList);
                }

                logger.Info("Getting globally reusable workflow lists.");
                // Folder preloading also sits inside this branch. With preloadFolders true but no
                // root web permission, the folders come only from the Include in the list queries.
                if (rootWebHasPermissions)
                {
                    try
                    {
                        IEnumerable<List> lists = null;
                        context.Execute(() =>
                            lists = context.LoadQuery(
                                context.Site.RootWeb.Lists.Where(l => l.BaseTemplate == (int) ListTemplateType.NoCodePublic).
                                    Include(properties)
                            ));
                        workflows.AddRange(lists);
                        logger.Info($"NoCodePublic lists: {lists.Count()}");
                    }
                    catch (ServerException exception)
                    {
                        logger.Error(exception, "Could not get globally reusable workflow lists, globally reusable workflows will be ignored.");
                    }

                    if (preloadFolders)
                    {
                        context.Execute(() =>
                        {
                            foreach (var list in workflows)
                            {
                                context.Load(list.RootFolder.Folders);
                            }
                        });
                    }
                }

                logger.Info("Workflow lists were loaded.");

                // Example: when the current web is a subsite, NoCodePublic lists from the root web
                // have the root web as ParentWeb and are dropped here. When the current web is the
                // root web, they are kept.
                return workflows.Where(l => l.ParentWeb.Id == context.Web.Id).ToArray();
                
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Could get workflows list.");
                throw;
            }
        }
  
        /// <summary>
        /// Builds the full workflow collection, with every per-folder load, only to match titles
        /// case-insensitively.
        /// </summary>
        public static bool IsWorkflowExist(ClientContextEx context, string workflowTitle)
        {
            try
            {
                return GetWorkflows(context, null).
                    Where(wf => wf.Title.Equals(workflowTitle, StringComparison.OrdinalIgnoreCase)).Any();
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Could not check workflow existance '" + workflowTitle + "'");
                throw;
            }
        }

        public static bool IsWorkflowFolderExist(ClientContextEx context, string folderName)
        {

            try
            {
                // Folders are not preloaded here because each list gets its own name-filtered
                // query instead.
                var lists = GetWorkflowsLists(context, false);
                var queries = new IEnumerable<Folder>[lists.Count()];

                // All per-list folder queries are queued in one Execute call. The method returns
                // true if any of them matched the name.
                context.Execute(() =>
                {
                    int index = 0;
                    foreach (var list in lists)
                    {
                        queries[index++] = context.LoadQuery(
                            list.RootFolder.Folders.Where(f => f.Name == folderName));
                    }
                });

                return queries.ToArray().Select(q => q.Any()).Any(x => x);
            }
            catch (Exception exception)
            {
                logger.Error(exception, "IsWorkflowFolderExist error, folder='" + folderName + "'");
                throw;
            }
        }

        /// <summary>
        /// Works in two phases. First it walks folders in pages, queuing author and editor loads
        /// for each .xoml file, and sends a batch when the page is full or the last folder is
        /// queued. Then it turns a folder into a WorkflowItem if the folder holds both a .xoml and
        /// a .wfconfig.xml file. total and lastProgress only feed the progress formula.
        /// </summary>
        static WorkflowItemCollection GetWorkflowsFromList(ClientContextEx context, List list, int total, int lastProgress, Action<int> updateProgress)
        {
            try
            {
                logger.Info("Getting workflows from the list: " + list.Title);

                var root = list.RootFolder;

                context.Execute(() => context.Load(root.Folders));

                logger.Info("Loading .xoml file properties.");
                int retriesCount = 0;

                var foldersPageCollection = new PagedItemCollection<Folder>(root.Folders);
                int pageSize = Globals.RowLimit;
                while (foldersPageCollection.Count > 0)
                {
                    var folder = foldersPageCollection.GetPagedItem();

                    // Each folder's loads run inside a server-side try with an empty catch, so a
                    // file whose author or editor cannot be loaded does not fail the whole batch.
                    ExceptionHandlingScope scope = new ExceptionHandlingScope(context);

                    using (scope.StartScope())
                    {
                        using (scope.StartTry())
                        {
                            foreach (var file in folder.Files)
                            {
                                if (file.Name.EndsWith(".xoml", StringComparison.OrdinalIgnoreCase))
                                {
                                    context.Load(file.Author);
                                    context.Load(file.ModifiedBy);
                                }
                            }
                        }

                        using (scope.StartCatch())
                        {
                        }
                    }

                    // A batch is sent once the page reaches pageSize items or the last folder has
                    // been taken, so a final partial page is still executed.
                    if (foldersPageCollection.GetPageItemsCount() >= pageSize || foldersPageCollection.Count == 0)
                    {
                        context.ExecutePagedQuery(foldersPageCollection,
                            items => {
                                retriesCount = 0;
                            },
                            exception => {
                                // On TooManyResourcesException the error callback shrinks pageSize
                                // by Globals.RowLimitDecrement, which lowers the threshold for
                                // later batches, and fails once pageSize reaches zero. Other
                                // errors wait 500 ms, 1500 ms, 2500 ms and so on, and fail when
                                // retriesCount already equals Globals.MaxAttempts. The success
                                // callback resets retriesCount to zero.
                                if (exception is TooManyResourcesException)
                                {
                                    pageSize -= Globals.RowLimitDecrement;
                                    if (pageSize <= 0)
                                        throw exception;
                                }
                                else
                                {
                                    Thread.Sleep(500 + 1000 * retriesCount);
                                    if (retriesCount++ >= Globals.MaxAttempts)
                                        throw exception;
                                }
                            }
                        );
                    }
                }

                logger.Info("Creating workflow collection.");
                // From here retriesCount is reused as a folder counter for progress reporting. It
                // only increments when updateProgress is set, because && short-circuits.
                retriesCount = 0;
                var workflowList = new WorkflowItemCollection(root.Folders.Count);

                var listService = new ListServiceForWorkflow(context);
                foreach (var singleFolder in root.Folders)
                {
                    try
                    {
                        if (updateProgress != null && retriesCount++ % 10 == 0)
                        {
                            // Runs on folders 1, 11, 21 and so on. Example: with total 200 and
                            // lastProgress 0, the eleventh folder gives 5 + 11 * 95 / 200 = 5 +
                            // 1045 / 200 = 10 with integer division.
                            int progress = 5 + (lastProgress + retriesCount) * 95 / total;
                            updateProgress?.Invoke(progress);
                        }

                        bool containsConfig = false, containsWorkflow = false;
                        foreach (var file in singleFolder.Files)
                        {
                            if (file.Name.EndsWith(".xoml", StringComparison.OrdinalIgnoreCase))
                                containsWorkflow = true;
                            if (file.Name.EndsWith(".wfconfig.xml", StringComparison.OrdinalIgnoreCase))
                                containsConfig = true;
                        }
                        // Folders lacking either file are logged and skipped; only folders with
                        // both files are treated as declarative workflows.
                        if (containsConfig && containsWorkflow)
                        {
                            try
                            {
                                // The item is flagged as globally reusable when the list uses the
                                // NoCodePublic template.
                                var workflow = new WorkflowItem(context, singleFolder, list.BaseTemplate == (int)ListTemplateType.NoCodePublic, listService);
                                if (string.IsNullOrEmpty(workflow.Title))
                                {
                                    logger.Info("Skipped workflow without title at '" + singleFolder.Name + "'");
                                    continue;
                                }
                                workflowList.Add(workflow);
                                continue;

                            }
                            catch (Exception exception)
                            {
                                // A folder that fails to load is logged and rethrown. This ends
                                // the whole list and, through GetWorkflows, the whole scan; the
                                // outer handlers log the exception again.
                                logger.Error(exception, "Error loading workflow '" + singleFolder.Name + "'.");
                                throw;
                            }
                        }
                        logger.Info("Skipped folder without declarative workflows at '" + singleFolder.Name + "'");
                    }
                    catch (Exception exception)
                    {
                        logger.Error(exception);
                        throw;
                    }
                }
                return workflowList;
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Could get workflows from list.");
                throw;
            }
        }
    }
}
