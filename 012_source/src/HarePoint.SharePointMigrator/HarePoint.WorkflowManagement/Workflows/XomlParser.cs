using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Text.RegularExpressions;

namespace HarePoint.WorkflowManagement.Workflows
{
    /// <summary>
    /// Base class for classes to parse Workflow contents
    /// </summary>
    public abstract class XomlParser
    {
        /// <summary>
        /// <see cref="XomlField"/> parsed from Xoml contents  
        /// </summary>
        /// <returns></returns>
        public abstract IEnumerable<XomlField> GetFields();

        /// <summary>
        /// Replace list and field name
        /// </summary>
        /// <param name="listId">Old List Id</param>
        /// <param name="fieldName">Old field name</param>
        /// <param name="newListId">New list Id</param>
        /// <param name="newFieldName">New field name</param>
        public abstract void ReplaceListIdAndFieldName(Guid listId, string fieldName, Guid newListId, string newFieldName);

        static protected readonly string ListIdPattern = "\\x7B\\x7D(\\x7B[a-fA-F0-9]{8}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{12}\\x7D)";

        /// <summary>
        /// Document containing Xml contents of the Workflow
        /// </summary>
        public XmlDocument Document { get; private set; }

        /// <summary>
        /// Namespace Manager for the current workflow
        /// </summary>
        protected XmlNamespaceManager NamespaceManager
        {
            get;
            private set;
        }

        public XomlParser(XmlDocument doc)
        {
            Document = doc;
            NamespaceManager = new XmlNamespaceManager(Document.NameTable);
        }

        /// <summary>
        /// Replace list Id reference <seealso cref="Microsoft.SharePoint.Client.List.Id"/>
        /// </summary>
        /// <param name="oldListId">Old list Id</param> 
        /// <param name="newListId">New list Id</param>
        public virtual void ReplaceListId(Guid oldListId, Guid newListId)
        {
            string doc = Document.OuterXml.Replace(
                @"{}" + oldListId.ToString("B").ToUpper(),
                @"{}" + newListId.ToString("B").ToUpper());
            Document.LoadXml(doc);
        }

        /// <summary>
        /// List available in the Workflow contents
        /// </summary>
        /// <returns>List of list Ids available</returns>
        public virtual IEnumerable<Guid> GetLists()
        {
            HashSet<Guid> guids = new HashSet<Guid>();
            Regex listIdExp =
                new Regex(ListIdPattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);
            var matches = listIdExp.Matches(Document.OuterXml);
            foreach (Match m in matches)
            {
                if (m.Groups.Count == 2)
                {
                    Guid guid = new Guid(m.Groups[1].Value);
                    if (guids.Contains(guid) == false)
                    {
                        guids.Add(guid);
                    }
                }
            }
            return guids.ToArray();
        }
    }
}
