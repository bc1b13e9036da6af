/*
 * Converts stored source field values into objects that the SharePoint client API can write to a
 * target list. There is one ToTargetListValue overload per value type, reached through each
 * value's own override. Simple values pass through unchanged. Users are resolved to target-site
 * ids. Lookups are remapped through item-id caches first, then searched by the display column's
 * internal name and, failing that, by column title. Failures are written to the optional log file,
 * and each missing user name is recorded once for UsersNotFound. All helpers share one cloned
 * target context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientContextEx = HarePoint.WorkflowMigrator.Common.ClaimsAuth.ClientContextEx;
using HarePoint.WorkflowManagement.Columns;
using HarePoint.WorkflowManagement.Lists;
using HarePoint.WorkflowManagement.Users;
using HarePoint.WorkflowMigrator.Common;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;

namespace HarePoint.WorkflowManagement.ListFieldValues
{
  internal class TargetSiteValueAdapter
  {
    /// <summary>
    /// Case-insensitive, so names that differ only in case are logged and reported only once.
    /// </summary>
    protected readonly HashSet<string> _usersNotFound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    protected readonly Lists.ListItem _sourceList;

    protected readonly ListRenameMappingDictionary _listRemapping;

    protected readonly UsersResolver _usersResolver;

    protected readonly LookupIdFinder _lookupIdFinder;

    protected readonly LogFile _logFile;

    protected readonly string _targetListTitle;

    protected readonly ItemIdCacheCollection _itemIdCaches;

    protected readonly ListAndFieldCached _targetSiteLists;
    
    /// <summary>
    /// Returns a copy of the set, in no defined order.
    /// </summary>
    public string[] UsersNotFound => _usersNotFound.ToArray();

    public TargetSiteValueAdapter(Lists.ListItem sourceList, List targetList, ListItemUploadOptions options)
    {
      // At the moment this adapter is created at Write stage (ListItemUploader.UploadItem),
      // that calls constructor of each property (adapter is a file-level property of upload action).
      // There is a chance that options.ClientContext is disposed at this moment,
      // so we need to clone it to avoid "An operation is not legal in the current state." exception
      var clonedContext = options.TargetSiteContext.Clone();
      _logFile = options.LogFile;
      _sourceList = sourceList;
      _usersResolver = new UsersResolver(clonedContext);
      _lookupIdFinder = new LookupIdFinder(clonedContext, _logFile);
      _targetSiteLists = new ListAndFieldCached(new SharePointSiteService(clonedContext));
      _listRemapping = options.ListRenameMapping;
      _itemIdCaches = options.ItemIdCaches;
      // Kept so that lookups pointing at the list itself can be searched in the target list.
      _targetListTitle = targetList.Title;
    }

    public object ToTargetListValue(DateTimeValue value, string fieldName)
    {
      if (value == null)
      {
        return null;
      }

      return value.Value;
    }

    public object ToTargetListValue(BoolValue value, string fieldName)
    {
      if (value == null)
      {
        return null;
      }

      return value.Value;
    }

    public object ToTargetListValue(IntValue value, string fieldName)
    {
      if (value == null)
      {
        return null;
      }

      return value.Value;
    }

    public object ToTargetListValue(DoubleValue value, string fieldName)
    {
      if (value == null)
      {
        return null;
      }

      return value.Value;
    }

    public string ToTargetListValue(StringValue value, string fieldName)
    {
      if (value == null)
      {
        return null;
      }

      return value.Value;
    }
    

    /// <summary>
    /// Each name is resolved separately and unresolved names are skipped; for example, three names
    /// with one missing yield an array of two values.
    /// </summary>
    public object ToTargetListValue(UserValue value, string fieldName)
    {
      if (value == null)
      {
        return null;
      }

      var result = new List<FieldUserValue>();
      UsersResolver.UserId resultUser;

      foreach (var userName in value.LookupValues)
      {
        if (this._usersResolver.TryGetUserId(userName, out resultUser))
        {
          var resultUserValue = FieldUserValue.FromUser(resultUser.AccountName);
          resultUserValue.LookupId = resultUser.Id;
          result.Add(resultUserValue);
        }
        else
        {
          if (!this._usersNotFound.Contains(userName))
          {
            this._usersNotFound.Add(userName);
            this.WriteLogError("Could not find user '{0}' on the target site.", userName);
          }
        }
      }

      // An array is returned only for two or more users, a single match is returned alone, and no
      // match gives null rather than an empty array.
      if (result.Count > 1)
      {
        return result.ToArray();
      }

      if (result.Count == 1)
      {
        return result[0];
      }

      return null;
    }

    public object ToTargetListValue(UrlValue value, string fieldName)
    {
      if (value == null)
      {
        return null;
      }

      return new FieldUrlValue() { Url = value.Url, Description = value.Description };
    }

    public object ToTargetListValue(LookupValue value, string fieldName)
    {
      if (value == null || value.Value == null)
      {
        return null;
      }

      // The lookup target list and display column come from the source list's column metadata; a
      // missing column, missing settings or a lookup to the same list yields null.
      var column = _sourceList.Columns.GetByName(fieldName);
      
      if (column == null ||
        string.IsNullOrEmpty(column.LookupListDisplayColumnInternalName) ||
        string.IsNullOrEmpty(column.LookupList) ||
        column.LookupList == ColumnItem.LookupListSelf)
      {
        return null;
      }

      var result = new List<FieldLookupValue>();

      // Texts and ids are paired by position; when LookupId is null or shorter than Value, the id
      // passed on for that text is -1.
      for (var i = 0; i < value.Value.Length; ++i)
      {
        var lookupValue = value.Value[i];
        var lookupId = -1;

        if (value.LookupId != null && value.LookupId.Length > i)
        {
          lookupId = value.LookupId[i];
        }

        var lookupFieldValue = this.GetLookupValue(column, lookupValue, lookupId);
        if (lookupFieldValue != null)
        {
          result.Add(lookupFieldValue);
        }
      }

      if (result.Count > 1)
      {
        return result.ToArray();
      }

      if (result.Count == 1)
      {
        return result[0];
      }

      return null;
    }

    /// <summary>
    /// Tries three sources in order: the item-id cache for the lookup list, then the finder using
    /// the display column's internal name, then the finder using a same-titled column on the
    /// target. The first hit wins; if all miss, the failure is logged and null is returned.
    /// </summary>
    public FieldLookupValue GetLookupValue(ColumnItem column, string lookupValue, int lookupId)
    {
      // An empty lookup text is logged and skipped without searching.
      if (string.IsNullOrEmpty(lookupValue))
      {
        WriteLogError("Item lookup failed, list={0}, column={1}, id={2}, lookupValue=null", column.LookupList, column.LookupListDisplayColumnInternalName, lookupId);
        return null;
      }

      var lookupList = column.LookupList;

      if (lookupList == ColumnItem.LookupListSelf)
      {
        lookupList = this._targetListTitle;
      }

      // The cache is keyed by column.LookupList rather than the adjusted lookupList, and it maps a
      // source item id to a target item id, for example source 7 to target 42.
      if (this.TryGetItemIdCache(column.LookupList, out var cache) && cache.TryGetValue(lookupId, out var targetId))
      {
        return new FieldLookupValue
        {
          LookupId = targetId
        };
      }

      var fieldInternalName = column.LookupListDisplayColumnInternalName;
      var resultId = this.GetIdByInternalName(lookupValue, lookupId, lookupList, fieldInternalName);

      // Try to find by title in case of various internal names
      if (resultId == LookupIdFinder.ItemNotFound && !string.IsNullOrWhiteSpace(column.LookupListDisplayColumnTitle) && _targetSiteLists.ContainsList(lookupList))
      {
        resultId = this.GetIdByTitle(lookupValue, lookupId, lookupList, fieldInternalName, column.LookupListDisplayColumnTitle);
      }

      if (resultId != LookupIdFinder.ItemNotFound)
      {
        return new FieldLookupValue() { LookupId = resultId };
      }

      WriteLogError($"Item lookup failed, list={column.LookupList}, columnInternalName={column.LookupListDisplayColumnInternalName}, columnTitle={column.LookupListDisplayColumnTitle}, id={lookupId}, value={lookupValue}");

      return null;
    }

    /// <summary>
    /// Looks for exactly one field on the target list whose Title matches displayName, ignoring
    /// case. If there is no such field, more than one, or a match with the internal name already
    /// tried, ItemNotFound is returned without a second search.
    /// </summary>
    private int GetIdByTitle(string lookupValue, int lookupId, string lookupList, string fieldInternalName, string displayName)
    {
      var result = LookupIdFinder.ItemNotFound;

      // The caller checks ContainsList before calling, so the list is expected to exist here.
      var list = _targetSiteLists.GetListByTitle(lookupList);
      var fields = _targetSiteLists.GetFieldsByListId(list.Id).Where(c => c.Title.Equals(displayName, StringComparison.OrdinalIgnoreCase));

      if (fields.Count() == 1)
      {
        var field = fields.First();
        if (!string.Equals(fieldInternalName, field.InternalName))
        {
          result = this.GetIdByInternalName(lookupValue, lookupId, lookupList, field.InternalName);
        }
      }

      return result;
    }

    private int GetIdByInternalName(string lookupValue, int lookupId, string lookupList, string fieldInternalName)
    {
      int result =
        this._lookupIdFinder.GetLookupItemId(lookupList, fieldInternalName, lookupValue, lookupId);

      return result;
    }

    /// <summary>
    /// When the list has no cache, this returns false and cache is left at its default.
    /// </summary>
    protected bool TryGetItemIdCache(string listName, out IItemIdCache cache)
    {
      if (this._itemIdCaches.TryGetValue(listName, out cache))
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Both overloads do nothing when the options supplied no log file.
    /// </summary>
    public void WriteLogError(string format, params object[] args)
    {
      if (this._logFile != null)
      {
        this._logFile.Write(LogLevel.Error, format, args);
      }
    }

    public void WriteLogError(string msg)
    {
      if (this._logFile != null)
      {
        this._logFile.Write(LogLevel.Error, msg);
      }
    }
  }
}
