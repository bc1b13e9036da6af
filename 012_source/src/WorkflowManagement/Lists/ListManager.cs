/*
 * Runs SharePoint client-object-model work on the lists of a web: recycling a list, emptying a
 * large list, loading every list with its properties, reading list titles and loading field
 * definitions. Server round trips go through the context's Execute and ExecutePagedQuery calls.
 * ExceptionHandlingScope blocks let one failing list, field or feature query be recorded on the
 * server without failing the whole batch. GetLists first fetches feature IDs and the bare list
 * set, then queues LoadList per list in pages, and finally wraps only the lists whose scope
 * reported no error. When the server reports too many resources, page sizes shrink and the work is
 * retried.
 */
using HarePoint.SharePoint.Common;
using HarePoint.WorkflowManagement.Base;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;

namespace HarePoint.WorkflowManagement.Lists
{
    public static class ListManager
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// List properties to load.
        /// </summary>
        public static readonly Expression<Func<List, object>>[] ListProperties = new Expression<Func<List, object>>[]
        {
              l => l.Id, l => l.Title,
              l => l.OnQuickLaunch,
              l => l.ValidationFormula,
              l => l.ValidationMessage,
              l => l.LastItemModifiedDate,
              l => l.HasUniqueRoleAssignments,
              l => l.EnableVersioning,
              l => l.EnableMinorVersions,
              l => l.ForceCheckout,
              l => l.DefaultDisplayFormUrl,
              l => l.DefaultEditFormUrl,
              l => l.DefaultNewFormUrl,
              l => l.RootFolder.ServerRelativeUrl,
              l => l.RootFolder.WelcomePage,
        };

        /// <summary>
        /// Loads only ItemCount, empties lists above the threshold item by item, then moves the
        /// list to the recycle bin. The server's protected-list error code becomes a
        /// DeleteProtectedListException; every other failure is logged and rethrown unchanged.
        /// </summary>
        public static void DeleteList(ClientContextEx context, Guid listId)
        {
            try
            {
                List list = GetListById(context, listId, l => l.ItemCount);
                // Lists with more than 50000 items are cleared first; at or below that count the
                // list goes to the recycle bin together with its items.
                if (list.ItemCount > 50000)
                {
                    DeleteAllListItems(context, list);
                }
                context.Execute(() => list.Recycle());
            }
            catch (ServerException ex) when (ex.ServerErrorCode == -2130575299/*Error: 0x800710DD: The item cannot be moved to the recycle bin because a property of the item prevents it from being moved to the recycle bin. */)
            {
                throw new DeleteProtectedListException(ex.Message, ex);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Could delete list '{listId}'");
                // A bare rethrow keeps the original stack trace for callers.
                throw;
            }
        }

        /// <summary>
        /// GetById only builds a proxy; the Load with the requested retrievals is sent in one
        /// Execute round trip, so only those properties are readable on the returned list.
        /// </summary>
        private static List GetListById(ClientContextEx context, Guid listId, params Expression<Func<List, object>>[] retrievals)
        {
            List list = context.Web.Lists.GetById(listId);
            context.Execute(() => context.Load(list, retrievals));
            return list;
        }

