/*
 * Wraps a SharePoint folder that holds one workflow as a migration item. The constructor loads the
 * folder's files in a single round trip and sorts them by extension: one becomes the actions
 * (.xoml) file, one becomes the configuration (.wfconfig.xml) file, and the rest become plain
 * files. Every file, including those two, is kept in Files. Most public properties read or write
 * straight through to the configuration or actions file, so both must exist before those
 * properties are used. Only Files and TimeCreated are marked as data members.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement
{
    [DataContract]
    public class WorkflowItem : MigrationItem
    {
        #region Constructors

        /// <summary>
        /// Chains to the protected constructor first, so Files is an empty list before any file is
        /// added.
        /// </summary>
        public WorkflowItem(ClientContextEx context, Folder folder)
            : this()
        {
            var spContext = folder.Context;
            // The file collection has to be loaded and the query executed before the loop can
            // enumerate it.
            spContext.Load(folder.Files);
            spContext.ExecuteQuery();

            foreach (var file in folder.Files)
            {
                // The compound suffix is tested first because Path.GetExtension would give only
                // ".xml" for "Flow.wfconfig.xml". Other extensions are lowercased so that, for
                // example, "Flow.XOML" still matches ".xoml".
                string fileExtension = file.Name.EndsWith(".wfconfig.xml", StringComparison.OrdinalIgnoreCase)
                    ? ".wfconfig.xml"
                    : Path.GetExtension(file.Name).ToLower();

                switch (fileExtension)
                {
                    // If a folder held two .xoml files, the later one in enumeration order would
                    // become XomlFile, while both would stay in Files.
                    case ".xoml":
                        this.XomlFile = new WorkflowXomlFile(this, context, file);
                        this.Files.Add(this.XomlFile);
                        break;
                    case ".wfconfig.xml":
                        this.ConfigFile = new WorkflowConfigFile(this, context, file);
                        Files.Add(this.ConfigFile);
                        break;
                    default:
                        this.Files.Add(new WorkflowFile(this, context, file));
                        break;
                }
            }

            // Both checks run after the loop, so a folder missing either file yields no item. The
            // configuration check comes first, so a folder missing both files reports the
            // configuration error.
            if (this.ConfigFile == null)
            {
                throw new Exception("Invalid workflow. Workflow does not have configuration file.");
            }

            if (this.XomlFile == null)
            {
                throw new Exception("Invalid workflow. Workflow does not have actions file.");
            }
        }

        #endregion
        #region Public Properties

        #region Editable
        
        /// <summary>
        /// These setters change the configuration file object directly; this class keeps no
        /// separate copy of the values.
        /// </summary>
        public Guid AssociatedListId
        {
            get { return this.ConfigFile.AssociatedListId; }
            set { this.ConfigFile.AssociatedListId = value; }
        }
        public string ContentTypeId
        {
            get { return this.ConfigFile.ContentTypeId; }
            set { this.ConfigFile.ContentTypeId = value; }
        }
        public string Description
        {
            get { return this.ConfigFile.Description; }
            set { this.ConfigFile.Description = value; }
        }
        public bool IsStartManually
        {
            get { return this.ConfigFile.IsStartManually; }
            set { this.ConfigFile.IsStartManually = value; }
        }
        public bool IsStartOnChange
        {
            get { return this.ConfigFile.IsStartOnChange; }
            set { this.ConfigFile.IsStartOnChange = value; }
        }
        public bool IsStartOnCreate
        {
            get { return this.ConfigFile.IsStartOnCreate; }
            set { this.ConfigFile.IsStartOnCreate = value; }
        }
        public string Title
        {
            get { return this.ConfigFile.Title; }
            set { this.ConfigFile.Title = value; }
        }

        #endregion

        public Guid[] AssociationColumns { get; private set; }
        public WorkflowContributor Author { get { return this.XomlFile.Author; } }
        public string Category { get; set; }
        /// <summary>
        /// Returns a new array on each call, so changing that array does not change Files.
        /// </summary>
        public override MigrationItem[] Children { get { return this.Files.ToArray(); } }
        [DataMember(Name = "Files")]
        public List<WorkflowFile> Files { get; private set; }
        public string HistoryListTitle { get { return this.ConfigFile.HistoryListTitle; } }
        public override Guid Id { get { return this.ConfigFile.Id; } }
        public WorkflowContributor ModifiedBy { get { return this.XomlFile.ModifiedBy; } }
        public string TaskListTitle { get { return this.ConfigFile.TaskListTitle; } }
        [DataMember]
        public DateTime TimeCreated { get; private set; }
        public DateTime TimeLastModified { get { return this.XomlFile.TimeLastModified; } }
        public WorkflowTemplateType WorkflowType { get { return this.ConfigFile.WorkflowType; } }
        public string AssociatedListTitle { get { return this.ConfigFile.AssociatedListTitle; } }
        #endregion
        #region Private Properties

        private WorkflowConfigFile ConfigFile { get; set; }
        private WorkflowXomlFile XomlFile { get; set; }
        #endregion
        #region Private Methods

        /// <summary>
        /// Matches names without regard to case and returns the first hit, or null when no file
        /// matches.
        /// </summary>
        private WorkflowFile GetFile(string fileName)
        {
            return this.Files.Where(f => f.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        }

        /// <summary>
        /// Only creates the empty Files list; the folder-based constructor relies on it running
        /// first.
        /// </summary>
        protected WorkflowItem() {
            Files = new List<WorkflowFile>();
        }

        #endregion
    }
}
