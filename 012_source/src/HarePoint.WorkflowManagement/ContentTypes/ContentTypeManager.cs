/*
 * Reads SharePoint content types through the client object model, matches a source content type
 * against the server's, and deletes content types by id. GetContentTypes and GetListContentTypes
 * turn server content types into ContentTypeItem objects and report progress on a 0–100 scale.
 * Both depend on GetOnlineContentTypes, which preloads a collection and then loads each content
 * type in batches, each item inside its own exception scope. It retries failed batches with a
 * growing delay and shrinks the batch when the server reports too many resources. The batch size
 * is static state shared by all callers, so a size reduced in one call carries over to later
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using HarePoint.WorkflowManagement.Columns;
using System.Xml;
using HarePoint.WorkflowManagement.Lists;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using System.Threading;
using HarePoint.SharePoint.Common;
using HarePoint.WorkflowMigrator.Common;
using ISharePointSiteService = HarePoint.WorkflowManagement.ISharePointSiteService;
using NLog;
using SpException = Microsoft.SharePoint.Client.ServerException;
using HarePoint.WorkflowManagement.WebServiceWrappers;

namespace HarePoint.WorkflowManagement.ContentTypes
{
    /// <summary>
    /// Content type manager
    /// </summary>
    public static class ContentTypeManager
    {
        /// <summary>
        /// Number of content types queued before each round trip in GetOnlineContentTypes. It is
        /// lowered by 5 after each TooManyResourcesException and written back for later calls. The
        /// shown code never raises it again.
        /// </summary>
        private static int _batchSize = 11;
        /// <summary>
        /// Guards the read of _batchSize; the write-back uses Interlocked.Exchange instead.
        /// </summary>
        private static readonly object _syncRoot = new object();

        /// <summary>
        /// The logger
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets all content types names.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public static string[] GetWebContentTypeNames(ClientContextEx context)
        {
            try
            {
                List<string> contentTypes = new List<string>();

                // Names come from the web-service wrapper's XML rather than from CSOM. Each child
                // node is one content type whose Name attribute is unescaped before it is added.
                using (Webs wws = new Webs(context))
                {
                    XmlNode node = wws.GetContentTypes();

                    foreach (XmlNode type in node)
                    {
                        string name = type.GetAttribute("Name");
                        contentTypes.Add(StringUtils.UnescapeSharePointString(name));
                    }
                }

                return contentTypes.ToArray();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Could not get web content type names.");
                throw;
            }
        }

        /// <summary>
        /// Gets the content type.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="title">The title.</param>
        /// <param name="contentType">The content type.</param>
        /// <param name="isContentTypeNameExist"></param>
        /// <returns></returns>
        public static ContentType GetContentType(ClientContextEx context, string title, ContentTypeItem contentType, out bool isContentTypeNameExist)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            try
            {
                ContentType ct = null;

                isContentTypeNameExist = false;

                try
                {
                    // First attempt matches by the source item's id. The conditional scope loads
                    // Name and Id only when the server object exists, so an unknown id does not
                    // fail the request.
                    context.Execute(() =>
                    {
                        ct = context.Web.AvailableContentTypes.GetById(contentType.ContentTypeId);
                        using (new ConditionalScope(context, () => ct.ServerObjectIsNull.Value == false).StartScope())
                        {
                            context.Load(ct, c => c.Name, c => c.Id);
                        }
                    });

                    if (ct != null)
                    {
                        // After execution, ServerObjectIsNull is true when the id did not resolve
                        // on this web. Clearing ct makes the name-based fallback below run.
                        if (ct.ServerObjectIsNull.HasValue)
                        {
                            if (ct.ServerObjectIsNull.Value)
                                ct = null; //Content type was exists in FL but server object was null
                        }
                    }

                    IEnumerable<ContentType> titleResult = null;

                    // This name query runs even when the id matched, so the out flag still reports
                    // whether a content type with this title exists.
                    context.Execute(() =>
                    {
                        titleResult = context.LoadQuery(context.Web.AvailableContentTypes.Where(c => c.Name == title));
                    });
                    isContentTypeNameExist = titleResult.Count() > 0;
                }
                catch (SpException)
                {
                    // A server error in either query counts as no id match with no known name, and
                    // the fallback below runs.
                    ct = null;
                    isContentTypeNameExist = false;
                }

                if (ct == null)
                {
                    IEnumerable<ContentType> result = null;

                    context.Execute(() =>
                    {
                        result = context.LoadQuery(context.Web.AvailableContentTypes.Where(c => c.Name == title));
                    });

                    // The flag is recomputed here because the catch may have reset it after a
                    // failed first query.
                    isContentTypeNameExist = result.Count() > 0;

                    foreach (ContentType contentTypeOnServer in result)
                    {
                        // Each candidate takes its own round trip, loading its parent, fields and
                        // field links for the checks below.
                        context.Execute(() =>
                        {
                            context.Load(contentTypeOnServer);
                            context.Load(contentTypeOnServer.Parent);
                            context.Load(contentTypeOnServer.Fields);
                            context.Load(contentTypeOnServer.FieldLinks);
                        });


                        // A candidate is skipped only when both the parent name and the parent id
                        // differ from the source's parent. A match on either one is enough to keep
                        // it.
                        if (contentTypeOnServer.Parent.Name != contentType.Parent.Title
                            && contentTypeOnServer.Parent.Id.ToString() != contentType.Parent.ContentTypeId)
                            continue; //Not matched parent content type

                        ct = contentTypeOnServer;
                        // Field internal names are compared without regard to case, using the
                        // current culture.
                        Dictionary<string, int> existingDict = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);

                        foreach (Field field in (ClientObjectCollection<Field>)contentTypeOnServer.Fields)
                        {
                            existingDict.Add(field.InternalName, (int)field.FieldTypeKind);
                        }

                        // Every source field must exist on the candidate with the same
                        // FieldTypeKind; extra fields on the server are allowed. For example, if
                        // the server has Title as Text and the source has Title as Text, the
                        // candidate matches. If the source has Title as Note, the candidate is
                        // rejected.
                        foreach (ColumnItem item in contentType.Fields)
                        {
                            int existingColumnFT;
                            if (!existingDict.TryGetValue(item.InternalName, out existingColumnFT) || existingColumnFT != item.FieldTypeKind)
                            {
                                //Dictionary doesnt contain existing item or Column type changed
                                ct = null;
                                break;
                            }
                        }

                        // The first candidate that passes both checks is used. If none passes, ct
                        // stays null and null is returned.
                        if (ct != null)
                            break; //Content type match both name and collumns collections let's use it..
                    }
                }

                return ct;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Could not get content type.");
                throw;
            }
        }

        /// <summary>
        /// Gets the content types.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="reportProgress">The report progress.</param>
        /// <returns></returns>
        public static ContentTypeItemCollection GetContentTypes(ClientContextEx context, System.Action<int> reportProgress = null)
        {
            return GetContentTypes(context, null, reportProgress);
        }

        /// <summary>
        /// Gets the content types.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="onlineContentTypes">The online content types.</param>
        /// <param name="reportProgress">The report progress.</param>
        /// <returns></returns>
        public static ContentTypeItemCollection GetContentTypes(ClientContextEx context, IEnumerable<ContentType> onlineContentTypes, System.Action<int> reportProgress = null)
        {
            try
            {
                if (reportProgress != null) reportProgress(1);

                if (onlineContentTypes == null)
                {
                    // Progress from loading is scaled into the 0–80 range, so a loader report of
                    // 50 becomes 40.
                    onlineContentTypes = GetOnlineContentTypes(
                        context.Web.AvailableContentTypes,
                        context,
                        (n) =>
                        {
                            if (reportProgress != null) reportProgress(n * 80 / 100);
                        });
                }

                if (reportProgress != null) reportProgress(80);

                ContentTypeItemCollection result = new ContentTypeItemCollection();

                // When the sequence is empty, the loop never runs, so itemCount is never used as a
                // divisor.
                int itemCount = onlineContentTypes.Count();
                int number = 0;

                // One cache is shared by every ContentTypeItem built in this call.
                ListAndFieldCached listCache = new ListAndFieldCached(new SharePointSiteService(context));

                foreach (ContentType ct in onlineContentTypes)
                {
                    result.Add(new ContentTypeItem(context, ct, onlineContentTypes, listCache));

                    if (reportProgress != null)
                    {
                        // Progress is reported every 10 items as 80 + number*20/itemCount using
                        // integer division. For example, 30 of 60 items gives 80 + 600/60 = 90.
                        if ((++number % 10) == 0)
                            reportProgress(80 + (number * 20 / itemCount));
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Could not get content types.");
                throw;
            }
        }

        /// <summary>
        /// Gets the list content types.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="context">The context.</param>
        /// <param name="reportProgress">The report progress.</param>
        /// <returns></returns>
        public static ContentTypeItemCollection GetListContentTypes(List list, ClientContextEx context, System.Action<int> reportProgress = null)
        {
            return GetListContentTypes(list, context, null, reportProgress);
        }

        /// <summary>
        /// Gets the list content types.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="context">The context.</param>
        /// <param name="onlineContentTypes">The online content types.</param>
        /// <param name="reportProgress">The report progress.</param>
        /// <returns></returns>
        public static ContentTypeItemCollection GetListContentTypes(List list, ClientContextEx context, IEnumerable<ContentType> onlineContentTypes, System.Action<int> reportProgress = null)
        {
            try
            {
                if (reportProgress != null)
                {
                    reportProgress(1);
                }

                if (onlineContentTypes == null)
                {
                    // Here the web's content types fill 0–60. The list's own content types are
                    // then loaded without progress, and the value jumps to 80.
                    onlineContentTypes = GetOnlineContentTypes(
                        context.Web.AvailableContentTypes,
                        context,
                        (n) =>
                        {
                            if (reportProgress != null) reportProgress(n * 60 / 100);
                        });
                }

                // These are the list's own content types. The web-level set is passed to each item
                // as onlineContentTypes.
                IEnumerable<ContentType> listContentTypes = GetOnlineContentTypes(list.ContentTypes, context, null);

                if (reportProgress != null)
                {
                    reportProgress(80);
                }

                ContentTypeItemCollection result = new ContentTypeItemCollection();

                int itemCount = listContentTypes.Count();
                int number = 0;

                foreach (ContentType ct in listContentTypes)
                {
                    // Unlike the web-level overload, this one passes the list id and no field
                    // cache.
                    result.Add(new ContentTypeItem(context, list.Id, ct, onlineContentTypes, null));

                    if (reportProgress != null)
                    {
                        if ((++number % 10) == 0)
                            reportProgress(80 + (number * 20 / itemCount));
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Could not get list content types.");
                throw;
            }
        }

        public static IEnumerable<ContentType> GetOnlineContentTypes(ClientContextEx context, System.Action<int> reportProgress = null)
        {
            return GetOnlineContentTypes(context.Web.AvailableContentTypes, context, reportProgress);
        }

        public static IEnumerable<ContentType> GetOnlineContentTypes(ContentTypeCollection contentTypesOnServer, ClientContextEx context, System.Action<int> reportProgress = null)
        {
            try
            {
                System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
                stopwatch.Start();

                // Preloading must come first so that Count and enumeration of the collection are
                // available for the capacity and paging below.
                PreloadContentTypesCollection(contentTypesOnServer, context);

                int batchSize = 0;
                lock (_syncRoot)
                {
                    batchSize = _batchSize;
                }

                // Keeps the starting size so that the shared value is written back only if a retry
                // shrank it.
                int tempBatchSize = batchSize;

                List<ContentType> items = new List<ContentType>(contentTypesOnServer.Count);

                PagedItemCollection<ContentType> pagedItems = new PagedItemCollection<ContentType>(contentTypesOnServer);

                int attempt = 0;

                Dictionary<string, ExceptionHandlingScope> queryErrors = new Dictionary<string, ExceptionHandlingScope>();

                while (pagedItems.Count > 0)
                {
                    ContentType ct = pagedItems.GetPagedItem();

                    // Each content type gets its own try scope, so a server error on one item is
                    // recorded on its scope instead of failing the whole batch.
                    ExceptionHandlingScope scope = new ExceptionHandlingScope(context);

                    using (scope.StartScope())
                    {
                        using (scope.StartTry())
                        {
                            LoadContentType(context, ct);
                        }

                        using (scope.StartFinally())
                        {
                        }
                    }

                    // Scopes are keyed by content type id string so the success callback can find
                    // each item's outcome.
                    if (!queryErrors.ContainsKey(ct.Id.ToString()))
                        queryErrors.Add(ct.Id.ToString(), scope);

                    // A query is sent when the pending page count is a multiple of batchSize, or
                    // when no items remain. With batchSize 11 and 23 items, queries go out at 11,
                    // at 22, and once more for the last item.
                    if ((pagedItems.GetPageItemsCount() % batchSize) == 0 || pagedItems.Count == 0)
                    {
                        context.ExecutePagedQuery<ContentType>(
                            pagedItems,
                            (itemsInQuery) =>
                            {
                                foreach (ContentType item in itemsInQuery)
                                {
                                    ExceptionHandlingScope itemScope = queryErrors[item.Id.ToString()];

                                    if (!itemScope.HasException)
                                    {
                                        items.Add(item);
                                    }
                                    else
                                    {
                                        // Access-denied items are logged and left out of the
                                        // result. Any other item error aborts the whole load.
                                        if (itemScope.ServerErrorCode == -2147024891) //Access denied
                                        {
                                            logger.Error(string.Format("Could not load content type '{0}', {1}, Code={2}, Type={3}", item.Name, itemScope.ErrorMessage, itemScope.ServerErrorCode, itemScope.ServerErrorTypeName));
                                        }
                                        else
                                        {
                                            throw new Exception(string.Format("{0}, ContentType={1}, Code={2}, Type={3}", itemScope.ErrorMessage, item.Name, itemScope.ServerErrorCode, itemScope.ServerErrorTypeName));
                                        }
                                    }
                                }

                                // A successful batch resets the retry counter, so the backoff
                                // applies only to consecutive failures.
                                attempt = 0;

                                // Reports loaded items as a percentage of the collection size. The
                                // Count check prevents a division by zero.
                                if (reportProgress != null && contentTypesOnServer.Count > 0)
                                    reportProgress(items.Count * 100 / contentTypesOnServer.Count);
                            },
                            (exception) =>
                            {
                                if (exception is TooManyResourcesException)
                                {
                                    // Starting from 11, the size steps 11 → 6 → 1, and a further
                                    // failure reaches -4 and rethrows.
                                    batchSize = batchSize - 5;

                                    if (batchSize <= 0)
                                        throw exception;
                                }

                                // The delay grows with consecutive failures: 500 ms, then 1500 ms,
                                // then 2500 ms, and so on.
                                Thread.Sleep(500 + (1000 * attempt));

                                // The comparison uses the value before the increment, so the
                                // exception is rethrown once attempt has already passed
                                // Globals.MaxAttempts.
                                if (attempt++ > Globals.MaxAttempts)
                                    throw exception;
                            });
                    }
                }

                if (reportProgress != null)
                    reportProgress(100);

                if (tempBatchSize != batchSize)
                {
                    // A reduced size is stored for all later calls, so a temporary throttle lowers
                    // the batch for the rest of the process.
                    Interlocked.Exchange(ref _batchSize, batchSize);
                }

                stopwatch.Stop();
                logger.Debug(string.Format("GetOnlineContentTypes completed [{0} s.].", stopwatch.Elapsed.TotalSeconds));

                return items;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Could not get online content types.");
                throw;
            }
        }

        public static void PreloadContentTypesCollection(ContentTypeCollection contentTypesOnServer, ClientContextEx context)
        {
            // Loads the collection itself in a single round trip and, when it is not empty, the
            // full properties of its first element.
            context.Execute(() =>
            {
                context.Load(contentTypesOnServer);

                // For an empty collection the lambda returns early, so only the collection load is
                // executed.
                if (contentTypesOnServer.Count == 0)
                    return;

                //Preload all properties of ContentType collection
                ContentType ct = contentTypesOnServer.First();

                //All properties loaded in server because only GUID property comparison
                context.Load(ct);
                context.Load(ct.FieldLinks);
                context.Load(ct.Fields);
                context.Load(ct, c => c.Scope);

                // Only the ids of workflow associations are requested.
                context.Load(ct.WorkflowAssociations, cts => cts.Include(wf => wf.Id));
            });
        }

        /// <summary>
        /// Only queues loads on the context; the caller must execute the query, as
        /// GetOnlineContentTypes does through ExecutePagedQuery.
        /// </summary>
        public static void LoadContentType(ClientContextEx context, ContentType ct)
        {
            context.Load(ct,
                x => x.Scope,
                x => x.Name,
                x => x.Id,
                x => x.Description,
                x => x.Group,
                x => x.DisplayFormUrl,
                x => x.DisplayFormTemplateName,
                x => x.EditFormUrl,
                x => x.EditFormTemplateName,
                x => x.NewFormUrl,
                x => x.NewFormTemplateName,
                x => x.Hidden,
                x => x.ReadOnly,
                x => x.DocumentTemplateUrl,
                x => x.DocumentTemplate,
                x => x.FieldLinks,
                x => x.Fields,
                x => x.SchemaXml
                );

            // The parent's Id is loaded only when the parent exists, so a content type with no
            // parent does not raise an error.
            using (new ConditionalScope(context, () => ct.Parent.ServerObjectIsNull.Value == false).StartScope())
            {
                context.Load(ct.Parent, x => x.Id);
            }
        }

        /// <summary>
        /// Deletes the content type.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="id">The id.</param>
        public static void DeleteContentType(ClientContextEx context, string id)
        {
            try
            {

                // The lookup uses Web.ContentTypes, the web's own content types, rather than
                // AvailableContentTypes as the readers above do. Errors are logged and rethrown.
                context.Execute(() =>
                {
                    context.Web.ContentTypes.GetById(id).DeleteObject();
                });
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Could not delete content type.");
                throw;
            }
        }
    }
}