        /// <summary>
        /// Deletes items page by page, starting with 1 + 12*10 = 121 items per page. Each
        /// TooManyResourcesException lowers i by one and restarts with a fresh query, so sizes go
        /// 111, 101, … down to 11 at i = 1. A further failure brings i to 0 and rethrows. A full
        /// pass without that exception ends the loop through the break. Items deleted before a
        /// restart stay deleted.
        /// </summary>
        public static void DeleteAllListItems(ClientContextEx context, List list)
        {
            for (int i = 12; i >= 0; )
            {
                try
                {
                    CamlQuery query = CamlQuery.CreateAllItemsQuery(1 + (i * 10));
                    Microsoft.SharePoint.Client.ListItemCollection items = null;
                    do
                    {
                        // Each page takes two round trips: one to fetch the items, one to send
                        // their deletions.
                        context.Execute(() => items = list.GetItems(query));
                        context.Execute(() =>
                        {
                            // ToArray snapshots the page, so the DeleteObject calls do not change
                            // the collection while it is being enumerated.
                            foreach (Microsoft.SharePoint.Client.ListItem item in items.ToArray())
                            {
                                item.DeleteObject();
                            }
                        });
                        // The position returned by the server drives the next page; a null
                        // position marks the last page and ends the do-loop.
                        query.ListItemCollectionPosition = items.ListItemCollectionPosition;
                    } while (items.ListItemCollectionPosition != null);
                }
                catch (TooManyResourcesException)
                {
                    --i;
                    if (i <= 0)
                        throw;
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Progress is reported as 1 at start, 10 after features and lists are fetched, 10 +
        /// loaded*90/total while paging, and 100 at the end. Example: 34 of 68 lists loaded gives
        /// 10 + 34*90/68 = 55. An empty result leads to another attempt, up to Globals.MaxAttempts.
        /// Any exception stops the attempts and is rethrown after the loop.
        /// </summary>
        public static ListItemCollection GetLists(ClientContextEx context, Action<int> updateProgress = null)
        {
            logger.Info("Getting SharePoint lists");
            //Getting the lists
            Exception lastException = null;
            for (int attempt = 0; attempt < Globals.MaxAttempts; attempt++)
            {
                try
                {
                    if (updateProgress != null)
                        updateProgress(1);

                    //Get installed features and lists
                    IEnumerable<List> lists;
                    // At this point each list has only Title and TemplateFeatureId loaded. The
                    // returned feature set is used only in the log line below.
                    HashSet<Guid> installedFeaturesAndLists = GetInstalledFeaturesAndLists(context, updateProgress, out lists);

                    var counter = 0;

                    var pagedLists = new PagedItemCollection<List>(lists);
                    // On each TooManyResourcesException the page size drops by 11: 34, 23, 12, 1,
                    // then -10, which rethrows.
                    int pageSize = 34;
                    int retriesCount = 0;
                    // Scopes are keyed by list title. A later list with a duplicate title replaces
                    // the earlier entry, so both lists are judged by the later scope in the result
                    // loop.
                    Dictionary<string, ExceptionHandlingScope> scopes = new Dictionary<string, ExceptionHandlingScope>();
                    while (pagedLists.Count > 0)
                    {
                        List list = pagedLists.GetPagedItem();

                        logger.Info($"Loading list: {list.Title}, hasFeature={installedFeaturesAndLists.Contains(list.TemplateFeatureId)}");
                        ExceptionHandlingScope scope = new ExceptionHandlingScope(context);

                        // The empty catch block makes the server swallow a failed load and record
                        // it in the scope's HasException and ErrorMessage instead of failing the
                        // whole page.
                        using (scope.StartScope())
                        {
                            using (scope.StartTry())
                            {
                                LoadList(context, list);
                            }
                            using (scope.StartCatch())
                            {
                            }
                        }
                        if (scopes.ContainsKey(list.Title))
                        {
                            scopes[list.Title] = scope;
                        }
                        else
                        {
                            scopes.Add(list.Title, scope);
                        }

                        // A page is sent once it reaches pageSize, or when the last list has been
                        // queued.
                        if (pagedLists.GetPageItemsCount() >= pageSize || pagedLists.Count == 0)
                        {
                            // Execute the query to the server.
                            context.ExecutePagedQuery(pagedLists,
                                items =>
                                {
                                    // A successful page resets the consecutive-failure count used
                                    // for backoff and for the retry limit.
                                    retriesCount = 0;
                                    counter += items.Count();
                                    updateProgress?.Invoke(10 + counter * 90 / lists.Count());
                                },
                                ex =>
                                {
                                    // wait a bit before retry
                                    Thread.Sleep(500 + 1000 * retriesCount);
                                    // The delay is 500 ms plus one second per consecutive
                                    // non-resource failure: 500, 1500, 2500 ms. Resource errors
                                    // shrink the page instead of raising retriesCount.
                                    if (ex is TooManyResourcesException)
                                    {
                                        pageSize -= 11;
                                        if (pageSize <= 0)
                                            throw ex;
                                    }
                                    else
                                    {
                                        // Post-increment compares the old count, so the exception
                                        // is thrown on the (MaxAttempts + 2)-th consecutive
                                        // failure.
                                        if (retriesCount++ > Globals.MaxAttempts)
                                            throw ex;
                                    }
                                });
                        }
                    }
                    if (updateProgress != null)
                        updateProgress(100);

                    // One field cache is shared by every ListItem wrapper built below.
                    var fields = new ListAndFieldCached(new SharePointSiteService(context));
                    var listItems = new ListItemCollection();
                    foreach (List list in lists)
                    {
                        // Lists whose scope recorded a server error are logged and left out of the
                        // result.
                        if (scopes[list.Title].HasException)
                        {
                            logger.Error($"Could not load list '{list.Title}', {scopes[list.Title].ErrorMessage}");
                        }
                        else
                        {
                            listItems.Add(new ListItem(context, list, fields));
                        }
                    }
                    if (listItems.Count == 0)
                    {
                        // An empty result starts another attempt. On the last attempt the empty
                        // collection is returned.
                        if (attempt != (Globals.MaxAttempts - 1))
                        {
                            logger.Info("ListsCount = 0");
                            continue;
                        }
                    }

                    return listItems;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Could not get lists [attempt={attempt}]");
                    lastException = ex;
                    // Unlike an empty result, an exception ends the attempts at once.
                    break;
                }
            }
            throw lastException;
        }

        /// <summary>
        /// One round trip loads the definition IDs of web and site-collection features together
        /// with the lists' titles and template feature IDs. Root-web features come from a separate
        /// guarded call. All IDs are merged into one set seeded with Guid.Empty.
        /// </summary>
        private static HashSet<Guid> GetInstalledFeaturesAndLists(ClientContextEx context, Action<int> updateProgress, out IEnumerable<List> lists)
        {
            IEnumerable<Feature> features = null, siteFeatures = null;
            IEnumerable<Feature> rootFeatures = null;
            IEnumerable<List> listsInLambda = null;
            context.Execute(() =>
            {
                features = context.LoadQuery(context.Web.Features.Include(f => f.DefinitionId));
                siteFeatures = context.LoadQuery(context.Site.Features.Include(f => f.DefinitionId));
                listsInLambda = context.LoadQuery(context.Web.Lists.Include(l => l.Title, l => l.TemplateFeatureId));
            });
            // The lambda fills a local, because C# forbids using an out parameter inside a lambda;
            // the value is copied out after Execute returns.
            lists = listsInLambda;
            rootFeatures = GetRootWebFeatures(context);
            if (updateProgress != null)
                updateProgress(10);

            HashSet<Guid> installedFeaturesAndLists = new HashSet<Guid>();
            installedFeaturesAndLists.Add(Guid.Empty);
            foreach (var feature in features)
                if (!installedFeaturesAndLists.Contains(feature.DefinitionId))
                    installedFeaturesAndLists.Add(feature.DefinitionId);
            foreach (var feature in siteFeatures)
                if (!installedFeaturesAndLists.Contains(feature.DefinitionId))
                    installedFeaturesAndLists.Add(feature.DefinitionId);
            foreach (var feature in rootFeatures)
                if (!installedFeaturesAndLists.Contains(feature.DefinitionId))
                    installedFeaturesAndLists.Add(feature.DefinitionId);

            return installedFeaturesAndLists;
        }

        /// <summary>
        /// Wraps the root-web feature query in a scope with an empty catch, so a server-side
        /// failure there does not make Execute throw.
        /// </summary>
        private static IEnumerable<Feature> GetRootWebFeatures(ClientContextEx context)
        {
            IEnumerable<Feature> rootFeatures = new Feature[0];
            context.Execute(() =>
            {
                ExceptionHandlingScope ses = new ExceptionHandlingScope(context);
                using (ses.StartScope())
                {
                    using (ses.StartTry())
                    {
                        rootFeatures = context.LoadQuery(context.Site.RootWeb.Features.Include(f => f.DefinitionId));
                    }
                    using (ses.StartCatch())
                    {
                    }
                }
            });
            return rootFeatures;
        }

        /// <summary>
        /// Only queues loads and sends nothing, so the caller must execute the context. The default
        /// list properties plus ListProperties are requested, including RootFolder's URL and
        /// welcome page.
        /// </summary>
        public static void LoadList(ClientContextEx context, List list)
        {
            context.Load(list);
            context.Load(list, ListProperties);
        }

        /// <summary>
        /// Queues loading of the list with the collections a migrated list reads lazily: views (with view fields), forms and content types.
        /// </summary>
        public static void LoadListLazyCollections(ClientContextEx context, List list)
        {
            LoadList(context, list);
            context.Load(list.Views);
            // The second Load on Views adds ViewFields for each view on top of the default view
            // properties.
            context.Load(list.Views, vs => vs.Include(v => v.ViewFields));
            context.Load(list.Forms);
            context.Load(list.ContentTypes);
        }

        /// <summary>
        /// Builds the item properties to load. File.Length is appended only when the server's major
        /// version is 15 or higher. Union compares expressions by reference, so it simply appends
        /// the extra entry.
        /// </summary>
        public static Expression<Func<Microsoft.SharePoint.Client.ListItem, object>>[] GetListItemPropertyExpr(ClientContextEx context)
        {
            Expression<Func<Microsoft.SharePoint.Client.ListItem, object>>[] listItemProperties = new Expression<Func<Microsoft.SharePoint.Client.ListItem, object>>[]
            {
                  li => li.ContentType, li => li.DisplayName,
                  li => li.File, li => li.File.Name, li => li.File.CheckInComment, li => li.File.MajorVersion,
                  li => li.File.MinorVersion, li => li.HasUniqueRoleAssignments
            };
            Expression<Func<Microsoft.SharePoint.Client.ListItem, object>>[] listItemPropertiesSp15 = new Expression<Func<Microsoft.SharePoint.Client.ListItem, object>>[]
            {
                  li => li.File.Length
            };
            IEnumerable<Expression<Func<Microsoft.SharePoint.Client.ListItem, object>>> listItemPropertiesFinal = listItemProperties;
            if (context.ServerVersion.Major >= 15)
            {
                listItemPropertiesFinal = listItemPropertiesFinal.Union(listItemPropertiesSp15);
            }
            return listItemPropertiesFinal.ToArray();
        }

        /// <summary>
        /// Repeats the title load until Lists is instantiated on the web and the server reports a
        /// non-null collection. The returned Select is lazy and reads titles from the loaded
        /// collection.
        /// </summary>
        public static IEnumerable<string> GetListTitles(ClientContextEx context)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            var lists = context.Web.Lists;
            while (!context.Web.IsObjectPropertyInstantiated("Lists") ||
                (!lists.ServerObjectIsNull.HasValue || lists.ServerObjectIsNull.Value))
                context.Execute(() => context.Load(lists, l => l.Include(a => a.Title)));
            return lists.Select(l => l.Title);
        }

        /// <summary>
        /// Loads the field collection, then reloads each field in chunks of 35 per round trip, each
        /// inside its own scope, so a failing field is logged instead of aborting the rest.
        /// Example: 80 fields give offsets 0, 35 and 70, and the last chunk covers 10 fields.
        /// </summary>
        public static void LoadFields(ClientContextEx context, FieldCollection fields)
        {
            logger.Info("Loading fields collection...");
            context.Execute(() => context.Load(fields));
            var fieldsArray = fields.ToArray();

            const int Chunk = 35;
            // Internal names are taken from the first load, so a field can still be named in the
            // log when its own reload fails.
            var internalNames = fieldsArray.Select(f => f.InternalName).ToArray();
            // The scope array is reused for every chunk. Slot i holds the scope of field offset +
            // i in the current chunk only.
            ExceptionHandlingScope[] scopes = new ExceptionHandlingScope[Chunk];
            for (int offset = 0; offset < fieldsArray.Length; offset += Chunk)
            {
                context.Execute(() =>
                {
                    for (int i = 0; i < Chunk && (i + offset) < fieldsArray.Length; i++)
                    {
                        scopes[i] = new ExceptionHandlingScope(context);
                        using (scopes[i].StartScope())
                        {
                            using (scopes[i].StartTry())
                            {
                                context.Load(fieldsArray[i + offset]);
                            }
                            using (scopes[i].StartCatch())
                            {
                            }
                        }
                    }
                });
                // The loop bound matches the filling loop, so only scopes written in this chunk
                // are read. Failures are logged with the server error code and message, then
                // skipped.
                for (int j = 0; j < Chunk && (j + offset) < fieldsArray.Length; j++)
                {
                    var scope = scopes[j];
                    var name = internalNames[j + offset];
                    if (scope.HasException)
                    {
                        logger.Error($"Could not load field '{name}', error {scope.ServerErrorCode}, {scope.ErrorMessage}");
                    }
                }
            }
        }
    }
}
