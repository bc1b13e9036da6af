// Stand-in for SharePoint's folders and files of a web (site pages, folders, documents of libraries) and a page's
// web part manager. Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint
{
    /// <summary>A folder of a web, by its URL relative to the web ("" for the web's root folder).</summary>
    public class SPFolder
    {
        private readonly SPWeb web;

        internal SPFolder(SPWeb web, string url)
        {
            this.web = web;
            Url = url.Trim('/');
        }

        public SPWeb ParentWeb
        {
            get { return web; }
        }

        /// <summary>The URL relative to the web.</summary>
        public string Url { get; private set; }

        public string Name
        {
            get { return Url.Split('/').Last(); }
        }

        public string ServerRelativeUrl
        {
            get { return Url.Length == 0 ? web.ServerRelativeUrl : web.ServerRelativeUrl.TrimEnd('/') + "/" + Url; }
        }

        /// <summary>The web's root folder, a folder made in it, or a list's root folder.</summary>
        public bool Exists
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    return Url.Length == 0 || web.Data.Folders.Contains(Url, StringComparer.OrdinalIgnoreCase) || web.Data.Lists.Any(l => string.Equals(l.Url, Url, StringComparison.OrdinalIgnoreCase));
                }
            }
        }

        public SPFolder ParentFolder
        {
            get { return new SPFolder(web, Url.Contains("/") ? Url.Substring(0, Url.LastIndexOf('/')) : string.Empty); }
        }

        public SPFileCollection Files
        {
            get { return new SPFileCollection(web, this); }
        }

        /// <summary>The folder's item in its library, or null (a list's root folder, a folder outside libraries).</summary>
        public SPListItem Item
        {
            get
            {
                SPList library = Library;
                return library == null ? null : library.Items.FirstOrDefault(i => string.Equals(Convert.ToString(i["FileRef"]), ServerRelativeUrl, StringComparison.OrdinalIgnoreCase));
            }
        }

        public SPFolderCollection SubFolders
        {
            get { return new SPFolderCollection(web, this); }
        }

        /// <summary>Saves the folder's properties (its files and subfolders are saved as they change).</summary>
        public void Update()
        {
        }

        /// <summary>Deletes the folder with its subfolders and files.</summary>
        public void Delete()
        {
            foreach (SPFolder folder in SubFolders)
            {
                folder.Delete();
            }

            foreach (SPFile file in Files)
            {
                file.Delete();
            }

            SPListItem item = Item;
            if (item != null)
            {
                item.Delete();
            }

            lock (FarmData.Current.SyncRoot)
            {
                web.Data.Folders.RemoveAll(f => string.Equals(f, Url, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>The document library that holds the folder, or null.</summary>
        /// <summary>The library the folder is in, or null.</summary>
        public SPDocumentLibrary DocumentLibrary
        {
            get { return Library as SPDocumentLibrary; }
        }

        internal SPList Library
        {
            get { return web.Lists.FirstOrDefault(l => l.BaseType == SPBaseType.DocumentLibrary && (Url + "/").StartsWith(l.Data.Url + "/", StringComparison.OrdinalIgnoreCase)); }
        }
    }

    /// <summary>The subfolders of a folder (the web's folders for the root folder).</summary>
    public class SPFolderCollection : IEnumerable<SPFolder>
    {
        private readonly SPWeb web;
        private readonly SPFolder parent;

        internal SPFolderCollection(SPWeb web, SPFolder parent)
        {
            this.web = web;
            this.parent = parent;
        }

        /// <summary>The folder at the URL, relative to the web or server-relative.</summary>
        public SPFolder this[string strUrl]
        {
            get { return web.GetFolder(strUrl); }
        }

        /// <summary>Makes a folder: a name in this folder, or a URL relative to the web or server-relative.</summary>
        public SPFolder Add(string strUrl)
        {
            string url = web.WebRelativeUrl(strUrl);
            if (!strUrl.StartsWith("/") && parent.Url.Length > 0 && !url.StartsWith(parent.Url + "/", StringComparison.OrdinalIgnoreCase))
            {
                url = parent.Url + "/" + url;
            }

            SPFolder folder = new SPFolder(web, url);
            bool made = false;
            lock (FarmData.Current.SyncRoot)
            {
                if (!folder.Exists)
                {
                    web.Data.Folders.Add(folder.Url);
                    made = true;
                }
            }

            // In a library the folder has its item too (not the library's Forms folder, which holds its form pages).
            SPList library = folder.Library;
            if (made && library != null && !(folder.Url + "/").StartsWith(library.Data.Url + "/Forms/", StringComparison.OrdinalIgnoreCase))
            {
                SPListItem item = library.AddItem();
                item["FileLeafRef"] = folder.Name;
                item["FileDirRef"] = folder.ParentFolder.ServerRelativeUrl;
                item["FSObjType"] = 1;
                item.Update();
            }

            return folder;
        }

        public IEnumerator<SPFolder> GetEnumerator()
        {
            lock (FarmData.Current.SyncRoot)
            {
                return web.Data.Folders.Concat(web.Data.Lists.Select(l => l.Url))
                    .Select(f => new SPFolder(web, f))
                    .Where(f => f.Url.Length > 0 && string.Equals(f.ParentFolder.Url, parent.Url, StringComparison.OrdinalIgnoreCase))
                    .ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPFileCollection : IEnumerable<SPFile>
    {
        private readonly SPWeb web;
        private readonly SPFolder folder;

        internal SPFileCollection(SPWeb web, SPFolder folder)
        {
            this.web = web;
            this.folder = folder;
        }

        /// <summary>The file of the folder at the URL relative to it; one that is not there is an error, as in SharePoint.</summary>
        public SPFile this[string urlOfFile]
        {
            get
            {
                SPFile file = new SPFile(web, Combine(urlOfFile));
                if (!file.Exists)
                {
                    throw new ArgumentException("Value does not fall within the expected range.");
                }

                return file;
            }
        }

        public SPFile Add(string urlOfFile, byte[] file)
        {
            return Add(urlOfFile, new MemoryStream(file), false);
        }

        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            return Add(urlOfFile, new MemoryStream(file), overwrite);
        }

        /// <summary>Adds the file (or, with overwrite, replaces it); in a document library, with its list item.</summary>
        public SPFile Add(string urlOfFile, Stream file, bool overwrite)
        {
            byte[] content;
            using (MemoryStream copy = new MemoryStream())
            {
                file.CopyTo(copy);
                content = copy.ToArray();
            }

            string url = Combine(urlOfFile);
            FileData existing;
            lock (FarmData.Current.SyncRoot)
            {
                existing = web.Data.Files.FirstOrDefault(f => string.Equals(f.Url, url, StringComparison.OrdinalIgnoreCase));
                if (existing != null && !overwrite)
                {
                    throw new SPException(string.Format("A file with the name {0} already exists.", url));
                }

                if (existing != null)
                {
                    new SPFile(web, url).SaveBinary(content);
                }
                else
                {
                    Store(url, content);
                }
            }

            SPFile added = new SPFile(web, url);
            SPList library = folder.Library;
            if (existing == null && library != null && library.EnableVersioning && library.EnableMinorVersions)
            {
                // A new file of a library with minor versions is a draft, 0.1.
                added.Data.Version = 1;
            }

            // The library's Forms folder holds its form pages, which are no items of it.
            if (library != null && !added.Url.StartsWith(library.Data.Url + "/Forms/", StringComparison.OrdinalIgnoreCase))
            {
                SPListItem item = added.Item ?? library.AddItem();
                item["FileLeafRef"] = added.Name;
                item["FileDirRef"] = folder.ServerRelativeUrl;
                item.Update();
            }

            return added;
        }

        /// <summary>Deletes the file at the URL (relative to the folder, or server-relative).</summary>
        public void Delete(string urlOfFile)
        {
            new SPFile(web, Combine(urlOfFile)).Delete();
        }

        public IEnumerator<SPFile> GetEnumerator()
        {
            lock (FarmData.Current.SyncRoot)
            {
                return web.Data.Files.Select(f => new SPFile(web, f.Url))
                    .Where(f => string.Equals(f.ParentFolderUrl, folder.Url, StringComparison.OrdinalIgnoreCase))
                    .ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private SPFile Store(string url, byte[] content)
        {
            web.Data.Files.Add(new FileData { Url = url, Content = content });
            return new SPFile(web, url);
        }

        /// <summary>The web-relative URL of a file named relative to this folder, or server-relative.</summary>
        private string Combine(string urlOfFile)
        {
            return urlOfFile.StartsWith("/") || folder.Url.Length == 0 ? web.WebRelativeUrl(urlOfFile) : folder.Url + "/" + urlOfFile;
        }
    }

    /// <summary>How a checked-out file is checked in.</summary>
    public enum SPCheckinType
    {
        MinorCheckIn = 0,
        MajorCheckIn = 1,
        OverwriteCheckIn = 2
    }

    public enum SPFileLevel
    {
        Published = 1,
        Draft = 2,
        Checkout = 255
    }

    public enum SPVirusCheckStatus
    {
        Clean = 0
    }

    /// <summary>What a file upload reports back; no virus scanner runs here.</summary>
    /// <summary>The earlier versions of a file, oldest first; version ids are 512 * major + minor (512 for 1.0, 1 for 0.1).</summary>
    public class SPFileVersionCollection
    {
        private readonly List<byte[]> versions;
        private readonly List<int> ids;

        internal SPFileVersionCollection(List<byte[]> versions, List<int> ids)
        {
            this.versions = versions;
            this.ids = ids;
        }

        public int Count
        {
            get { return versions.Count; }
        }

        public SPFileVersion this[int index]
        {
            get { return new SPFileVersion(ids[index], versions[index]); }
        }

        public SPFileVersion GetVersionFromID(int iVersionId)
        {
            int index = ids.IndexOf(iVersionId);
            return index >= 0 ? new SPFileVersion(iVersionId, versions[index]) : null;
        }
    }

    public class SPFileVersion
    {
        private readonly byte[] content;

        internal SPFileVersion(int id, byte[] content)
        {
            ID = id;
            this.content = content;
        }

        public int ID { get; private set; }

        public string VersionLabel
        {
            get { return (ID / 512) + "." + (ID % 512); }
        }

        public byte[] OpenBinary()
        {
            return content;
        }
    }

    public class SPFileCollectionAddParameters
    {
        public string OutVirusCheckMessage { get; set; }
    }

    public class SPFile
    {
        private readonly SPWeb web;
        private readonly string url;

        internal SPFile(SPWeb web, string url)
        {
            this.web = web;
            this.url = url;
        }

        public bool Exists
        {
            get { return Data != null; }
        }

        public string Url
        {
            get { return url; }
        }

        public string Name
        {
            get { return url.Split('/').Last(); }
        }

        public string ServerRelativeUrl
        {
            get { return web.ServerRelativeUrl.TrimEnd('/') + "/" + url; }
        }

        public DateTime TimeCreated
        {
            get { return Data.Created; }
        }

        public DateTime TimeLastModified
        {
            get { return Data.Modified; }
        }

        /// <summary>Files are published at once: no check-out or drafts here.</summary>
        public SPFileLevel Level
        {
            get { return SPFileLevel.Published; }
        }

        /// <summary>The document's item in its library; null outside a library.</summary>
        public SPListItem Item
        {
            get
            {
                SPList library = new SPFolder(web, ParentFolderUrl).Library;
                return library == null ? null : library.Items.FirstOrDefault(i => string.Equals(Convert.ToString(i["FileRef"]), ServerRelativeUrl, StringComparison.OrdinalIgnoreCase));
            }
        }

        public byte[] OpenBinary()
        {
            return Data.Content;
        }

        /// <summary>
        /// Replaces the file's content; in a library that keeps versions, the old content becomes a version and the
        /// new one the next minor version (where the library has minor versions) or major version. A checked-out
        /// file's content is replaced until check-in makes the version.
        /// </summary>
        public void SaveBinary(byte[] file)
        {
            lock (FarmData.Current.SyncRoot)
            {
                SPDocumentLibrary library = DocumentLibrary;
                if (library != null && library.EnableVersioning && !Data.CheckedOut)
                {
                    int version = UIVersion;
                    KeepVersion();
                    Data.Version = library.EnableMinorVersions ? version + 1 : (version / 512 + 1) * 512;
                }

                Data.Content = file;
                Data.Modified = DateTime.Now;
            }
        }

        public enum SPCheckOutType
        {
            Online = 0,
            Offline = 1,
            None = 2
        }

        /// <summary>Whether the file is checked out (Online) or not (None).</summary>
        public SPCheckOutType CheckOutType
        {
            get { return Data.CheckedOut ? SPCheckOutType.Online : SPCheckOutType.None; }
        }

        /// <summary>Checks the file out: its content is saved without new versions until check-in.</summary>
        public void CheckOut()
        {
            lock (FarmData.Current.SyncRoot)
            {
                if (Data.CheckedOut)
                {
                    throw new SPException(string.Format("The file \"{0}\" is checked out for editing.", ServerRelativeUrl));
                }

                SPDocumentLibrary library = DocumentLibrary;
                if (library != null && library.EnableVersioning)
                {
                    KeepVersion();
                }

                Data.CheckedOut = true;
            }
        }

        /// <summary>
        /// Checks the file in: as a new minor version (a major one where the library has no minor versions), a new
        /// major version, or over the version it was checked out from.
        /// </summary>
        public void CheckIn(string comment, SPCheckinType checkinType)
        {
            lock (FarmData.Current.SyncRoot)
            {
                if (!Data.CheckedOut)
                {
                    throw new SPException(string.Format("The file \"{0}\" is not checked out.", ServerRelativeUrl));
                }

                Data.CheckedOut = false;
                SPDocumentLibrary library = DocumentLibrary;
                if (library == null || !library.EnableVersioning)
                {
                    return;
                }

                int version = UIVersion;
                if (checkinType == SPCheckinType.OverwriteCheckIn)
                {
                    Data.Versions.RemoveAt(Data.Versions.Count - 1);
                    Data.VersionIds.RemoveAt(Data.VersionIds.Count - 1);
                }
                else
                {
                    Data.Version = checkinType == SPCheckinType.MinorCheckIn && library.EnableMinorVersions ? version + 1 : (version / 512 + 1) * 512;
                }
            }
        }

        /// <summary>Publishes the current minor version as the next major version.</summary>
        public void Publish(string comment)
        {
            lock (FarmData.Current.SyncRoot)
            {
                if (UIVersion % 512 != 0)
                {
                    Data.Version = (UIVersion / 512 + 1) * 512;
                }
            }
        }

        /// <summary>Keeps the current content as a version of the current version's id.</summary>
        private void KeepVersion()
        {
            int version = UIVersion;
            List<int> ids = VersionIds;
            Data.Versions.Add(Data.Content);
            ids.Add(version);
            Data.Version = version;
        }

        private List<int> VersionIds
        {
            get { return Data.VersionIds ?? (Data.VersionIds = Enumerable.Range(1, Data.Versions.Count).Select(i => i * 512).ToList()); }
        }

        public SPWeb Web
        {
            get { return web; }
        }

        public SPFolder ParentFolder
        {
            get { return new SPFolder(web, ParentFolderUrl); }
        }

        /// <summary>The library of the file, or null.</summary>
        public SPDocumentLibrary DocumentLibrary
        {
            get { return ParentFolder.Library as SPDocumentLibrary; }
        }

        public Guid UniqueId
        {
            get { return Data.UniqueId; }
        }

        /// <summary>The current version: 512 * major + minor (1.0 is 512, 0.1 is 1).</summary>
        public int UIVersion
        {
            get { return Data.Version > 0 ? Data.Version : (Data.Versions.Count + 1) * 512; }
        }

        public string UIVersionLabel
        {
            get { return (UIVersion / 512) + "." + (UIVersion % 512); }
        }

        /// <summary>The earlier versions of the file.</summary>
        public SPFileVersionCollection Versions
        {
            get { return new SPFileVersionCollection(Data.Versions, VersionIds); }
        }

        public SPUser Author
        {
            get { return Item == null || Item["Author"] == null ? null : new SPFieldUserValue(web, Item["Author"].ToString()).User; }
        }

        public SPUser ModifiedBy
        {
            get { return Item == null || Item["Editor"] == null ? null : new SPFieldUserValue(web, Item["Editor"].ToString()).User; }
        }

        public SPLimitedWebPartManager GetLimitedWebPartManager(PersonalizationScope scope)
        {
            return new SPLimitedWebPartManager(Data);
        }

        /// <summary>Deletes the file, and its item in a library.</summary>
        public void Delete()
        {
            SPListItem item = Item;
            if (item != null)
            {
                item.Delete();
            }

            lock (FarmData.Current.SyncRoot)
            {
                web.Data.Files.Remove(Data);
            }
        }

        internal string ParentFolderUrl
        {
            get { return url.Contains("/") ? url.Substring(0, url.LastIndexOf('/')) : string.Empty; }
        }

        internal FileData Data
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    return web.Data.Files.FirstOrDefault(f => string.Equals(f.Url, url, StringComparison.OrdinalIgnoreCase));
                }
            }
        }
    }
}
