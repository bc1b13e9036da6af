/*
 * Extension methods on a SharePoint client Web: checking for an app web, ensuring a folder path
 * exists, checking that a file exists, and deleting a file. EnsureFolder splits the path and
 * passes it to CreateOrGetFolder. That method looks up the full path and, on one specific server
 * error code, recursively ensures the parent before adding the last segment, so missing levels are
 * created from the top down. Each server round trip goes through context.Execute.
 */
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;
using System;
using System.Linq;

namespace HarePoint.WorkflowManagement
{
    public static class WebExtension
    {
        public static Boolean IsApp(this Microsoft.SharePoint.Client.Web web)
        {
            // AppInstanceId must have been loaded earlier; when it was not, the method returns
            // false instead of reading it.
            if (!web.IsPropertyAvailable("AppInstanceId")) return false;
            return web.AppInstanceId != Guid.Empty;
        }

        public static Folder EnsureFolder(this Microsoft.SharePoint.Client.Web web, ClientContextEx context, string folderServerRelativeUrl)
        {
            if (web == null)
                throw new ArgumentNullException(nameof(web));
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (folderServerRelativeUrl == null)
                throw new ArgumentNullException(nameof(folderServerRelativeUrl));
            // Accepts both slash kinds and drops empty segments, so "/a//b/" becomes ["a","b"].
            var pathArray = folderServerRelativeUrl.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            return CreateOrGetFolder(web, context, pathArray, pathArray.Length);
        }

        private static Folder CreateOrGetFolder(Microsoft.SharePoint.Client.Web web, ClientContextEx context, string[] pathArray, int count)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (web == null)
                throw new ArgumentNullException(nameof(web));
            // Builds the path from the first count segments: for ["a","b","c"] and count 2 this
            // gives "/a/b".
            var folderPath = $"/{string.Join("/", pathArray, 0, count)}";
            ExceptionHandlingScope exceptionHandlingScope = null;
            Folder folder = null;
            context.Execute(() =>
            {
                // The exception scope catches a failed lookup on the server, so the request itself
                // succeeds and the error can be checked afterwards.
                exceptionHandlingScope = new ExceptionHandlingScope(context);
                using (exceptionHandlingScope.StartScope())
                {
                    using (exceptionHandlingScope.StartTry())
                    {
                        folder = web.GetFolderByServerRelativeUrl(folderPath);
                    }
                    using (exceptionHandlingScope.StartCatch())
                    {
                        //Nop here, just silence the exception.
                    }
                }
            });

            if (exceptionHandlingScope.HasException)
            {
                // This server error code sends the folder to creation from its parent; any other
                // error is rethrown with its message, code and path.
                if (exceptionHandlingScope.ServerErrorCode == -2147024894)
                {
                    // When count is 1 the top segment itself failed, and there is no parent left
                    // to fall back on.
                    if (count == 1)
                        throw new Exception($"Could not create folder {folderPath}, counter=0");
                    // Example: if "/a/b" exists but "/a/b/c" does not, this call returns "/a/b"
                    // and c is then added beneath it.
                    var subfolder = CreateOrGetFolder(web, context, pathArray, count - 1);
                    context.Execute(() =>
                    {
                        // The new folder is added under the parent using its full server-relative
                        // path.
                        folder = subfolder.Folders.Add(folderPath);
                        context.Load(folder);
                    });
                }
                else
                {
                    throw new Exception($"{exceptionHandlingScope.ErrorMessage}, ServerErrorCode={exceptionHandlingScope.ServerErrorCode}, url={folderPath}");
                }
            }
            return folder;
        }

        public static bool IsFileExist(this Web web, ClientContextEx context, string serverRelativeUrl)
        {
            File file = null;
            context.Execute(() =>
            {
                file = web.GetFileByServerRelativeUrl(serverRelativeUrl);
                // Only the Exists property is loaded.
                context.Load(file, f => f.Exists);
            });
            return file.Exists;
        }

        public static void DeleteFile(this Web web, ClientContextEx context, string serverRelativeUrl)
        {
            File file = null;
            context.Execute(() =>
            {
                file = web.GetFileByServerRelativeUrl(serverRelativeUrl);
                file.DeleteObject();
            });
        }
    }
}
