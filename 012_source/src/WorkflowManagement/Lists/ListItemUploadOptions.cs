using HarePoint.WorkflowManagement.Modules;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using HarePoint.WorkflowMigrator.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HarePoint.WorkflowManagement.Lists
{
    /// <summary>
    /// This class inherited from "UploadOptions" class.
    /// This Class is especially used to pass option where uploaded items required to publish based on some option setting.
    /// </summary>
    public class ListItemUploadOptions : UploadOptions
    {
        /// <summary>
        /// Initialize a new instance of the <see cref="ListItemUploadOptions" /> class.
        /// </summary>
        public ListItemUploadOptions(ClientContextEx targetSiteContext, string listTitle, LogFile logFile) : base(targetSiteContext, logFile) // Field to hold the to be created item's list name in target site.
        {
            this.NewListTitle = listTitle;
            this.IsCopyContentTypes = false;
            this.IsCopyListWorkflows = false;
            this.IsCopyReusableWorkflows = false;
            this.IsCopyListItems = true;
            this.IsCopyAttachments = true;
            this.IsCopyViewPages = true;
            this.IsCopyLookupLists = true;
            this.IsCopyTermSets = true; // Field to hold the settings of whether Publish process to copy Term Store taxonomical data of the Site.
            this.IsCopyFileVersions = true; // Field to hold the setting of whether Publish process to copy previous version of each documents of a document library.
            this.IsCopyForms = true;
            this.IsCopyPermissions = true; // Field to hold the setting of whether Publish process to copy permission of each document library and folder.
            this.FieldsNotCreated = new List<Field>();
            this.ListRenameMapping = new ListRenameMappingDictionary();
            this.ItemIdCaches = new ItemIdCacheCollection();
            this.SourceFolders = new string[0];
        }

        // Event which is called after an item is processed

        public event EventHandler<ItemProcessedEventArgs> ItemProcessed;

        // Function to to raise the ItemProcessed event

        public bool OnItemProcessed(int itemsProcessed)
        {
            ItemProcessedEventArgs itemProcessedEventArgs = new ItemProcessedEventArgs(itemsProcessed);
            if (this.ItemProcessed != null)
                this.ItemProcessed(this, itemProcessedEventArgs);
            return itemProcessedEventArgs.StopProcessing;
        }

        public bool IsCopyAttachments
        {
            get;
            set;
        }

        public bool IsCopyContentTypes
        {
            get;
            set;
        }

        public bool IsCopyListItems
        {
            get;
            set;
        }

        public bool IsCopyListWorkflows
        {
            get;
            set;
        }

        public bool IsCopyReusableWorkflows
        {
            get;
            set;
        }

        public bool IsCopyViewPages
        {
            get;
            set;
        }

        public bool IsCopyForms
        {
            get;
            set;
        }

        public bool IsCopyLookupLists
        {
            get;
            set;
        }

        public bool IsCopyTermSets
        {
            get;
            set;
        }

        public bool IsCopyFileVersions
        {
            get;
            set;
        }

        public bool IsCopyPermissions
        {
            get;
            set;
        }

        public string NewListTitle
        {
            get;
            set;
        }

        public List<Field> FieldsNotCreated
        {
            get;
            private set;
        }

        public override void DeepCopy(UploadOptions other)
        {
            base.DeepCopy(other);
            ListItemUploadOptions o = (ListItemUploadOptions)other;
            o.FieldsNotCreated = new List<Field>();
            o.NewListTitle = String.Empty;
        }

        public ListRenameMappingDictionary ListRenameMapping
        {
            get;
            set;
        }

        public ItemIdCacheCollection ItemIdCaches
        {
            get;
            set;
        }

        public IEnumerable<string> SourceFolders
        {
            get;
            set;
        }

        public class Field
        {
            public Field(string title, string internalName)
            {
                this.Title = title;
                this.InternalName = internalName;
            }

            public string Title { get; private set; }
            public string InternalName { get; private set; }
        }
    }

    public class ListRenameMappingDictionary : Dictionary<string, string>
    {
        public ListRenameMappingDictionary() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
