/*
 * Represents the .aspx page behind a list view as a file item that can be read as HTML and written
 * to a target list. View calls Create, which picks the HTML-view subclass by view type. This base
 * class cannot be uploaded itself: Upload throws and CanBeUploaded is false, so subclasses
 * override both. They can use GetDocument and PutDocument to edit the page and write it back, and
 * GetTargetContentTypeId to map the stored content type name to a target ID.
 */
using HarePoint.SharePoint;
using HarePoint.WorkflowManagement.Base;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;
using NLog;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Web;

namespace HarePoint.WorkflowManagement.Lists
{
	[DataContract(Namespace = "")]

	public class ViewFileItem : FileItem
	{

		/// <summary>
		/// This overload, unlike the URL-based one, leaves ViewId and ViewTitle unset.
		/// </summary>
		protected ViewFileItem(View view, ClientContextEx context, Microsoft.SharePoint.Client.File file)
			: base(view.Parent, context, file)
		{
			ContentTypeName = view.ContentTypeName;
		}

		protected ViewFileItem(View view, ClientContextEx context, string filename, string fileServerRelativeUrl)
			: base(view.Parent, context, filename, fileServerRelativeUrl, null)
		{
			ContentTypeName = view.ContentTypeName;
			ViewId = view.Id;
			ViewTitle = view.Title;
		}

		[DataMember]
		public string ContentTypeName { get; private set; }

		[DataMember]
		public Guid ViewId { get; private set; }

		[DataMember]
		public string ViewTitle { get; private set; }

		public static ViewFileItem Create(View view, ClientContextEx context, string filename, string fileServerRelativeUrl)
		{
			switch(view.ViewTypeKind)
			{
				case ViewType.Html:
					return new HtmlViewFileItem(view, context, filename, fileServerRelativeUrl);
				default:
					return new ViewFileItem(view, context, filename, fileServerRelativeUrl);
			}
		}

		public ListItem Item
		{
			get
			{
				return (ListItem)_item;
			}
		}

		public virtual void Upload(List targetList, ListItemUploadOptions options, ListItemUploadVariables vars)
		{
			throw new InvalidOperationException("This view cannot be uploaded through file.");
		}

		/// <summary>
		/// Gets whether this view can be uploaded. Returns False if any file content is needed.
		/// </summary>
		public virtual bool CanBeUploaded
		{
			get
			{
				return false;
			}
		}

		protected HtmlAgilityPack.HtmlDocument GetDocument()
		{
			var doc = new HtmlAgilityPack.HtmlDocument();
			// The output keeps the original casing of tag and attribute names.
			doc.OptionOutputOriginalCase = true;
			using (var sr = GetContentReadStream())
			{
				doc.Load(sr);
			}
			return doc;
		}

		protected void PutDocument(HtmlAgilityPack.HtmlDocument doc, ListItemUploadOptions options, ListItemUploadVariables vars)
		{
			using (var ms = new MemoryStream())
			{
				doc.Save(ms);
				// The stream is rewound after Save so the upload reads the content from the start.
				ms.Position = 0;
				// A trailing slash on the root folder URL is trimmed to avoid a double slash; for
				// example "/sites/a/Lists/Tasks/" plus "page.aspx" gives
				// "/sites/a/Lists/Tasks/page.aspx".
				var targetFileurl = vars.TargetList.RootFolder.ServerRelativeUrl.TrimEnd(new char[] { '/' }) + "/" + FileName;
				AuthorDll.PutDocument(options.TargetSiteContext, targetFileurl, ms, ms.Length, true, null, null, null);
			}
		}

		static readonly Logger logger = LogManager.GetCurrentClassLogger();

		public override Stream GetContentReadStream()
		{
			// When the owning list item is present and has a client context, the web part page
			// stream is used; otherwise the base file stream is used.
			if (Item != null && Item.Context != null)
			{
				return GetWebPartPageContentStream();
			}
			return base.GetContentReadStream();
		}

		/// <summary>
		/// The list's content types are tried before all content types. An empty string means no
		/// name is stored or no match was found.
		/// </summary>
		protected string GetTargetContentTypeId(ListItemUploadVariables vars)
		{
			if (string.IsNullOrEmpty(ContentTypeName))
			{
				return string.Empty;
			}
			var ct = vars.ListContentTypes.GetByName(ContentTypeName);
			if (ct != null)
			{
				return ct.ContentTypeId;
			}
			ct = vars.AllContentTypes.GetByName(ContentTypeName);
			if (ct != null)
			{
				return ct.ContentTypeId;
			}
			return string.Empty;
		}



	}
}
