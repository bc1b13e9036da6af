/*
 * Publishes an InfoPath form template as the default form for a content type on a target list.
 * Upload loads the list's content type through the target site context, asks
 * GetPatchedContentInBase64 for the template rewritten to point at that list and content type, and
 * sends it through FormsServices. The rewrite happens inside XsnUploader.PrepareForUpload, which
 * gets a callback that edits the sharepointListAdapterRW node. A failure from the forms service is
 * logged and swallowed only when IsFeatureEnabled reports the checked feature as off on the target
 * site.
 */
using ClaimsAuth = HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using HarePoint.WorkflowManagement.Base;
using HarePoint.WorkflowManagement.WebServiceWrappers;
using IO = System.IO;
using Microsoft.SharePoint.Client;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;

namespace HarePoint.WorkflowManagement.ContentTypes
{
    [DataContract(Namespace = "")]
    internal class InfoPathTemplateFormFileItem : FormFileItem
    {
        /// <summary>
        /// Keeps only the file's Name and ServerRelativeUrl, so both properties must already be
        /// loaded on the File before this constructor runs.
        /// </summary>
        public InfoPathTemplateFormFileItem(ContentTypeItem ct, ClaimsAuth::ClientContextEx context, File file)
          : this(ct, context, file.Name, file.ServerRelativeUrl)
        {
        }

        public InfoPathTemplateFormFileItem(ContentTypeItem ct, ClaimsAuth::ClientContextEx context, string filename, string fileServerRelativeUrl)
          : base(ct, context, filename, fileServerRelativeUrl)
        {
        }

        public override IO::Stream GetContentReadStream()
        {
            return base.GetContentReadStream();
        }

        public override void Upload(List targetList, string targetContentTypeId, UploadOptions options)
        {
            if (targetList == null)
            {
                throw new ArgumentNullException("targetList");
            }
            // An empty content type id is reported with ArgumentNullException, the same as the
            // null arguments.
            if (String.IsNullOrEmpty(targetContentTypeId))
            {
                throw new ArgumentNullException("targetContentTypeId");
            }
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            // Every call below uses the target site's context from options, not the context given
            // to the constructor.
            ClaimsAuth::ClientContextEx context = options.TargetSiteContext;

            ContentType listContentType = null;
            // The content type is fetched by id from the list, not the site, in one Execute, so it
            // is loaded before its resource folder and id are read below.
            context.Execute(
              () =>
              {
                  listContentType = targetList.ContentTypes.GetById(targetContentTypeId);
                  ContentTypeManager.LoadContentType(context, listContentType);
              });

            using (FormsServices c = new FormsServices(context))
            {
                // The template is built outside the lock, so only the web-service call itself
                // holds the lock on context.
                string FinalContent = this.GetPatchedContentInBase64(targetList, listContentType, options);
                lock (context)
                {
                    try
                    {
                        options.WriteLogFull("Setting default form for list item, content type {0}.", targetContentTypeId);
                        // The web's Language is passed as an integer LCID, e.g. 1033, together
                        // with the base64 template, the list id and the content type id.
                        c.SetFormsForListItem((int)context.Web.Language, FinalContent, targetList.Id, targetContentTypeId);
                    }
                    catch (System.Net.WebException)
                    {
                        // When the feature is enabled, the WebException is rethrown to the caller
                        // unchanged.
                        if (!HarePoint.WorkflowMigrator.Common.Helpers.IsFeatureEnabled(context, HarePoint.WorkflowMigrator.Common.Helpers.XsdFeatureId))
                        {
                            options.WriteLogFull("Cannot set default form. InfoPath service is not available on the target site.");
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
        }

        protected string GetPatchedContentInBase64(List targetList, ContentType contentType, UploadOptions options)
        {
            // Leaves exactly one trailing slash, e.g. "/sites/a/_cts/Doc//" becomes
            // "/sites/a/_cts/Doc/".
            string baseUrl = contentType.GetResourceFolder(true).TrimEnd('/') + "/";

            // Rewrites the first sharepointListAdapterRW node, if there is one, to the target list
            // and content type, and leaves the document unchanged otherwise.
            Action<XmlDocument, XmlNamespaceManager> patchData = (doc, nsmgr) =>
            {
                XmlNode node = doc.SelectSingleNode("//xsf:sharepointListAdapterRW", nsmgr);
                if (node != null)
                {
                    // The list id is written in braced uppercase form, e.g.
                    // {0F8FAD5B-D9CB-469F-A165-70867728950E}.
                    node.SetAttribute("sharePointListID", targetList.Id.ToString("B").ToUpper());
                    node.SetAttribute("contentTypeID", contentType.Id.ToString());
                }
            };

            using (IO::Stream input = XsnUploader.PrepareForUpload(options, this, baseUrl, null, patchData))
            {
                // A seekable stream lets the buffer be sized to its length up front, so it does
                // not grow during the copy.
                using (IO::MemoryStream ms = input.CanSeek ? new IO::MemoryStream((int)input.Length) : new IO::MemoryStream())
                {
                    input.CopyTo(ms);

                    string FinalContent = Convert.ToBase64String(ms.ToArray());
                    return FinalContent;
                }
            }
        }
    }
}
