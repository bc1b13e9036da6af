/*
 * Sets up and tears down the self-service data that lives on the root web of the site collection
 * that is this feature's parent. On activation it reads the stored settings and the root web
 * property bag, and from them decides whether to carry stored properties and tabs forward or to
 * rebuild them from defaults. It then recreates the property, tab and available-property lists,
 * makes sure the log list exists, stamps the current version, and schedules the hourly log job.
 * The property list must be created before the tab list, because the tab list finds it by title
 * and builds a lookup field pointing at it. On deactivation it removes the menu icon feature and
 * the web part files, and deletes the lists only when the property bag asks for data removal.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using HarePoint.Diagnostics;
using HarePoint.Extensions;
using HarePoint.SelfService.PropertyFactories;
using HarePoint.SelfService.PropertyTypes;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using List = Microsoft.SharePoint.SPList;
using Reflection = System.Reflection;

namespace HarePoint.SelfService.Features
{
  using Web = Microsoft.SharePoint.SPWeb;
  [SuppressMessage("Microsoft.Security", "CA2113:SecureLateBindingMethods", Justification = "Assembly name is provided by solution.")]
  [Guid("c863b9b3-dfd8-4cbe-a23c-6c62801a5962")]
  public class FeatureEventReceiver : SPFeatureReceiver
  {
    /// <summary>
    /// AllowUnsafeUpdates is raised for the duration of the list and property writes and then set
    /// back to its earlier value after rootWeb.Update.
    /// </summary>
    public override void FeatureActivated(SPFeatureReceiverProperties properties)
    {
      SPSite site = properties.Feature.Parent as SPSite;
      Web rootWeb = site.RootWeb;
      bool originUnsafeState = rootWeb.AllowUnsafeUpdates;
      rootWeb.AllowUnsafeUpdates = true;

      AppSettings settings;
      Version version;
      bool versionIsHigher;
      try
      {
        settings = AppSettings.Restore(site.Url);
        version = new Version(settings.Version);
        versionIsHigher = Constants.Version.CompareTo(version) == 1;
      }
      catch (Exception ex)
      {
        using (LogOS log = Globals.CreateLogWriter())
          log.WriteError(string.Format(CultureInfo.InvariantCulture, "{0} Can't restore settings of product.", site.Url), ex);
        // When the stored settings cannot be read, fresh settings are used and versionIsHigher
        // stays false. Unless the installer asked for "Change", this leads to the default rebuild
        // below.
        settings = new AppSettings(site);
        version = new Version(settings.Version);
        versionIsHigher = false;
      }
      string installerOperation = "";
      // The installer leaves its requested action in the root web property bag. Only the exact
      // value "Change" alters the branch taken below.
      if (rootWeb.Properties.ContainsKey("harepoint_installer_action_HSS"))
      {
        installerOperation = rootWeb.Properties["harepoint_installer_action_HSS"];
        using (LogOS log = Globals.CreateLogWriter())
          log.Write(string.Format("Perforning following installer operation: {0}", installerOperation), EventLogEntryType.Information);
      }
      if (versionIsHigher)
      {
        // Only an upgrade resets the installation time. The "Change" branch keeps the stored time,
        // and the rebuild branch copies the old time into its new settings.
        settings.LicenseInfo.InstallationTime = DateTime.Now;
        // Stored properties are read against the previously stored version. An empty result falls
        // back to the common properties of every group, flattened into one collection.
        PropertyCollection propertyCollection = PropertyCollection.RestorePropertyCollection(site.Url, version);
        if (propertyCollection.Count == 0)
          propertyCollection = new PropertyCollection(PropertyFactory.GetCommonProperties(rootWeb.Language).Values.SelectMany(pc => pc));
        // Tabs are restored against the property collection just chosen, so they can refer to
        // those properties. If none come back, the default tabs for the web language are used.
        TabCollection tabs = TabCollection.RestoreTabCollection(site.Url, propertyCollection);
        if (tabs.Count == 0)
          tabs = Globals.DefaultTabs(rootWeb.Language);
        CreatePropertyList(rootWeb, propertyCollection);
        CreateTabList(rootWeb, tabs);
      }
      else if (installerOperation == "Change")
      {
        PropertyCollection propertyCollection = PropertyCollection.RestorePropertyCollection(site.Url, version);
        if (propertyCollection.Count == 0)
          propertyCollection = new PropertyCollection(PropertyFactory.GetCommonProperties(rootWeb.Language).Values.SelectMany(pc => pc));
        TabCollection tabs = TabCollection.RestoreTabCollection(site.Url, propertyCollection);
        if (tabs.Count == 0)
          tabs = Globals.DefaultTabs(rootWeb.Language);
        CreatePropertyList(rootWeb, propertyCollection);
        CreateTabList(rootWeb, tabs);
      }
      else
      {
        // The settings are replaced with fresh defaults, but the earlier installation time is
        // carried over before the old settings object is dropped.
        DateTime installationTime = settings.LicenseInfo.InstallationTime;
        settings = new AppSettings(site);
        settings.LicenseInfo.InstallationTime = installationTime;
        CreatePropertyList(rootWeb, new PropertyCollection(PropertyFactory.GetCommonProperties(rootWeb.Language).Values.SelectMany(pc => pc)));
        CreateTabList(rootWeb, Globals.DefaultTabs(rootWeb.Language));
      }
      // Stamping the current version makes the next activation compare equal and skip the upgrade
      // branch, unless the installer asks for "Change".
      settings.Version = Constants.Version.ToString();
      settings.Update(site);
      // The available property list is always dropped and recreated empty. The log list, in
      // contrast, is kept if it already exists.
      CreateAvailablePropertyList(rootWeb);
      EnsureLogList(rootWeb);
      rootWeb.Update();
      rootWeb.AllowUnsafeUpdates = originUnsafeState;
      // The job is ensured after the web is saved and its unsafe-update flag restored. Failures
      // inside EnsureJobs are only logged, so they do not stop activation.
      EnsureJobs(site.WebApplication);
      using (LogOS log = Globals.CreateLogWriter())
        log.WriteInformation(string.Format(CultureInfo.InvariantCulture, "{0} Feature {1} has been activated. Version {2}", site.Url, properties.Definition.DisplayName, Constants.Version));
    }

    public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
    {
      SPSite site = properties.Feature.Parent as SPSite;
      using (LogOS log = Globals.CreateLogWriter())
      {
        // A failure to remove the menu icon feature is logged and deactivation carries on.
        try
        {
          if (site.Features.Contains(Constants.MenuIconFeatureId))
            site.Features.Remove(Constants.MenuIconFeatureId);
        }
        catch (Exception ex)
        {
          log.WriteError(string.Format(CultureInfo.InvariantCulture, "{0} Can't deactivate menu icon feature.", site.Url), ex);
        }
        List webPartGallery = site.GetCatalog(SPListTemplateType.WebPartCatalog);
        if (webPartGallery != null)
        {
          // Every gallery item whose name contains the web part's name has its file deleted.
          foreach (SPFile file in webPartGallery.Items.Cast<SPListItem>().Where(webPart => webPart.Name.Contains("HarePointSelfServiceWebPart")).Select(webPart => webPart.File))
            file.Delete();
        }
        else
          log.WriteError(string.Format(CultureInfo.InvariantCulture, "{0} Can't get web part gallery to remove web part.", site.Url));

        Web rootWeb = site.RootWeb;
        // Lists are deleted only when the property bag value is exactly "remove". Otherwise they
        // stay in place for a later activation to restore from.
        if (rootWeb.Properties.ContainsKey("harepoint_installer_removedata_HSS") && rootWeb.Properties["harepoint_installer_removedata_HSS"] == "remove")
        {
          RemoveList(rootWeb, "HarePoint Active Directory Self Service Log List");
          RemoveList(rootWeb, "HarePoint Active Directory Self Service Tab List");
          RemoveList(rootWeb, "HarePoint Active Directory Self Service Property List");
          log.WriteInformation(string.Format(CultureInfo.InvariantCulture, "{0} Solution data has been removed.", site.Url));
        }
        log.WriteInformation(string.Format(CultureInfo.InvariantCulture, "{0} Feature {1} has been deactivated. Version {2}", site.Url, properties.Definition.DisplayName, Constants.Version));
      }
    }

    public override void FeatureInstalled(SPFeatureReceiverProperties properties)
    {}

    public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
    {}

    /// <summary>
    /// Creates the available property list only when no list with that title exists.
    /// CreateAvailablePropertyList, by contrast, always deletes and recreates it.
    /// </summary>
    private void EnsureAvailablePropertyList(Web spWeb)
    {
      List availableList = spWeb.Lists.TryGetList("HarePoint Active Directory Self Service Available Property List");
      if (availableList == null)
        CreateAvailablePropertyList(spWeb);
    }

    /// <summary>
    /// An existing log list keeps its items. All of its event receivers are deleted and re-added so
    /// that they are bound to the current assembly full name, which includes its version.
    /// </summary>
    private void EnsureLogList(Web spWeb)
    {
      List logList = spWeb.Lists.TryGetList("HarePoint Active Directory Self Service Log List");
      if (logList == null)
        CreateLogList(spWeb);
      else
      {
        RemoveListReceivers(logList);
        AddLogListReceivers(logList);
      }
    }

    /// <summary>
    /// Any existing property list is deleted first, so the list always ends up holding exactly the
    /// given properties, one serialized item each. Errors are logged and rethrown, which makes
    /// activation fail.
    /// </summary>
    private static void CreatePropertyList(Web spWeb, System.Collections.Generic.IEnumerable<Property> properties)
    {
      try
      {
        RemoveList(spWeb, "HarePoint Active Directory Self Service Property List");
        var listTemplate = spWeb.ListTemplates["HarePointSelfService - PropertyList Definition"];
        var id = spWeb.Lists.Add("HarePoint Active Directory Self Service Property List", "", listTemplate);
        var propertyList = spWeb.Lists[id];
        var items = propertyList.Items;
        foreach (Property currentProperty in properties)
        {
          var item = items.Add();
          PropertyFactory.SerializeProperty(currentProperty, item);
          item.Update();
        }
        // AllowDeletion is switched off to lock the list. RemoveList turns it back on before
        // deleting.
        propertyList.AllowDeletion = false;
        var titleField = propertyList.Fields.GetFieldByInternalName("Title");
        // Only the display title of the Title column changes, to the localized "DisplayName"
        // string. Its internal name stays "Title", and CreateTabList relies on that.
        titleField.Title = Globals.GetLocalizedString("DisplayName", spWeb.Language);
        titleField.Update();
        propertyList.Update();
        AddPropertyListReceivers(propertyList);
      }
      catch (Exception ex)
      {
        using (LogOS log = Globals.CreateLogWriter())
          log.WriteError(string.Format(CultureInfo.InvariantCulture, "{0} Can't create property list.", spWeb.Url), ex);
        throw;
      }
    }

    /// <summary>
    /// Item updates and deletions go to PropertyItemReceiver, and column additions, deletions and
    /// changes go to ListReceiver. Each receiver is bound to the executing assembly full name.
    /// </summary>
    private static void AddPropertyListReceivers(List propertyList)
    {
      try
      {
        string assemblyName = Reflection.Assembly.GetExecutingAssembly().FullName;
        propertyList.EventReceivers.Add(SPEventReceiverType.ItemUpdated, assemblyName, "HarePoint.SelfService.PropertyItemReceiver");
        propertyList.EventReceivers.Add(SPEventReceiverType.ItemDeleted, assemblyName, "HarePoint.SelfService.PropertyItemReceiver");
        propertyList.EventReceivers.Add(SPEventReceiverType.FieldAdding, assemblyName, "HarePoint.SelfService.ListReceiver");
        propertyList.EventReceivers.Add(SPEventReceiverType.FieldDeleting, assemblyName, "HarePoint.SelfService.ListReceiver");
        propertyList.EventReceivers.Add(SPEventReceiverType.FieldUpdating, assemblyName, "HarePoint.SelfService.ListReceiver");
        propertyList.Update();
      }
      catch (Exception ex)
      {
        using (LogOS log = Globals.CreateLogWriter())
          log.WriteError(string.Format(CultureInfo.InvariantCulture, "{0} Can't add property list receivers.", propertyList.ParentWebUrl), ex);
        throw;
      }
    }

    private static void CreateTabList(Web spWeb, System.Collections.Generic.IEnumerable<Tab> tabs)
    {
      try
      {
        // The tab list is rebuilt from scratch. It depends on the property list already existing
        // under its fixed title.
        RemoveList(spWeb, "HarePoint Active Directory Self Service Tab List");
        var listTemplate = spWeb.ListTemplates["HarePointSelfService - TabList Definition"];
        var id = spWeb.Lists.Add("HarePoint Active Directory Self Service Tab List", string.Empty, listTemplate);
        var tabList = spWeb.Lists[id];
        var propertyList = spWeb.Lists.TryGetList("HarePoint Active Directory Self Service Property List");
        // Without a property list, the new tab list is left with no lookup column, no items and no
        // receivers, and no error is raised.
        if (propertyList == null) return;
        
        // A multi-valued lookup column is added that points at the property list by ID and shows
        // its Title column. The returned string is the new column's internal name, which is used
        // on the next line to fetch it.
        var createdField = tabList.Fields.AddFieldAsXml(
            string.Format(
                CultureInfo.InvariantCulture, @"<Field ID=""{0:B}""
                                     Type=""HarePointActiveDirectorySelfServiceLookupProperties""
                                     Name=""HarePointActiveDirectorySelfServiceLookupProperties""
                                     DisplayName=""{1}""
                                     Required=""FALSE""
                                     Indexed=""FALSE""
                                     Sortable=""FALSE""
                                     List=""{2:B}""
                                     Mult=""TRUE""
                                     ShowField=""{3}""
                                     ShowInDisplayForm=""FALSE""
                                     ShowInEditForm=""TRUE""
                                     ShowInListSettings=""FALSE""
                                     ShowInNewForm=""TRUE""
                                     ShowInVersionHistory=""FALSE""
                                     ShowInViewForms=""FALSE"" />", Constants.LookupPropertiesFieldId, Globals.GetLocalizedString("LookupProperties", spWeb.Language), propertyList.ID, propertyList.Fields.TryGetFieldByStaticName("Title").InternalName));
        var lookupPropetiesField = tabList.Fields.GetFieldByInternalName(createdField) as SPFieldLookup;
        // The list's first content type is briefly made writable so that the lookup column can be
        // linked into it, then locked again.
        var contentType = tabList.ContentTypes[0];
        contentType.ReadOnly = false;
        contentType.FieldLinks.Add(new SPFieldLink(lookupPropetiesField));
        contentType.Update();
        contentType.ReadOnly = true;
        var items = tabList.Items;
        // The property items are read into an array once so that each tab's lookups search the
        // same snapshot.
        var existingItems = propertyList.Items.Cast<SPListItem>().ToArray();
        foreach (Tab currentTab in tabs)
        {
          var item = items.Add();
          item["Title"] = currentTab.Name;
          var properties = new SPFieldLookupValueCollection();
          var propertyNames = new System.Collections.Generic.List<string>();
          foreach (Property property in currentTab.Properties)
          {
            // A tab property is matched to the first property item whose Title equals its
            // DisplayName, and unmatched properties are skipped. For example, a tab with "Phone"
            // and "Fax", where only "Phone" exists as ID 3, stores the lookup "3;#Phone" and the
            // TextProperties value "Phone".
            var foundItem = existingItems.FirstOrDefault(someItem => (string)someItem["Title"] == property.DisplayName);
            if (foundItem != null)
            {
              properties.Add(new SPFieldLookupValue(foundItem.ID, property.DisplayName));
              propertyNames.Add(property.DisplayName);
            }
          }
          item[Constants.LookupPropertiesFieldId] = properties.ToString();
          item["TextProperties"] = string.Join("; ", propertyNames.ToArray());
          item.Update();
        }
        tabList.AllowDeletion = false;
        var titleField = tabList.Fields.GetFieldByInternalName("Title");
        titleField.Title = Globals.GetLocalizedString("TabName", spWeb.Language);
        titleField.Update();
        tabList.Update();
        AddTabListReceivers(tabList);
      }
      catch (Exception ex)
      {
        using (LogOS log = Globals.CreateLogWriter())
          log.WriteError(string.Format(CultureInfo.InvariantCulture, "{0} Can't create tab list.", spWeb.Url), ex);
        throw;
      }
    }

    /// <summary>
    /// Item additions and updates go to TabItemReceiver, and column changes go to ListReceiver, the
    /// same way as for the property list.
    /// </summary>
    private static void AddTabListReceivers(List tabList)
    {
      try
      {
        string assemblyName = Reflection.Assembly.GetExecutingAssembly().FullName;
        tabList.EventReceivers.Add(SPEventReceiverType.ItemAdded, assemblyName, "HarePoint.SelfService.TabItemReceiver");
        tabList.EventReceivers.Add(SPEventReceiverType.ItemUpdated, assemblyName, "HarePoint.SelfService.TabItemReceiver");
        tabList.EventReceivers.Add(SPEventReceiverType.FieldAdding, assemblyName, "HarePoint.SelfService.ListReceiver");
        tabList.EventReceivers.Add(SPEventReceiverType.FieldDeleting, assemblyName, "HarePoint.SelfService.ListReceiver");
        tabList.EventReceivers.Add(SPEventReceiverType.FieldUpdating, assemblyName, "HarePoint.SelfService.ListReceiver");
        tabList.Update();
      }
      catch (Exception ex)
      {
        using (LogOS log = Globals.CreateLogWriter())
          log.WriteError(string.Format(CultureInfo.InvariantCulture, "{0} Can't add tab list receivers.", tabList.ParentWebUrl), ex);
        throw;
      }
    }

    /// <summary>
    /// A hidden generic list is created with an optional text column named "Syntax". It is deleted
    /// first if it already exists, so it always starts empty.
    /// </summary>
    private static void CreateAvailablePropertyList(Web spWeb)
    {
      try
      {
        RemoveList(spWeb, "HarePoint Active Directory Self Service Available Property List");
        var availablePropertyListId = spWeb.Lists.Add("HarePoint Active Directory Self Service Available Property List", "", SPListTemplateType.GenericList);
        var availablePropertyList = spWeb.Lists[availablePropertyListId];
        availablePropertyList.Fields.Add("Syntax", SPFieldType.Text, false);
        availablePropertyList.Hidden = true;
        availablePropertyList.AllowDeletion = false;
        availablePropertyList.Update();
      }
      catch (Exception ex)
      {
        using (LogOS log = Globals.CreateLogWriter())
          log.WriteError(string.Format(CultureInfo.InvariantCulture, "{0} Can't create available property list.", spWeb.Url), ex);
        throw;
      }
    }

    /// <summary>
    /// The log list is created from its list template, locked against deletion, and given the
    /// column-change receivers.
    /// </summary>
    private static void CreateLogList(Web spWeb)
    {
      try
      {
        RemoveList(spWeb, "HarePoint Active Directory Self Service Log List");
        var placeholderListTemplate = spWeb.ListTemplates["HarePointSelfService - LogList Definition"];
        var placeholderListId = spWeb.Lists.Add("HarePoint Active Directory Self Service Log List", "", placeholderListTemplate);
        var placeholderList = spWeb.Lists[placeholderListId];
        placeholderList.AllowDeletion = false;
        placeholderList.Update();
        AddLogListReceivers(placeholderList);
      }
      catch (Exception ex)
      {
        using (LogOS log = Globals.CreateLogWriter())
          log.WriteError(string.Format(CultureInfo.InvariantCulture, "{0} Can't create log list.", spWeb.Url), ex);
        throw;
      }
    }

    /// <summary>
    /// The log list gets only the column-change receivers from ListReceiver and no item receivers.
    /// </summary>
    private static void AddLogListReceivers(List logList)
    {
      try
      {
        string assemblyName = Reflection.Assembly.GetExecutingAssembly().FullName;
        logList.EventReceivers.Add(SPEventReceiverType.FieldAdding, assemblyName, "HarePoint.SelfService.ListReceiver");
        logList.EventReceivers.Add(SPEventReceiverType.FieldDeleting, assemblyName, "HarePoint.SelfService.ListReceiver");
        logList.EventReceivers.Add(SPEventReceiverType.FieldUpdating, assemblyName, "HarePoint.SelfService.ListReceiver");
        logList.Update();
      }
      catch (Exception ex)
      {
        using (LogOS log = Globals.CreateLogWriter())
          log.WriteError(string.Format(CultureInfo.InvariantCulture, "{0} Can't add log list receivers.", logList.ParentWebUrl), ex);
        throw;
      }
    }

    /// <summary>
    /// A missing list is a no-op. AllowDeletion is switched back on first so that lists locked
    /// elsewhere in this class can be deleted.
    /// </summary>
    private static void RemoveList(Web spWeb, string title)
    {
      List list = spWeb.Lists.TryGetList(title);
      if (list == null)
        return;
      try
      {
        if (!list.AllowDeletion)
        {
          list.AllowDeletion = true;
          list.Update();
        }
        list.Delete();
      }
      catch (Exception ex)
      {
        using (LogOS log = Globals.CreateLogWriter())
          log.WriteError(string.Format(CultureInfo.InvariantCulture, "{0} Can't remove {1} list.", spWeb.Url, title), ex);
        throw;
      }
    }

    private static void RemoveListReceivers(List list)
    {
      try
      {
        // The loop walks from the end because each Delete removes an entry from the collection,
        // which would shift the later indices. All receivers on the list are removed, not just
        // those added here.
        for (int i = list.EventReceivers.Count - 1; i >= 0; i--)
          list.EventReceivers[i].Delete();
        list.Update();
      }
      catch (Exception ex)
      {
        using (LogOS log = Globals.CreateLogWriter())
          log.WriteError(string.Format(CultureInfo.InvariantCulture, "{0} Can't remove {1} list receivers.", list.ParentWebUrl, list.Title), ex);
        throw;
      }
    }

    /// <summary>
    /// Runs with elevated privileges. Errors are logged and swallowed, so a failure leaves
    /// activation in effect without a job.
    /// </summary>
    [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Object is sealed.")]
    [PermissionSet(SecurityAction.Assert, Unrestricted = true)]
    private static void EnsureJobs(SPWebApplication webApp)
    {
      SPSecurity.RunWithElevatedPrivileges(delegate
      {
        try
        {
          // Only the first job with the exact log service name is deleted. The break also ends the
          // enumeration straight after that deletion.
          foreach (SPJobDefinition jobDefinition in webApp.JobDefinitions)
          {
            if (string.Equals(jobDefinition.Name, "HarePoint Active Directory Self Service Log Service", StringComparison.Ordinal))
            {
              jobDefinition.Delete();
              break;
            }
          }
          // The new job runs once per hour, with a start window from minute 0 to minute 59, and
          // uses a job-level lock.
          var logJob = new LogJob("HarePoint Active Directory Self Service Log Service", webApp, null, SPJobLockType.Job) { Schedule = new SPHourlySchedule { BeginMinute = 0, EndMinute = 59 } };
          logJob.Update();
        }
        catch (Exception ex)
        {
          using (LogOS log = Globals.CreateLogWriter())
            log.WriteError(string.Format(CultureInfo.InvariantCulture, "{0} Error in log job creating.", webApp.Name), ex);
        }
      });
    }
  }
}
