/*
 * Serializable record of a list view's HTML page: it captures the page's web parts from a source
 * site and rebuilds them on a target list. The constructor loads the web parts and, when the view
 * has a parent list, stores the file's path relative to that list; both values travel through data
 * contract serialization. Upload makes sure the page exists on the target and removes its current
 * web parts. It then imports the stored parts with the source list id swapped for the target's,
 * retitles the view if its web part got a new id, and checks the file in if it is left checked
 * out.
 */
using HarePoint.SharePointModel;
using HarePoint.WorkflowManagement.Base;
using HarePoint.WorkflowManagement.WinToolsAdapted;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.WebParts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace HarePoint.WorkflowManagement.Lists
{
    [DataContract(Namespace = "")]
    public class HtmlViewFileItem : ViewFileItem
    {
        internal HtmlViewFileItem(View view, ClientContextEx context, string filename, string fileServerRelativeUrl) : base(view, context, filename, fileServerRelativeUrl)
        {
            LoadWebParts(context);
            // Without a parent view ListRelativeUrl stays null, and Upload then places the page in
            // the list's Forms folder.
            if (view.Parent != null)
                ListRelativeUrl = view.Parent.GetListRelativeUrl(fileServerRelativeUrl);
        }

        [DataMember(IsRequired = false)]
        public string ListRelativeUrl { get; private set; }

        [DataMember(IsRequired = false)]
        public WebPartHtmlCollection WebParts { get; protected set; }

        public override bool CanBeUploaded
        {
            get
            {
                // This item type always reports that it can be uploaded.
                return true;
            }
        }

        public override void Upload(List targetList, ListItemUploadOptions options, ListItemUploadVariables vars)
        {
            options.WriteLogFull("Uploading view's HTML file: {0}", this.FileName);
            ClientContextEx context = options.TargetSiteContext;

            // TrimEnd prevents doubled slashes: a root folder of "/sites/a/Lists/T/" gives
            // "/sites/a/Lists/T/Forms/", then "/sites/a/Lists/T/Forms/AllItems.aspx" for a file
            // named AllItems.aspx.
            var listFormsUrl = targetList.RootFolder.ServerRelativeUrl.TrimEnd('/') + "/Forms/";
            var targetFileUrl = listFormsUrl.TrimEnd('/') + "/" + this.FileName;
            // A stored list-relative path overrides the Forms default, so the page keeps the
            // position under the list that it had in the source.
            if (!string.IsNullOrEmpty(this.ListRelativeUrl))
                targetFileUrl = targetList.RootFolder.ServerRelativeUrl.TrimEnd('/') + "/" + ListRelativeUrl;


            Folder targetFolder = vars.TargetList.RootFolder;
            options.WriteLogFull("Creating template file. Path=" + targetFileUrl);

            Microsoft.SharePoint.Client.File viewFile = null;
            LimitedWebPartManager webpartManager = null;
            context.Execute(() =>
            {
                // The try/catch scope is evaluated on the server in one batch: if fetching the
                // file fails, a blank standard page is added at that URL, so the fetch that
                // follows finds a file either way.
                var exceptionHandling = new ExceptionHandlingScope(context);
                using (exceptionHandling.StartScope())
                {
                    using (exceptionHandling.StartTry())
                        context.Web.GetFileByServerRelativeUrl(targetFileUrl);
                    using (exceptionHandling.StartCatch())
                    {
                        targetFolder.Files.AddTemplateFile(targetFileUrl, TemplateFileType.StandardPage);
                    }
                }
                viewFile = context.Web.GetFileByServerRelativeUrl(targetFileUrl);

                webpartManager = viewFile.GetLimitedWebPartManager(PersonalizationScope.Shared);
                context.Load(viewFile);
                context.Load(webpartManager);
                // The web part collection must be loaded here so the loop below can enumerate the
                // parts already on the page.
                context.Load(webpartManager.WebParts);
            });
            options.WriteLogFull("Template file has been created.");

            //clean up existing templatefile web parts
            foreach (var wp in webpartManager.WebParts)
            {
                // Existing parts are deleted so that the page ends up holding only the imported
                // set.
                wp.DeleteWebPart();
                options.WriteLogFull("Web part {0} has been removed.", wp.Id);
            }

            // Stays empty unless the view's own web part is imported successfully.
            var createdViewId = Guid.Empty;

            options.WriteLogFull("Uploading web parts.");
            // Parts are added in ascending ZoneIndex order, each in its own round trip, so a
            // failure can be traced to a single part.
            var webPartPatcher = new WebPartHtmlPatcher(context, targetList, viewFile);
            //add web parts....
            foreach (WebPartHtml wp in WebParts.OrderBy(w => w.ZoneIndex))
            {
                options.WriteLogFull("Adding web part '{0}' to zone '{1}' with index '{2}'. ViewId={3}",
                    wp.Id,
                    wp.ZoneName,
                    wp.ZoneIndex,
                    ViewId);

                WebPartDefinition def = null;
                string webPartXml = String.Empty;
                try
                {
                    context.Execute(() =>
                   {
                       var replaceParams = new WebPartImportParameters();
                       // The part whose id equals ViewId is the view's web part, and it takes the
                       // target list's title.
                       if (wp.Id == this.ViewId)
                           replaceParams.AddProperty("Title", targetList.Title);
                       // Every occurrence of the source list id in hyphenated "D" form is replaced
                       // with the target list id.
                       if (vars.SourceList != null)
                           replaceParams.AddString(vars.SourceList.Id.ToString("D"), targetList.Id.ToString("D"));
                       webPartXml = webPartPatcher.PrepareWebPartForImport(wp, replaceParams);
                       def = webpartManager.ImportWebPart(webPartXml);
                       // The imported definition only parses the XML; adding its WebPart places it
                       // in the original zone and index.
                       def = webpartManager.AddWebPart(def.WebPart, wp.ZoneName, wp.ZoneIndex);
                       context.Load(def);
                       context.Load(def.WebPart);
                   });

                    if (wp.Id == ViewId)
                        createdViewId = def.Id;
                    options.WriteLogFull("Web part has been added, new Id={0}.", def.Id);
                }
                catch (ServerException sex) //view web part, could not recreate
                {
                    options.WriteLogFull("Web part XML content:{0}{1}", Environment.NewLine, webPartXml);
                    // def is null if the import threw before assignment, or its Id may not be
                    // loaded, hence the "(null)" fallback.
                    options.WriteLogFull("Web part cannot be added, Id={0}, new Id={1}.", wp.Id, def != null && def.IsPropertyAvailable("Id") ? def.Id.ToString() : "(null)");
                    // Only WebPartPageUserException is logged and skipped, and the loop continues;
                    // any other server error is rethrown.
                    if (sex.ServerErrorTypeName == "Microsoft.SharePoint.WebPartPages.WebPartPageUserException")
                        options.WriteLogError(sex.ToString());
                    else
                        throw;
                }
                catch (Exception)
                {
                    // Any non-server failure logs the XML and stops the upload.
                    options.WriteLogFull("Web part XML content:{0}{1}", Environment.NewLine, webPartXml);
                    options.WriteLogFull("Web part cannot be added, Id={0}, new Id={1}.", wp.Id, def != null && def.IsPropertyAvailable("Id") ? def.Id.ToString() : "(null)");
                    throw;
                }

            }
            options.WriteLogFull("The view's HTML file has been uploaded.");

            //check if the web part Id has changed and set the view title if needed...
            if (createdViewId != Guid.Empty && createdViewId != ViewId)
            {
                // The view is looked up under the new web part id and given the source view's
                // title, since the part's Title was set to the list title.
                context.Execute(() =>
                {
                    Microsoft.SharePoint.Client.View view = vars.TargetList.Views.GetById(createdViewId);
                    view.Title = ViewTitle;
                    view.Update();
                });
                options.WriteLogFull("The view Id={0} now has Title={1}", createdViewId, ViewTitle);

            }

            // CheckOutType was not loaded earlier; an Online checkout is resolved with a major
            // check-in and an empty comment.
            context.Execute(() => context.Load(viewFile, f => f.CheckOutType));
            if (viewFile.CheckOutType == CheckOutType.Online)
            {
                context.Execute(() => viewFile.CheckIn(String.Empty, CheckinType.MajorCheckIn));
                options.WriteLogFull("The file has been published: {0}", viewFile.ServerRelativeUrl);
            }
        }

        private void LoadWebParts(ClientContextEx context)
        {
            WebParts = WebPartHtmlCollection.LoadFromSite(context, this);
        }

        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            // Deserialization skips the constructor, and WebParts is optional in the data, so an
            // empty collection keeps Upload's loop from failing on null.
            if (WebParts == null)
                WebParts = new WebPartHtmlCollection();
        }
    }
}
