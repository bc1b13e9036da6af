/*
 * Rewrites a parsed web part page so that it points at a different list, then applies
 * case-insensitive text substitutions over the whole markup. Callers set the target with
 * SetTargetList and register substitutions with ReplaceStringNoCase, then call Commit. Commit
 * edits the node tree for the list first, then serializes the document to text, substitutes and
 * reparses it, so the substitutions also reach the values the list edits wrote. Without a target
 * list only the substitutions run.
 */
using FenmeBex.WorkflowMigrator.Common;
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FenmeBex.WorkflowManagement.Lists
{
    class HtmlFormPatcher
    {
        protected class ListInfo
        {
            public Guid Id { get; set; }
            public string Title { get; set; }
            public string Url { get; set; }
            public string WebUrl { get; set; }
        }

        protected readonly HtmlDocument _doc;
        /// <summary>
        /// Keys compare ignoring case, so registering the same search text twice, even in different
        /// letter case, makes Add throw ArgumentException.
        /// </summary>
        protected readonly Dictionary<string, string> _stringsToReplace =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stays null until SetTargetList is called, and PatchList treats null as nothing to patch.
        /// </summary>
        protected ListInfo _listInfo;

        public HtmlFormPatcher(HtmlDocument document)
        {
            if (document == null)
                throw new ArgumentNullException("document");
            _doc = document;
        }

        public HtmlDocument Document { get { return _doc; } }


        public void SetTargetList(string title, Guid id, string url, string webUrl)
        {
            _listInfo = new ListInfo
            {
                Id = id,
                Title = title,
                Url = url,
                WebUrl = webUrl,
            };
        }

        public void ReplaceStringNoCase(string valueToLookFor, string valueToReplace)
        {
            if (string.IsNullOrEmpty(valueToLookFor))
                throw new ArgumentNullException("valueToLookFor");
            _stringsToReplace.Add(valueToLookFor, valueToReplace);
        }


        public virtual void Commit()
        {
            PatchList();

            ReplaceStringsNoCase();
        }

        protected virtual void PatchList()
        {
            if (_listInfo == null)
                // there are no target list on this form
                return;

            // The two edits are independent. Each searches inside the WebPartZone whose Id is
            // Main, and each returns quietly if its own kind of web part is absent.
            PatchDataForm();
            PatchListForm();
        }

        private void PatchListForm()
        {
            // First throws InvalidOperationException when no WebPartPages:WebPartZone has Id Main.
            // Only the search for the web part inside that zone tolerates absence.
            var node =
                (from d in _doc.DocumentNode.Descendants("WebPartPages:WebPartZone")
                    .First(n => n.Id == "Main").Descendants()
                where d.Name == "WebPartPages:ListFormWebPart"
                select d
                )
                .FirstOrDefault();
            if (node == null)
                return;

            var webPart = node.Element("WebPart");
            //fix ListName (GUID of list)
            var subNode = webPart.Element("ListName");
            // The same list GUID is written in two formats: braced upper case for ListName, e.g.
            // {0F8FAD5B-D9CB-469F-A165-70867728950E}, and bare lower case for ListId. Missing
            // child elements are skipped, not created.
            if (subNode != null)
                subNode.InnerHtml = _listInfo.Id.ToString("B").ToUpper();
            //fix ListId (GUID of list)
            subNode = webPart.Element("ListId");
            if (subNode != null)
                subNode.InnerHtml = _listInfo.Id.ToString("D").ToLower();
            //fix Title (optional)
            subNode = webPart.Element("Title");
            if (subNode != null)
                subNode.InnerHtml = _listInfo.Title;
        }

        private void PatchDataForm()
        {
            // Takes the first XsltListViewWebPart or DataFormWebPart in document order, so if a
            // zone holds both, only the earlier one is patched.
            var node =
                (from d in _doc.DocumentNode.Descendants("WebPartPages:WebPartZone")
                     .First(n => n.Id == "Main").Descendants()
                 where d.Name == "WebPartPages:XsltListViewWebPart" ||
                       d.Name == "WebPartPages:DataFormWebPart"
                 select d
                )
                .FirstOrDefault();
            // ListUrl, Title, ListId and ListName are set whether or not they exist, and ListUrl
            // is blanked. DetailLink and TitleUrl are rewritten only when already present, because
            // GetAttributeValue returns the null default for an absent attribute.
            if (node == null)
                return;

            // fix ListUrl
            node.SetAttributeValue("ListUrl", string.Empty);
            // fix Title
            node.SetAttributeValue("Title", _listInfo.Title);
            // fix DetailLink
            if (node.GetAttributeValue("DetailLink", null) != null)
                node.SetAttributeValue("DetailLink", _listInfo.Url);
            // fix TitleUrl
            if (node.GetAttributeValue("TitleUrl", null) != null)
                node.SetAttributeValue("TitleUrl", _listInfo.Url);

            // fix ListId
            node.SetAttributeValue("ListId", _listInfo.Id.ToString("D").ToLower());
            // fix ListName
            node.SetAttributeValue("ListName", _listInfo.Id.ToString("B").ToUpper());

            // Keys match exactly and case-sensitively. Only ListID and weburl get a new
            // DefaultValue, and every other parameter is left as it was.
            foreach (var p in node.Descendants("WebPartPages:DataFormParameter"))
            {
                switch (p.GetAttributeValue("ParameterKey", string.Empty))
                {
                    case "ListID":
                        p.SetAttributeValue("DefaultValue", _listInfo.Id.ToString("B").ToUpper());
                        break;

                    case "weburl":
                        p.SetAttributeValue("DefaultValue", _listInfo.WebUrl);
                        break;
                }
            }

            foreach (var p in node.Descendants("ParameterBinding"))
            {
                switch (p.GetAttributeValue("Name", string.Empty))
                {
                    case "ListID":
                        p.SetAttributeValue("DefaultValue", _listInfo.Id.ToString("B").ToUpper());
                        break;

                    case "weburl":
                        p.SetAttributeValue("DefaultValue", _listInfo.WebUrl);
                        break;
                }
            }
        }

        protected virtual void ReplaceStringsNoCase()
        {
            if (_stringsToReplace.Count == 0)
                return;
            using (StringWriter sw = new StringWriter())
            {
                _doc.Save(sw);
                string htmlCode = sw.GetStringBuilder().ToString();
                // Each replacement runs on the output of the previous one, so text inserted by one
                // pair can be matched by another.
                foreach (var pair in _stringsToReplace)
                {
                    htmlCode = htmlCode.Replace(pair.Key, pair.Value, StringComparison.OrdinalIgnoreCase);
                }
                // Reparsing rebuilds the tree, so node objects taken from the document before
                // Commit are not part of the reloaded content.
                _doc.LoadHtml(htmlCode);
            }
        }
    }
}
