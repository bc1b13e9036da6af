using System;
using System.IO;
using System.Linq;
using HarePoint.WorkflowManagement.Lists;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowManagement.Example
{
    public static partial class Program
    {
        /// <summary>
        /// Copies the lists and libraries of those titles (comma-separated) to the target site, as the wizard's list
        /// migration does: lists a lookup points at first, with their structure, items, files with versions,
        /// attachments, permissions, views and forms, the lookups remapped to the items copied; one that exists is
        /// handled as the option says (Cancel, Merge, Overwrite, Rename); one that fails is reported and the others go on.
        /// </summary>
        private static void Lists(ClientContextEx context, string titles, string targetUrl, string exists)
        {
            string[] wanted = titles.Split(',').Select(t => t.Trim()).ToArray();
            ListItem[] lists = ListManager.GetLists(context).Where(l => wanted.Contains(l.Title, StringComparer.OrdinalIgnoreCase)).ToArray();
            foreach (string title in wanted.Where(t => !lists.Any(l => l.Title.Equals(t, StringComparison.OrdinalIgnoreCase))))
            {
                Console.WriteLine("Not copied: {0}: {1}: {2}", title, typeof(ListNotFoundException).Name, new ListNotFoundException(title, new Uri(context.Url)).Message);
            }

            var sort = new ListItemDependencySort(lists);
            sort.CycleReferenceDetected += (sender, e) => Console.WriteLine(e.Message);
            var renamed = new ListRenameMappingDictionary();
            var itemIds = new ItemIdCacheCollection();
            var log = new HarePoint.WorkflowMigrator.Common.LogFile(Path.Combine(Path.GetTempPath(), "HarePoint.WorkflowManagement.Example.log"));
            using (var target = new ClientContextEx(targetUrl))
            {
                foreach (ListItem list in sort.GetSorted())
                {
                    var options = new ListItemUploadOptions(target, list.Title, log)
                    {
                        AlreadyExistsAction = (MigrationItemAlreadyExists)Enum.Parse(typeof(MigrationItemAlreadyExists), exists, true),
                        IsDisposeClientContext = false,
                        ListRenameMapping = renamed,
                        ItemIdCaches = itemIds,
                    };
                    try
                    {
                        list.Upload(options);
                        Console.WriteLine("Copied: {0} as {1}", list.Title, options.NewListTitle);
                        foreach (ListItemUploadOptions.Field field in options.FieldsNotCreated)
                        {
                            Console.WriteLine("Column not created: {0} of {1}", field.Title, list.Title);
                        }

                        foreach (string message in options.DetailedMessages)
                        {
                            Console.WriteLine("Message: {0}", message);
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Not copied: {0}: {1}: {2}", list.Title, e.GetType().Name, e.Message);
                    }
                }
            }
        }
    }
}
