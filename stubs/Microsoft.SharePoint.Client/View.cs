// Stand-in for SharePoint's client object model (CSOM): list views and forms. Not the real product.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A view of a list, resolved to the server stand-in's SPView.</summary>
    public class View : ClientObject
    {
        internal View(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public Guid Id
        {
            get { return Read<SPView>().ID; }
        }

        public string Title
        {
            get { return GetValue("Title", () => Read<SPView>().Title); }
            set { SetValue("Title", value, v => Server<SPView>().Title = v); }
        }

        public string ServerRelativeUrl
        {
            get { return Read<SPView>().Url; }
        }

        public string ViewQuery
        {
            get { return GetValue("ViewQuery", () => Read<SPView>().Query); }
            set { SetValue("ViewQuery", value, v => Server<SPView>().Query = v); }
        }

        public uint RowLimit
        {
            get { return GetValue("RowLimit", () => Read<SPView>().RowLimit); }
            set { SetValue("RowLimit", value, v => Server<SPView>().RowLimit = v); }
        }

        public bool Paged
        {
            get { return GetValue("Paged", () => Read<SPView>().Paged); }
            set { SetValue("Paged", value, v => Server<SPView>().Paged = v); }
        }

        public bool DefaultView
        {
            get { return GetLocal("DefaultView", Read<SPView>().DefaultView); }
            set { SetLocal("DefaultView", value); }
        }

        public bool PersonalView
        {
            get { return false; }
        }

        public bool Hidden
        {
            get { return GetLocal("Hidden", false); }
            set { SetLocal("Hidden", value); }
        }

        public bool MobileView
        {
            get { return GetLocal("MobileView", false); }
            set { SetLocal("MobileView", value); }
        }

        public bool MobileDefaultView
        {
            get { return GetLocal("MobileDefaultView", false); }
            set { SetLocal("MobileDefaultView", value); }
        }

        public bool ReadOnlyView
        {
            get { return false; }
        }

        public string JSLink
        {
            get { return GetLocal("JSLink", string.Empty); }
            set { SetLocal("JSLink", value); }
        }

        public string ViewType
        {
            get { return "HTML"; }
        }

        public string HtmlSchemaXml
        {
            get { return "<View Type=\"HTML\" DisplayName=\"" + Title + "\" Url=\"" + ServerRelativeUrl + "\"><Query>" + ViewQuery + "</Query></View>"; }
        }

        public string ViewData
        {
            get { return GetLocal("ViewData", string.Empty); }
            set { SetLocal("ViewData", value); }
        }

        public string Formats
        {
            get { return GetLocal("Formats", string.Empty); }
            set { SetLocal("Formats", value); }
        }

        public string Aggregations
        {
            get { return GetLocal("Aggregations", string.Empty); }
            set { SetLocal("Aggregations", value); }
        }

        public string StyleId
        {
            get { return GetLocal("StyleId", string.Empty); }
            set { SetLocal("StyleId", value); }
        }

        public string BaseViewId
        {
            get { return GetLocal("BaseViewId", "1"); }
            set { SetLocal("BaseViewId", value); }
        }

        public bool DefaultViewForContentType
        {
            get { return GetLocal("DefaultViewForContentType", false); }
            set { SetLocal("DefaultViewForContentType", value); }
        }

        public string ModerationType
        {
            get { return GetLocal("ModerationType", string.Empty); }
            set { SetLocal("ModerationType", value); }
        }

        public ContentTypeId ContentTypeId
        {
            get { return GetLocal("ContentTypeId", new ContentTypeId()); }
            set { SetLocal("ContentTypeId", value); }
        }

        public ViewScope Scope
        {
            get { return GetLocal("Scope", ViewScope.DefaultValue); }
            set { SetLocal("Scope", value); }
        }

        public ViewFieldCollection ViewFields
        {
            get { return GetChild("ViewFields", () => new ViewFieldCollection(Context, () => Read<SPView>())); }
        }

        public void Update()
        {
            Action apply = TakePendingValues();
            AddAction(() =>
            {
                apply();
                Server<SPView>().Update();
            });
        }

        public void DeleteObject()
        {
            AddAction(() => { SPView view = Server<SPView>(); view.ParentList.Views.Delete(view.ID); });
        }
    }

    /// <summary>The views of a list.</summary>
    public class ViewCollection : ClientObjectCollection<View>
    {
        internal ViewCollection(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public View GetByTitle(string strTitle)
        {
            return new View(Context, () => Server<SPList>().Views[strTitle]);
        }

        public View GetById(Guid guidId)
        {
            return new View(Context, () => Server<SPList>().Views[guidId]);
        }

        /// <summary>Creates a view with the query, fields and row limit given.</summary>
        public View Add(ViewCreationInformation parameters)
        {
            Guid id = Guid.Empty;
            AddAction(() =>
            {
                var fields = new System.Collections.Specialized.StringCollection();
                fields.AddRange(parameters.ViewFields ?? new string[0]);
                id = Server<SPList>().Views.Add(parameters.Title, fields, parameters.Query, parameters.RowLimit, parameters.Paged).ID;
            });
            return new View(Context, () => Server<SPList>().Views[id]);
        }

        protected internal override System.Collections.IEnumerable GetServerItems()
        {
            var list = ResolveServerObject() as SPList;
            return list == null ? new object[0] : list.Views.ToArray();
        }

        protected internal override View CreateItem(object serverItem)
        {
            Guid id = ((SPView)serverItem).ID;
            return new View(Context, () => Server<SPList>().Views[id]);
        }
    }

    /// <summary>The fields of a view, by internal name; Add and RemoveAll change them on the client at once, as CSOM does.</summary>
    public class ViewFieldCollection : ClientObject, IEnumerable<string>
    {
        /// <summary>The fields as the client changed them (null: as the server has them).</summary>
        private List<string> changed;

        internal ViewFieldCollection(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        public int Count
        {
            get { return this.Count(); }
        }

        public void Add(string strField)
        {
            changed = this.ToList();
            changed.Add(strField);
            AddAction(() => { SPView view = Server<SPView>(); view.ViewFields.Add(strField); view.Update(); });
        }

        public void RemoveAll()
        {
            changed = new List<string>();
            AddAction(() => { SPView view = Server<SPView>(); view.ViewFields.DeleteAll(); view.Update(); });
        }

        public IEnumerator<string> GetEnumerator()
        {
            return (changed ?? Read<SPView>().ViewFields.ToStringCollection().Cast<string>()).ToList().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>Which items and folders a view shows.</summary>
    public enum ViewScope
    {
        DefaultValue = 0,
        Recursive = 1,
        RecursiveAll = 2,
        FilesOnly = 3
    }

    /// <summary>The properties of a view to create.</summary>
    public sealed class ViewCreationInformation : ClientValueObject
    {
        public string Title { get; set; }

        public string Query { get; set; }

        public uint RowLimit { get; set; }

        public bool Paged { get; set; }

        public bool PersonalView { get; set; }

        public bool SetAsDefaultView { get; set; }

        public string[] ViewFields { get; set; }

        public ViewType ViewTypeKind { get; set; }
    }

    /// <summary>A list form (new, edit or display).</summary>
    public class Form : ClientObject
    {
        internal Form(ClientRuntimeContext context, Func<object> resolver, PageType formType)
            : base(context, resolver)
        {
            FormType = formType;
        }

        public Guid Id
        {
            get { return Guid.Empty; }
        }

        public PageType FormType { get; private set; }

        public string ServerRelativeUrl
        {
            get { return (string)ResolveServerObject(); }
        }
    }

    /// <summary>The forms of a list.</summary>
    public class FormCollection : ClientObjectCollection<Form>
    {
        internal FormCollection(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        protected internal override System.Collections.IEnumerable GetServerItems()
        {
            var list = ResolveServerObject() as SPList;
            if (list == null)
            {
                return new object[0];
            }

            string root = list.RootFolder.ServerRelativeUrl.TrimEnd('/');
            return new List<object> { PageType.DisplayForm, PageType.EditForm, PageType.NewForm };
        }

        protected internal override Form CreateItem(object serverItem)
        {
            var type = (PageType)serverItem;
            string name = type == PageType.DisplayForm ? "DispForm.aspx" : type == PageType.EditForm ? "EditForm.aspx" : "NewForm.aspx";
            // A library keeps its forms in its Forms folder, a list in its root folder.
            return new Form(Context, () => ((SPList)ResolveServerObject()).RootFolder.ServerRelativeUrl.TrimEnd('/') + (((SPList)ResolveServerObject()).BaseType == SPBaseType.DocumentLibrary ? "/Forms/" : "/") + name, type);
        }
    }
}
