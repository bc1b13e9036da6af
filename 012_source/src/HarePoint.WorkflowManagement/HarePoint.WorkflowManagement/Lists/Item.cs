using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.SharePoint.Client;
using NLog;
using System.Linq.Expressions;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Web;
using HarePoint.WorkflowManagement.Base;
using HarePoint.WorkflowManagement.Columns;
using HarePoint.WorkflowManagement.ContentTypes;
using HarePoint.WorkflowManagement.ListFieldValues;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using HarePoint.SharePoint.SharePointWebServices;
using SPFile = Microsoft.SharePoint.Client.File;
using RoleAssignmentCollection = HarePoint.WorkflowManagement.Base.RoleAssignmentCollection;
using HarePoint.WorkflowManagement.WebServiceWrappers;

namespace HarePoint.WorkflowManagement.Lists
{
	/// <summary>
	/// Holds information about a list item
	/// </summary>
	[DataContract(Namespace = "")]
	[DebuggerDisplay("DisplayName = {DisplayName}")]
	public class Item : ITagPropertyHolder
	{
		/// <summary>
		/// Creates a new instance of <see cref="Item"/> based on <see cref="Microsoft.SharePoint.Client.ListItem"/> evaluated over web service
		/// </summary>
		/// <param name="parentList">The list to which the item belongs</param>
		/// <param name="item">The list item data</param>
		/// <exception cref="ArgumentNullException">if <paramref name="item"/> is null</exception>
		public Item(ListItem parentList, Microsoft.SharePoint.Client.ListItem item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			try
			{
				ParentList = parentList ?? throw new ArgumentNullException(nameof(parentList));
				ClientContextEx context = parentList.Context;
				if (item.IsPropertyAvailable("DisplayName") == false)
				{
					context.Execute(() => context.Load(item, ListManager.GetListItemPropertyExpr(context)));
				}
				if (item.ContentType.ServerObjectIsNull.HasValue && !item.ContentType.ServerObjectIsNull.Value)
				{
					ContentTypeName = item.ContentType.Name;
					ContentTypeId = item.ContentType.Id.ToString();
				}
				DisplayName = item.DisplayName;
				ItemType = (int)item.FileSystemObjectType;
				HasUniqueRoleAssignments = item.HasUniqueRoleAssignments;
				Id = item.Id;
				FillFileSize(parentList, item);
				FillFieldValues(parentList, item);
			}
			catch (Exception exception)
			{
				logger.Error(exception, "Error creating the Item object.");
				throw;
			}
		}

		/// <summary>
		/// For serializer
		/// </summary>
		public Item()
		{
		}

		/// <summary>
		/// Creates item used in OneDrive migration
		/// </summary>
		/// <param name="fileRef">full path to file</param>
		/// <param name="item">list item data</param>
		public Item(string fileRef, FileItemInfo item)
		{
			OnDeserialized(default(StreamingContext));
			FileRef = fileRef;
			File = item.IsFolder ? null : new FileItem(item);
			DisplayName = item.DisplayName;
			ItemType = (int)item.Type;
			FileLeafRef = item.FileLeafRef;
			Created = item.TimeCreated;
			Modified = item.TimeLastModified;
			HasAttachments = false;
		}

		/// <summary>
		/// Gets the list item's Attachments
		/// </summary>
		[DataMember]
		public FileItem[] Attachments
		{
			get
			{
				LoadLazyCollections();
				return _attachments;
			}
			set
			{
				_attachments = value;
			}
		}

		/// <summary>
		/// Gets a check in comment for item
		/// </summary>
		[DataMember]
		public string CheckInComment { get; private set; }

		/// <summary>
		/// Gets the ContentType id of the list item
		/// </summary>
		[DataMember]
		public string ContentTypeId { get; private set; }

		/// <summary>
		/// Gets the name of the content type assigned to the item
		/// </summary>
		[DataMember]
		public string ContentTypeName { get; private set; }

		/// <summary>
		/// Gets/sets the creation time of the item
		/// </summary>
		public DateTime Created
		{
			get { return GetValue<DateTimeValue>("Created").Value; }
			set
			{
				DateTimeValue v = new DateTimeValue(value);
				if (FieldValuesText.ContainsKey("Created"))
				{
					FieldValuesText["Created"] = v;
				}
				else
				{
					FieldValuesText.Add("Created", v);
				}
			}
		}

		/// <summary>
		/// Gets the list item DisplayName
		/// </summary>
		[DataMember]
		public string DisplayName { get; private set; }

