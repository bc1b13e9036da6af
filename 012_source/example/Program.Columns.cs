using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarePoint.WorkflowManagement.Columns;
using HarePoint.WorkflowManagement.ContentTypes;
using HarePoint.WorkflowManagement.Lists;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowManagement.Example
{
    public static partial class Program
    {
        /// <summary>
        /// Copies the site's columns of those names to the target site, as the wizard copies the columns chosen: a NAME
        /// is a site column (internal name or title), a LIST/NAME a column of that list, copied to the target's list of
        /// that title. Calculated columns come after the columns their formulas use, their formulas naming the columns
        /// by the titles they get on the target; a lookup looks up the target's list of its list's title. One that
        /// fails is reported and the others go on.
        /// </summary>
        private static void Columns(ClientContextEx context, string names, string targetUrl)
        {
            var lists = new ListAndFieldCached(new SharePointSiteService(context));
            var scopes = new Dictionary<string, ColumnItemCollection>();
            var chosen = new List<KeyValuePair<string, ColumnItem>>();
            foreach (string name in names.Split(','))
            {
                int slash = name.LastIndexOf('/');
                string scope = slash < 0 ? string.Empty : name.Substring(0, slash);
                if (!scopes.ContainsKey(scope))
                {
                    scopes.Add(scope, SourceColumns(context, scope, lists));
                }

                ColumnItem column = scopes[scope].GetByName(name.Substring(slash + 1));
                if (column == null)
                {
                    Console.WriteLine("Not copied: {0}: ArgumentException: Column '{1}' does not exist.", name, name.Substring(slash + 1));
                    continue;
                }

                chosen.Add(new KeyValuePair<string, ColumnItem>(scope, column));
            }

            foreach (KeyValuePair<string, ColumnItem> column in chosen.Where(c => c.Value.FieldTypeKind == (int)Microsoft.SharePoint.Client.FieldType.Calculated))
            {
                column.Value.GenerateNewFormulaDisplayNames(scopes[column.Key]);
            }

            using (var target = new ClientContextEx(targetUrl))
            {
                var targetLists = new ListAndFieldCached(new SharePointSiteService(target));
                foreach (ColumnItem column in new DependableStableSorter<ColumnItem>().Sort(chosen.Select(c => c.Value)))
                {
                    string scope = chosen.First(c => c.Value == column).Key;
                    try
                    {
                        using (var options = new ColumnItemUploadOptions(target, ExampleLog()) { IsDisposeClientContext = false, TargetSiteListNames = targetLists, AllColumns = scopes[scope] })
                        {
                            if (scope.Length > 0)
                            {
                                options.TargetListId = targetLists.GetListByTitle(scope).Id;
                            }

                            Microsoft.SharePoint.Client.Field field = column.Upload(options);
                            Console.WriteLine("Copied: {0}{1} ({2})", scope.Length > 0 ? scope + "/" : string.Empty, field.Title, field.InternalName);
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Not copied: {0}{1}: {2}: {3}", scope.Length > 0 ? scope + "/" : string.Empty, column.Title, e.GetType().Name, e.Message);
                    }
                }
            }
        }

        /// <summary>The columns of the site (scope empty) or of its list of that title.</summary>
        private static ColumnItemCollection SourceColumns(ClientContextEx context, string scope, ListAndFieldCached lists)
        {
            var columns = new ColumnItemCollection();
            Microsoft.SharePoint.Client.List list = scope.Length > 0 ? context.Web.Lists.GetByTitle(scope) : null;
            Microsoft.SharePoint.Client.FieldCollection fields = list != null ? list.Fields : context.Web.Fields;
            context.Execute(() =>
            {
                context.Load(fields);
                if (list != null)
                {
                    context.Load(list, l => l.Id);
                }
            });
            foreach (Microsoft.SharePoint.Client.Field field in fields)
            {
                columns.Add(list != null ? new ColumnItem(context, field, lists, null, list.Id) : new ColumnItem(context, field, lists));
            }

            return columns;
        }

        /// <summary>
        /// Copies the site's content types of those names to the target site with their parents, columns, resource files
        /// and (a document set's) settings, as the wizard copies the content types chosen: a NAME is a site content type,
        /// a LIST/NAME a content type of that list, added to the target's list of that title with its InfoPath form. One
        /// that exists already is renamed (the wizard's default); one that fails is reported and the others go on.
        /// </summary>
        private static void ContentTypes(ClientContextEx context, string names, string targetUrl)
        {
            ContentTypeItemCollection site = null;
            using (var target = new ClientContextEx(targetUrl))
            {
                foreach (string name in names.Split(','))
                {
                    int slash = name.LastIndexOf('/');
                    string title = name.Substring(slash + 1);
                    try
                    {
                        Microsoft.SharePoint.Client.List list = slash < 0 ? null : context.Web.Lists.GetByTitle(name.Substring(0, slash));
                        if (list != null)
                        {
                            context.Execute(() => context.Load(list, l => l.Id));
                        }

                        ContentTypeItem contentType = (list != null ? ContentTypeManager.GetListContentTypes(list, context) : site ?? (site = ContentTypeManager.GetContentTypes(context))).GetByName(title);
                        if (contentType == null)
                        {
                            throw new ContentTypeNotFoundException("Could not find content type " + title);
                        }

                        using (var options = new ContentTypeUploadOptions(target, ExampleLog()) { IsDisposeClientContext = false })
                        {
                            contentType.Upload(options);
                            ContentTypeItem copied = ContentTypeManager.GetContentTypes(target).GetByName(options.NewContentTypeTitle);
                            string id = list != null ? AddToList(target, name.Substring(0, slash), contentType, copied, options) : copied.ContentTypeId;
                            Console.WriteLine("Copied: {0} as {1} ({2})", name, options.NewContentTypeTitle, id);
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Not copied: {0}: {1}: {2}", name, e.GetType().Name, e.Message);
                    }
                }
            }
        }

        /// <summary>The example's log file, in the temporary folder.</summary>
        private static HarePoint.WorkflowMigrator.Common.LogFile ExampleLog()
        {
            return new HarePoint.WorkflowMigrator.Common.LogFile(Path.Combine(Path.GetTempPath(), "HarePoint.WorkflowManagement.Example.log"));
        }

        /// <summary>Adds the site content type copied to the target to the target's list of that title with the source's forms; answers the list content type's id.</summary>
        private static string AddToList(ClientContextEx target, string title, ContentTypeItem contentType, ContentTypeItem copied, ContentTypeUploadOptions options)
        {
            Microsoft.SharePoint.Client.List list = target.Web.Lists.GetByTitle(title);
            Microsoft.SharePoint.Client.ContentType added = null;
            target.Execute(() =>
            {
                list.ContentTypesEnabled = true;
                list.Update();
                added = list.ContentTypes.AddExistingContentType(target.Web.AvailableContentTypes.GetById(copied.ContentTypeId));
                target.Load(added, c => c.Id);
                target.Load(list, l => l.Id);
            });
            contentType.UploadFormFiles(list, added.Id.ToString(), options);
            return added.Id.ToString();
        }
    }
}
