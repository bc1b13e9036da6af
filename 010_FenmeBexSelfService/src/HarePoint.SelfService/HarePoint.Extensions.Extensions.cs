using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Text;

namespace HarePoint.Extensions
{
  /// <summary>
  /// Provides basic extension methods used in HarePoint SharePoint Solution.
  /// </summary>
  public static class Extensions
  {

    /// <summary>
    /// Determines whether collection contains item with specified field and value.
    /// </summary>
    /// <param name="items">List item collection to check.</param>
    /// <param name="fieldId">ID of field to compare.</param>
    /// <param name="value">Value of field to compare.</param>
    /// <returns>true if collection conatins item false otherwise.</returns>
    public static bool Contains(this SPListItemCollection items, Guid fieldId, string value)
    {
      return items.Cast<SPListItem>().Where(item => ((string)item[fieldId]) == value).Any();
    }

    /// <summary>
    /// Determines whether collection contains feature with specified DefinitionID.
    /// </summary>
    /// <param name="features" />
    /// <param name="featureId">DefinitionID of feature.</param>
    /// <returns>true if collection conatins feature with specidied DefinitionID.</returns>
    public static bool Contains(this SPFeatureCollection features, Guid featureId)
    {
      return features.Cast<SPFeature>().Any(feature => feature.DefinitionId == featureId);
    }