		/// <summary>
		/// All field names of the values returned with list item
		/// </summary>
		public IEnumerable<string> FieldValueKeys
		{
			get { return FieldValuesText.Keys.ToArray(); }
		}

		/// <summary>
		/// Gets the number of values in the FieldValues dictionary
		/// </summary>
		public int FieldValuesCount
		{
			get { return FieldValuesText.Count; }
		}

		/// <summary>
		/// Gets the file represented by the list-item
		/// </summary>
		[DataMember]
		public FileItem File { get; private set; }

		/// <summary>
		/// Gets/sets the path to the document library where file should be uploaded
		/// </summary>
		public string FileDirRef
		{
			get
			{
				if (FieldValuesText.ContainsKey("FileDirRef"))
				{
					return (string)FieldValuesText["FileDirRef"];
				}
				else
				{
					return FileRef.GetFolderName();
				}
			}
			set
			{
				if (FieldValuesText.ContainsKey("FileDirRef"))
				{
					FieldValuesText["FileDirRef"] = value;
				}
				else
				{
					FieldValuesText.Add("FileDirRef", value);
				}
			}
		}

		/// <summary>
		/// Gets/sets the leaf part of the full URL to the document represented by a document library item
		/// </summary>
		public string FileLeafRef
		{
			get
			{
				return (string)FieldValuesText["FileLeafRef"];
			}
			set
			{
				if (FieldValuesText.ContainsKey("FileLeafRef"))
				{
					FieldValuesText["FileLeafRef"] = value;
				}
				else
				{
					FieldValuesText.Add("FileLeafRef", value);
				}
			}
		}

		/// <summary>
		/// Gets the full URL to the list item
		/// </summary>
		public string FileRef
		{
			get
			{
				return (string)FieldValuesText["FileRef"];
			}
			set
			{
				if (FieldValuesText.ContainsKey("FileRef"))
				{
					FieldValuesText["FileRef"] = value;
				}
				else
				{
					FieldValuesText.Add("FileRef", value);
				}
			}
		}

		/// <summary>
		/// Gets the SharePoint file system object type
		/// </summary>
		public FileSystemObjectType FileSystemObjectType
		{
			get { return(FileSystemObjectType)ItemType; }
		}
		
		/// <summary>
		/// Gets the version history of the item's file
		/// </summary>
		[DataMember]
		public IEnumerable<ItemFileVersion> FileVersionHistory
		{
			get
			{
				LoadLazyCollections();
				return _fileVersionHistory;
			}
			set
			{
				LoadLazyCollections();
				_fileVersionHistory = value;
			}
		}

		/// <summary>
		/// Gets the collection of role assignments
		/// </summary>
		[DataMember]
		public RoleAssignmentCollection RoleAssignments
		{
			get
			{
				LoadLazyCollections();
				return _roleAssignments;
			}
			set
			{
				LoadLazyCollections();
				_roleAssignments = value;
			}
		}

		/// <summary>
		/// <c>true</c> if this item has any attachments
		/// </summary>
		public bool HasAttachments
		{
			get
			{
				if (FieldValuesText.ContainsKey(KnownItemField.Attachments))
				{
					return GetValue<BoolValue>(KnownItemField.Attachments).Value;
				}

				return Attachments.Count() > 0;
			}
			private set
			{
				BoolValue v = new BoolValue(value);
				if (FieldValuesText.ContainsKey(KnownItemField.Attachments))
				{
					FieldValuesText[KnownItemField.Attachments] = v;
				}
				else
				{
					FieldValuesText.Add(KnownItemField.Attachments, v);
				}
			}
		}

		/// <summary>
		/// Gets a value that indicates whether the the list item has unique security
		/// </summary>
		[DataMember]
		public bool HasUniqueRoleAssignments { get; private set; }

		/// <summary>
		/// Gets the unique identifier of the list item
		/// </summary>
		[DataMember]
		public int Id { get; private set; }

