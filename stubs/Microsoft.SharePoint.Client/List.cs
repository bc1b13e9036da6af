// Stand-in for SharePoint's client object model (CSOM): lists and their collection. Not the real product.
using System;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A list or library, resolved to the server stand-in's SPList.</summary>
    public class List : SecurableObject
    {
        internal List(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public Guid Id
        {
            get { return Read<SPList>().ID; }
        }

        public string Title
        {
            get { return GetValue("Title", () => Read<SPList>().Title); }
            set { SetLocal("TitleSet", value); SetValue("Title", value, v => { }); }
        }

        public string Description
        {
            get { return GetLocal("Description", string.Empty); }
            set { SetLocal("Description", value); }
        }

        public int BaseTemplate
        {
            get { return (int)Read<SPList>().BaseTemplate; }
        }

        public BaseType BaseType
        {
            get { return (BaseType)(int)Read<SPList>().BaseType; }
        }

        public int ItemCount
        {
            get { return Read<SPList>().ItemCount; }
        }

        public DateTime Created
        {
            get { return Read<SPList>().Created; }
        }

        public DateTime LastItemModifiedDate
        {
            get { return Read<SPList>().LastItemModifiedDate; }
        }

        public bool Hidden
        {
            get { return GetValue("Hidden", () => Read<SPList>().Hidden); }
            set { SetValue("Hidden", value, v => Server<SPList>().Hidden = v); }
        }

        public bool EnableAttachments
        {
            get { return GetValue("EnableAttachments", () => Read<SPList>().EnableAttachments); }
            set { SetValue("EnableAttachments", value, v => Server<SPList>().EnableAttachments = v); }
        }

        public bool EnableVersioning
        {
            get { return GetValue("EnableVersioning", () => Read<SPList>().EnableVersioning); }
            set { SetValue("EnableVersioning", value, v => Server<SPList>().EnableVersioning = v); }
        }

        public bool EnableModeration
        {
            get { return GetValue("EnableModeration", () => Read<SPList>().EnableModeration); }
            set { SetValue("EnableModeration", value, v => Server<SPList>().EnableModeration = v); }
        }

        public bool ContentTypesEnabled
        {
            get { return GetValue("ContentTypesEnabled", () => Read<SPList>().ContentTypesEnabled); }
            set { SetValue("ContentTypesEnabled", value, v => Server<SPList>().ContentTypesEnabled = v); }
        }

        public bool AllowContentTypes
        {
            get { return true; }
        }

        public bool EnableMinorVersions
        {
            get { return GetValue("EnableMinorVersions", () => Read<SPList>().EnableMinorVersions); }
            set { SetValue("EnableMinorVersions", value, v => Server<SPList>().EnableMinorVersions = v); }
        }

        public bool ForceCheckout
        {
            get { return GetLocal("ForceCheckout", false); }
            set { SetLocal("ForceCheckout", value); }
        }

        public bool EnableFolderCreation
        {
            get { return GetLocal("EnableFolderCreation", false); }
            set { SetLocal("EnableFolderCreation", value); }
        }

        public bool NoCrawl
        {
            get { return GetLocal("NoCrawl", false); }
            set { SetLocal("NoCrawl", value); }
        }

        public bool OnQuickLaunch
        {
            get { return GetLocal("OnQuickLaunch", false); }
            set { SetLocal("OnQuickLaunch", value); }
        }

        public string ValidationFormula
        {
            get { return GetLocal("ValidationFormula", string.Empty); }
            set { SetLocal("ValidationFormula", value); }
        }

        public string ValidationMessage
        {
            get { return GetLocal("ValidationMessage", string.Empty); }
            set { SetLocal("ValidationMessage", value); }
        }

        public string Direction
        {
            get { return GetLocal("Direction", "none"); }
            set { SetLocal("Direction", value); }
        }

        public DraftVisibilityType DraftVersionVisibility
        {
            get { return GetLocal("DraftVersionVisibility", DraftVisibilityType.Reader); }
            set { SetLocal("DraftVersionVisibility", value); }
        }

        public bool MultipleDataList
        {
            get { return false; }
        }

        public bool IsCatalog
        {
            get
            {
                var library = Read<SPList>() as SPDocumentLibrary;
                return library != null && library.IsCatalog;
            }
        }

        public string DocumentTemplateUrl
        {
            get
            {
                var library = Read<SPList>() as SPDocumentLibrary;
                return library == null ? null : GetLocal<string>("DocumentTemplateUrl", null);
            }

            set { SetLocal("DocumentTemplateUrl", value); }
        }

        public string DefaultDisplayFormUrl
        {
            get { return GetLocal<string>("DefaultDisplayFormUrl", null) ?? Read<SPList>().DefaultDisplayFormUrl; }
            set { SetLocal("DefaultDisplayFormUrl", value); }
        }

        public string DefaultEditFormUrl
        {
            get { return GetLocal<string>("DefaultEditFormUrl", null) ?? Read<SPList>().RootFolder.ServerRelativeUrl.TrimEnd('/') + "/EditForm.aspx"; }
            set { SetLocal("DefaultEditFormUrl", value); }
        }

        public string DefaultNewFormUrl
        {
            get { return GetLocal<string>("DefaultNewFormUrl", null) ?? Read<SPList>().RootFolder.ServerRelativeUrl.TrimEnd('/') + "/NewForm.aspx"; }
            set { SetLocal("DefaultNewFormUrl", value); }
        }

        public string SchemaXml
        {
            get { SPList list = Read<SPList>(); return "<List ID=\"{" + list.ID + "}\" Title=\"" + System.Security.SecurityElement.Escape(list.Title) + "\" ServerTemplate=\"" + (int)list.BaseTemplate + "\"><Fields>" + string.Concat(list.Fields.Cast<SPField>().Select(f => f.SchemaXml)) + "</Fields></List>"; }
        }

        /// <summary>The feature of the list's template (the feature that defines it).</summary>
        public Guid TemplateFeatureId
        {
            get { return GetLocal("TemplateFeatureId", Guid.Empty); }
        }

        public BasePermissions EffectiveBasePermissions
        {
            get { return BasePermissions.FromServer((SPBasePermissions)ulong.MaxValue); }
        }

        /// <summary>Whether the list holds more items than the list view threshold (5000).</summary>
        public bool IsListViewThresholdExceeded
        {
            get { return Read<SPList>().ItemCount > 5000; }
        }

        public Web ParentWeb
        {
            get { return GetChild("ParentWeb", () => new Web(Context, () => Read<SPList>().ParentWeb)); }
        }

        public Folder RootFolder
        {
            get { return GetChild("RootFolder", () => new Folder(Context, () => Read<SPList>().RootFolder)); }
        }

        public FieldCollection Fields
        {
            get { return GetChild("Fields", () => new FieldCollection(Context, () => Read<SPList>().Fields)); }
        }

        public ContentTypeCollection ContentTypes
        {
            get { return GetChild("ContentTypes", () => new ContentTypeCollection(Context, () => Read<SPList>().ContentTypes)); }
        }

        public ViewCollection Views
        {
            get { return GetChild("Views", () => new ViewCollection(Context, () => Read<SPList>())); }
        }

        public FormCollection Forms
        {
            get { return GetChild("Forms", () => new FormCollection(Context, () => Read<SPList>())); }
        }

        public Workflow.WorkflowAssociationCollection WorkflowAssociations
        {
            get { return GetChild("WorkflowAssociations", () => Workflow.WorkflowAssociationCollection.Of(this)); }
        }

        /// <summary>Adds an item to the list; its values are written by Update.</summary>
        public ListItem AddItem(ListItemCreationInformation parameters)
        {
            var item = new ListItem(Context, null);
            AddAction(() =>
            {
                SPListItem created = Server<SPList>().AddItem();
                if (parameters != null && parameters.UnderlyingObjectType == FileSystemObjectType.Folder)
                {
                    // A folder: made in the list's root folder or the folder given, its item (a library's made with it) named after it.
                    SPFolder parent = string.IsNullOrEmpty(parameters.FolderUrl) ? created.ParentList.RootFolder : created.ParentList.ParentWeb.GetFolder(parameters.FolderUrl);
                    if (parent.SubFolders.Any(f => string.Equals(f.Name, parameters.LeafName, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new SPException(string.Format("A file or folder with the name {0} already exists.", parent.ServerRelativeUrl.TrimEnd('/') + "/" + parameters.LeafName));
                    }

                    SPFolder folder = parent.SubFolders.Add(parameters.LeafName);
                    created = folder.Item ?? created;
                    created["FileLeafRef"] = folder.Name;
                    created["FileDirRef"] = parent.ServerRelativeUrl;
                    created["FSObjType"] = 1;
                }

                Guid listId = created.ParentList.ID;
                int id = -1;
                item.Bind(() => id > 0 ? Server<SPList>().GetItemById(id) : created);
                item.AfterFirstWrite = () => id = created.ID;
            });
            return item;
        }

        /// <summary>The items the CAML query selects (its folder, Where, OrderBy, RowLimit and paging position).</summary>
        public ListItemCollection GetItems(CamlQuery query)
        {
            return new ListItemCollection(Context, () => Server<SPList>(), query);
        }

        /// <summary>The item with the id; a missing item is an error when loaded.</summary>
        public ListItem GetItemById(int id)
        {
            return new ListItem(Context, () => Server<SPList>().GetItemById(id));
        }

        public ListItem GetItemById(string id)
        {
            return GetItemById(int.Parse(id));
        }

        /// <summary>Writes the properties set on the list.</summary>
        public void Update()
        {
            Action apply = TakePendingValues();
            AddAction(() =>
            {
                apply();
                Server<SPList>().Update();
            });
        }

        public void DeleteObject()
        {
            AddAction(() => Server<SPList>().Delete());
        }

        /// <summary>Moves the list to the recycle bin (deletes it); the result is the recycle bin item's id.</summary>
        public ClientResult<Guid> Recycle()
        {
            var result = new ClientResult<Guid>();
            AddAction(() =>
            {
                SPList list = Server<SPList>();
                result.Value = list.ID;
                list.Delete();
            });
            return result;
        }
    }

    /// <summary>The lists of a web.</summary>
    public class ListCollection : ClientObjectCollection<List>
    {
        internal ListCollection(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        /// <summary>The list with the title; a missing list is an error when loaded.</summary>
        public List GetByTitle(string title)
        {
            return new List(Context, () => Server<SPListCollection>()[title]);
        }

        /// <summary>The list with the id; a missing list is an error when loaded.</summary>
        public List GetById(Guid id)
        {
            return new List(Context, () => Server<SPListCollection>()[id]);
        }

        public List GetById(string id)
        {
            return GetById(new Guid(id));
        }

        /// <summary>Creates a list.</summary>
        public List Add(ListCreationInformation parameters)
        {
            var list = new List(Context, null);
            AddAction(() =>
            {
                SPListCollection lists = Server<SPListCollection>();
                Guid id = lists.Add(parameters.Title, parameters.Description, (SPListTemplateType)parameters.TemplateType);
                list.SetResolver(() => Server<SPListCollection>()[id]);
            });
            return list;
        }

        protected internal override List CreateItem(object serverItem)
        {
            Guid id = ((SPList)serverItem).ID;
            return new List(Context, () => Server<SPListCollection>()[id]);
        }
    }

    /// <summary>Where and how a new list item is made.</summary>
    public sealed class ListItemCreationInformation : ClientValueObject
    {
        public string FolderUrl { get; set; }

        public string LeafName { get; set; }

        public FileSystemObjectType UnderlyingObjectType { get; set; }
    }

    /// <summary>The properties of a list to create.</summary>
    public sealed class ListCreationInformation : ClientValueObject
    {
        public string Title { get; set; }

        public string Description { get; set; }

        public int TemplateType { get; set; }

        public string Url { get; set; }

        public QuickLaunchOptions QuickLaunchOption { get; set; }

        public Guid TemplateFeatureId { get; set; }
    }
}
