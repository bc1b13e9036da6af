/*
 * Lets a user, or an admin acting for the account named in the "login" request parameter, view,
 * replace, delete and copy profile photos before writing them back to their storages. On first
 * load, Page_Load checks access, reads each current photo into a JPEG working file in a folder
 * under the web's root folder, and keeps the TempPhoto descriptors in ViewState so later postbacks
 * reuse them. The upload, delete and copy handlers change only those working files and set
 * IsDirty. OK (or Submit with a password) writes the dirty photos to their storages and logs the
 * changes. ClosePopup deletes the working files and sets dialogResult, which OnPreRender turns
 * into a client-side close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.WebControls;
using HarePoint.Diagnostics;
using HarePoint.Extensions;
using HarePoint.Monad;
using HarePoint.SelfService.PropertyFactories;
using HarePoint.SelfService.PropertyStorages;
using HarePoint.SelfService.PropertyTypes;
using HarePoint.SelfService.PropertyValueTypes;
using HarePoint.SelfService.Web.UI;
using JetBrains.Annotations;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Image = System.Web.UI.WebControls.Image;

namespace HarePoint.SelfService.Layouts
{
    /// <summary>
    /// Code-behind for the photo editor popup; per-request state sits in fields, state that must
    /// survive postbacks sits in ViewState.
    /// </summary>
    [UsedImplicitly]
    public class ChangePhoto : LayoutsPageBase
    {
        /// <summary>
        /// Folder under the web's root folder that holds the working copies; TempPhoto builds both
        /// its file URLs and its folder lookups from this name.
        /// </summary>
        private const string TempFolderName = "HarePointSelfServiceTemp";
        /// <summary>
        /// Site-relative path, combined with the site URL when a photo has no real image to show.
        /// </summary>
        private static readonly string DefaultPictureUrl = Globals.CombineUrls("_layouts", "images/person.gif");

        /// <summary>
        /// Set only by ClosePopup during click handling and read in OnPreRender; while it is Unset
        /// the editor stays visible.
        /// </summary>
        private DialogResult dialogResult;
        /// <summary>
        /// Byte limit for uploads, copied from settings on first load and kept in ViewState so
        /// postbacks need not reread settings; 10 * 1024 is the fallback when ViewState holds no
        /// int.
        /// </summary>
        private int MaxPhotoLength
        {
            get
            {
                return ViewState["maxPhotoLength"].ToMaybe().Cast<int>().ResultOrSpecified(10 * 1024);
            }
            set
            {
                ViewState["maxPhotoLength"] = value;
            }
        }

        /// <summary>
        /// Recomputed in Page_Load on every request, so postback handlers can use it without
        /// ViewState.
        /// </summary>
        private string siteUrl;
        /// <summary>
        /// The edited account, resolved by login name on every request; used as both subject and
        /// actor in the change log.
        /// </summary>
        private SPUser spUser;

        /// <summary>
        /// One or two TempPhoto objects kept in ViewState; the first is the editable photo, and a
        /// second exists only when ShowAllPhotos is on, which every handler for photo 2 relies on.
        /// </summary>
        private IEnumerable<TempPhoto> TempPhotos
        {
            get
            {
                return ViewState["tempPhotos"].ToMaybe().Cast<IEnumerable<TempPhoto>>().ResultOrDefault;
            }
            set
            {
                ViewState["tempPhotos"] = value;
            }
        }

        /// <summary>
        /// Taken from the "login" request parameter on every request, including postbacks.
        /// </summary>
        private string userLoginName;
        private string webRelativeUrl;

        #region WebControls
        /// <summary>
        /// Filled by ASP.NET from the markup controls with matching IDs.
        /// </summary>
        protected Table mainTbl;
        protected TableHeaderRow rowHeader;
        protected TableRow rowPhotos;
        protected TableCell cellPhoto1;
        protected Image img1;
        protected Label lblImageInfo1;
        protected Button cmdDelete1;
        protected TableCell cellMoveButtons;
        protected Button cmd1to2;
        protected Button cmd2to1;
        protected TableCell cellPhoto2;
        protected Image img2;
        protected Label lblImageInfo2;
        protected Button cmdDelete2;
        protected TableRow rowPhotosRight;
        protected Label lblNewPhotoRequest;
        protected FileUpload fileUpload;
        protected Button cmdUpload;
        protected TableRow rowChangeSize;
        protected TextBox txtMaxWidth;
        protected TextBox txtMaxHeight;
        protected Label lblError;
        protected RequiredFieldValidator maxWidthRequiredValidator;
        protected RangeValidator maxWidthRangeValidator;
        protected RequiredFieldValidator maxHeightRequiredValidator;
        protected RangeValidator maxHeightRangeValidator;

        protected TableRow rowPhotosButtons;
        protected Button cmdOK;
        protected Button cmdCancel;

        protected TableRow rowSubmit;
        protected TableCell TableCell1;
        protected Label Label1;
        protected TextBox txtPassword;
        protected Button cmdSubmit;
        protected Button cmdCancelSubmit;
        protected Label Label2;

        #endregion

        #region Events

        /// <summary>
        /// Runs after the click handlers, so once ClosePopup has run in this request the table is
        /// hidden and a startup script calls closePopup with "OK" or "cancel".
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (dialogResult != DialogResult.Unset)
            {
                mainTbl.Visible = false;
            }
            if (dialogResult != DialogResult.Unset)
            {
                ClientScript.RegisterStartupScript(GetType(), "closePopup", string.Format("closePopup('{0}');", dialogResult == DialogResult.OK ? "OK" : "cancel"), true);
            }
        }

        /// <summary>
        /// Runs on every request; context values are captured first because the elevated block
        /// opens its own SPSite and SPWeb from them.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            siteUrl = SPContext.Current.Site.Url;
            webRelativeUrl = SPContext.Current.Web.ServerRelativeUrl;
            userLoginName = Request["login"];
            // Read from the request context before elevation, so the access check below compares
            // against the real caller, not the elevated account.
            var currentUser = SPContext.Current.Web.CurrentUser;

            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                using (var spSite = new SPSite(siteUrl))
                using (var spWeb = spSite.OpenWeb(webRelativeUrl))
                {
                    spUser = spWeb.SiteUsers[userLoginName];
                    // Access rule: the caller may edit only their own account unless they are a
                    // site collection admin or an admin in the app settings; an anonymous caller
                    // is rejected. The check runs on postbacks too.
                    if (currentUser == null || (spUser.ID != currentUser.ID && !currentUser.IsSiteAdmin && !AppSettings.Restore(siteUrl).IsAdmin(currentUser)))
                        throw new UnauthorizedAccessException();

                    // First-load setup only; photos, limits and validator values survive postbacks
                    // through ViewState.
                    if (!IsPostBack)
                    {
                        var settings = AppSettings.Restore(siteUrl);

                        MaxPhotoLength = settings.MaxPhotoLength;

                        // Writes happen during a GET here, so unsafe updates are enabled until the
                        // working files are prepared.
                        spWeb.AllowUnsafeUpdates = true;
                        var tempFolder = spWeb.RootFolder.EnsureSubfolder(TempFolderName);
                        // Working files older than one hour are removed, covering sessions that
                        // never reached OK or Cancel.
                        tempFolder.DeleteOldFiles(TimeSpan.FromHours(1));

                        using (var user = new User(userLoginName, settings.AdminCredentials))
                        {
                            // When the stored admin credentials authenticate, photos are read
                            // through them and OK loses its client-side handler. Otherwise they
                            // are read under the application pool identity, and cmdOK_Click is
                            // detached from cmdOK for this request.
                            if (HasSomeCredentials(settings.AdminCredentials))
                            {
                                SetPhotoInternal(spWeb, settings, user);
                                cmdOK.OnClientClick = "";
                            }
                            else
                            {
                                using (HostingEnvironment.Impersonate())
                                    SetPhotoInternal(spWeb, settings, user);

                                cmdOK.Click -= cmdOK_Click;
                            }
                            // Hidden through CSS rather than Visible = false, so the row is still
                            // rendered to the browser.
                            rowSubmit.Style["display"] = "none";
                        }
                        spWeb.AllowUnsafeUpdates = false;

                        if (!settings.AllowUsersChangePhotoSize)
                            rowChangeSize.Visible = false;

                        // The configured maximum both fills the box and caps the validator; for
                        // example, a width of 96 gives text "96", maximum "96" and an error
                        // message formatted with 96.
                        txtMaxWidth.Text = settings.MaxPhotoSize.Width.ToString(CultureInfo.CurrentCulture);
                        maxWidthRangeValidator.MaximumValue = settings.MaxPhotoSize.Width.ToString(CultureInfo.CurrentCulture);
                        maxWidthRangeValidator.ErrorMessage = string.Format(
                            CultureInfo.CurrentCulture,
                            Globals.GetLocalizedString("MaximumWidthOutOfRangeErrorMessage"),
                            settings.MaxPhotoSize.Width);

                        txtMaxHeight.Text = settings.MaxPhotoSize.Height.ToString(CultureInfo.CurrentCulture);
                        maxHeightRangeValidator.MaximumValue = settings.MaxPhotoSize.Height.ToString(CultureInfo.CurrentCulture);
                        maxHeightRangeValidator.ErrorMessage = string.Format(
                            CultureInfo.CurrentCulture,
                            Globals.GetLocalizedString("MaximumHeightOutOfRangeErrorMessage"),
                            settings.MaxPhotoSize.Height);

                        UpdateImage1RelatedControls();
                        // Photo 2's controls are updated only when a second TempPhoto exists;
                        // otherwise Skip(1).First() would throw.
                        if (settings.ShowAllPhotos)
                            UpdateImage2RelatedControls();
                    }
                }
            });

            // Reset on every request before the handlers run, so a message appears only on the
            // request that produced it; cmdUpload_Click may switch the colour to green.
            lblError.ForeColor = Color.Red;
            lblError.Text = "&nbsp";
        }

        private void cmdSubmit_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Builds a User from the stored admin login, password and SID and reports whether it
        /// authenticates; the User is disposed on both paths.
        /// </summary>
        private bool HasSomeCredentials(Credentials AdminCredentials)
        {
            using (var user = new User(AdminCredentials.Login, AdminCredentials.Password, AdminCredentials.SID))
            {
                if (user.IsAuthenticated())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Chooses the layout and the set of working photos. With ShowAllPhotos there are two:
        /// Active Directory alone, and SharePoint with User Profile Service. Otherwise there is one
        /// photo covering every photo property's storage or the configured UpdatePhotos, and the
        /// second column is hidden.
        /// </summary>
        private void SetPhotoInternal(SPWeb spWeb, AppSettings settings, User user)
        {
            if (settings.ShowAllPhotos)
            {
                TempPhotos =
                    new[]
                    {
                        new TempPhoto(user, spWeb, StorageType.ActiveDirectory),
                        new TempPhoto(
                            user,
                            spWeb,
                            new[] { StorageType.SharePoint, StorageType.UserProfileService })
                    };

                // Two photo columns plus move buttons need the fixed wider table.
                mainTbl.Width = Unit.Pixel(720);
            }
            else
            {
                TempPhotos =
                    new[]
                    {
                        new TempPhoto(
                            user,
                            spWeb,
                            settings.UpdateAllPhotos
                                ? PropertyFactory.GetPhotoProperties().Select(photoProperty => photoProperty.Storage)
                                : settings.UpdatePhotos)
                    };

                mainTbl.Width = Unit.Percentage(100);
                rowHeader.Visible = false;

                cellPhoto1.Width = Unit.Percentage(100);
                // The single photo cell spans the columns left by the hidden move-button and
                // second-photo cells.
                cellPhoto1.ColumnSpan = 3;
                cellMoveButtons.Visible = false;
                cellPhoto2.Visible = false;
                lblNewPhotoRequest.Text = Globals.GetLocalizedString("PhotoEditorNewPhotoRequest");
            }

            // Each working file is filled from the photo's first storage only, and IsDirty is
            // reset so an unchanged photo is not written back.
            foreach (var tempPhoto in TempPhotos)
            {
                tempPhoto.InitFromStorage(user);
            }
        }

        /// <summary>
        /// Copies photo 1's working file over photo 2's (or clears it when photo 1 is empty) and
        /// marks photo 2 dirty; only photo 2's controls change.
        /// </summary>
        protected void cmd1to2_Click(object sender, EventArgs e)
        {
            TempPhotos.First().CopyTo(TempPhotos.Skip(1).First());
            UpdateImage2RelatedControls();
        }

        /// <summary>
        /// Mirror of cmd1to2_Click: photo 2 overwrites photo 1.
        /// </summary>
        protected void cmd2to1_Click(object sender, EventArgs e)
        {
            TempPhotos.Skip(1).First().CopyTo(TempPhotos.First());
            UpdateImage1RelatedControls();
        }

        protected void cmdCancel_Click(object sender, EventArgs e)
        {
            ClosePopup(false);
        }

        /// <summary>
        /// Deleting marks the photo dirty only if a working file existed, so OK later stores an
        /// empty value for its storages.
        /// </summary>
        protected void cmdDelete1_Click(object sender, EventArgs e)
        {
            TempPhotos.First().Clear();
            UpdateImage1RelatedControls();
        }

        protected void cmdDelete2_Click(object sender, EventArgs e)
        {
            TempPhotos.Skip(1).First().Clear();
            UpdateImage2RelatedControls();
        }

        /// <summary>
        /// Settings are reread because only MaxPhotoLength is kept in ViewState; the write runs as
        /// the edited user with the stored admin credentials.
        /// </summary>
        protected void cmdOK_Click(object sender, EventArgs e)
        {
            var settings = AppSettings.Restore(SPContext.Current.Site.Url);
            using (var user = new User(userLoginName, settings.AdminCredentials))
                SetPhotoInner(user, settings);
        }

        /// <summary>
        /// Writes every dirty photo to all its storages and gathers one Change per storage. The
        /// popup closes only if all changes were accepted; with no dirty photos the list is empty,
        /// All returns true and it closes. Otherwise the popup stays open with its working files,
        /// and the error lists the friendly names of the failed storages.
        /// </summary>
        private void SetPhotoInner(User user, AppSettings settings)
        {
            var changes = new List<Change>();
            
            foreach (var tempPhoto in TempPhotos.Where(tempPhoto => tempPhoto.IsDirty))
            {
                changes.AddRange(tempPhoto.LoadToStorage(user));
            }

            if (settings.EnableLogs)
            {
                var change = new ChangeCollection(siteUrl, spUser, spUser, changes);
                AppLog.Write(change);
                // The summary e-mail is sent here only when settings ask for sending on window
                // close.
                if (settings.SendLogSummary == AppLog.Sending.OnCloseWindow)
                    AppLog.SendEmail(change);
            }

            if (changes.All(change => change.Accepted))
                ClosePopup(true);
            else
                lblError.Text = string.Format(CultureInfo.CurrentCulture, Globals.GetLocalizedString("PhotoEditorAccessDenied"), string.Join(", ", changes.Where(change => !change.Accepted).Select(change => change.Storage.ToFriendlyName()).ToArray()));
        }

        /// <summary>
        /// Serializable so it can live in ViewState; it keeps site and web IDs instead of SPWeb
        /// objects and reopens them with elevated privileges for each file operation. IsDirty means
        /// the working file no longer matches what was loaded.
        /// </summary>
        [Serializable]
        internal class TempPhoto
        {
            public readonly string AbsoluteFileUrl;
            private readonly string fileName;
            private readonly Guid siteCollectionId;
            private readonly StorageType[] storages;
            private readonly Guid webId;

            public TempPhoto(User user, SPWeb web, StorageType storage)
                : this(user, web, new[] { storage })
            {
            }

            public TempPhoto(User user, SPWeb web, IEnumerable<StorageType> storages)
            {
                // Empty lists are rejected because the file name and InitFromStorage both use the
                // first storage.
                this.storages = storages.ToArray();
                if (!this.storages.Any())
                    throw new ArgumentException("List of storages can not be empty.");

                // The name joins the account-derived name and the first storage's enum name, for
                // example "<name>_ActiveDirectory.jpg", so the two photos of one user get distinct
                // files; the extension is fixed at .jpg.
                fileName = string.Format(CultureInfo.InvariantCulture, "{0}_{1}.jpg", PropertyStorageManager.GetFileNameFromAccountName(user.SPLogin), this.storages.First());
                AbsoluteFileUrl = Globals.CombineUrls(web.Url, TempFolderName, fileName);

                siteCollectionId = web.Site.ID;
                webId = web.ID;

                // Starts as the placeholder until InitFromStorage or a write supplies real
                // content.
                UpdateImageInfo(null);
            }

            public ImageInfo ImageInfo { get; private set; }

            public bool IsDirty { get; private set; }

            /// <summary>
            /// Deletes the working file if present; IsDirty is set only when something was deleted,
            /// so clearing an empty photo schedules no write.
            /// </summary>
            public void Clear()
            {
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    using (var spSite = new SPSite(siteCollectionId))
                    using (var spWeb = spSite.AllWebs[webId])
                    {
                        spWeb.AllowUnsafeUpdates = true;
                        var tempFolder = spWeb.RootFolder.EnsureSubfolder(TempFolderName);
                        if (tempFolder.ContainsFile(fileName))
                        {
                            tempFolder.Files[fileName].Delete();
                            tempFolder.Update();
                            IsDirty = true;
                            UpdateImageInfo(null);
                        }
                    }
                });
            }

            /// <summary>
            /// A missing source file clears the target; the target is marked dirty even when both
            /// were already empty, since Clear alone would not set it.
            /// </summary>
            public void CopyTo(TempPhoto anotherPhoto)
            {
                var content = ReadFileContent();
                if (content == null)
                    anotherPhoto.Clear();
                else
                    anotherPhoto.WriteFileContent(content);
                anotherPhoto.IsDirty = true;
            }

            /// <summary>
            /// Looks up the photo property of the first storage and reads its bytes; a missing
            /// property or value gives null, and WriteFileContent turns that into Clear. IsDirty is
            /// reset afterwards because both paths may set it.
            /// </summary>
            public void InitFromStorage(User user)
            {
                WriteFileContent(PropertyFactory.GetPhotoProperty(storages.First())
                    .ToMaybe()
                    .Apply(property => PropertyStorageManager.GetPropertyValue(user, property))
                    .Apply(v => v.DoCastToPhotoPropertyValue())
                    .Apply(v => v.Value)
                    .ResultOrDefault);

                IsDirty = false;
            }

            /// <summary>
            /// Reads the working file once; if it is absent, the empty value is stored and logged
            /// as "empty". Storages without a photo property are skipped. A failed store is
            /// recorded on its Change and logged instead of thrown, so the remaining storages are
            /// still written.
            /// </summary>
            public IEnumerable<Change> LoadToStorage(User user)
            {
                var photoOrNull = ReadFileContent().ToMaybe()
                        .Apply(bytes => new PhotoPropertyValue(bytes));

                var changes = new List<Change>();

                foreach (var property in from storage in storages select PropertyFactory.GetPhotoProperty(storage)
                    into property
                    where property != null
                    select property)
                {
                    var change = new Change(property.DisplayName, property.Storage, property.PropertyName, null, photoOrNull.Failed ? "empty" : "image");
                    try
                    {
                        PropertyStorageManager.StorePropertyValue(user, property, photoOrNull.ResultOrDefault);
                    }
                    catch(Exception ex)
                    {
                        change.Fail(ex);
                        using (var logWriter = Globals.CreateLogWriter())
                        {
                            logWriter.WriteError(
                                string.Format(CultureInfo.InvariantCulture, "Error occured when save {0} photo of user {1}", property.Storage, user.SPLogin),
                                ex);
                        }
                    }
                    changes.Add(change);
                }
                return changes;
            }

            /// <summary>
            /// Null content means no photo and is delegated to Clear; otherwise the file is written
            /// with overwrite on and the image info is taken from the bytes.
            /// </summary>
            public void WriteFileContent(byte[] content)
            {
                if (content == null)
                {
                    Clear();
                    return;
                }

                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    using (var spSite = new SPSite(siteCollectionId))
                    using (var spWeb = spSite.AllWebs[webId])
                    {
                        spWeb.AllowUnsafeUpdates = true;
                        var tempFolder = spWeb.RootFolder.EnsureSubfolder(TempFolderName);
                        // The true argument overwrites an existing file of the same name, so each
                        // photo keeps a single working file.
                        tempFolder.Files.Add(fileName, content, true);
                        tempFolder.Update();
                        IsDirty = true;
                        UpdateImageInfo(content);
                    }
                });
            }

            /// <summary>
            /// Returns the working file's bytes, or null when the file cannot be fetched; CopyTo
            /// and LoadToStorage treat null as no photo.
            /// </summary>
            private byte[] ReadFileContent()
            {
                byte[] photo = null;

                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    using (var spSite = new SPSite(siteCollectionId))
                    using (var spWeb = spSite.AllWebs[webId])
                    {
                        var photoPath = spWeb.RootFolder
                            .EnsureSubfolder(TempFolderName)
                            .Files
                            .ToMaybe()
                            .TryApply(files => files[fileName])
                            .Apply(file => file.OpenBinary());

                        photo = photoPath.ResultOrDefault;
                    }
                });
                return photo;
            }

            /// <summary>
            /// Null or undecodable bytes give the placeholder: length -1, 96x96, standard.
            /// Otherwise the real pixel size and byte count are kept; the stream only needs to live
            /// while the size is read.
            /// </summary>
            private void UpdateImageInfo(byte[] content)
            {
                if (content == null)
                {
                    ImageInfo = new ImageInfo(
                        length: -1,
                        size: new Size(96, 96),
                        isStandard: true);
                    return;
                }
                using (var s = new MemoryStream(content))
                {
                    try
                    {
                        var imageSize = Size.Empty;
                        using (var image = System.Drawing.Image.FromStream(s))
                        {
                            imageSize.Width = image.Width;
                            imageSize.Height = image.Height;
                        }
                        ImageInfo = new ImageInfo(
                            content.Length,
                            imageSize,
                            isStandard: false);
                    }
                    catch
                    {
                        ImageInfo = new ImageInfo(
                            length: -1,
                            size: new Size(96, 96),
                            isStandard: true);
                    }
                }
            }
        }

        /// <summary>
        /// Points the image at the working file or the default picture and adds a random rnd value
        /// so the browser refetches the same URL after each edit.
        /// </summary>
        private static void UpdateImageRelatedControls(
            TempPhoto tempPhoto,
            Image imageControl,
            ITextControl lblInfo,
            IEnumerable<WebControl> dependentControls)
        {
            imageControl.ImageUrl = string.Format(
                CultureInfo.InvariantCulture,
                "{0}?rnd={1}",
                tempPhoto.ImageInfo.IsStandard
                    ? Globals.CombineUrls(SPContext.Current.Site.Url, DefaultPictureUrl)
                    : tempPhoto.AbsoluteFileUrl,
                new Random().Next());

            // The info text appears only for a real image; for example 200x150 pixels and 15360
            // bytes gives 15360 / 1024 = 15.0, formatted as "200x150 15 KB".
            if (!tempPhoto.ImageInfo.IsStandard &&
                tempPhoto.ImageInfo.Length != -1 &&
                tempPhoto.ImageInfo.Size.Height != -1 &&
                tempPhoto.ImageInfo.Size.Width != -1)
            {
                lblInfo.Text = string.Format(
                    CultureInfo.CurrentCulture,
                    "{0}x{1} {2:#.#} KB",
                    tempPhoto.ImageInfo.Size.Width,
                    tempPhoto.ImageInfo.Size.Height,
                    tempPhoto.ImageInfo.Length / 1024.0);
            }
            else
            {
                lblInfo.Text = string.Empty;
            }

            // The -1 checks leave the control's size unchanged; the placeholder sets 96x96.
            if (tempPhoto.ImageInfo.Size.Width != -1)
                imageControl.Width = tempPhoto.ImageInfo.Size.Width;

            if (tempPhoto.ImageInfo.Size.Height != -1)
                imageControl.Height = tempPhoto.ImageInfo.Size.Height;

            // Delete and copy stay disabled while the photo shows the default picture.
            foreach (var tc in dependentControls)
                tc.Enabled = !tempPhoto.ImageInfo.IsStandard;
        }

        /// <summary>
        /// Both OK and Cancel delete all working files; OnPreRender then acts on the stored result.
        /// </summary>
        private void ClosePopup(bool ok)
        {
            foreach (var tempPhoto in TempPhotos)
            {
                tempPhoto.Clear();
            }
            dialogResult = ok ? DialogResult.OK : DialogResult.Cancel;
        }

        /// <summary>
        /// Photo 1's controls; its label, delete and copy-to-2 buttons depend on it having an
        /// image.
        /// </summary>
        private void UpdateImage1RelatedControls()
        {
            UpdateImageRelatedControls(
                TempPhotos.First(),
                img1,
                lblImageInfo1,
                new WebControl[] { lblImageInfo1, cmdDelete1, cmd1to2 });
        }

        /// <summary>
        /// Requires the second TempPhoto, which exists only when ShowAllPhotos is on.
        /// </summary>
        private void UpdateImage2RelatedControls()
        {
            UpdateImageRelatedControls(
                TempPhotos.Skip(1).First(),
                img2,
                lblImageInfo2,
                new WebControl[] { lblImageInfo2, cmdDelete2, cmd2to1 });
        }

        /// <summary>
        /// Compresses an uploaded image into photo 1's working file. The size target is the smaller
        /// of upload length + 100 and MaxPhotoLength: a 4000-byte upload with a 10240 limit gives
        /// 4100, while a 50000-byte upload gives 10240.
        /// </summary>
        protected void cmdUpload_Click(object sender, EventArgs e)
        {
            if (fileUpload.HasFile)
            {
                // The box values are limited by the range validators set in Page_Load.
                var maxWidth = int.Parse(txtMaxWidth.Text, CultureInfo.CurrentCulture);
                var maxHeight = int.Parse(txtMaxHeight.Text, CultureInfo.CurrentCulture);

                var inputContent = fileUpload.FileBytes;

                ImageCompressionResult compressionResult;
                try
                {
                    compressionResult = ImageUtils.GetCompressedJpeg(
                        inputContent,
                        new Size(maxWidth, maxHeight),
                        Math.Min(inputContent.Length + 100, MaxPhotoLength));
                }
                catch (ImageTooLargeException)
                {
                    lblError.Text = Globals.GetLocalizedString("PhotoEditorTooLargeErrorMessage");
                    return;
                }
                catch (ArgumentException)
                {
                    lblError.Text = Globals.GetLocalizedString("PhotoEditorBadFormatErrorMessage");
                    return;
                }

                // A null result means no JPEG within the limits could be produced.
                if (compressionResult == null)
                {
                    lblError.Text = Globals.GetLocalizedString("PhotoEditorFailedCompressionErrorMessage");
                    return;
                }

                // Uploads always go to the first photo and mark it dirty.
                TempPhotos.First().WriteFileContent(compressionResult.Result);

                lblError.ForeColor = Color.Green;
                // Reports the dimensions and KB before and after compression, dividing byte counts
                // by 1024.0.
                lblError.Text = string.Format(
                    CultureInfo.CurrentCulture,
                    Globals.GetLocalizedString("PhotoEditorSuccesfullUploadMessage"),
                    compressionResult.Before.Width,
                    compressionResult.Before.Height,
                    compressionResult.Origin.Length / 1024.0,
                    compressionResult.After.Width,
                    compressionResult.After.Height,
                    compressionResult.Result.Length / 1024.0);

                UpdateImage1RelatedControls();
            }
        }
  #endregion

        /// <summary>
        /// Writes photos only when the stored admin credentials fail to authenticate; the caller's
        /// own login and typed password then serve as the credentials for the write. When the admin
        /// credentials do authenticate, it does nothing.
        /// </summary>
        protected void cmdSubmit_Click1(object sender, EventArgs e)
        {
            var settings = AppSettings.Restore(SPContext.Current.Site.Url);

            using (var elevated = new User(settings.AdminCredentials.Login, settings.AdminCredentials.Password, settings.AdminCredentials.SID))
            {
                if (!elevated.IsAuthenticated())
                {
                    var creds = GetUserCredentials();
                    if (creds == null)
                    {
                        lblError.ForeColor = Color.Red;
                        lblError.Text = Globals.GetLocalizedString("InvalidPasswordErrorMessage");
                        return;
                    }

                    // The caller's credentials take the place of the admin credentials for this
                    // write.
                    settings.AdminCredentials = creds;
                    using (var user = new User(userLoginName, settings.AdminCredentials))
                        SetPhotoInner(user, settings);
                }
            }
        }

        /// <summary>
        /// Authenticates the current SharePoint user with the password from txtPassword and their
        /// SID; returns their login and password as Credentials, or null when authentication fails.
        /// </summary>
        private Credentials GetUserCredentials()
        {
            Credentials creds = null;
            using (var user = new User(SPContext.Current.Web.CurrentUser.LoginName, txtPassword.Text, SPContext.Current.Web.CurrentUser.Sid))
            {
                if (user.IsAuthenticated())
                {
                    creds = new Credentials(SPContext.Current.Web.CurrentUser.LoginName, txtPassword.Text);
                }
            }
            return creds;
        }
    }
}
