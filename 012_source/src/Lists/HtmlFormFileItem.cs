using System;
using System.Linq;
using System.Runtime.Serialization;
using HarePoint.WorkflowManagement.Base;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.WebParts;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// A list form page (.aspx) that is recreated on the target list with its web parts.
    /// </summary>
    [DataContract(Namespace = "")]
    public class HtmlFormFileItem : FormFileItem
    {
        public HtmlFormFileItem(ListItem list, ClientContextEx context, string fileName, string fileServerRelativeUrl)
            : base(list, context, fileName, fileServerRelativeUrl)
        {
            ListRelativeUrl = list.GetListRelativeUrl(fileServerRelativeUrl);
            WebParts = WebPartHtmlCollection.LoadFromSite(context, this);
        }

        /// <summary>Gets the URL of the page relative to the list root folder.</summary>
        [DataMember(IsRequired = false)]
        public string ListRelativeUrl { get; private set; }

        [DataMember(IsRequired = false)]
        public WebPartHtmlCollection WebParts { get; protected set; }

        public override System.IO.Stream GetContentReadStream()
        {
            if (Item != null && Item.Context != null)
            {
                return GetWebPartPageContentStream();
            }

            return base.GetContentReadStream();
        }

        /// <summary>Creates the form page on the target list (the content type is not used) and adds the web parts of the source page.</summary>
        public override void Upload(List targetList, string targetContentTypeId, UploadOptions options)
        {
            options.WriteLogFull("Uploading list form: {0}", FileName);
            var context = options.TargetSiteContext;
            var rootUrl = targetList.RootFolder.ServerRelativeUrl.TrimEnd('/');
            var targetFileUrl = !string.IsNullOrEmpty(ListRelativeUrl)
                ? rootUrl + "/" + ListRelativeUrl
                : rootUrl + "/Forms/" + FileName;

            File formFile = null;
            LimitedWebPartManager webPartManager = null;
            context.Execute(() =>
            {
                formFile = context.Web.GetFileByServerRelativeUrl(targetFileUrl);
                context.Load(formFile, f => f.Exists);
            });
            if (!formFile.Exists)
                context.Execute(() => targetList.RootFolder.Files.AddTemplateFile(targetFileUrl, TemplateFileType.FormPage));

            context.Execute(() =>
            {
                formFile = context.Web.GetFileByServerRelativeUrl(targetFileUrl);
                webPartManager = formFile.GetLimitedWebPartManager(PersonalizationScope.Shared);
                context.Load(formFile);
                context.Load(webPartManager.WebParts);
            });

            foreach (var wp in webPartManager.WebParts)
            {
                wp.DeleteWebPart();
            }

            var patcher = new WebPartHtmlPatcher(context, targetList, formFile);
            var sourceList = Item as ListItem;
            foreach (var wp in (WebParts ?? new WebPartHtmlCollection()).OrderBy(w => w.ZoneIndex))
            {
                var parameters = new WebPartImportParameters();
                if (sourceList != null)
                    parameters.AddString(sourceList.Id.ToString("D"), targetList.Id.ToString("D"));

                var webPartXml = patcher.PrepareWebPartForImport(wp, parameters);
                try
                {
                    context.Execute(() =>
                    {
                        var definition = webPartManager.ImportWebPart(webPartXml);
                        webPartManager.AddWebPart(definition.WebPart, wp.ZoneName, wp.ZoneIndex);
                    });
                    options.WriteLogFull("Web part {0} has been added to the form {1}.", wp.Id, FileName);
                }
                catch (ServerException ex)
                {
                    options.WriteLogFull("Web part XML content:{0}{1}", Environment.NewLine, webPartXml);
                    options.WriteLogError(ex.ToString());
                }
            }

            context.Execute(() => context.Load(formFile, f => f.CheckOutType));
            if (formFile.CheckOutType == CheckOutType.Online)
            {
                context.Execute(() => formFile.CheckIn(string.Empty, CheckinType.MajorCheckIn));
            }
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (WebParts == null)
                WebParts = new WebPartHtmlCollection();
        }
    }
}
