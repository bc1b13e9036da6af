/*
 * Works out the order in which list definitions must be deployed so that every list comes after
 * the lists its lookup fields point to. PopulateLists reads each XML file in the setup directory
 * and records the list's Url plus the List attribute of every Lookup or LookupMulti field.
 * CreateSequence then moves entries from lists into deploySequence, pass by pass.
 * DisableItemEvents separately turns off item event firing until it is disposed.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System;
using System.Collections.Generic;
using HarePoint.SharePoint.HelpDesk.Extensions;

namespace ValtaLia
{
   /// <summary>
   /// Meant for a using block: the constructor saves the current EventFiringEnabled value and turns
   /// firing off, and Dispose puts the saved value back.
   /// </summary>
   class DisableItemEvents : SPItemEventReceiver, IDisposable
   {
      bool _EventStatus;
      public DisableItemEvents()
      { 
         _EventStatus = this.EventFiringEnabled; 
         this.EventFiringEnabled = false; 
      }
      public void Dispose()
      { 
          this.EventFiringEnabled = _EventStatus; 
      }
   }

    class MLDemoPackSequenceBuilder
    {
        List<MLListEntry> deploySequence = new List<MLListEntry>();
        public class MLListEntry
        {
            public string url;
            public string resName;
            public List<string> refs = new List<string>();

            public override string ToString()
            {
                return url;
            }
        }

        List<MLListEntry> lists = new List<MLListEntry>();

        /// <summary>
        /// PopulateLists must run before CreateSequence, because CreateSequence consumes and
        /// empties the lists field that PopulateLists fills.
        /// </summary>
        public static List<MLListEntry> BuildSequence()
        {
            var seqBuilder = new MLDemoPackSequenceBuilder();
            seqBuilder.PopulateLists();
            seqBuilder.CreateSequence();
            return seqBuilder.deploySequence;
        }

        /// <summary>
        /// Example: A refers to B and B has no refs, loaded in that order. Pass 1 skips A, because
        /// B is not placed yet, and appends B. Pass 2 appends A, giving B, A.
        /// </summary>
        private void CreateSequence()
        {
            var count = 10000;
            while (lists.Count > 0 && count-- >= 0)
            {
                var tmp = new List<MLListEntry>();
                foreach (var entry in lists)
                {
                    // An entry appended earlier in the same pass already counts for later entries
                    // in that pass, because deploySequence is updated at once.
                    if (IsRefsInSequence(entry))
                    {
                        deploySequence.Add(entry);
                        tmp.Add(entry);
                    }
                }

                // A pass that places nothing means a reference cycle or a reference to a list that
                // was never loaded, so further passes cannot progress.
                if (tmp.Count <= 0)
                    ThrowBuzzException();

                // Removal happens after the loop because the collection cannot be changed while
                // foreach enumerates it.
                foreach (var entry in tmp)
                    lists.Remove(entry);
            }

            if (count <= 0)
                throw new InvalidOperationException("Maximum loop count number exceeding while buildind lists deployment sequence.");
        }

        private bool IsRefsInSequence(MLListEntry list)
        {
            var success = true;
            foreach (var url in list.refs)
            {
                // The fresh placeholder is never in deploySequence, so an unmatched url makes the
                // Contains check fail.
                var seqEntry = new MLListEntry();
                foreach (var seq in deploySequence)
                    if (seq.url == url)
                        seqEntry = seq;

                // A lookup to the list itself is ignored, so self-references never block
                // placement.
                if (list.url == url)
                    continue;

                if (!deploySequence.Contains(seqEntry))
                {
                    success = false;
                    break;
                }
            }
            return success;
        }

        private void ThrowBuzzException()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var entry in lists)
                sb.AppendFormat("{0}; ", entry.url);
            throw new InvalidOperationException(String.Format("Reference buzz. Remained lists: {0}", sb.ToString()));
        }

        static string listDir = @"HarePoint\HelpDesk\Deployment\DemoPack\Lists\en-US";
        private void PopulateLists()
        {
            var files = Directory.GetFiles(SPUtility.GetGenericSetupPath(listDir));
            foreach (var fileName in files)
            {
                using (StreamReader sr = new StreamReader(fileName))
                {
                    var rawFileName = Path.GetFileName(fileName);
                    var xml = sr.ReadToEnd();
                    // The namespace is stripped so the plain XPath "/List" and the field paths
                    // match without a namespace manager.
                    PopulateList(rawFileName, xml.StripXmlNamespace());
                }
            }
        }

        private void PopulateList(string resName, string xml)
        {
            var xmlList = new XmlDocument();
            // With no resolver, external DTDs or entities in the file are not fetched.
            xmlList.XmlResolver = null;
            xmlList.LoadXml(xml);

            var node = xmlList.SelectSingleNode("/List");
            string url = null;
            var nodeAttr = node.Attributes["Url"];

            if (nodeAttr != null)
                url = nodeAttr.Value;

            if (String.IsNullOrEmpty(url))
                throw new InvalidOperationException(String.Format("List url is not specified: list resource: {0}", resName));

            var entry = new MLListEntry();
            entry.url = url;
            entry.resName = resName;
            PopulateListRef(node, entry);
            lists.Add(entry);
        }

        private void PopulateListRef(XmlNode listNode, MLListEntry listEntry)
        {
            // The url comparison in IsRefsInSequence is an exact, case-sensitive string match
            // between this List attribute and another list's Url.
            var nodes = listNode.SelectNodes("MetaData/Fields/Field[@Type='Lookup' or @Type='LookupMulti']");
            foreach (XmlNode lookupListFieldNode in nodes)
            {
                string listRef = null;
                var refAttr = lookupListFieldNode.Attributes["List"];

                if (refAttr != null)
                    listRef = refAttr.Value;

                if (String.IsNullOrEmpty(listRef))
                    throw new InvalidOperationException(String.Format("Lookup field List attribute empty: {0};", lookupListFieldNode.OuterXml));

                listEntry.refs.Add(listRef);
            }
        }
    }
}
