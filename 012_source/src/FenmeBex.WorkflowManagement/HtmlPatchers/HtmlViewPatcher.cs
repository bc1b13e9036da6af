/*
 * Extends the list patcher so that it also re-identifies the list view web part on the page.
 * SetHtmlView records a view id, view file URL and optional content type id. Commit writes these
 * into the XsltListViewWebPart and its View definition, then runs the base list patch and string
 * substitutions. GetViewContentTypeId reads back the content type currently recorded in the same
 * markup.
 */
using FenmeBex.WorkflowMigrator.Common;
using HtmlAgilityPack;
using System;
using System.Linq;

namespace FenmeBex.WorkflowManagement.Lists
{
    class HtmlViewFormPatcher : HtmlFormPatcher
    {
        protected class ViewInfo
        {
            public Guid Id;
            public string ContentTypeId;
            public string Url;
        }

        protected ViewInfo _viewInfo;

        public HtmlViewFormPatcher(HtmlDocument document)
            : base(document)
        {
        }

        public void SetHtmlView(Guid viewId, string viewFileUrl, string contentTypeId)
        {
            _viewInfo = new ViewInfo
            {
                Id = viewId,
                Url = viewFileUrl,
                ContentTypeId = contentTypeId
            };
        }

        /// <summary>
        /// Running before base.Commit means the string substitutions also apply to the view values
        /// written here.
        /// </summary>
        public override void Commit()
        {
            PatchHtmlView();
            base.Commit();
        }

        public virtual void PatchHtmlView()
        {
            if (_viewInfo == null)
                return;

            // Each First throws InvalidOperationException when something is missing: the Main
            // zone, the XsltListViewWebPart, its direct XmlDefinition child, or that element's
            // direct View child. Unlike the base patcher, nothing here returns quietly.
            var dataFormWebPart =
                (from d in _doc.DocumentNode.Descendants("WebPartPages:WebPartZone")
                        .First(n => n.Id == "Main").Descendants()
                    where d.Name == "WebPartPages:XsltListViewWebPart"
                    select d
                ).First();
            var view =
                (from n in (from n in dataFormWebPart.ChildNodes
                                where n.Name.Equals("XmlDefinition", StringComparison.OrdinalIgnoreCase)
                                select n).First().ChildNodes
                    where n.Name.Equals("View", StringComparison.OrdinalIgnoreCase)
                    select n
                ).First();

            view.SetAttributeValue("Name", _viewInfo.Id.ToString("B").ToUpper());
            view.SetAttributeValue("Url", _viewInfo.Url);
            dataFormWebPart.SetAttributeValue("ViewGuid", _viewInfo.Id.ToString("B").ToUpper());
            // The control ID is built from the view GUID, so 0F8FAD5B-D9CB-469F-A165-70867728950E
            // becomes g_0f8fad5b_d9cb_469f_a165_70867728950e. ViewGuid and __WebPartId get the
            // braced upper-case form.
            dataFormWebPart.SetAttributeValue("ID", "g_" + _viewInfo.Id.ToString("D").ToLower().Replace('-', '_'));
            dataFormWebPart.SetAttributeValue("__WebPartId", _viewInfo.Id.ToString("B").ToUpper());

            // A null or empty content type id leaves both existing content type attributes
            // untouched.
            if (!string.IsNullOrEmpty(_viewInfo.ContentTypeId))
            {
                dataFormWebPart.SetAttributeValue("ViewContentTypeId", _viewInfo.ContentTypeId);
                view.SetAttributeValue("ContentTypeID", _viewInfo.ContentTypeId);
            }
        }

        public string GetViewContentTypeId()
        {
            var dataFormWebPart =
                (from d in _doc.DocumentNode.Descendants("WebPartPages:WebPartZone")
                     .First(n => n.Id == "Main").Descendants()
                 where d.Name == "WebPartPages:XsltListViewWebPart"
                 select d
                ).First();
            var view =
                (from n in (from n in dataFormWebPart.ChildNodes
                                where n.Name.Equals("XmlDefinition", StringComparison.OrdinalIgnoreCase)
                                select n).First().ChildNodes
                 where n.Name.Equals("View", StringComparison.OrdinalIgnoreCase)
                 select n
                ).First();

            // The web part attribute wins, and the View element's ContentTypeID is only a
            // fallback. An empty string is returned when neither is set. The value comes from the
            // document as it stands, not from _viewInfo.
            var contentTypeId = dataFormWebPart.GetAttributeValue("ViewContentTypeId", String.Empty);

            if (String.IsNullOrEmpty(contentTypeId))
            {
                contentTypeId = view.GetAttributeValue("ContentTypeID", String.Empty);
            }

            return contentTypeId;
        }
    }

}
