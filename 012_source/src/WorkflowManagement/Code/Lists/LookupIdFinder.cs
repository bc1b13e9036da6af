/*
 * Resolves a lookup value to the ID of the matching item in a named list on the target site and
 * remembers the answers. GetLookupItemId checks a cache kept per list and field pair, and on a
 * miss calls FindItemId, which runs one CAML query and returns the first matching item's ID or
 * ItemNotFound. Lists found to be missing are recorded in a shared set, so later lookups against
 * them return ItemNotFound without a server call. Errors are written to the optional log file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.Lists
{
	public class LookupIdFinder
	{

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="targetSiteContext">target site</param>
		/// <param name="logFile">optional</param>
		public LookupIdFinder(ClientContextEx targetSiteContext, LogFile logFile)
		{
			_context = targetSiteContext;
			_logFile = logFile;
		}

		public bool IgnoreIfNoLookupList { get; set; } = true;

		public static readonly int ItemNotFound = -1;

		public int GetLookupItemId(string listName, string fieldName, string lookupValue, int lookupId)
		{
			var cache = GetFromCache(listName, fieldName);
			// Lookup values are compared within the cache for one list and field pair, which
			// GetFromCache finds or creates.
			if (cache.TryGetValue(lookupValue, out int itemId ))
			{
				return itemId;
			}
			try
			{
				itemId = FindItemId(listName, fieldName, lookupValue, lookupId);
				// ItemNotFound results are cached as well, so a value that failed once is not
				// queried again for the same list and field.
				cache.Add(lookupValue, itemId);
				return itemId;
			}
			catch (ServerException ex)
			{
				WriteLogError($"Error getting lookup item id. List={listName}, field={fieldName}, code={ex.ServerErrorCode}, message={ex.Message}");
				// Only server errors that FindItemId does not handle reach here; they are logged
				// with the list and field and then rethrown.
				throw;
			}
		}

		private int FindItemId(string listName, string fieldName, string lookupValue, int lookupId)
		{
			if ( ListNotExist(listName))
			{
				return ItemNotFound;
			}
			StringBuilder query = new StringBuilder();
			query.Append("<View Scope=\"RecursiveAll\">");
			query.Append("<Query><Where>");
			// The field name is XML-escaped. Any "]]>" in the value is split across two CDATA
			// sections so it cannot end the section early; for example "a]]>b" becomes
			// "a]]]]><![CDATA[>b", which still reads back as "a]]>b".
			query.AppendFormat("<Eq><FieldRef Name='{0}' /><Value Type='Text'><![CDATA[{1}]]></Value></Eq>", System.Security.SecurityElement.Escape(fieldName), lookupValue?.Replace("]]>", "]]]]><![CDATA[>"));
			query.Append("</Where></Query>");
			query.Append("<ViewFields><FieldRef Name='ID' /></ViewFields>");
			// At most two rows are requested, and only the ID column is returned; the first row
			// wins.
			query.AppendFormat("<RowLimit Paged=\"TRUE\">{0}</RowLimit></View>", 2);
			var camlQuery = new CamlQuery
			{
				ViewXml = query.ToString()
			};
			Microsoft.SharePoint.Client.ListItemCollection coll = null;
			try
			{
				// coll is assigned inside the lambda and is read only after Execute returns.
				_context.Execute(() =>
				{
					var parentList = _context.Web.Lists.GetByTitle(listName);

					parentList.Fields.GetByInternalNameOrTitle(fieldName);

					coll = parentList.GetItems(camlQuery);

					_context.Load(coll);
				});

				if (coll.AreItemsAvailable && coll.ToArray().Any())
				{
					return coll.ToArray().First().Id;
				}
			}
			catch (ServerException ex) when (ex.ServerErrorCode == -2147024894)
			{
				WriteLogError("The target lookup list '" + listName + "' doesn't exist on the target site.");
				RememberListNotExist(listName);
			}
			catch (ServerException ex) when (ex.ServerErrorCode == -2147024809)
			{
				WriteLogError("The target lookup column '" + fieldName + "' doesn't exist on the target list '" + listName + "'.");
			}
			catch (ServerException ex) when (ex.ServerErrorCode == -1 && ex.Message.Contains("does not exist"))
			{
				WriteLogError(ex.Message);
				if ( ex.Message.Contains(listName))
				{
					RememberListNotExist(listName);
				}
			}
			// Every path that does not return an ID ends here, whether no row matched or a handled
			// error occurred.
			WriteLogError($"Item lookup failed, list={listName}, column={fieldName}, id={lookupId}, lookupValue={lookupValue}");
			return ItemNotFound;
		}

		/// <summary>
		/// Cache the list, so I can skip it next time
		/// </summary>
		/// <param name="listName"></param>
		private void RememberListNotExist(string listName)
		{
			if ( !_notExistingLists.Contains(listName))
			{
				_notExistingLists.Add(listName);
			}
		}

		/// <summary>
		/// Check the cache if list does not exist
		/// </summary>
		/// <param name="listName"></param>
		/// <returns></returns>
		private bool ListNotExist(string listName)
		{
			return _notExistingLists.Contains(listName);
		}



		class Cache : QueuedCache<string, int>
		{
			public Cache() : base(10000, StringComparer.OrdinalIgnoreCase)
			{
			}
		}

		class CacheItem
		{
			public CacheItem(string listName, string fieldName)
			{
				ListName = listName;
				FieldName = fieldName;
				Cache = new Cache();
			}
			public Cache Cache { get; private set; }

			public string FieldName { get; private set; }

			public string ListName { get; private set; }
		}

		readonly List<CacheItem> _cache = new List<CacheItem>();

		readonly HashSet<string> _notExistingLists = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		readonly ClientContextEx _context;
		readonly LogFile _logFile;

		/// <summary>
		/// Scans the list linearly, comparing list and field names without regard to case, and adds
		/// a new empty cache on a miss.
		/// </summary>
		Cache GetFromCache(string listName, string fieldName)
		{
			var res = _cache.FirstOrDefault(c =>
			   c.ListName.Equals(listName, StringComparison.OrdinalIgnoreCase) &&
			   c.FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
			if (res == null)
			{
				res = new CacheItem(listName, fieldName);
				_cache.Add(res);
			}
			return res.Cache;
		}


		/// <summary>
		/// Both overloads do nothing when no log file was given.
		/// </summary>
		public void WriteLogError(string format, params object[] args)
		{
			if (_logFile != null)
			{
				_logFile.Write(LogLevel.Error, format, args);
			}
		}
		public void WriteLogError(string msg)
		{
			if (_logFile != null)
			{
				_logFile.Write(LogLevel.Error, msg);
			}
		}


	}
}
