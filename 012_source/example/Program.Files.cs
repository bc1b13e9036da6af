using System;
using System.IO;
using System.Linq;
using HarePoint.WorkflowManagement.ContentTypes;
using HarePoint.WorkflowManagement.Lists;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using HarePoint.WorkflowMigrator.FilesUploadWizard;

namespace HarePoint.WorkflowManagement.Example
{
    public static partial class Program
    {
        /// <summary>
        /// Saves the files of the library of that title to the local folder, with their history as the option says
        /// (None, Major, MajorAndMinor; earlier versions named by the common renaming rule, e.g. report.v1.0.docx); a
        /// local file that exists is handled as the other option says (Cancel, Overwrite, Rename). Prints each file a
        /// download failed for, then the files the folder holds.
        /// </summary>
        private static void Save(ClientContextEx context, string title, string folder, string history, string exists)
        {
            ListItem list = ListManager.GetLists(context).FirstOrDefault(l => l.Title.Equals(title, StringComparison.OrdinalIgnoreCase));
            if (list == null)
            {
                throw new ListNotFoundException(title, new Uri(context.Url));
            }

            var downloader = new ItemFilesDownloader
            {
                SaveHistory = history.Equals("None", StringComparison.OrdinalIgnoreCase)
                    ? default(SaveDocumentHistoryOption)
                    : (SaveDocumentHistoryOption)Enum.Parse(typeof(SaveDocumentHistoryOption), "Save" + history + "Versions", true),
                ExistingAction = (MigrationItemAlreadyExists)Enum.Parse(typeof(MigrationItemAlreadyExists), exists, true),
            };
            downloader.FileDownloadFailed += (sender, e) =>
            {
                Console.WriteLine("Not saved: {0}: {1}: {2}", Relative(folder, e.Filename), e.Error.GetType().Name, e.Error.Message);
                e.Result = FileCopyFailedDialogResult.SkipAll;
            };
            downloader.SaveItems(list, string.Empty, folder);
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Console.WriteLine("Saved: {0} ({1} bytes)", Relative(folder, file), new FileInfo(file).Length);
            }
        }

        /// <summary>
        /// Uploads the files and folders of the local folder into the library of that title, as the files upload
        /// wizard does: files named as versions of another file (report.v1.0.docx) become that file's earlier versions.
        /// Prints each file that could not be uploaded and the wizard's messages, then the library's folders and files
        /// with their versions (current first).
        /// </summary>
        private static void Upload(ClientContextEx context, string title, string folder)
        {
            ListItem list = ListManager.GetLists(context).FirstOrDefault(l => l.Title.Equals(title, StringComparison.OrdinalIgnoreCase));
            if (list == null)
            {
                throw new ListNotFoundException(title, new Uri(context.Url));
            }

            Microsoft.SharePoint.Client.List target = context.Web.Lists.GetById(list.Id);
            context.Execute(() => context.Load(target, l => l.Id, l => l.Title, l => l.RootFolder.ServerRelativeUrl, l => l.EnableVersioning));
            var options = new ListItemUploadOptions(context, list.Title, new HarePoint.WorkflowMigrator.Common.LogFile(Path.Combine(Path.GetTempPath(), "HarePoint.WorkflowManagement.Example.log")))
            {
                IsDisposeClientContext = false,
                IsCopyPermissions = false,
            };
            var vars = new ListItemUploadVariables(list)
            {
                TargetList = target,
                ListContentTypes = ContentTypeManager.GetListContentTypes(target, context),
            };
            var source = new FileItemSource(new LocalFilesSource(folder, new CommonVersionRenamingRule()), target.RootFolder.ServerRelativeUrl.TrimEnd('/'));
            var uploader = new ItemsUploader(list, options, vars) { ItemsTotal = source.ItemCount };
            uploader.FileUploadFailed += (sender, e) =>
            {
                Console.WriteLine("Not uploaded: {0}: {1}: {2}", e.Filename, e.Error.GetType().Name, e.Error.Message);
                e.Result = FileCopyFailedDialogResult.SkipAll;
            };
            uploader.Upload(source, Globals.RowLimit);
            uploader.WriteMessages();
            foreach (string message in options.DetailedMessages)
            {
                Console.WriteLine("Message: {0}", message);
            }

            foreach (Item item in ListManager.GetLists(context).First(l => l.Id == list.Id).Items.OrderBy(i => i.FileRef, StringComparer.Ordinal))
            {
                if (item.File == null)
                {
                    Console.WriteLine("Folder: {0}", item.FileRef);
                    continue;
                }

                Console.WriteLine("File: {0} ({1}{2})", item.FileRef, item.File.FileVersion,
                    string.Concat(item.FileVersionHistory.Where(v => !v.IsCurrentVersion).Select(v => ", " + v.MajorVersion + "." + v.MinorVersion)));
            }
        }

        /// <summary>The path relative to the folder, with slashes.</summary>
        private static string Relative(string folder, string path)
        {
            return path.Substring(folder.TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace(Path.DirectorySeparatorChar, '/');
        }
    }
}
