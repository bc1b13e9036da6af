using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using HarePoint.KnowledgeBase.Diagnostics;
using HarePoint.KnowledgeBase.Extensions;

namespace HarePoint.KnowledgeBase.Deployment.List
{
    /// <summary>
    /// Creates the Knowledge Base's lists in a web from their schemas (embedded resources per language,
    /// HarePoint.KnowledgeBase.Deployment.List.LANGUAGE.NAME.xml): the lists a list looks up first, lists already there are left as they are.
    /// </summary>
    class ListDeploymentManager
    {
        private readonly SPWeb web;
        private readonly string language;
        private readonly ListDeploymentEntryCollection entries = new ListDeploymentEntryCollection();

        public ListDeploymentManager(SPWeb web, string language)
        {
            this.web = web;
            this.language = language;
            AddEntry(HKBWellknownLists.Category, "HKBCategory.xml");
            AddEntry(HKBWellknownLists.Tag, "HKBTag.xml");
            AddEntry(HKBWellknownLists.Type, "HKBType.xml");
            AddEntry(HKBWellknownLists.Article, "HKBArticle.xml", HKBWellknownLists.Category, HKBWellknownLists.Tag);
            AddEntry(HKBWellknownLists.ArticleTemplate, "HKBArticleTemplate.xml", HKBWellknownLists.Category, HKBWellknownLists.Tag);
            AddEntry(HKBWellknownLists.Attachment, "HKBAttachment.xml", HKBWellknownLists.Article);
            AddEntry(HKBWellknownLists.Comment, "HKBComment.xml", HKBWellknownLists.Article);
            AddEntry(HKBWellknownLists.Statistics, "HKBStatistics.xml", HKBWellknownLists.Article);
        }

        public void Deploy()
        {
            foreach (ListDeploymentEntry entry in entries)
            {
                Deploy(entry);
            }
        }

        private void AddEntry(string url, string resourceName, params string[] references)
        {
            ListDeploymentEntry entry = new ListDeploymentEntry(url, resourceName);
            entry.References.AddRange(references);
            entries.Add(entry);
        }

        private SPList Deploy(ListDeploymentEntry entry)
        {
            SPList list = web.TryGetList(entry.Url);
            if (list != null)
            {
                return list;
            }

            foreach (string reference in entry.References)
            {
                Deploy(entries.First(e => e.Url == reference));
            }

            XElement schema = LoadSchema(entry.ResourceName);
            Guid listId = web.Lists.Add(Path.GetFileName(entry.Url), (string)schema.Attribute("Description") ?? string.Empty, web.ListTemplates[(string)schema.Attribute("Template")]);
            list = web.Lists[listId];
            foreach (XElement field in schema.Elements("Field"))
            {
                XAttribute lookupList = field.Attribute("List");
                if (lookupList != null)
                {
                    lookupList.Value = web.TryGetList(lookupList.Value).ID.ToString("B");
                }

                list.Fields.AddFieldAsXml(field.ToString());
            }

            list.EnableModeration = (bool?)schema.Attribute("EnableModeration") ?? false;
            list.Update();
            HKBLog.WriteTrace(TraceSeverity.Medium, "Created list {0} in {1}", entry.Url, web.Url);
            return list;
        }

        private XElement LoadSchema(string resourceName)
        {
            string name = string.Format("HarePoint.KnowledgeBase.Deployment.List.{0}.{1}", language, resourceName);
            using (Stream stream = typeof(ListDeploymentManager).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException(string.Format("The list schema {0} is not found.", name));
                }

                return XElement.Load(stream);
            }
        }
    }
}
