/*
 * Represents a file being migrated and moves its content and permissions to a target SharePoint
 * site. FileItem reads content and size from the owning item's client context first, then the
 * item's zip archive, then a local file path. UploadTo streams that content to a target URL, adds
 * the timestamps as metadata and retries on request failures. PermissionUploader rebuilds role
 * assignments on a securable object. It resolves each source member to a target principal and maps
 * each source role definition to a target one, first by name and then by built-in type, creating
 * custom definitions when neither matches.
 */
using HarePoint.SharePoint.Common;

namespace HarePoint.WorkflowManagement.Base
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Threading;
    using HarePoint.WorkflowManagement.Lists.Models;
    using HarePoint.WorkflowManagement.Users;
    using HarePoint.WorkflowMigrator.Common;
    using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
    using Ionic.Zip;
    using Microsoft.SharePoint.Client;
    using File = Microsoft.SharePoint.Client.File;

    /// <summary>
    /// Only the DataMember fields and properties are serialized; the URL, path, zip entry name and
    /// item are not, so a deserialized instance has no content source until one is set, for example
    /// through OnLoadFromZip.
    /// </summary>
    [DataContract(Namespace = "")]
    [DebuggerDisplay("FileName = {FileName}")]
    public class FileItem
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used to download or size the file through the item's context, and quoted in the
        /// size-mismatch message.
        /// </summary>
        internal string _serverRelativeUrl;
        /// <summary>
        /// Read only when the item has neither a context nor a zip file, or there is no item.
        /// </summary>
        protected string _localFileSystemPath;
        /// <summary>
        /// Set once by InitInstance; whether its Context or ZipFile is non-null decides where
        /// content and size are read from.
        /// </summary>
        protected MigrationItem _item;
        /// <summary>
        /// Entry name inside Item.ZipFile, recorded by OnLoadFromZip and used as the lookup key for
        /// content and size.
        /// </summary>
        protected string _zipRelativeUrl;

        /// <summary>
        /// Creates instance of <see cref="FileItem"/> from <see cref="FileItemInfo"/>.
        /// </summary>
        public FileItem(FileItemInfo file) :
            this()
        {
            if (file == null) throw new ArgumentNullException("file");
            if (file.IsFolder) throw new ArgumentException("You cannot pass a folder to the FileItem.");

            
            // The item is null here, so content can only come from the local path set on the next
            // line.
            InitInstance(null, file.FileLeafRef);
            _localFileSystemPath = file.FullPath;
            // The size is taken up front because GetFileSize has no local-path branch and would
            // throw for an item-less instance.
            _fileSize = file.Size;
            this.TimeCreated = file.TimeCreated;
            this.TimeLastModified = file.TimeLastModified;
        }
        public FileItem(MigrationItem item, ClientContextEx context, File file)
            : this(item, context, file.Name, file.ServerRelativeUrl, null)
        {
            // Length is copied only if it was loaded with the File; otherwise the size stays -1
            // and is fetched lazily on first use of Size.
            if (file.IsPropertyAvailable("Length"))
            {
                _fileSize = file.Length;
            }
            TimeLastModified = file.TimeLastModified;
            TimeCreated = file.TimeCreated;
            // For example major 3 and minor 0 give "3.0"; this string is sent on download only
            // when IsLatestVersion is false.
            FileVersion = string.Format("{0}.{1}", file.MajorVersion, file.MinorVersion);
        }

        public FileItem(MigrationItem item, ClientContextEx context, string fileName, string fileServerRelativeUrl, string fileVersion = null)
            : this()
        {
            _serverRelativeUrl = fileServerRelativeUrl;
            FileVersion = fileVersion;
            InitInstance(item, fileName);
        }

        /// <summary>
        /// Each new instance gets a fresh identifier; deserialization replaces it with the stored
        /// value.
        /// </summary>
        [DataMember(Name = "Id")]
        protected Guid _id = Guid.NewGuid();

        /// <summary>
        /// A negative value means the size is not yet known.
        /// </summary>
        [DataMember(Name = "FileSize")]
        private long _fileSize = -1;

        private FileItem()
        {
            IsLatestVersion = true;
        }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string FileVersion { get; private set; }

        public Guid Id
        {
            get { return _id; }
        }

        [DataMember]
        public bool IsLatestVersion { get; set; }

        /// <summary>
        /// Lets callers test for a known size without triggering the lazy lookup in Size.
        /// </summary>
        public bool IsSizeSet { get { return _fileSize >= 0; } }

        public long Size
        {
            get
            {
                // Lazy lookup: GetFileSize queries the context or zip entry, and if the size is
                // still unknown afterwards the getter throws.
                if (_fileSize < 0)
                {
                    GetFileSize();
                    if (_fileSize < 0) throw new InvalidOperationException();
                }
                return _fileSize;
            }
            set
            {
                // The size can be set once; setting the same value again passes, a different value
                // throws. This check runs first, so with a stored size of 5, setting -1 raises the
                // mismatch error rather than ArgumentException.
                if (_fileSize >= 0 && _fileSize != value) throw new InvalidOperationException(String.Format("File size mismatch: {0}", _serverRelativeUrl));
                if (value < 0) throw new ArgumentException();

                _fileSize = value;
            }
        }

        [DataMember]
        public DateTime TimeCreated { get; set; }

        [DataMember]
        public DateTime TimeLastModified { get; set; }

        protected MigrationItem Item
        {
            get { return _item; }
        }

        /// <summary>
        /// Virtual so derived types can supply other content; GetWebPartPageContentStream falls
        /// back to the plain content read below.
        /// </summary>
        public virtual Stream GetContentReadStream()
        {
            return GetFileContentReadStream();
        }

        private Stream GetFileContentReadStream()
        {
                if (Item != null)
                {
                    if (Item.Context != null)
                    {
                        try
                        {
                            long? fileSize;
                            // A null version asks for the latest file; otherwise the stored
                            // FileVersion string selects the historical version.
                            var ret = AuthorDll.GetDocumentWithSize(Item.Context, _serverRelativeUrl, out fileSize, IsLatestVersion ? null : FileVersion);
                            if (fileSize.HasValue)
                            {
                                // Written straight to the field, bypassing the once-only check in
                                // the Size setter, so the downloaded size overrides any earlier
                                // value.
                                this._fileSize = fileSize.Value;
                            }
                            return ret;
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Download faied for " + _serverRelativeUrl);
                            // Rethrown unchanged so UploadTo can still match the exception type
                            // when deciding to retry.
                            throw;
                        }
                    }
                    if (Item.ZipFile != null)
                    {
                        // Reads the entry named by _zipRelativeUrl; the ZipFile is passed along
                        // with the entry to GetLocked.
                        return LockedStream.GetLocked(Item.ZipFile[_zipRelativeUrl], Item.ZipFile);
                    }
                }
            
            if (_localFileSystemPath != null)
            {
                // FileShare.Read lets other readers open the same file while this stream is open.
                return new FileStream(_localFileSystemPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            throw new InvalidOperationException("Could not get file contents. Object is not initialized.");
        }

        internal virtual void OnLoadFromZip(MigrationItem item, ZipEntry e)
        {
            // Keeps a FileName that was already deserialized; otherwise uses the last path segment
            // of the entry, so "a/b/doc.docx" gives "doc.docx".
            _zipRelativeUrl = e.FileName;
            var name = !String.IsNullOrEmpty(FileName)
                ? FileName
                : Path.GetFileName(e.FileName);

            // InitInstance throws if an item was already set, so this can run only once per
            // instance.
            InitInstance(item, name);
        }

        internal void UploadTo(ClientContextEx targetSiteContext, string targetFolderServerRelativeUrl,
                               bool appendFileName = true, LogFile logFile = null, bool isAppendVersion = false, string comments = null, MetaInfoDictionary metaInfo = null)
        {
            var serverRelativeUrl = string.Empty;
            if (appendFileName)
            {
                // For example "/sites/x/Docs/" and "a.txt" give "/sites/x/Docs/a.txt"; with
                // appendFileName false the argument is taken as the full file URL.
                serverRelativeUrl = targetFolderServerRelativeUrl.TrimEnd('/') + "/" + this.FileName;
            }
            else
            {
                serverRelativeUrl = targetFolderServerRelativeUrl;
            }
            DateTime lastProgressTime = DateTime.UtcNow;
            int lastProgress = 0;

            Action<int> progressChanged = (percentDone) =>
            {
                // Progress is logged only when it has grown by more than 10 points since the last
                // logged value and more than 30 seconds have passed; both markers move only when a
                // line is written.
                if (logFile != null && (percentDone - lastProgress) > 10)
                {
                    if ((DateTime.UtcNow - lastProgressTime).TotalSeconds > 30)
                    {
                        logFile.Write(LogLevel.Debug, "Uploading file {0}: {1}%", this.FileName, percentDone);
                        lastProgress = percentDone;
                        lastProgressTime = DateTime.UtcNow;
                    }
                }
            };

            // The caller's dictionary is filled in place; entries it already has win, and
            // DateTime.MinValue is treated as an unset timestamp.
            if (metaInfo == null)
            {
                metaInfo = new MetaInfoDictionary();
            }
            if (!metaInfo.ContainsKey(MetaInfoProperty.TimeCreated) && TimeCreated != DateTime.MinValue)
                metaInfo.Add(MetaInfoProperty.TimeCreated, MetaInfoProperty.FromDateTime(TimeCreated));
            if (!metaInfo.ContainsKey(MetaInfoProperty.TimeLastModified) && TimeLastModified != DateTime.MinValue)
                metaInfo.Add(MetaInfoProperty.TimeLastModified, MetaInfoProperty.FromDateTime(TimeLastModified));


            // The counter advances only inside the catch blocks; a successful pass leaves through
            // the break below.
            for (int attempt = 0; attempt < Globals.MaxAttempts;)
            {
                try
                {
                    // A fresh stream is opened on every attempt because a partly consumed stream
                    // from a failed attempt cannot be resent.
                    using (Stream stream = GetContentReadStream())
                    {
                        // Reading Size may trigger the lazy size lookup; the fifth argument is the
                        // inverse of isAppendVersion.
                        AuthorDll.PutDocument(targetSiteContext, serverRelativeUrl, stream, Size, (isAppendVersion == false), comments, metaInfo, progressChanged);

                    }
                }
                catch (ClientRequestException clientException)
                {
                    // Post-increment: with MaxAttempts of 3, the first two failures retry and the
                    // third rethrows. Exceptions of other types propagate on the first failure.
                    if (attempt++ >= Globals.MaxAttempts - 1) throw;

                    if (logFile != null)
                    {
                        logFile.Write(LogLevel.Debug, "[{2}] Could not upload file {0}, {1}", serverRelativeUrl, clientException.Message, attempt);
                    }
                    // Linear back-off of one second per failed attempt so far: 1 s, then 2 s, and
                    // so on.
                    Thread.Sleep(attempt * 1000);
                    continue;
                }
                
                catch (RetriableContextException ex)
                {
                    // Same retry rule and delay as for ClientRequestException above.
                    if (attempt++ >= Globals.MaxAttempts - 1) throw;

                    if (logFile != null)
                    {
                        logFile.Write(LogLevel.Debug, "[{2}] Could not upload file {0}, {1}", serverRelativeUrl, ex.Message, attempt);
                    }
                    Thread.Sleep(attempt * 1000);
                    continue;
                }
                break;
            }

            // Only when progress was logged during the upload; the 100% call still passes the same
            // 10-point and 30-second filter, so it may not write a line.
            if (lastProgress > 0)
            {
                progressChanged(100);
            }
        }


        protected void GetFileSize()
        {
            // Same source order as content reading: context first, then the zip entry's
            // uncompressed size; there is no local-file branch.
            if (Item != null)
            {
                if (Item.Context != null)
                {
                    var context = Item.Context;
                    _fileSize = AuthorDll.GetFileSize(context, _serverRelativeUrl);
                    return;
                }
                if (Item.ZipFile != null)
                {
                    _fileSize = Item.ZipFile[_zipRelativeUrl].UncompressedSize;
                    return;
                }
            }
            throw new InvalidOperationException("Could not get file size. Item's context is null.");
        }

        protected string GetTargetServerRelativeUrl(Folder targetFolder)
        {
            // Joins the folder URL and FileName with one slash, in the same way as UploadTo.
            return targetFolder.ServerRelativeUrl.TrimEnd('/') + "/" + FileName;
        }
        
        private void InitInstance(MigrationItem item, string filename)
        {
            // The guard trips only when a non-null item was set earlier.
            if (_item != null) throw new InvalidOperationException("This instance has already been initialized.");
            if (String.IsNullOrEmpty(filename)) throw new ArgumentNullException("filename");
            
            FileName = filename;
            _item = item;
        }


        protected Stream GetWebPartPageContentStream()
        {
            try
            {
                // Any failure here is logged and the ordinary file content is returned instead.
                return WebPartManagerCreator.Create(Item.Context).GetWebPartPage(_serverRelativeUrl);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error getting web part page for file '" + this.FileName + "'. Could not download web part page content from '" + _serverRelativeUrl + "'");
                return GetFileContentReadStream();
            }
        }
    }

    internal class IListRelativeUrl
    {
    }

    /// <summary>
    /// This utility class is responsible for adding the required permission configs to the objects
    /// </summary>
    public class PermissionUploader : ILogWrite
    {
        /// <summary>
        /// The target context
        /// </summary>
        protected readonly ClientContextEx _context;

        /// <summary>
        /// The write context
        /// </summary>
        protected readonly ClientContextEx _writeContext;

        /// <summary>
        /// The source web definitions
        /// </summary>
        protected readonly RoleDefinitionCollection _sourceWebDefinitions;

        /// <summary>
        /// The users resolver
        /// </summary>
        protected readonly UsersResolver _usersResolver;

        /// <summary>
        /// The all target role definitions
        /// </summary>
        protected IEnumerable<Microsoft.SharePoint.Client.RoleDefinition> _targetWebDefinitions;

        /// <summary>
        /// Optional; when null, every ILogWrite method below does nothing.
        /// </summary>
        private readonly ILogWrite _logWriter;
 
        public PermissionUploader(ILogWrite logWriter, ClientContextEx targetContext, UsersResolver usersResolver, RoleDefinitionCollection sourceWebDefinitions)
        {
            if (targetContext == null) throw new ArgumentNullException("targetContext");
            if (sourceWebDefinitions == null) throw new ArgumentNullException("sourceWebDefinitions");

            _context = targetContext;
            // Role definitions are loaded and created on this clone through Execute, while
            // principals and bindings are queued on _context.
            _writeContext = targetContext.Clone();
            _sourceWebDefinitions = sourceWebDefinitions;
            _logWriter = logWriter;
            
            // Falls back to a resolver built on the target context when none is supplied.
            _usersResolver = usersResolver != null ? usersResolver : new UsersResolver(targetContext);
        }

        /// <summary>
        /// Adds the role assignment.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="assignment">The assignment.</param>
        public void AddRoleAssignment(SecurableObject item, RoleAssignment assignment)
        {
            if (item == null) throw new ArgumentNullException("item");
            if (assignment == null) throw new ArgumentNullException("assignment");

            // A member that resolves neither by login nor by display name is skipped without
            // logging.
            var user = GetPrincipal(assignment.Member);
            if (user == null)
            {
                return;
            }
            // Bindings are queued on _context; nothing here executes the context, so the caller
            // must send the request.
            var roleBindings = new RoleDefinitionBindingCollection(_context);
            bool isBindingsEmpty = true;
            foreach (var sourceDefinitionId in assignment.RoleDefinitionIds)
            {
                // Source IDs that are not found, map to Guest, or whose creation fails are dropped
                // from the bindings.
                var sourceDefinition = FindSourceDefinition(sourceDefinitionId);
                if (sourceDefinition != null)
                {
                    var targetDefinition = FindOrAddTargetDefinition(sourceDefinition);
                    if (targetDefinition != null)
                    {
                        roleBindings.Add(targetDefinition);
                        isBindingsEmpty = false;
                    }
                }
            }
            // An assignment with no usable bindings is not added at all.
            if (!isBindingsEmpty) item.RoleAssignments.Add(user, roleBindings);
        }

        /// <summary>
        /// Replaces the role assignments.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="assignments">The assignments.</param>
        public void ReplaceRoleAssignments(SecurableObject item, RoleAssignmentCollection assignments)
        {
            if (item == null) throw new ArgumentNullException("item");
            if (assignments == null) throw new ArgumentNullException("assignments");

            item.BreakRoleInheritance(false, false); // We cannot copy all bindings to the list, so we'll break inheritance
            var currentAssignment = item.RoleAssignments.GetByPrincipalId(_context.Web.CurrentUser.Id);
            currentAssignment.DeleteObject(); // This assignment will not be in the collection when we deserialize it, so we just remove it now

            foreach (var assignment in assignments)
            {
                // Each assignment is handled separately, so members and definitions that do not
                // resolve are dropped one by one while the rest are still added.
                AddRoleAssignment(item, assignment);
            }
        }


        #region ILogWrite Members

        /// <summary>
        /// All ILogWrite members forward to the supplied writer unchanged.
        /// </summary>
        public void WriteLog(LogLevel logLevel, string format, params object[] args)
        {
            if (_logWriter != null)
                _logWriter.WriteLog(logLevel, format, args);
        }

        public void WriteLog(LogLevel logLevel, string message)
        {
            if (_logWriter != null)
                _logWriter.WriteLog(logLevel, message);
        }

        public void WriteLogError(string format, params object[] args)
        {
            if (_logWriter != null)
                _logWriter.WriteLogError(format, args);
        }

        public void WriteLogError(string msg)
        {
            if (_logWriter != null)
                _logWriter.WriteLogError(msg);
        }

        public void WriteLogFull(string format, params object[] args)
        {
            if (_logWriter != null)
                _logWriter.WriteLogFull(format, args);
        }

        public void WriteLogFull(string msg)
        {
            if (_logWriter != null)
                _logWriter.WriteLogFull(msg);
        }

        #endregion

        /// <summary>
        /// Finds a target equivalent of the source definition.
        /// Creates it, if it doesn't exist. Suppresses creation errors.
        /// </summary>
        /// <param name="definition">The source definition.</param>
        /// <returns>Target definition</returns>
        protected Microsoft.SharePoint.Client.RoleDefinition FindOrAddTargetDefinition(RoleDefinition definition)
        {
            if (definition == null) throw new ArgumentNullException("definition");
            // Target definitions are loaded on first use and cached; AddDefinition refreshes the
            // cache after creating one.
            if (_targetWebDefinitions == null) RefreshTargetDefinitions();
            // Guest definitions are never mapped, so their bindings are dropped by
            // AddRoleAssignment.
            if (definition.RoleTypeKind == RoleType.Guest)
            {
                return null;
            }

            // Try to find the definition by name
            Microsoft.SharePoint.Client.RoleDefinition ret = null;
            // Name comparison ignores case, so a source "contribute" matches a target
            // "Contribute".
            ret = _targetWebDefinitions.FirstOrDefault(d => d.Name.Equals(definition.Name, StringComparison.OrdinalIgnoreCase));

            // If not, we'll use the built-in definition of the same type
            if (ret == null && definition.RoleTypeKind != RoleType.None)
                ret = _targetWebDefinitions.FirstOrDefault(d => ((int)d.RoleTypeKind) == ((int)definition.RoleTypeKind));

            if (ret != null)
            {
                lock (_context.SyncRoot)
                {
                    // The match was loaded through _writeContext, so it is looked up again by Id
                    // on _context, where the bindings are built.
                    return _context.Web.RoleDefinitions.GetById(ret.Id);
                }
            }

            // Only custom definitions (RoleType.None) are created; a built-in type with no match
            // on the target returns null.
            if (definition.RoleTypeKind == RoleType.None)
            {
                WriteLogFull("Role definition \"{0}\" wasn't found on the target site. A new definition will be created.", definition.Name);
                try
                {
                    ret = AddDefinition(definition);
                    WriteLogFull("Role definition \"{0}\" has been created.", definition.Name);
                }
                catch (Exception e)
                {
                    WriteLogError(e.ToString());
                    WriteLogError("Could not create role definition '{0}'.", definition.Name);
                    // Creation failures are logged and turned into null, so the binding is dropped
                    // rather than aborting the whole assignment.
                    return null;
                }
            }
            return ret;
        }

        protected RoleDefinition FindSourceDefinition(int id)
        {
            // Returns null when the ID is not in the source collection.
            return _sourceWebDefinitions.FirstOrDefault(d => d.Id == id);
        }

        /// <summary>
        /// Convents the serialized account into a SharePoint principal.
        /// </summary>
        /// <param name="account">The serialized account.</param>
        /// <returns>
        /// SharePoint principal (if the account was successfully resolved.)
        /// </returns>
        protected Principal GetPrincipal(SharePointPrincipal account)
        {
            UsersResolver.UserId user;
            // Resolution tries the login name first and falls back to the display name.
            if (!_usersResolver.TryGetUserId(account.LoginName, out user))
            {
                if (!_usersResolver.TryGetUserId(account.DisplayName, out user))
                    return null;
            }
            Principal specialPrincipal = null;
            lock (_context)
            {
                // Users are ensured on the target web by account name; anything else is treated as
                // a site group and fetched by ID.
                if (user.IsUser)
                {
                    specialPrincipal = _context.Web.EnsureUser(user.AccountName);
                }
                else
                {
                    specialPrincipal = _context.Web.SiteGroups.GetById(user.Id);
                }
            }
            return specialPrincipal;
        }

        /// <summary>
        /// Reads all role assignment definitions from the target site.
        /// </summary>
        protected void RefreshTargetDefinitions()
        {
            _writeContext.Execute(() =>
            {
                _writeContext.Load(_writeContext.Web.RoleDefinitions);
            });
            // Copied into an array so later lookups scan a fixed snapshot instead of the client
            // collection.
            _targetWebDefinitions = _writeContext.Web.RoleDefinitions.ToArray();
        }

        /// <summary>
        /// Adds the role assignment definition to the target site.
        /// </summary>
        /// <param name="definition">The definition.</param>
        /// <returns>Created definition</returns>
        private Microsoft.SharePoint.Client.RoleDefinition AddDefinition(RoleDefinition definition)
        {
            Microsoft.SharePoint.Client.RoleDefinition myDefinition = null;
            // Create RoleDefinition parameters
            var parameters = new RoleDefinitionCreationInformation();
            // Name, description and order are copied from the source as they are.
            parameters.Name = definition.Name;
            parameters.Description = definition.Description;
            parameters.Order = definition.Order;
            var permissions = new BasePermissions();
            // Fill role definition permissions from the source
            foreach (PermissionKind kind in Enum.GetValues(typeof(PermissionKind)))
            {
                // PermissionKind value k is read from bit k-1 of the source mask: ViewListItems
                // (1) tests bit value 1, and kind 3 tests 1L << 2, which is 4. EmptyMask and
                // FullMask are skipped because they do not stand for a single bit.
                if (kind != PermissionKind.EmptyMask && kind != PermissionKind.FullMask && (definition.BasePermissions & (1L << ((int)kind - 1))) != 0)
                {
                    permissions.Set(kind);
                }
            }
            parameters.BasePermissions = permissions;
            // Add to the target

            _writeContext.Execute(() =>
            {
                myDefinition = _writeContext.Web.RoleDefinitions.Add(parameters);
                _writeContext.Web.Update();
                _writeContext.Load(myDefinition, d => d.Id);
                // The collection is reloaded together with the new Id so the refreshed cache below
                // finds the definition by name next time instead of creating it again.
                _writeContext.Load(_writeContext.Web.RoleDefinitions);
            });

            // Read all role assignment definitions from the target site.
            _targetWebDefinitions = _writeContext.Web.RoleDefinitions.ToArray();

            // Load a RoleDefinition from the source context
            lock (_context.SyncRoot)
            {
                // Rebinds the new definition onto _context by its Id so it can be added to
                // bindings queued there.
                myDefinition = _context.Web.RoleDefinitions.GetById(myDefinition.Id);
            }

            return myDefinition;
        }
    }
}
