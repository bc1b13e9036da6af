/*
 * Builds a collection of field entries for every list in the context's web, each entry holding a
 * field's internal name, its list's id and its title. Field names and titles are cached per list
 * id in a concurrent dictionary. A cached entry is reused until it is more than 90 seconds old,
 * after which that list's fields are loaded again from the server. A server error on any list logs
 * that list's title and is rethrown, so the whole call fails instead of returning a partial
 * collection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;
using NLog;

namespace HarePoint.WorkflowManagement.Workflows
{
    public class ListServiceForWorkflow
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private readonly ClientContextEx context;
        /// <summary>
        /// Keyed by list id; each entry keeps its own load time so lists expire independently.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, LookupFieldsEntry> lookupFieldsCache = new ConcurrentDictionary<Guid, LookupFieldsEntry>();

        /// <summary>
        ///     Initialize an instance of <see cref="ListServiceForWorkflow" />.
        /// </summary>
        /// <param name="context">Context to use to communicate with <see cref="Web" />.</param>
        public ListServiceForWorkflow(ClientContextEx context)
        {
            this.context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        ///     Returns collection of <see cref="LookupField" />s retrieved from lists.
        /// </summary>
        /// <returns>Collection of lookup fields.</returns>
        public LookupFieldCollection GetLookupFields()
        {
            var sw = new Stopwatch();
            sw.Start();

            var collection = new LookupFieldCollection();

            var lists = context.Web.Lists;

            context.Execute(() => context.Load(lists));

            foreach (var list in lists.ToArray())
            {
                try
                {
                    // A list seen for the first time gets a new entry. A list already cached is
                    // reloaded only if its entry has expired, otherwise the existing entry is
                    // reused. ConcurrentDictionary may run these delegates more than once under
                    // contention, which can cause an extra server load.
                    var collectionAndListFields = lookupFieldsCache.AddOrUpdate(list.Id,
                        id => new LookupFieldsEntry(id, LoadFieldsNameTitle(list.Fields)),
                        (id, existing) => IsLookupFieldExpired(existing.TimeCached)
                            ? new LookupFieldsEntry(id, LoadFieldsNameTitle(list.Fields))
                            : existing);

                    foreach (var field in collectionAndListFields.Fields)
                    {
                        // An internal name and list id pair already present is not added a second
                        // time.
                        if (!collection.ContainsKey(field.InternalName, list.Id))
                        {
                            collection.Add(field.InternalName, list.Id, field.Title);
                        }
                    }
                }
                catch (ServerException)
                {
                    logger.Error("Connot resolve lookup fields in list: " + list.Title);
                    throw;
                }
            }

            logger.Info($"Xoml lookup fields retrieved in {sw.Elapsed.TotalSeconds:0.0} s.");

            return collection;
        }

        private bool IsLookupFieldExpired(DateTime timeCached)
        {
            // An entry cached 91 seconds ago is expired. At exactly 90 seconds it is still valid.
            return (DateTime.UtcNow - timeCached).TotalSeconds > 90;
        }

        private IEnumerable<FieldNameTitle> LoadFieldsNameTitle(FieldCollection fields)
        {
            context.Execute(() => context.Load(fields));
            // The fields are copied into a list so the cached entry holds a fixed snapshot rather
            // than reading the live collection again.
            var result = new List<FieldNameTitle>(fields.Count);
            foreach (var field in fields)
            {
                result.Add(new FieldNameTitle(field.InternalName, field.Title));
            }

            return result;
        }

        private class FieldNameTitle
        {
            public FieldNameTitle(string internalName, string title)
            {
                InternalName = internalName;
                Title = title;
            }

            public string InternalName { get; }
            public string Title { get; }
        }

        private class LookupFieldsEntry
        {
            public LookupFieldsEntry(Guid listId, IEnumerable<FieldNameTitle> fields)
            {
                // Stored in UTC to match the UtcNow comparison in IsLookupFieldExpired.
                TimeCached = DateTime.UtcNow;
                ListId = listId;
                Fields = fields;
            }

            public DateTime TimeCached { get; }
            public Guid ListId { get; }
            public IEnumerable<FieldNameTitle> Fields { get; }
        }
    }
}