		/// <summary>
		/// <c>True</c> if list item has DocumentSet content type
		/// </summary>
		public bool IsDocumentSet
		{
			get
			{
				if (ContentTypeId == null)
				{
					return false;
				}

				if (ContentTypeId.StartsWith(KnownContentTypeIds.DocumentSet, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Gets an indication of whether this item is a list item or a file.
		/// </summary>
		[DataMember]
		public int ItemType { get; private set; }

		/// <summary>
		/// Gets/sets the modification time of the item
		/// </summary>
		public DateTime Modified
		{
			get { return GetValue<DateTimeValue>("Modified").Value; }
			set
			{
				DateTimeValue v = new DateTimeValue(value);
				if (FieldValuesText.ContainsKey("Modified"))
				{
					FieldValuesText["Modified"] = v;
				}
				else
				{
					FieldValuesText.Add("Modified", v);
				}
			}
		}

		/// <summary>
		/// Gets the parent list of the item.
		/// </summary>
		public ListItem ParentList { get; private set; }

		/// <summary>
		/// Gets the item's field values
		/// Contains string (in case of FieldLookupValue, FieldUrlValue, FieldUserValue) value for each field
		/// </summary>
		[DataMember]
		private Dictionary<string, object> FieldValuesText { get; set; }

		public static DateTime ToDateTime(string dateTimeValue)
		{
			DateTime result;
			if (!DateTime.TryParseExact(dateTimeValue, "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
			{
				// try to parse the date in the traditional way
				return DateTime.Parse(dateTimeValue);
			}
			return result;
		}

		public bool HasValue(string fieldName)
		{
			return FieldValuesText.ContainsKey(fieldName);
		}

		/// <summary>
		/// Set's the item's <see cref="ParentList"/> property
		/// </summary>
		/// <param name="list"></param>
		public void SetParentList(ListItem list)
		{
			ParentList = list;
		}

		internal T GetValue<T>(string fieldName) where T : FieldValue
		{
			return (T)GetValue(fieldName);
		}

		internal FieldValue GetValue(string fieldName)
		{
			if (!HasValue(fieldName))
			{
				throw new ArgumentException(string.Format("This item doest not contain value of field '{0}'.", fieldName));
			}

			Object value = FieldValuesText[fieldName];

			if (value == null)
			{
				return null;
			}

			if (value is string)
			{
				return new StringValue((string)value);
			}

			if (value is FieldValue)
			{
				return (FieldValue)value;
			}

			throw new InvalidOperationException();
		}

		protected void FillFieldValues(ListItem list, Microsoft.SharePoint.Client.ListItem item)
		{
			FieldValuesText = new Dictionary<string, object>();
			foreach (KeyValuePair<string, object> pair in item.FieldValues)
			{
				try
				{
					string pairName = pair.Key;
					ColumnItem column = list.Columns.GetByName(pair.Key);
					if (column == null)
					{
						continue;
					}

					if (pair.Value == null)
					{
						// keep null values
						FieldValuesText.Add(pairName, null);
						continue;
					}

					Type pairValueType = pair.Value.GetType();
					if (pairValueType == typeof(DateTime))
					{
						DateTime parsedDateTime = (DateTime)pair.Value;
						if (column.IsDateOnly)
						{
							if (!DateTime.TryParse(item.FieldValuesAsText[pairName], out parsedDateTime))
							{
								parsedDateTime = (DateTime)pair.Value;
							}
						}
						FieldValuesText.Add(pairName, new DateTimeValue(parsedDateTime));
					}
					else if (pairValueType == typeof(FieldUserValue))
					{
						FieldValuesText.Add(pairName, new UserValue(pair.Value));
					}
					else if (pairValueType == typeof(FieldUserValue[]) && ((FieldUserValue[])pair.Value).Length > 0)
					{
						FieldValuesText.Add(pairName, new UserValue(pair.Value));
					}
					else if (pairValueType == typeof(FieldLookupValue) && ((FieldLookupValue)pair.Value).LookupValue != null)
					{
						FieldValuesText.Add(pairName, new LookupValue((FieldLookupValue)pair.Value));
					}
					else if (pairValueType == typeof(FieldLookupValue[]) && ((FieldLookupValue[])pair.Value).Length > 0)
					{
						FieldValuesText.Add(pairName, new LookupValue((FieldLookupValue[])pair.Value));
					}
					else if (pairValueType == typeof(FieldUrlValue))
					{
						FieldValuesText.Add(pairName, new UrlValue((FieldUrlValue)pair.Value));
					}
					else if (pairValueType == typeof(bool))
					{
						FieldValuesText.Add(pairName, new BoolValue((bool)pair.Value));
					}
					else if (pairValueType == typeof(int))
					{
						FieldValuesText.Add(pairName, new IntValue((int)pair.Value));
					}
					else if (pairValueType == typeof(double))
					{
						FieldValuesText.Add(pairName, new DoubleValue((double)pair.Value));
					}
					else
					{
						FieldType type = (FieldType)column.FieldTypeKind;
						if (type == FieldType.Note)
						{
							FieldValuesText.Add(pairName, (String)pair.Value);
						}
						else
						{
							FieldValuesText.Add(pairName, item.FieldValuesAsText[pairName]);
						}
					}
				}
				catch (Exception e)
				{
					logger.Error(e, "Could not get field value '" + pair.Key + "'.");
					throw;
				}
			}
		}

		private void FillFileSize(ListItem parentList, Microsoft.SharePoint.Client.ListItem item)
		{
			if (parentList.Type == ListItemType.DocumentLibrary && item.FileSystemObjectType == FileSystemObjectType.File)
			{
				File = new FileItem(parentList, parentList.Context, item.File);
				if (item.FieldValues.ContainsKey("File_x0020_Size"))
				{
					if (long.TryParse((String)item.FieldValues["File_x0020_Size"], out long parsedLong) && File.IsSizeSet == false)
					{
						File.Size = parsedLong;
					}
				}
				else
				{
					if (item.FieldValuesAsText.FieldValues.ContainsKey("File_x0020_Size") && long.TryParse(item.FieldValuesAsText.FieldValues["File_x0020_Size"], out long parsedLong) && File.IsSizeSet == false)
					{
						File.Size = parsedLong;
					}
				}

				if (item.File.IsPropertyAvailable("CheckInComment"))
				{
					//this is list item property which can be assigned from new DocumentMetadata property when it is migrated
					//When checkin happens the comments to the file are set automatically to the list item's one
					CheckInComment = item.File.CheckInComment;
				}
			}
		}
		 
		private void LoadLazyAttachments(ClientContextEx context)
		{
			if (ParentList.Type == ListItemType.List && ParentList.EnableAttachments)
			{
				List<FileItem> attachments = new List<FileItem>();
				if (!FieldValuesText.ContainsKey(KnownItemField.Attachments) || GetValue<BoolValue>(KnownItemField.Attachments).Value)
				{
					using (ListsWebService ws = new ListsWebService(context))
					{
						try
						{
							foreach (var attachmentUrl in ws.GetListItemAttachments(ParentList.Title, Id))
							{
								Uri uri = new Uri(attachmentUrl);
								string serverRelativeUrl = uri.LocalPath;
								string attachmentFileName = System.IO.Path.GetFileName(HttpUtility.UrlDecode(uri.LocalPath));
								attachments.Add(new FileItem(ParentList, context, attachmentFileName, serverRelativeUrl, null));
							}
						}
						catch (System.Web.Services.Protocols.SoapException e)
						{
							logger.Error(e.GetErrorText());
							logger.Error(e, $"Error getting list item attachments, list={ParentList.Title}, itemId={Id}");
							throw;
						}
					}
				}

				_attachments = attachments.ToArray();
			}
		}

		/// <summary>
		/// Loads data of nested collections. Currently Versions and Attachments
		/// </summary>
		public void LoadLazyCollections()
		{
			if (_lazyCollectionsLoaded)
			{
				return;
			}
			_lazyCollectionsLoaded = true;
			if (_attachments == null)
			{
				_attachments = new FileItem[0];
			}
			if (_fileVersionHistory == null)
			{
				_fileVersionHistory = new ItemFileVersion[0];
			}

			_roleAssignments = new RoleAssignmentCollection();

			if (ParentList != null && ParentList.Context != null)
			{
				ClientContextEx context = ParentList.Context;
				LoadLazyAttachments(context);
				LoadLazyFileVersionHistory(context);
				LoadLazyRoleAssignments(context);
			}
		}

		private void LoadLazyRoleAssignments(ClientContextEx context)
		{
			if (!HasUniqueRoleAssignments)
			{
				return;
			}

			Microsoft.SharePoint.Client.ListItem liveItem = null;
			lock (context)
			{
				liveItem = context.Web.Lists.GetById(ParentList.Id).GetItemById(Id);
			}

			_roleAssignments = new RoleAssignmentCollection(context, liveItem);
		}

		private void LoadLazyFileVersionHistory(ClientContextEx context)
		{
			if (File == null)
			{ 
				return;
			}

			List<ItemFileVersion> intermidiate = new List<ItemFileVersion>();
			string stepText = "Loading number of versions";

			try
			{
				Microsoft.SharePoint.Client.ListItem item = null;

				context.Execute(() =>
				{
					item = context.Web.Lists.GetById(ParentList.Id).GetItemById(Id);
					context.Load(item.File, f => f.Versions);
				});

				var versionsArray = item.File.Versions.ToArray();
				stepText = "Loading created by in batches";
				BatchContextQuery bq = new BatchContextQuery(context);
				for (int temp = 0; temp < versionsArray.Length; temp++)
				{
					var version = versionsArray[temp];
					bq.Add(() =>
					{
						context.Load(version,
						v => v.ID,
						v => v.Created,
						v => v.CheckInComment,
						v => v.VersionLabel,
						v => v.IsCurrentVersion);
						ExceptionHandlingScope scope = new ExceptionHandlingScope(context);
						using (scope.StartScope())
						{
							using (scope.StartTry())
							{
								context.Load(version.CreatedBy);
							}
							using (scope.StartFinally())
							{
							}
						}
					});
				}
				bq.ExecuteQuery();

				stepText = "Post processing versions";
				for(int i = 0; i < versionsArray.Length; i ++)
				{
					FileVersion v = versionsArray[i];
					FileItem fi = new FileItem(ParentList, context, FileLeafRef, FileRef, v.VersionLabel);
					fi.TimeCreated = v.Created;
					fi.TimeLastModified = v.Created;
					fi.IsLatestVersion = false;
					User user = context.Web.CurrentUser;
					if (v.IsObjectPropertyInstantiated("CreatedBy") == true && v.CreatedBy.IsPropertyAvailable("LoginName") == true)
					{
						user = v.CreatedBy;
					}
					else
					{
						// Sometimes FileVersion.CreateBy gets not availabel (no evident reason found). Then, the significant (but not absolutely exact) alternative is to take value of File.Author
						if (item.File.IsObjectPropertyInstantiated("Author") == true && item.File.Author.IsPropertyAvailable("LoginName") == true)
						{
							user = item.File.Author;
						}
					}

					ItemFileVersion ifv = new ItemFileVersion(fi, v.ID, user, v.CheckInComment, v.IsCurrentVersion);
					if (v.IsPropertyAvailable("Length") == true)
					{
						ifv.File.Size = v.Length;
					}

					intermidiate.Add(ifv);
				}
			}
			catch(Exception ex)
			{
				logger.Error("Error loading item's file history on step '" + stepText + "'");
				throw;
			}

			_fileVersionHistory = intermidiate.ToArray();
		}

		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			// Some properties are not serialized
			// Set to default value on deserialization to avoid null refarances during migration
			if (_attachments == null)
			{
				_attachments = new FileItem[0];
			}

			if (FieldValuesText == null)
			{
				FieldValuesText = new Dictionary<string, object>();
			}

			// Object field values are serialized also
			// So, they need to be casted to string on deserialization
			var keysArray = FieldValuesText.Keys.ToArray();
			foreach (string key in keysArray)
			{
				var val = FieldValuesText[key];
				if (val != null && val is FieldValue == false && val is string == false)
				{
					FieldValuesText[key] = val.ToString();
				}
			}
		}

		/// <summary>
		/// Logger for current class
		/// </summary>
		private static Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Holds collection of item's metaproperties.
		/// </summary>
		private TagPropertyCollection _metaPropertyHolder = new TagPropertyCollection();

		/// <summary>
		/// Indicates whether lazy collections, such as versions, were already loaded
		/// </summary>
		private bool _lazyCollectionsLoaded = false;

		/// <summary>
		/// Backing field for complex properties
		/// </summary>
		private RoleAssignmentCollection _roleAssignments = null;
		private FileItem[] _attachments;
		private IEnumerable<ItemFileVersion> _fileVersionHistory;

		/// <summary>
		/// Gets T value from meta property holder
		/// </summary>
		/// <typeparam name="T">The type of the value to get</typeparam>
		/// <param name="propertyName">Name of the property to get</param>
		/// <returns></returns>
		public T GetTagProperty<T>(string propertyName)
		{
			return (T)_metaPropertyHolder[propertyName];
		}

		/// <summary>
		/// Checks if meta property holder has a value with given key
		/// </summary>
		/// <param name="propertyName">A key</param>
		/// <returns></returns>
		public bool HasTagProperty(string propertyName)
		{
			return _metaPropertyHolder.ContainsKey(propertyName);
		}

		/// <summary>
		/// Sets value of the meta property possibly <b>overwriting</b> an existing value
		/// </summary>
		/// <typeparam name="T">Value's type</typeparam>
		/// <param name="propertyName">meta property name</param>
		/// <param name="value">Value to set</param>
		public void SetTagProperty<T>(string propertyName, T value)
		{
			if (HasTagProperty(propertyName))
			{
				_metaPropertyHolder[propertyName] = value;
			}
			else
			{
				_metaPropertyHolder.Add(propertyName, value);
			}
		}
	}
}
