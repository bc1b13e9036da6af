// Stand-in for SharePoint's client object model (CSOM): folders. Not the real product.
using System;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A folder, resolved to the server stand-in's SPFolder.</summary>
    public class Folder : ClientObject
    {
        internal Folder(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public string Name
        {
            get { return Read<SPFolder>().Name; }
        }

        public string ServerRelativeUrl
        {
            get { return Read<SPFolder>().ServerRelativeUrl; }
        }

        public string WelcomePage
        {
            get { return GetLocal("WelcomePage", string.Empty); }
            set { SetLocal("WelcomePage", value); }
        }

        public FolderCollection Folders
        {
            get { return GetChild("Folders", () => new FolderCollection(Context, () => Read<SPFolder>().SubFolders)); }
        }

        public FileCollection Files
        {
            get { return GetChild("Files", () => new FileCollection(Context, () => Read<SPFolder>().Files)); }
        }

        public Folder ParentFolder
        {
            get { return GetChild("ParentFolder", () => new Folder(Context, () => Read<SPFolder>().ParentFolder)); }
        }

        public void Update()
        {
            TakePendingValues();
        }

        public void DeleteObject()
        {
            AddAction(() => Server<SPFolder>().Delete());
        }

        /// <summary>The existing folder at the server-relative URL.</summary>
        internal static SPFolder Find(SPWeb web, string serverRelativeUrl)
        {
            SPFolder folder = web.GetFolder(serverRelativeUrl);
            if (!folder.Exists)
            {
                throw new FileNotFoundException("File Not Found.");
            }

            return folder;
        }
    }

    /// <summary>The subfolders of a folder.</summary>
    public class FolderCollection : ClientObjectCollection<Folder>
    {
        internal FolderCollection(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        /// <summary>Creates a folder.</summary>
        public Folder Add(string url)
        {
            var folder = new Folder(Context, null);
            AddAction(() => folder.SetServerObject(Server<SPFolderCollection>().Add(url)));
            return folder;
        }

        protected internal override Folder CreateItem(object serverItem)
        {
            return new Folder(Context, () => serverItem);
        }
    }
}
