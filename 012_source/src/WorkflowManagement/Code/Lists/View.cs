/*
 * Captures a SharePoint client-side list view as a serializable snapshot and recreates it on
 * another list. The constructor copies settings from an already loaded client view. It resolves a
 * content type name from the parent item's content types, then from a fallback collection. When
 * the view URL points to an .aspx page, it also attaches an HTML view file. UploadOnly calls
 * CreateOnly and then UpdateProperties, in that order, and UpdateViewFields can later rebuild a
 * target view's column list.
 */
using HarePoint.SharePoint;
using HarePoint.WorkflowManagement.ContentTypes;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;

namespace HarePoint.WorkflowManagement.Lists
{
	[DataContract(Namespace = "")]
	[DebuggerDisplay("Title = {Title}")]
	public class View
	{
		public View(Microsoft.SharePoint.Client.View view, ListItem parentList, ContentTypeItemCollection contentTypes)
		{
			Parent = parentList;

			ViewQuery = view.ViewQuery;
			Title = view.Title;
			BaseViewId = view.BaseViewId;
			ViewFields = view.ViewFields.ToArray();
			DefaultView = view.DefaultView;
			DefaultViewForContentType = view.DefaultViewForContentType;
			Formats = view.Formats;
			Hidden = view.Hidden;
			MobileDefaultView = view.MobileDefaultView;
			MobileView = view.MobileView;
			ModerationType = view.ModerationType;
			Paged = view.Paged;
			PersonalView = view.PersonalView;
			ReadOnlyView = view.ReadOnlyView;
			RowLimit = view.RowLimit;
			Scope = (int)view.Scope;
			StyleId = view.StyleId;
			ViewData = view.ViewData;
			// JSLink and Aggregations are read only when the client object reports them as loaded,
			// because reading an unloaded client property throws; otherwise they stay null.
			if (view.IsPropertyAvailable("JSLink"))
			{
				JSLink = view.JSLink;
			}
			if (view.IsPropertyAvailable("Aggregations"))
			{
				Aggregations = view.Aggregations;
			}

			ViewType = view.ViewType;

			// The id is kept as a string for lookups, and the resolved name is kept because
			// UpdateProperties matches content types by name, not by id.
			ContentTypeId = view.ContentTypeId.ToString();
			Id = view.Id;

			var ct = parentList.ContentTypes.GetById(ContentTypeId);

			// If neither collection knows the id, ContentTypeName stays null and UpdateProperties
			// later skips the content type assignment.
			if (ct == null)
			{
				ct = contentTypes.GetById(ContentTypeId);
			}


			if (ct != null)
			{
				ContentTypeName = ct.Title;
			}

			// The suffix check ignores case, so a URL ending in "/AllItems.ASPX" qualifies; Parent
			// must already be set because its Context is passed on.
			if (!string.IsNullOrEmpty(view.ServerRelativeUrl) && view.ServerRelativeUrl.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
			{
				HtmlView = ViewFileItem.Create(
					view: this,
					context: Parent.Context,
					filename: view.ServerRelativeUrl.GetFileName(),
					fileServerRelativeUrl: view.ServerRelativeUrl);
			}
		}

		[DataMember]
		public string Aggregations { get; private set; }

		[DataMember]
		public string BaseViewId { get; private set; }

		[DataMember]
		public string ContentTypeId { get; private set; }

		[DataMember]
		public string ContentTypeName { get; private set; }

		[DataMember]
		public bool DefaultView { get; private set; }

		[DataMember]
		public bool DefaultViewForContentType { get; private set; }

		[DataMember]
		public string Formats { get; private set; }

		[DataMember]
		public bool Hidden { get; private set; }

		[DataMember]
		public bool MobileDefaultView { get; private set; }

		[DataMember]
		public bool MobileView { get; private set; }

		[DataMember]
		public string ModerationType
		{
			get; private set;
		}

		[DataMember]
		public bool OrderedView { get; private set; }

		[DataMember]
		public bool Paged { get; private set; }

		[DataMember]
		public bool PersonalView { get; private set; }

		[DataMember]
		public bool ReadOnlyView { get; private set; }

		[DataMember]
		public uint RowLimit { get; private set; }

		[DataMember]
		public int Scope { get; private set; }

		[DataMember]
		public string Title { get; private set; }

		[DataMember]
		public IEnumerable<string> ViewFields { get; private set; }

		[DataMember]
		public string ViewQuery { get; private set; }

		[DataMember]
		public string ViewType { get; private set; }

		[DataMember]
		public Guid Id { get; private set; }

		[DataMember]
		public ViewFileItem HtmlView
		{
			get; set;
		}

		/// <summary>
		/// Parent has no DataMember attribute, so it is not part of the serialized snapshot.
		/// </summary>
		public ListItem Parent
		{
			get; internal set;
		}

		[DataMember]
		public string JSLink { get; private set; }
		[DataMember]
		public string ViewData { get; private set; }
		[DataMember]
		public string StyleId { get; private set; }

		/// <summary>
		/// Gets whether HtmlView can be uploaded. Returns False if any file content is needed.
		/// </summary>
		public bool CanBeUploaded
		{
			get
			{
				// Is false whenever no HTML view file was captured in the constructor.
				return HtmlView != null && HtmlView.CanBeUploaded;
			}
		}

		public Microsoft.SharePoint.Client.ViewType ViewTypeKind
		{
			get
			{
				// Matching is case-sensitive, so "grid" or a null ViewType falls to None.
				switch (ViewType)
				{
					case "HTML":
						return Microsoft.SharePoint.Client.ViewType.Html;
					case "GRID":
						return Microsoft.SharePoint.Client.ViewType.Grid;
					case "CALENDAR":
						return Microsoft.SharePoint.Client.ViewType.Calendar;
					case "RECURRENCE":
						return Microsoft.SharePoint.Client.ViewType.Recurrence;
					case "CHART":
						return Microsoft.SharePoint.Client.ViewType.Chart;
					case "GANTT":
						return Microsoft.SharePoint.Client.ViewType.Gantt;
					default:
						return Microsoft.SharePoint.Client.ViewType.None;
				}
			}
		}


		public Microsoft.SharePoint.Client.View UploadOnly(List list, ListItem li, ListItemUploadOptions options, ContentTypeItemCollection contentTypes)
		{
			options.WriteLogFull("Uploading view '{0}'.", Title);

			// CreateOnly supplies only the settings that ViewCreationInformation accepts.
			// UpdateProperties then sets the rest and calls Update on the same view.
			var newView = CreateOnly(list, li, options);
			UpdateProperties(newView, contentTypes);

			options.WriteLogFull("View '{0}' has been uploaded.", Title);

			return newView;
		}

		/// <summary>
		/// Creates a view. Only the view columns that exist on the target list are specified.
		/// </summary>
		/// <param name="list"></param>
		/// <param name="li"></param>
		/// <param name="options"></param>
		/// <returns></returns>
		public Microsoft.SharePoint.Client.View CreateOnly(List list, ListItem li, ListItemUploadOptions options)
		{
			var existingFields = list.Fields.ToArray();
			var viewFields = new List<string>();
			foreach (var fieldName in ViewFields)
			{
				// A column is kept only if the item's Columns contains it, ignoring case, and the
				// target list contains it with exact case. For example, a source field "title" is
				// dropped if the target list field is named "Title".
				if (li.Columns.Any(c =>
					c.InternalName.Equals(fieldName, StringComparison.OrdinalIgnoreCase) &&
					existingFields.Any(ef => ef.InternalName.Equals(fieldName))))
				{
					viewFields.Add(fieldName);
				}
				else
				{
					options.WriteLogFull("  Column '{0}' does not exist on the target list.", fieldName);
				}
			}

			ViewCreationInformation viewCreationInfo = new ViewCreationInformation();
			viewCreationInfo.Paged = this.Paged;
			viewCreationInfo.PersonalView = this.PersonalView;
			viewCreationInfo.Query = this.ViewQuery;
			viewCreationInfo.RowLimit = this.RowLimit;
			viewCreationInfo.SetAsDefaultView = this.DefaultView;
			viewCreationInfo.Title = this.Title;
			viewCreationInfo.ViewTypeKind = this.ViewTypeKind;
			viewCreationInfo.ViewFields = viewFields.ToArray();

			// Add and Update only queue work on the client context. Nothing reaches the server
			// until the caller executes the context's query.
			var newView = list.Views.Add(viewCreationInfo);
			newView.Update();
			return newView;
		}

		public void UpdateProperties(Microsoft.SharePoint.Client.View view, ContentTypeItemCollection contentTypes)
		{
			view.DefaultView = DefaultView;
			view.Paged = Paged;
			view.RowLimit = RowLimit;
			view.Aggregations = Aggregations;
			view.Formats = Formats;
			view.Hidden = Hidden;
			view.MobileDefaultView = MobileDefaultView;
			view.MobileView = MobileView;
			view.ViewQuery = ViewQuery;
			view.ViewData = ViewData;
			// An empty JSLink leaves the target view's existing value unchanged.
			if (!string.IsNullOrEmpty(JSLink))
			{
				view.JSLink = JSLink;
			}
			// A content type is applied only when both the id and the name were captured and the
			// name resolves in contentTypes. The target's OnlineContentTypeId is written, not the
			// captured source id.
			if (!string.IsNullOrEmpty(ContentTypeId))
			{
				if (!string.IsNullOrEmpty(ContentTypeName))
				{
					var ct = contentTypes.GetByName(ContentTypeName);
					if (ct != null)
					{
						view.ContentTypeId = ct.OnlineContentTypeId;
						view.DefaultViewForContentType = DefaultViewForContentType;
					}
				}
			}

			view.Update();
		}

		public void UpdateViewFields(Microsoft.SharePoint.Client.View targetView, List targetList)
		{
			var targetListFields = new HashSet<string>();
			foreach (var f in targetList.Fields.ToArray())
			{
				targetListFields.Add(f.InternalName);
			}

			// The existing columns are cleared first, so the target ends up with only source
			// columns that exist on the target list. The Contains check keeps a column repeated in
			// the source from being added twice.
			targetView.ViewFields.RemoveAll();

			foreach (var sourceViewField in this.ViewFields)
			{
				if ((!targetView.ViewFields.Contains(sourceViewField)) && targetListFields.Contains(sourceViewField))
				{
					targetView.ViewFields.Add(sourceViewField);
				}
			}

			targetView.Update();
		}
	}

	/// <summary>
	/// A plain list of View objects with no members of its own.
	/// </summary>
	public class ViewCollection : List<View>
	{

	}
}
