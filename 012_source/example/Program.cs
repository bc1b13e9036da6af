using System;
using System.IO;
using System.Linq;
using HarePoint.WorkflowManagement.ContentTypes;
using HarePoint.WorkflowManagement.Lists;
using HarePoint.WorkflowManagement.Workflows;
using HarePoint.WorkflowManagement.ZipPackage;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Ionic.Zip;

namespace HarePoint.WorkflowManagement.Example
{
    /// <summary>
    /// The library's example: calls each job of the Workflow Migration library on a site, as the migration wizard
    /// would, and prints what comes back. Run it on the farm the host keeps (SHAREPOINT_FARM_FILE).
    /// </summary>
    public static partial class Program
    {
        private const string Usage = "Usage: HarePoint.WorkflowManagement.Example browse|workflows URL | export|read URL ZIP | import URL ZIP [Cancel|Overwrite|Rename] | delete URL NAME | permissions URL LIST TARGETURL"
            + " | lists URL TITLE[,TITLE...] TARGETURL [Cancel|Merge|Overwrite|Rename] | columns|contenttypes URL [LIST/]NAME[,[LIST/]NAME...] TARGETURL"
            + " | terms URL GROUP[/TERMSET] TARGETURL [TARGETGROUP] [Cancel|Overwrite|Rename] [KeepIds] | save URL LIBRARY FOLDER [None|Major|MajorAndMinor] [Cancel|Overwrite|Rename] | upload URL LIBRARY FOLDER";

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            try
            {
                using (var context = new ClientContextEx(args[1]))
                {
                    switch (args[0])
                    {
                        case "browse":
                            Browse(context);
                            break;
                        case "workflows":
                            Workflows(context);
                            break;
                        case "export":
                            Export(context, args[2]);
                            break;
                        case "read":
                            Read(args[2]);
                            break;
                        case "import":
                            Import(context, args[2], args.Length > 3 ? args[3] : "Cancel");
                            break;
                        case "delete":
                            Delete(context, args[2]);
                            break;
                        case "permissions":
                            Permissions(context, args[2], args[3]);
                            break;
                        case "columns":
                            Columns(context, args[2], args[3]);
                            break;
                        case "contenttypes":
                            ContentTypes(context, args[2], args[3]);
                            break;
                        case "lists":
                            Lists(context, args[2], args[3], args.Length > 4 ? args[4] : "Cancel");
                            break;
                        case "terms":
                            Terms(context, args[2], args[3], args.Skip(4).ToArray());
                            break;
                        case "save":
                            Save(context, args[2], args[3], args.Length > 4 ? args[4] : "None", args.Length > 5 ? args[5] : "Cancel");
                            break;
                        case "upload":
                            Upload(context, args[2], args[3]);
                            break;
                        default:
                            Console.Error.WriteLine(Usage);
                            return 2;
                    }
                }

                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("{0}: {1}", e.GetType().Name, e.Message);
                return 1;
            }
        }

        /// <summary>The site's subsites, lists, content types and InfoPath forms server version.</summary>
        private static void Browse(ClientContextEx context)
        {
            context.Execute(() => context.Load(context.Web, w => w.Title, w => w.Url));
            Console.WriteLine("Site: {0} ({1})", context.Web.Title, context.Web.Url);
            foreach (Subsite subsite in SubsiteManager.GetSubsites(context, context.Web))
            {
                Console.WriteLine("Subsite: {0} ({1})", subsite.DisplayName, subsite.Url);
            }

            foreach (ListItem list in ListManager.GetLists(context))
            {
                Console.WriteLine("List: {0}", list.Title);
            }

            foreach (ContentTypeItem contentType in ContentTypeManager.GetContentTypes(context))
            {
                Console.WriteLine("Content type: {0}", contentType.Title);
            }

            Console.WriteLine("Forms server version: {0}", new FormServerDetector(context).GetVersion());
        }

        /// <summary>The SharePoint Designer 2010 and 2013 workflows of the site.</summary>
        private static void Workflows(ClientContextEx context)
        {
            foreach (WorkflowItemBase workflow in Found(context))
            {
                Console.WriteLine("Workflow: {0} ({1}, {2}, {3} actions, list {4})", workflow.Title, workflow.PlatformName, workflow.WorkflowType, workflow.WorkflowActionsCount, workflow.AssociatedListTitle);
            }
        }

        /// <summary>Saves the site's workflows to a ZIP package.</summary>
        private static void Export(ClientContextEx context, string path)
        {
            using (var zip = new ZipOutputStream(path))
            {
                Package.WriteItemsStatic(new FenmeBex.WorkflowManagement.ZipPackage.ZipFileStorage(zip), Found(context), new SaveOptions(), Package.WorkflowsFolderName);
            }

            Read(path);
        }

        /// <summary>The workflows a ZIP package holds.</summary>
        private static void Read(string path)
        {
            using (ZipFile zip = ZipFile.Read(path))
            {
                foreach (WorkflowItemBase workflow in Package.ReadWorfklows(zip).Cast<WorkflowItemBase>().Concat(Package.ReadWorfklows13(zip)))
                {
                    Console.WriteLine("Packaged: {0} ({1}, {2} files)", workflow.Title, workflow.PlatformName, workflow.Files.Count);
                }
            }
        }

