// Stand-in for SharePoint's client object model (CSOM): files and their versions. Not the real product.
using System;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A file, resolved to the server stand-in's SPFile.</summary>
    public class File : ClientObject
    {
        internal File(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public string Name
        {
            get { return Read<SPFile>().Name; }
        }

        public string ServerRelativeUrl
        {
            get { return Read<SPFile>().ServerRelativeUrl; }
        }

        public bool Exists
        {
            get { return !GetLocal("Missing", false) && Read<SPFile>().Exists; }
        }

        /// <summary>A missing file loads as one that does not exist (Exists false), as SharePoint 2013 answers; its other properties stay an error.</summary>
        internal override void LoadNow(System.Collections.Generic.IList<System.Linq.Expressions.LambdaExpression> retrievals, bool allScalars)
        {
            try
            {
                base.LoadNow(retrievals, allScalars);
                SetLocal("Missing", false);
            }
            catch (FileNotFoundException)
            {
                SetLocal("Missing", true);
            }
        }

        public long Length
        {
            get
            {
                byte[] content = Read<SPFile>().OpenBinary();
                return content == null ? 0 : content.LongLength;
            }
        }

        public DateTime TimeCreated
        {
            get { return Read<SPFile>().TimeCreated; }
        }

        public DateTime TimeLastModified
        {
            get { return Read<SPFile>().TimeLastModified; }
        }

        public string UIVersionLabel
        {
            get { return Read<SPFile>().UIVersionLabel; }
        }

        public int MajorVersion
        {
            get { return Read<SPFile>().UIVersion / 512; }
        }

        public int MinorVersion
        {
            get { return Read<SPFile>().UIVersion % 512; }
        }

        public string CheckInComment
        {
            get { return string.Empty; }
        }

        public CheckOutType CheckOutType
        {
            get { return (CheckOutType)(int)Read<SPFile>().CheckOutType; }
        }

        public User Author
        {
            get { return GetChild("Author", () => new User(Context, () => Read<SPFile>().Author)); }
        }

        public User ModifiedBy
        {
            get { return GetChild("ModifiedBy", () => new User(Context, () => Read<SPFile>().ModifiedBy)); }
        }

        public ListItem ListItemAllFields
        {
            get { return GetChild("ListItemAllFields", () => new ListItem(Context, () => Read<SPFile>().Item)); }
        }

        public FileVersionCollection Versions
        {
            get { return GetChild("Versions", () => new FileVersionCollection(Context, () => Read<SPFile>())); }
        }

        /// <summary>The web part manager of the file's page.</summary>
        public WebParts.LimitedWebPartManager GetLimitedWebPartManager(WebParts.PersonalizationScope scope)
        {
            return WebParts.LimitedWebPartManager.Of(this, scope);
        }

        public void CheckOut()
        {
            AddAction(() => Server<SPFile>().CheckOut());
        }

        public void CheckIn(string comment, CheckinType checkInType)
        {
            AddAction(() => Server<SPFile>().CheckIn(comment, (SPCheckinType)(int)checkInType));
        }

        public void Publish(string comment)
        {
            AddAction(() => Server<SPFile>().Publish(comment));
        }

        public void DeleteObject()
        {
            AddAction(() => Server<SPFile>().Delete());
        }

        /// <summary>The file's content, read when ExecuteQuery runs.</summary>
        public ClientResult<Stream> OpenBinaryStream()
        {
            var result = new ClientResult<Stream>();
            AddAction(() => result.Value = new MemoryStream(Server<SPFile>().OpenBinary() ?? new byte[0]));
            return result;
        }

        /// <summary>The existing file at the server-relative URL.</summary>
        internal static SPFile Find(SPWeb web, string serverRelativeUrl)
        {
            SPFile file = web.GetFile(serverRelativeUrl);
            if (!file.Exists)
            {
                throw new FileNotFoundException("File Not Found.");
            }

            return file;
        }
    }

    /// <summary>The files of a folder.</summary>
    public class FileCollection : ClientObjectCollection<File>
    {
        internal FileCollection(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        /// <summary>Uploads a file into the folder.</summary>
        public File Add(FileCreationInformation parameters)
        {
            var file = new File(Context, null);
            byte[] content = parameters.Content;
            if (content == null && parameters.ContentStream != null)
            {
                using (var buffer = new MemoryStream())
                {
                    parameters.ContentStream.CopyTo(buffer);
                    content = buffer.ToArray();
                }
            }

            AddAction(() => file.SetServerObject(Server<SPFileCollection>().Add(parameters.Url, content ?? new byte[0], parameters.Overwrite)));
            return file;
        }

        /// <summary>Adds a page at the server-relative URL, as SharePoint makes it from its template (a web part page with one zone).</summary>
        public File AddTemplateFile(string urlOfFile, TemplateFileType templateFileType)
        {
            var file = new File(Context, null);
            const string Page = "<%@ Page Language=\"C#\" MasterPageFile=\"~masterurl/default.master\" Inherits=\"Microsoft.SharePoint.WebPartPages.WebPartPage, Microsoft.SharePoint\" %>\r\n"
                + "<asp:Content ContentPlaceHolderId=\"PlaceHolderMain\" runat=\"server\"><WebPartPages:WebPartZone runat=\"server\" ID=\"Main\" Title=\"Main\" /></asp:Content>\r\n";
            AddAction(() => file.SetServerObject(Server<SPFileCollection>().Add(urlOfFile, System.Text.Encoding.UTF8.GetBytes(Page), false)));
            return file;
        }

        protected internal override File CreateItem(object serverItem)
        {
            return new File(Context, () => serverItem);
        }
    }

    /// <summary>The URL and content of a file to upload.</summary>
    public sealed class FileCreationInformation : ClientValueObject
    {
        public string Url { get; set; }

        public byte[] Content { get; set; }

        public Stream ContentStream { get; set; }

        public bool Overwrite { get; set; }
    }

    /// <summary>A former version of a file.</summary>
    public class FileVersion : ClientObject
    {
        private readonly int id;

        internal FileVersion(ClientRuntimeContext context, Func<object> resolver, int id)
            : base(context, resolver)
        {
            this.id = id;
        }

        public int ID
        {
            get { return id; }
        }

        public string VersionLabel
        {
            get { return (id / 512) + "." + (id % 512); }
        }

        public bool IsCurrentVersion
        {
            get { return false; }
        }

        public string Url
        {
            get { return "_vti_history/" + id + "/" + Read<SPFile>().Url; }
        }

        public long Length
        {
            get { return Size; }
        }

        public int Size
        {
            get { return Read<SPFile>().Versions.GetVersionFromID(id).OpenBinary().Length; }
        }

        public string CheckInComment
        {
            get { return string.Empty; }
        }

        public DateTime Created
        {
            get { return Read<SPFile>().TimeCreated; }
        }

        public User CreatedBy
        {
            get { return GetChild("CreatedBy", () => new User(Context, () => Read<SPFile>().Author)); }
        }

        /// <summary>The version's content, read when ExecuteQuery runs.</summary>
        public ClientResult<Stream> OpenBinaryStream()
        {
            var result = new ClientResult<Stream>();
            AddAction(() => result.Value = new MemoryStream(Server<SPFile>().Versions.GetVersionFromID(id).OpenBinary()));
            return result;
        }
    }

    /// <summary>The former versions of a file.</summary>
    public class FileVersionCollection : ClientObjectCollection<FileVersion>
    {
        internal FileVersionCollection(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        protected internal override System.Collections.IEnumerable GetServerItems()
        {
            var file = (SPFile)ResolveServerObject();
            return file == null ? new object[0] : Enumerable.Range(0, file.Versions.Count).Select(i => (object)file.Versions[i].ID);
        }

        protected internal override FileVersion CreateItem(object serverItem)
        {
            Func<object> file = ResolveServerObject;
            return new FileVersion(Context, file, (int)serverItem);
        }
    }
}
