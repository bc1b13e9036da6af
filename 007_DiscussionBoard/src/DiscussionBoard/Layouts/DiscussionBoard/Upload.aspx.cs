/*
 * Handles file uploads into a SharePoint document library. The target library and folder come from
 * the query string, or from the AvailableDocLibs dropdown when no List parameter is given, and
 * posted files are written into that folder. The normal path validates the form and uploads one
 * file inside an SPLongOperation. It then redirects either to the list's default view or to the
 * item's edit form, where metadata is filled in. The IsAjax=1 path uploads every posted file and
 * writes a bracketed array of per-file results straight to the response. CurrentList,
 * CurrentFolder and CurrentFolderServerRelativeUrl load lazily and are cached for the request.
 * Requests that ask for multiple-upload mode are rejected with an SPException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Security;
using System.Reflection;
using Microsoft.SharePoint.WebPartPages;

namespace HarePoint.DiscussionBoard.Layouts.HarePoint.DiscussionBoard
{
    public class Upload : LayoutsPageBase
    {
        /// <summary>
        /// Read only in the FileNotFoundException handler of OnSubmit: while it stays empty that
        /// exception is rethrown; otherwise the user is sent to the edit form anyway.
        /// </summary>
        protected string avReportURL = "";
        protected global::System.Web.UI.WebControls.DropDownList AvailableDocLibs;
        protected global::System.Web.UI.WebControls.TextBox CheckInComment;
        protected global::System.Web.UI.WebControls.Literal ConfirmationURL;
        protected global::System.Web.UI.WebControls.Literal Destination;
        protected global::System.Web.UI.HtmlControls.HtmlInputFile InputFile;
        /// <summary>
        /// Cache flag for IsGeneralUpload, so the List query key is inspected once per request.
        /// </summary>
        protected bool isGeneralUploadInit = false;
        protected bool isGeneralUploadValue = false;
        protected global::System.Web.UI.WebControls.HyperLink ListTitle;
        protected global::System.Web.UI.Control MultipleItemSection;
        protected global::System.Web.UI.WebControls.PlaceHolder MultipleUploadWarning;
        protected global::System.Web.UI.WebControls.HyperLink OpenWithExplorerLink;
        protected global::System.Web.UI.WebControls.CheckBox OverwriteMultiple;
        protected global::System.Web.UI.WebControls.CheckBox OverwriteSingle;
        protected global::System.Web.UI.WebControls.Literal PostURL;
        protected global::System.Web.UI.Control SingleItemSection;
        protected global::System.Web.UI.WebControls.HyperLink UploadMultipleLink;
        protected global::Microsoft.SharePoint.WebControls.InputFormSection VersionCommentSection;
        /// <summary>
        /// Starts as Empty, so GetEditFormUrl adds a ContentTypeId parameter only if this value is
        /// set to something else.
        /// </summary>
        private SPContentTypeId m_ctId = SPContentTypeId.Empty;
        /// <summary>
        /// Cached folder and its server-relative URL; the CurrentFolder setter keeps the two in
        /// step.
        /// </summary>
        private SPFolder m_folder;
        private string m_folderUrl;
        protected string strListTitle = "";

        /// <summary>
        /// Cached by the CurrentList getter; null until a library has been resolved.
        /// </summary>
        protected global::Microsoft.SharePoint.SPDocumentLibrary m_list;

        protected string customBreadcrumb;
        /// <summary>
        /// Guards UpdateCurrentFolderIfNeeded so it does its work at most once per request, even
        /// though OnSubmit and both UploadFile overloads call it.
        /// </summary>
        private bool currentAssetFolderUpdated;
        protected bool customPage;

        /// <summary>
        /// Returns the web's visible document libraries, skipping web page libraries and catalogs.
        /// When the flag is true, only libraries where the current user has AddListItems are kept.
        /// Suppressing the access-denied redirect makes permission failures surface as exceptions
        /// here rather than as a redirect of the whole page.
        /// </summary>
        internal static List<SPDocumentLibrary> GetActionableDocumentLibraries(SPWeb web, bool requireAddListItemsPermissions)
        {
            using (new SPSecurity.SuppressAccessDeniedRedirectInScope())
            {
                var libraries = new List<SPDocumentLibrary>();
                foreach (SPList list in web.Lists)
                {
                    // A library that throws UnauthorizedAccessException or SPException while being
                    // inspected is skipped, and enumeration continues with the next list.
                    try
                    {
                        var library = list as SPDocumentLibrary;
                        if ((library != null) &&
                            (!library.Hidden) &&
                            (library.BaseType == SPBaseType.DocumentLibrary) &&
                            (library.BaseTemplate != SPListTemplateType.WebPageLibrary) &&
                            !library.IsCatalog &&
                            (!requireAddListItemsPermissions ||
                             (requireAddListItemsPermissions && list.DoesUserHavePermissions(SPBasePermissions.AddListItems, false))))
                        {
                            libraries.Add(library);
                        }
                    }
                    catch (UnauthorizedAccessException) { }
                    catch (SPException) { }
                }
                return libraries;
            }
        }

        /// <summary>
        /// Picks the dropdown position of the first site assets library, or -1 when none is found
        /// or the list is null.
        /// </summary>
        protected virtual int GetBestDefaultIndex(List<SPDocumentLibrary> lists)
        {
            if (lists != null)
            {
                for (int i = 0; i < lists.Count; i++)
                {
                    if (lists[i].IsSiteAssetsLibrary)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }
        /// <summary>
        /// Instance overload that supplies the page's own state: the current web, list, folder,
        /// content type id, the check-in comment text and the Source URL.
        /// </summary>
        protected virtual string GetEditFormUrl(SPFile spfile)
        {
            return GetEditFormUrl(SPContext.Current.Web, CurrentList, CurrentFolder, m_ctId, CheckInComment.Text, spfile, SourceUrl, Request);
        }
        /// <summary>
        /// Builds the absolute URL of the list's edit form in upload mode for the uploaded file's
        /// item. For example, with item ID 5 and no content type, the URL is the web URL, "/", the
        /// form URL, then "?Mode=Upload&amp;CheckInComment=...&amp;ID=5&amp;RootFolder=&lt;encoded
        /// folder&gt;". After that come &amp;Source and any extra query keys from the current
        /// request.
        /// </summary>
        internal static string GetEditFormUrl(SPWeb web, SPList currentList, SPFolder currentFolder, SPContentTypeId id, string comments, SPFile spfile, string sourceUrl, HttpRequest request)
        {
            var sb = new StringBuilder();
            bool isMigrateContentType = false;
            sb.Append(web.Url);
            sb.Append("/");
            sb.Append(currentList.Forms[PAGETYPE.PAGE_EDITFORM].Url);
            sb.Append("?Mode=Upload");
            // An empty comment string is not null, so the CheckInComment parameter is still added,
            // with an empty value.
            if (comments != null)
            {
                sb.Append("&CheckInComment=");
                sb.Append(SPHttpUtility.UrlKeyValueEncode(comments));
            }
            sb.Append("&ID=");
            // Needs spfile.Item; the main redirect path in OnSubmit calls this only after checking
            // that Item is not null.
            sb.Append(spfile.Item.ID);
            sb.Append("&RootFolder=");
            sb.Append(SPHttpUtility.UrlKeyValueEncode(currentFolder.ServerRelativeUrl));

            if (id != SPContentTypeId.Empty)
            {
                sb.Append("&ContentTypeId=");
                sb.Append(id.ToString());
                isMigrateContentType = true;
            }

            if (sourceUrl != null)
            {
                sb.Append("&Source=");
                sb.Append(SPHttpUtility.UrlKeyValueEncode(sourceUrl));
            }

            // copy all custom stuff from querystring to edit form url
            foreach (string key in request.QueryString.AllKeys)
            {
                // Keys that this method writes itself are not copied, so they do not appear twice.
                // ContentTypeId from the request is passed through only when no content type id
                // was added above. Every value of a multi-valued key is copied as its own
                // key=value pair.
                if (key != "Source" && key != "Mode" && key != "CheckInComment" && key!="RootFolder" &&
                    key != "List" && key != "MultipleUpload" && key != "ID" && (!isMigrateContentType || key != "ContentTypeId"))
                {
                    foreach (string val in request.QueryString.GetValues(key))
                    {
                        sb.Append("&");
                        sb.Append(SPHttpUtility.UrlKeyValueEncode(key));
                        sb.Append("=");
                        sb.Append(SPHttpUtility.UrlKeyValueEncode(val));
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Keeps only the text after the last backslash, so a full client path such as
        /// "C:\docs\a.txt" becomes "a.txt". Forward slashes are left alone.
        /// </summary>
        private static string GetLeafName(string s)
        {
            var nIndex = s.LastIndexOf('\\');
            if (nIndex >= 0)
                return s.Substring(nIndex + 1);
            else
                return s;
        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters"), SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "Microsoft.SharePoint.Utilities.SPUtility.get_MajorDatabaseVersion", Justification = "This code will not be called based upon SharePoint dynamic version checks.")]
        internal string GetVersionedString15(string name, params object[] values)
        {
            // Thin wrapper that looks up a SharePoint resource string with format values.
            return SPResource.GetString(name, values);
        }

        /// <summary>
        /// On the first GET, a multiple-upload request is rejected. In general mode the library
        /// dropdown is filled, and if a list can be resolved, OnSubmit runs at once. The dropdown
        /// must be filled first, because in general mode CurrentList reads the dropdown's selected
        /// item and would stay null otherwise.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!IsPostBack && !IsAJAX && ((Request.QueryString["MultipleUpload"] == "1") || MultipleUploadMode))
            {
                throw new SPException(SPResource.GetString("MultipleUploadNotSupported", new object[0]));
            }
            if (IsGeneralUpload && !IsPostBack)
            {
                this.PopulateAvailableDocLibs();
            }

            if (CurrentList != null && !IsPostBack)
            {
                // OnSubmit does not use its sender or event arguments, so nulls are passed.
                OnSubmit(null,null);
            }
        }


        /// <summary>
        /// Upload entry point for both the form postback and the AJAX call. The non-AJAX path
        /// validates the page, uploads one file and redirects. The AJAX path uploads each posted
        /// file and writes a result array, then ends the response.
        /// </summary>
        protected virtual void OnSubmit(object o, EventArgs e)
        {
            if (!IsAJAX && ((Request.QueryString["MultipleUpload"] == "1") || MultipleUploadMode))
            {
                throw new SPException(SPResource.GetString("MultipleUploadNotSupported", new object[0]));
            }
            if (!IsAJAX)
            {
                if (MultipleUploadMode)
                {
                    SPUtility.Redirect(this.RedirectUrl, SPRedirectFlags.UseSource | SPRedirectFlags.CheckUrl, base.Context);
                }
                else
                {
                    // Validation runs the page's validators, including ValidateFile when it is
                    // wired to a CustomValidator; invalid input skips the upload with no redirect.
                    this.Page.Validate();
                    if (this.Page.IsValid)
                    {

                        // The long operation shows a progress page while the upload runs; End
                        // performs the final redirect.
                        using (SPLongOperation operation = new SPLongOperation(Page))
                        {

                            operation.Begin();

                            // The folder is resolved before the pre-processing hook, so an
                            // overriding hook sees the folder that will actually receive the file.
                            UpdateCurrentFolderIfNeeded();
                            PreProcessOfSingleFileUpload();
                            SPFile spfile = null;
                            // Set to true before uploading. The catch below and the virus-message
                            // handling in UploadFile(HttpPostedFile) set it back to false, and
                            // IsFileSuccessfullyUploaded exposes the result.
                            isFileSuccessfullyUploaded = true;
                            try
                            {
                                spfile = this.UploadFile();
                            }
                            catch (Exception ex)
                            {
                                isFileSuccessfullyUploaded = false;
                                // A PathTooLongException is rethrown as an SPException with the
                                // same message; every other exception is rethrown unchanged.
                                if (ex is System.IO.PathTooLongException)
                                {
                                    var exnew = new SPException(ex.Message);
                                    throw exnew;
                                }
                                else
                                {
                                    throw;
                                }
                            }
                            finally
                            {
                                // The post-processing hook runs whether the upload succeeded or
                                // threw.
                                this.PostProcessOfSingleFileUpload();
                            }

                            if (spfile != null)
                            {
                                try
                                {
                                    // The list's default view is used when the list is simple (no
                                    // editable field but Title, and at most one content type in
                                    // use) and the file is not left checked out, or when the file
                                    // has no item. Otherwise the edit form opens, so metadata can
                                    // be filled in or the file checked in.
                                    if ((IsSimpleList && spfile.Level != SPFileLevel.Checkout) || spfile.Item == null)
                                    {
                                        operation.End(RedirectUrl, SPRedirectFlags.UseSource | SPRedirectFlags.CheckUrl, base.Context, null);
                                    }
                                    else
                                    {
                                        operation.End(GetEditFormUrl(spfile), SPRedirectFlags.Default, this.Context, null, null);
                                    }
                                }
                                catch (System.IO.FileNotFoundException)
                                {
                                    // Without an avReportURL value the exception propagates; with
                                    // one, the user is still sent to the edit form.
                                    if (string.IsNullOrEmpty(this.avReportURL)) throw;
                                    operation.End(GetEditFormUrl(spfile), SPRedirectFlags.Default, this.Context, null, null);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Lets the file writes in this path go through even though SharePoint would
                // otherwise reject them as unsafe updates on this request.
                SPContext.Current.Web.AllowUnsafeUpdates = true;
                //check for AJAX call
                StringBuilder sb = new StringBuilder();
                // Output is one quoted string per posted file, in order: "1" on success, "Unknown
                // error" when no file comes back, or the SPException message encoded as a script
                // string. For example, with two files where the second fails, the output is
                // ["1","<message>"]. Any other exception type aborts the loop and the array is
                // never written.
                sb.Append("[");
                for (int i = 0; i < Request.Files.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(",");
                    }
                    HttpPostedFile originalFile = Request.Files[i];
                    try
                    {
                        // Passing the posted file makes the inner upload always overwrite an
                        // existing file of the same name, whatever the overwrite checkbox says.
                        SPFile spfile = UploadFile(originalFile);
                        if (spfile != null)
                        {
                            sb.Append("\"1\"");
                        }
                        else
                        {
                            sb.Append("\"Unknown error\"");
                        }
                    }
                    catch (SPException ex)
                    {
                        sb.Append("\"");
                        sb.Append(SPHttpUtility.EcmaScriptStringLiteralEncode(ex.Message));
                        sb.Append("\"");
                    }
                }
                sb.Append("]");
                // Ending the response stops normal page rendering, so the client receives only the
                // array.
                Context.Response.Write(sb.ToString());
                Context.Response.Flush();
                Context.Response.End();
            }
        }

        /// <summary>
        /// Fills the library dropdown with each library's title as text and its id as value.
        /// </summary>
        private void PopulateAvailableDocLibs()
        {
            AvailableDocLibs.Items.Clear();

            // Passed as the helper's permission flag, so only libraries where the user can add
            // items are listed.
            bool includeAssetLibrary = true;

            var allLibs = GetActionableDocumentLibraries(SPContext.Current.Web, includeAssetLibrary);
            foreach (var lib in allLibs)
            {
                AvailableDocLibs.Items.Add(new ListItem(lib.Title, lib.ID.ToString()));
            }
            int defaultIndex = this.GetBestDefaultIndex(allLibs);
            // Index 0 is already the dropdown's default selection, so only a later position is set
            // explicitly.
            if (defaultIndex > 0) AvailableDocLibs.SelectedIndex = defaultIndex;

        }

        /// <summary>
        /// Empty hook for subclasses, run after every single-file upload attempt.
        /// </summary>
        protected virtual void PostProcessOfSingleFileUpload()
        {
        }

        /// <summary>
        /// Empty hook for subclasses, run just before the single-file upload.
        /// </summary>
        protected virtual void PreProcessOfSingleFileUpload()
        {
        }

        protected void UpdateCurrentFolderIfNeeded()
        {
            if (!currentAssetFolderUpdated && this.IsGeneralUpload && Request.QueryString["AssetPageFolder"] != null)
            {
                // The flag is set before any work, so an early return on a bad URI still prevents
                // another attempt in this request.
                currentAssetFolderUpdated = true;

                var asset = this.CurrentList;
                if (asset != null && asset.IsSiteAssetsLibrary)
                {
                    // the source contains the web path to the files id en list is going to be created
                    string source = Request.QueryString.Get("Source");

                    if (!String.IsNullOrEmpty(source))
                    {
                        try
                        {
                            source = new Uri(source).GetComponents(UriComponents.Path, UriFormat.Unescaped);
                            source = "/" + source;
                        }
                        catch (UriFormatException) { return; }

                        // Remove file name
                        string extension = Path.GetExtension(source);
                        if (!string.IsNullOrEmpty(extension))
                        {
                            // Cuts from the last occurrence of the extension, removing ".aspx" and
                            // keeping the page name as the last folder segment.
                            source = source.Substring(0, source.LastIndexOf(extension, StringComparison.Ordinal)); // Remove the page name
                        }

                        string webUrl = SPContext.Current.Web.ServerRelativeUrl;
                        if (source.StartsWith(webUrl, StringComparison.OrdinalIgnoreCase))
                        {
                            source = source.Substring(webUrl.Length);
                        }
                        try
                        {
                            if (source.StartsWith("/", StringComparison.OrdinalIgnoreCase)) source = source.Substring(1);
                            // Each segment extends the relative path one level at a time, so each
                            // parent exists before its child is checked or created.
                            string[] folders = source.Split(new char[] { '/' });
                            SPFolder folder = null;

                            string listFolder = asset.RootFolder.ServerRelativeUrl;
                            string relativeFolder = null;
                            foreach (string sfolder in folders)
                            {
                                if (String.IsNullOrEmpty(relativeFolder))
                                {
                                    relativeFolder = sfolder;
                                }
                                else
                                {
                                    relativeFolder = relativeFolder + "/" + sfolder;
                                }
                                // GetFolder returns an object even for a missing folder, so Exists
                                // decides whether to create it under its parent.
                                folder = SPContext.Current.Web.GetFolder(listFolder + "/" + relativeFolder);
                                if (!folder.Exists)
                                {
                                    folder.ParentFolder.SubFolders.Add(folder.Url);
                                }
                            }

                            // Going through the setter also replaces the cached folder URL, so
                            // later URLs point at the new folder. An SPException leaves the
                            // previous folder in place.
                            if (folder != null) this.CurrentFolder = folder;
                        }
                        catch (SPException) { }
                    }
                }
            }
        }

        /// <summary>
        /// Passing null makes the inner overload take the file from the InputFile control.
        /// </summary>
        private SPFile UploadFile()
        {
            return UploadFile(null);
        }

        /// <summary>
        /// Uploads and then interprets the virus-scan message, split on line feeds. With one line
        /// the heading comes from the FileScanError resource. With two lines, for example
        /// "Title\nDetails", the heading is "Title" and the message keeps "\nDetails". Any message
        /// marks the upload as unsuccessful.
        /// </summary>
        private SPFile UploadFile(HttpPostedFile requestFile)
        {
            UpdateCurrentFolderIfNeeded();
            string leaf;
            SPVirusCheckStatus status;
            string message;
            string heading = "";

            var file = UploadFile(requestFile, out leaf, out status, out message);

            if (message != null)
            {
                string[] rows = message.Split(new char[] { '\x000A' }, StringSplitOptions.RemoveEmptyEntries);
                switch (rows.Length)
                {
                    case 1:
                        heading = this.GetVersionedString15("FileScanError");
                        message = rows[0];
                        break;

                    case 2:
                        heading = rows[0];
                        message = message.Substring(rows[0].Length);
                        break;

                    default:
                        heading = this.GetVersionedString15("FileScanError");
                        break;
                }
                isFileSuccessfullyUploaded = false;
            }
            return file;
        }

        /// <summary>
        /// Chooses the posted file: the explicit one, else the InputFile control's file, else the
        /// first file in the request. The file is then added under its leaf name in CurrentFolder.
        /// Overwrite is forced for explicitly passed files and otherwise follows the
        /// OverwriteSingle checkbox.
        /// </summary>
        private SPFile UploadFile(HttpPostedFile requestFile, out string leafName, out SPVirusCheckStatus checkStatus, out string virusMessage)
        {
            UpdateCurrentFolderIfNeeded();
            HttpPostedFile fileToUpload;
            if (requestFile == null)
            {
                fileToUpload = this.InputFile.PostedFile;
                if ((fileToUpload == null) && (base.Request.Files.Count > 0))
                {
                    fileToUpload = base.Request.Files[0];
                }
            }
            else
            {
                fileToUpload = requestFile;
            }
            leafName = GetLeafName(fileToUpload.FileName);
            string urlFile = this.CurrentFolderServerRelativeUrl + "/" + leafName;
            SPFile file;
            SPFileCollectionAddParameters parameters = new SPFileCollectionAddParameters();
            file = CurrentFolder.Files.Add(leafName, fileToUpload.InputStream, requestFile != null || OverwriteSingle.Checked);
            checkStatus = SPVirusCheckStatus.Clean;
            virusMessage = parameters.OutVirusCheckMessage;
            return file;
        }

        /// <summary>
        /// Fails when no file was posted, when the leaf name is not a legal SharePoint file name,
        /// or when the file is empty; a zero-byte file is therefore rejected.
        /// </summary>
        protected void ValidateFile(object source, ServerValidateEventArgs args)
        {
            CustomValidator validator = (CustomValidator)source;
            HtmlInputFile inputFile = (HtmlInputFile)validator.FindControl(validator.ControlToValidate);
            if ((inputFile.PostedFile != null) && !SPUrlUtility.IsLegalFileName(GetLeafName(inputFile.PostedFile.FileName)))
            {
                args.IsValid = false;
            }
            else if ((inputFile.PostedFile != null) && (inputFile.PostedFile.ContentLength > 0))
            {
                args.IsValid = true;
            }
            else
            {
                args.IsValid = false;
            }
        }


        /// <summary>
        /// True unless the query sets AllowMultipleUploads to exactly "0"; a missing key counts as
        /// allowed.
        /// </summary>
        protected bool AllowMultipleUploads
        {
            get
            {
                if (Request.QueryString["AllowMultipleUploads"] == "0")
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Loads the folder from CurrentFolderServerRelativeUrl on first use. The setter stores
        /// both the folder and its URL, or clears both on null.
        /// </summary>
        protected SPFolder CurrentFolder
        {
            get
            {
                if (this.m_folder == null)
                {
                    this.m_folder = SPContext.Current.Web.GetFolder(this.CurrentFolderServerRelativeUrl);
                }
                return this.m_folder;
            }
            set
            {
                m_folder = value;
                if (value != null)
                {
                    m_folderUrl = m_folder.ServerRelativeUrl;
                }
                else
                {
                    m_folderUrl = null;
                }
            }
        }

        /// <summary>
        /// Uses the RootFolder query value when given, else the current list's root folder, and
        /// caches the result. A folder set through CurrentFolder replaces this cached value.
        /// </summary>
        protected virtual string CurrentFolderServerRelativeUrl
        {
            get
            {
                if (this.m_folderUrl == null)
                {
                    string url = base.Request.QueryString["RootFolder"];
                    if (!string.IsNullOrEmpty(url))
                    {
                        this.m_folderUrl = url;
                    }
                    else
                    {
                        this.m_folderUrl = CurrentList.RootFolder.ServerRelativeUrl;
                    }
                }
                return this.m_folderUrl;
            }
        }

        /// <summary>
        /// In general mode the library id comes from the dropdown's selected value, and resolving
        /// it resets CurrentFolder to that library's root. Otherwise the id comes from the List
        /// query key. A malformed id, or an empty Guid from the dropdown, throws ListGone; a list
        /// that is not a document library throws NotInDocLib. The result is null when there is no
        /// selection or id.
        /// </summary>
        protected virtual SPDocumentLibrary CurrentList
        {
            get
            {
                if (this.m_list == null)
                {
                    if (IsGeneralUpload)
                    {
                        if (AvailableDocLibs != null && AvailableDocLibs.SelectedItem != null)
                        {
                            string sListID = AvailableDocLibs.SelectedItem.Value;
                            if (!string.IsNullOrEmpty(sListID))
                            {
                                Guid listID = Guid.Empty;
                                bool isValidGuid = true;
                                try
                                {
                                    listID = new Guid(sListID);
                                }
                                catch
                                {
                                    isValidGuid = false;
                                }
                                if (!isValidGuid || (Guid.Empty == listID))
                                {
                                    throw new SPException(SPResource.GetString("ListGone", new object[0]));
                                }
                                this.m_list = SPContext.Current.Web.Lists[listID] as SPDocumentLibrary;
                                if (m_list == null)
                                {
                                    throw new SPException(SPResource.GetString("NotInDocLib", new object[0]));
                                }
                                this.CurrentFolder = m_list.RootFolder;
                            }
                        }
                    }
                    else
                    {
                        string sListID = base.Request.QueryString["List"];
                        if (sListID != null)
                        {
                            Guid listID = Guid.Empty;
                            bool isValidGuid = true;

                            try
                            {
                                listID = new Guid(sListID);
                            }
                            catch
                            {
                                isValidGuid = false;
                            }

                            if (!isValidGuid)
                            {
                                throw new SPException(SPResource.GetString("ListGone", new object[0]));
                            }

                            SPDocumentLibrary temp = SPContext.Current.Web.Lists[listID] as SPDocumentLibrary;
                            if (temp == null)
                            {
                                throw new SPException(SPResource.GetString("NotInDocLib", new object[0]));
                            }
                            else
                            {
                                m_list = temp;
                            }
                        }
                    }
                }
                return this.m_list;
            }
        }

        /// <summary>
        /// AJAX mode only when IsAjax is exactly "1".
        /// </summary>
        protected bool IsAJAX
        {
            get
            {
                return (base.Request.QueryString["IsAjax"] == "1");
            }
        }

        /// <summary>
        /// True when the AppPackages query key has any non-empty value.
        /// </summary>
        protected bool IsAppPackageList
        {
            get
            {
                string packageList = this.Request.QueryString["AppPackages"];
                return !string.IsNullOrEmpty(packageList);
            }
        }

        private bool isFileSuccessfullyUploaded;
        protected bool IsFileSuccessfullyUploaded
        {
            get
            {
                return isFileSuccessfullyUploaded;
            }
        }

        /// <summary>
        /// General upload means the request names no List, so the library must be chosen from the
        /// dropdown.
        /// </summary>
        protected bool IsGeneralUpload
        {
            get
            {

                if (isGeneralUploadInit == false)
                {
                    isGeneralUploadValue = (Request.QueryString["List"] == null);
                    isGeneralUploadInit = true;
                }
                return isGeneralUploadValue;
            }
        }

        protected bool IsMasterPageCatalog
        {
            get
            {
                // Always false in general mode; otherwise compares the list's template.
                return (!IsGeneralUpload && (CurrentList.BaseTemplate == SPListTemplateType.MasterPageCatalog));
            }
        }

        protected bool IsPictureLibrary
        {
            get
            {
                if (IsGeneralUpload) return false;
                return CurrentList.BaseTemplate == SPListTemplateType.PictureLibrary;
            }
        }

        /// <summary>
        /// A solution catalog always counts as simple. Any other list counts as simple only if it
        /// was resolved, no field other than Title can show in the edit form, and it does not use
        /// several content types. Multiple content types are allowed only while
        /// ForceDefaultContentType is on.
        /// </summary>
        private bool IsSimpleList
        {
            get
            {
                if (!IsSolutionCatalog)
                {
                    if (this.CurrentList == null)
                    {
                        return false;
                    }
                    foreach (SPField field in CurrentList.Fields)
                    {
                        if ((field.InternalName != "Title") && field.CanBeDisplayedInEditForm)
                        {
                            return false;
                        }
                    }

                    bool forceDefaultContentType = false;
                    // The property is read through reflection, so a library type without it is
                    // treated as not forcing the default content type.
                    PropertyInfo info = this.CurrentList.GetType().GetProperty("ForceDefaultContentType");
                    if (info != null)
                    {
                        MethodInfo getMethod = info.GetGetMethod();
                        if (getMethod != null)
                        {
                            forceDefaultContentType = (bool)getMethod.Invoke(this.CurrentList, null);
                        }
                    }

                    if (!forceDefaultContentType && (CurrentList.ContentTypesEnabled && (CurrentList.ContentTypes.Count > 1)))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        protected bool IsSolutionCatalog
        {
            get
            {
                if (IsGeneralUpload) return false;
                return CurrentList.BaseTemplate == SPListTemplateType.SolutionCatalog;
            }
        }

        protected bool IsTemplateCatalog
        {
            get
            {
                if (IsGeneralUpload) return false;
                return ((this.CurrentList.BaseTemplate == SPListTemplateType.ListTemplateCatalog) || (this.CurrentList.BaseTemplate == SPListTemplateType.WebTemplateCatalog));
            }
        }

        protected bool IsWebPartCatalog
        {
            get
            {
                return (!IsGeneralUpload && (CurrentList.BaseTemplate == SPListTemplateType.WebPartCatalog));
            }
        }

        protected bool MultipleUploadMode
        {
            get
            {
                return (Request.QueryString["MultipleUpload"] == "1");
            }
        }

        protected string QueryTitle
        {
            get
            {
                return base.Request.QueryString["Title"];
            }
        }

        /// <summary>
        /// Absolute URL of the current list's default view, built from the site's full URL.
        /// </summary>
        protected string RedirectUrl
        {
            get
            {
                return SPContext.Current.Web.Site.MakeFullUrl(this.CurrentList.DefaultViewUrl);
            }
        }

        /// <summary>
        /// Overridable so subclasses can change where the edit form's Source parameter sends the
        /// user.
        /// </summary>
        protected virtual string SourceUrl
        {
            get
            {
                return Request.QueryString["Source"];
            }
        }



    }
}