        /// <summary>
        /// Imports and publishes the workflows of a ZIP package on the site, with its default task and history lists,
        /// each list workflow associated with the site's list of its list's title; one that exists already is handled
        /// as the option says (Cancel, Overwrite, Rename); one that fails is reported and the others go on. The lists
        /// and fields a workflow uses that the site lacks are reported, as the wizard shows them.
        /// </summary>
        private static void Import(ClientContextEx context, string path, string exists)
        {
            var lists = new WorkflowListService(context, Log());
            Guid tasks = lists.GetDefaultWorkflowTaskList();
            Guid history = lists.GetDefaultWorkflowHistoryList();
            using (ZipFile zip = ZipFile.Read(path))
            {
                foreach (WorkflowItemBase workflow in Package.ReadWorfklows(zip).Cast<WorkflowItemBase>().Concat(Package.ReadWorfklows13(zip)))
                {
                    var options = new WorkflowItemUploadOptions(context, null, tasks, history)
                    {
                        AlreadyExistsAction = (MigrationItemAlreadyExists)Enum.Parse(typeof(MigrationItemAlreadyExists), exists, true),
                        IsDisposeClientContext = false,
                    };
                    try
                    {
                        if (workflow.WorkflowType == WorkflowTemplateType.List)
                        {
                            Microsoft.SharePoint.Client.List list = context.Web.Lists.GetByTitle(workflow.AssociatedListTitle);
                            context.Execute(() => context.Load(list, l => l.Id));
                            options.AssociatedListId = list.Id;
                        }

                        workflow.Upload(options);
                        Console.WriteLine("Imported: {0} as {1}", workflow.Title, options.WorkflowTitle);
                        foreach (WorkflowItemUploadOptions.UnavailableList list in options.UnavailableLists)
                        {
                            Console.WriteLine("Unavailable list: {0}", list.Title);
                        }

                        foreach (WorkflowItemUploadOptions.UnavailableField field in options.UnavailableFields)
                        {
                            Console.WriteLine("Unavailable field: {0} of {1}", field.Title ?? field.InternalName, field.ParentListTitle);
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Not imported: {0}: {1}: {2}", workflow.Title, e.GetType().Name, e.Message);
                    }
                }
            }
        }

        /// <summary>Deletes the workflow of that name.</summary>
        private static void Delete(ClientContextEx context, string name)
        {
            WorkflowItemBase workflow = Found(context).FirstOrDefault(w => w.Title == name);
            if (workflow == null)
            {
                throw new FileNotFoundException("No workflow named " + name + ".");
            }

            workflow.Delete();
            Console.WriteLine("Deleted: {0}", name);
        }

        /// <summary>
        /// Gives the list of that name on the target site the source list's role assignments, their principals found on
        /// the target by name and their permission levels by name, as a list's migration does: only where the source list
        /// has permissions of its own.
        /// </summary>
        private static void Permissions(ClientContextEx context, string title, string targetUrl)
        {
            Microsoft.SharePoint.Client.List list = context.Web.Lists.GetByTitle(title);
            context.Execute(() => context.Load(list, l => l.HasUniqueRoleAssignments));
            var definitions = new Base.RoleDefinitionCollection(context);
            var assignments = new Base.RoleAssignmentCollection(context, list);
            using (var target = new ClientContextEx(targetUrl))
            {
                Microsoft.SharePoint.Client.List targetList = target.Web.Lists.GetByTitle(title);
                if (list.HasUniqueRoleAssignments)
                {
                    new Base.PermissionUploader(Log(), target, new Users.UsersResolver(target), definitions).ReplaceRoleAssignments(targetList, assignments);
                }

                var targetDefinitions = new Base.RoleDefinitionCollection(target);
                foreach (Base.RoleAssignment assignment in new Base.RoleAssignmentCollection(target, targetList))
                {
                    Console.WriteLine("Permission: {0}: {1}", assignment.Member.DisplayName, string.Join(", ", assignment.RoleDefinitionIds.Select(id => targetDefinitions.First(d => d.Id == id).Name)));
                }
            }
        }

        /// <summary>The example's log, in the temporary folder.</summary>
        private static LogWriter Log()
        {
            return new LogWriter(new HarePoint.WorkflowMigrator.Common.LogFile(Path.Combine(Path.GetTempPath(), "HarePoint.WorkflowManagement.Example.log")));
        }

        /// <summary>The site's workflows: SharePoint Designer 2010's, then 2013's where the farm has workflow services.</summary>
        private static WorkflowItemBase[] Found(ClientContextEx context)
        {
            var found = WorkflowManager.GetWorkflows(context).Cast<WorkflowItemBase>().ToList();
            try
            {
                WorkflowManager13.ThrowIfNoWorkflowServices(context);
                found.AddRange(WorkflowManager13.GetWorkflows(context));
            }
            catch (NoWorkflowServicesException e)
            {
                Console.WriteLine(e.Message);
            }

            return found.ToArray();
        }
    }
}