    /// <summary>
    /// Determines whether SPFolder contanins file with specified name.
    /// </summary>
    /// <param name="name" />
    /// <returns>true if collection conatins file with specidied name.</returns>
    public static bool ContainsFile(this SPFolder folder, string name)
    {
      return folder.Files.Cast<SPFile>().Any(file => file.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Deletes all files in SPFolder older than specified period.
    /// </summary>
    /// <param name="folder" />
    /// <param name="olderThan">Old-time span limit.</param>
    public static void DeleteOldFiles(this SPFolder folder, TimeSpan olderThan)
    {
      var toDelete = folder.Files.Cast<SPFile>().Where(file => DateTime.Now.Subtract(file.TimeCreated) >= olderThan).Select(file => file.Name).ToList();
      foreach (string file in toDelete)
      {
        folder.Files[file].Delete();
      }
    }

    /// <summary>
    /// Ensures that SPFolder has subfolder with specified name. If specified subfolder does not exist it will be created.
    /// </summary>
    /// <param name="parentFolder" />
    /// <param name="subfolderName">Name of subfolder.</param>
    /// <returns>Found or created SPFolder.</returns>
    public static SPFolder EnsureSubfolder(this SPFolder parentFolder, string subfolderName)
    {
      SPFolder result = null;
      try
      {
        result = parentFolder.SubFolders[subfolderName];
      }
      catch (ArgumentException)
      { }
      if (result == null || !result.Exists)
      {
        result = parentFolder.SubFolders.Add(subfolderName);
      }
      return result;
    }

    /// <summary>
    /// Infinitely generates members of given series.
    /// </summary>
    /// <typeparam name="T">Series member type.</typeparam>
    /// <param name="f">Recursive function.</param>
    /// <param name="seed">First member of series.</param>
    /// <returns>Infinite path of given type.</returns>
    public static IEnumerable<T> Expand<T>(this Func<T, T> f, T seed)
    {
      while (true)
      {
        yield return seed;
        seed = f(seed);
      }
    }

    /// <summary>
    /// Ensures specified SPUser.
    /// </summary>
    /// <param name="web">SPWeb used to request user</param>
    /// <param name="logonName" />
    /// <returns>SPUser</returns>
    public static SPUser SafeEnsureUser(this SPWeb web, string logonName)
    {
      SPUser user = null;
      SPSecurity.RunWithElevatedPrivileges(delegate
      {
        using (SPSite siteColl = new SPSite(web.Site.ID))
        using (SPWeb theWeb = siteColl.OpenWeb(web.ID))
        {
          theWeb.AllowUnsafeUpdates = true;
          try
          {
            user = theWeb.EnsureUser(logonName);
          }
          catch (SPException)
          {
          }
        }
      });
      return user;
    }

    /// <summary>
    /// Gets an Group object by its ID. Does not throw exceptions.
    /// </summary>
    /// <param name="groups">SPGroupCollection to search for group</param>
    /// <param name="id" />
    /// <returns>SPGroup or null if collection doesn't contain group with specifed ID.</returns>
    public static SPGroup TryGetByID(this SPGroupCollection groups, int id)
    {
      try
      {
        return groups.GetByID(id);
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Gets an Group object by its name. Returns null if group not found.
    /// </summary>
    /// <param name="groups">SPGroupCollection to search for group</param>
    /// <param name="name">Name of group.</param>
    /// <returns>SPGroup or null if collection doesn't contain group with specifed name.</returns>
    public static SPGroup TryGetByName(this SPGroupCollection groups, string name)
    {
      try
      {
        return groups[name];
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Ensures registration of client script block.
    /// </summary>
    /// <param name="csm">ClientScriptManager used to register script</param>
    /// <param name="key">Key of registered script block.</param>
    /// <param name="script">Script to register.</param>
    public static void EnsureClientScriptBlockIsRegistered(this ClientScriptManager csm, string key, string script)
    {
      EnsureClientScriptBlockIsRegistered(csm, typeof(Page), key, script, false);
    }

    /// <summary>
    /// Ensures registration of client script block.
    /// </summary>
    /// <param name="csm">ClientScriptManager used to register script</param>
    /// <param name="key">Key of registered script block.</param>
    /// <param name="script">Script to register.</param>
    /// <param name="addScriptTags">true to add tags to script, otherwise false.</param>
    public static void EnsureClientScriptBlockIsRegistered(this ClientScriptManager csm, string key, string script, bool addScriptTags)
    {
      EnsureClientScriptBlockIsRegistered(csm, typeof(Page), key, script, addScriptTags);
    }

    /// <summary>
    /// Ensures registration of client script block with type specified explicitly.
    /// </summary>
    /// <param name="csm">ClientScriptManager used to register script</param>
    /// <param name="type">Type which is use to identify registered script block.</param>
    /// <param name="key">Key of registered script block.</param>
    /// <param name="script">Script to register.</param>
    public static void EnsureClientScriptBlockIsRegistered(this ClientScriptManager csm, Type type, string key, string script)
    {
      EnsureClientScriptBlockIsRegistered(csm, type, key, script, false);
    }

    /// <summary>
    /// Ensures registration of client script block with type specified explicitly.
    /// </summary>
    /// <param name="csm">ClientScriptManager used to register script</param>
    /// <param name="type">Type which is use to identify registered script block.</param>
    /// <param name="key">Key of registered script block.</param>
    /// <param name="script">Script to register.</param>
    /// <param name="addScriptTags">true to add tags to script, otherwise false.</param>
    public static void EnsureClientScriptBlockIsRegistered(this ClientScriptManager csm, Type type, string key, string script, bool addScriptTags)
    {
      if (!csm.IsClientScriptBlockRegistered(type, key))
      {
        csm.RegisterClientScriptBlock(type, key, script, addScriptTags);
      }
    }

    /// <summary>
    /// Ensures registration of client script include.
    /// </summary>
    /// <param name="csm">ClientScriptManager used to register script</param>
    /// <param name="key">Key of registered script block.</param>
    /// <param name="url">URL of file to include</param>
    public static void EnsureClientScriptIncludeIsRegistered(this ClientScriptManager csm, string key, string url)
    {
      if (!csm.IsClientScriptIncludeRegistered(key))
      {
        csm.RegisterClientScriptInclude(key, url);
      }
    }

    /// <summary>
    /// Ensures registration of client script include with type specified explicitly.
    /// </summary>
    /// <param name="csm">ClientScriptManager used to register script</param>
    /// <param name="type">Type which is use to identify registered script block.</param>
    /// <param name="key">Key of registered script block.</param>
    /// <param name="url">URL of file to include</param>
    public static void EnsureClientScriptIncludeIsRegistered(this ClientScriptManager csm, Type type, string key, string url)
    {
      if (!csm.IsClientScriptIncludeRegistered(type, key))
      {
        csm.RegisterClientScriptInclude(type, key, url);
      }
    }

    /// <summary>
    /// Ensures registration of startup script block.
    /// </summary>
    /// <param name="csm">ClientScriptManager used to register script</param>
    /// <param name="key">Key of registered script block.</param>
    /// <param name="script">Script to register.</param>
    public static void EnsureStartupScriptIsRegistered(this ClientScriptManager csm, string key, string script)
    {
      EnsureStartupScriptIsRegistered(csm, typeof(Page), key, script, false);
    }

    /// <summary>
    /// Ensures registration of startup script block.
    /// </summary>
    /// <param name="csm">ClientScriptManager used to register script</param>
    /// <param name="key">Key of registered script block.</param>
    /// <param name="script">Script to register.</param>
    /// <param name="addScriptTags">true to add tags to script, otherwise false.</param>
    public static void EnsureStartupScriptIsRegistered(this ClientScriptManager csm, string key, string script, bool addScriptTags)
    {
      EnsureStartupScriptIsRegistered(csm, typeof(Page), key, script, addScriptTags);
    }

    /// <summary>
    /// Ensures registration of startup script block with type specified explicitly.
    /// </summary>
    /// <param name="csm">ClientScriptManager used to register script</param>
    /// <param name="type">Type which is use to identify registered script block.</param>
    /// <param name="key">Key of registered script block.</param>
    /// <param name="script">Script to register.</param>            
    public static void EnsureStartupScriptIsRegistered(this ClientScriptManager csm, Type type, string key, string script)
    {
      EnsureStartupScriptIsRegistered(csm, type, key, script, false);
    }

    /// <summary>
    /// Ensures registration of startup script block with type specified explicitly.
    /// </summary>
    /// <param name="csm">ClientScriptManager used to register script</param>
    /// <param name="type">Type which is use to identify registered script block.</param>
    /// <param name="key">Key of registered script block.</param>
    /// <param name="script">Script to register.</param>
    /// <param name="addScriptTags">true to add tags to script, otherwise false.</param>
    public static void EnsureStartupScriptIsRegistered(this ClientScriptManager csm, Type type, string key, string script, bool addScriptTags)
    {
      if (!csm.IsStartupScriptRegistered(type, key))
      {
        csm.RegisterStartupScript(type, key, script, addScriptTags);
      }
    }

    /// <summary>
    /// Determines whether PickerEntity is Exchange distribution list.
    /// </summary>
    /// <param name="entity" />
    /// <returns>true if PickerEntity is Exchange distribution list, otherwise false.</returns>
    public static bool IsDistributionList(this PickerEntity entity)
    {
      return entity.EntityData.Contains("PrincipalType") && string.Equals(entity.EntityData["PrincipalType"].ToString(), "DistributionList", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Determines whether PickerEntity Active Security group.
    /// </summary>
    /// <param name="entity" />
    /// <returns>true if PickerEntity is Active Directory security group, otherwise false.</returns>
    public static bool IsSecurityGroup(this PickerEntity entity)
    {
      return entity.EntityData.Contains("PrincipalType") && string.Equals(entity.EntityData["PrincipalType"].ToString(), "SecurityGroup", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gets SPPrincipal login name.
    /// </summary>
    /// <param name="principal" />
    /// <returns>Login name.</returns>
    public static string GetLoginName(this SPPrincipal principal)
    {
      return principal.Name;
    }

    /// <summary>
    /// Gets SPList by its title or null if list does not exist.
    /// </summary>
    /// <param name="lists" />
    /// <param name="title">Title of list.</param>
    /// <returns>Sp&lt;see cref="Microsoft.SharePoint.SPList"/&gt; or null if list does not exist.</returns>
    public static SPList TryGetList(this SPListCollection lists, string title)
    {
      try
      {
        return lists[title];
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Gets Sp&lt;see cref="Microsoft.SharePoint.SPField" /&gt; by its static name or null if field does not exist.
    /// </summary>
    /// <param name="fields" />
    /// <param name="staticName">Static name of field.</param>
    /// <returns>Sp&lt;see cref="Microsoft.SharePoint.SPField" /&gt; or null if field with specifed static name does not exist.</returns>
    public static SPField TryGetFieldByStaticName(this SPFieldCollection fields, string staticName)
    {
      return fields.Cast<SPField>().FirstOrDefault(field => string.Equals(field.StaticName, staticName, StringComparison.InvariantCulture));
    }

    /// <summary>
    /// Gets an SPListItemCollection object in the items of a one or more folders.
    /// </summary>
    /// <param name="list" />
    /// <param name="fields">A list of fields to retrieve.</param>
    public static SPListItemCollection GetItems(this SPList list, params string[] fields)
    {
      if (fields == null)
        throw new ArgumentNullException("fields");

      var viewFields = new StringBuilder();
      foreach (string str in fields.Where(str => !string.IsNullOrEmpty(str)))
      {
        viewFields.AppendFormat("<FieldRef Name=\"{0}\"/>", str);
      }
      var query = new SPQuery { ViewAttributes = "Scope=\"Recursive\"", ViewFields = viewFields.ToString() };
      return list.GetItems(query);
    }

    public static IEnumerable<TResult> Zip<TFirst, TSecond, TResult>(IEnumerable<TFirst> first, IEnumerable<TSecond> second, Func<TFirst, TSecond, TResult> f)
    {
      if (second != null)
      {
        var it = first.GetEnumerator();
        var jt = second.GetEnumerator();
        while (it.MoveNext() && jt.MoveNext())
        {
          yield return f(it.Current, jt.Current);
        }
      }
    }
  }
}
