using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using HarePoint.WorkflowManagement.Workflows;
using HarePoint.WorkflowMigrator.Common;
using Ionic.Zip;

namespace HarePoint.WorkflowManagement.ZipPackage
{
    /// <summary>
    /// The layout of a migration package: the folders items are saved in, reading the workflows of a package
    /// and writing items into one.
    /// </summary>
    public static class Package
    {
        /// <summary>The folder of the saved content types.</summary>
        public static readonly string ContentTypesFolderName = "ContentTypes";

        /// <summary>The folder of the saved workflows (each one as &lt;Title&gt;.xml plus a folder of its files).</summary>
        public static readonly string WorkflowsFolderName = "Workflows";

        /// <summary>
        /// Reads the SharePoint 2010 workflows saved in the package.
        /// </summary>
        public static IEnumerable<WorkflowItem> ReadWorfklows(ZipFile zip)
        {
            return GetWorkflowEntries(zip, "WorkflowItem")
                .Select(name => WorkflowItem.Deserialize(zip, name, WorkflowsFolderName))
                .ToList();
        }

        /// <summary>
        /// Reads the SharePoint 2013 workflows saved in the package.
        /// </summary>
        public static IEnumerable<WorkflowItem13> ReadWorfklows13(ZipFile zip)
        {
            return GetWorkflowEntries(zip, "WorkflowItem13")
                .Select(name => WorkflowItem13.Deserialize(zip, name, WorkflowsFolderName))
                .ToList();
        }

        /// <summary>
        /// Saves items into the given folder of a package.
        /// </summary>
        public static void WriteItemsStatic(IStorage zip, IEnumerable<MigrationItem> items, SaveOptions options, string folder)
        {
            foreach (var item in items)
            {
                item.Serialize(zip, folder, options);
            }
        }

        /// <summary>
        /// Gets the names of the item files (.xml) directly in the workflows folder whose root element is
        /// <paramref name="rootElementName"/>.
        /// </summary>
        private static IEnumerable<string> GetWorkflowEntries(ZipFile zip, string rootElementName)
        {
            var prefix = WorkflowsFolderName + "/";
            foreach (var entry in zip.Entries.ToList())
            {
                var name = entry.FileName;
                if (entry.IsDirectory
                    || !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    || name.IndexOf('/', prefix.Length) >= 0
                    || !name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string root;
                using (var stream = entry.OpenReader())
                using (var reader = XmlReader.Create(stream))
                {
                    reader.MoveToContent();
                    root = reader.LocalName;
                }

                if (root == rootElementName)
                {
                    yield return name;
                }
            }
        }
    }
}
