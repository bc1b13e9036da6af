/*
 * Sets up and tears down a site-collection feature for a user catalog. On activation, it registers
 * an HTTP module in web.config, recreates a recurring timer job on the web application, and
 * compares the stored product version with this build's version. A newer build only creates
 * whichever of three catalog lists is missing; otherwise the lists and the root-web settings are
 * deleted and rebuilt, unless the installer action says "Change". On deactivation, it removes a
 * companion feature, withdraws the web.config entries and deletes matching web part gallery files.
 * It also deletes lists and settings when a root-web flag asks for it.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Security.Permissions;
using System.Collections.Generic;
using System.Linq;
using System.Security.Policy;

namespace HarePoint.UserCatalog.Features.Feature1
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("b6630ad8-4b25-4e37-a557-cf30c3e9209a")]
    public class Feature1EventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Build version of this package: compared with the version restored from settings to
        /// choose between the upgrade and install paths, and written into every log message.
        /// </summary>
        private const string VERSION_STRING = "1.3.871.951";
        /// <summary>
        /// Root-web property key that an installer may set before activation; the value "Change"
        /// keeps the existing lists instead of rebuilding them.
        /// </summary>
        private const string INSTALLER_ACTION = "harepoint_installer_action_HUC";
        /// <summary>
        /// Root-web property key read at deactivation; the value "remove" deletes the catalog lists
        /// and stored settings, and the key itself is cleared afterwards whatever its value.
        /// </summary>
        private const string INSTALLER_REMOVE_DATA = "harepoint_installer_removedata_HUC";
        /// <summary>
        /// Job name matched against the web application's job definitions so that a previous
        /// instance is deleted before a new one is created.
        /// </summary>
        private const string UserCatalogJobFullName = "24345123-4833-4482-a04f-b798c36a6d32_HarepointUserCatalogJob";
        /// <summary>
        /// Used only in log messages about the timer job.
        /// </summary>
        private const string UserCatalogJobName = "HarePoint User Catalog Job";
        /// <summary>
        /// Feature id removed from the site collection during deactivation.
        /// </summary>
        private const string UserCatalogStatusCLC = "b2b309a3-294f-476c-b666-181a7b6df632";
        /// <summary>
        /// Strong assembly name bound to every list event receiver added below; SharePoint loads
        /// receivers by this name, so it must match the deployed assembly or the receivers fail to
        /// load.
        /// </summary>
        private const string ReceiverAssemblyName = "HarePoint.UserCatalog, Version=1.0.0.0, Culture=neutral, PublicKeyToken=e7d3c9b7d4054241";
        /// <summary>
        /// Comma-separated default search properties, stored verbatim in the search list item and
        /// also used as a substring filter over the property list's PropertyInternalID values.
        /// </summary>
        private const string defaultSearchedProperties = "SP:Name,AD:First Name,AD:Last Name";
        /// <summary>
        /// Prefix of every root-web settings key cleared by RemoveProperties; keys are
        /// "&lt;prefix&gt;_&lt;Name&gt;", plus the bare prefix itself.
        /// </summary>
        private const string UserCatalogInstalledWorkPackageId = "b6630ad8-4b25-4e37-a557-cf30c3e9209a";

        /// <summary>
        /// Order matters: web.config and timer job first, then version detection, then list work,
        /// because the list-creation helpers depend on the property list existing before the other
        /// two.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            bool isNewVersion;
            // The feature must be site-collection scoped; for any other parent the cast gives null
            // and the next line throws.
            SPSite siteCollection = properties.Feature.Parent as SPSite;

            ModifySPWebCfg(siteCollection.WebApplication, true);

            ActivateTimerJob(siteCollection);
            #region Restore server settings
            Version newVersion = new Version(VERSION_STRING);
            Settings settings = new Settings();
            Version oldVersion = null;
            try
            {
                settings.RestoreSettings(siteCollection);
                oldVersion = new Version(settings.Version);
                isNewVersion = newVersion.CompareTo(oldVersion) == 1;
            }
            catch (Exception ex)
            {
                // Any failure while restoring, such as missing or unparsable stored settings,
                // falls back to default settings and forces isNewVersion to false, so the install
                // path runs.
                Globals.EventLog.WriteError(String.Format("{0} Can't restore settings of the product.", siteCollection.Url), ex);
                settings = new Settings();
                oldVersion = new Version(settings.Version);
                isNewVersion = false;
            }
            #endregion                     
            SPWeb rootWeb = siteCollection.RootWeb;
            // Empty default makes the "Change" test below false when the installer set no action.
            string action = "";
            if (rootWeb.Properties.ContainsKey(INSTALLER_ACTION))
            {
                action = rootWeb.Properties[INSTALLER_ACTION];
                Globals.EventLog.WriteInformation(String.Format("Perforning following installer operation: {0}", action));

            }


            // Upgrade path: existing lists and settings are kept, and only lists missing by title
            // are created.
            if (isNewVersion)
            {
                #region Upgrade product
                // The installation time is set on the settings object before
                // UpdateVersionNumberAndInstallDate is called on it.
                settings.LicenseInfo.InstallationTime = DateTime.Now;
                settings.UpdateVersionNumberAndInstallDate(siteCollection);
                // Writes to the root web outside a form-digest request need AllowUnsafeUpdates;
                // the previous value is saved so it can be put back after rootWeb.Update.
                bool prevAllowUnsafeUpdatesUpdates = rootWeb.AllowUnsafeUpdates;
                rootWeb.AllowUnsafeUpdates = true;

                // The property list is ensured first because the other two lists add lookup
                // columns into it and skip that setup when it is absent.
                EnsurePropertiesList(rootWeb);
                EnsurePropertyEditorListExsists(rootWeb);
                EnsureSearchPropertiesList(rootWeb);

                rootWeb.Update();

                rootWeb.AllowUnsafeUpdates = prevAllowUnsafeUpdatesUpdates;
                #endregion
            }
            else
            {
                #region Install or change product
                // Install or reinstall path, taken when the version is equal or older, or settings
                // could not be restored.
                settings.UpdateVersionNumberAndInstallDate(siteCollection);
                bool prevAllowUnsafeUpdatesRemove = rootWeb.AllowUnsafeUpdates;
                rootWeb.AllowUnsafeUpdates = true;

                // "Change" behaves like an upgrade: existing lists are kept and only missing ones
                // are created.
                if (action == "Change")
                {
                    EnsurePropertiesList(rootWeb);
                    EnsurePropertyEditorListExsists(rootWeb);
                    EnsureSearchPropertiesList(rootWeb);
                }
                else
                {
                    // Any other action means a full reset: all three lists and every stored
                    // setting are deleted, and the lists are rebuilt with default content, so
                    // existing catalog configuration is lost.
                    RemoveList(rootWeb, "Harepoint User Catalog Property List");
                    RemoveList(rootWeb, "UserCatalog User Properties Layout");
                    RemoveList(rootWeb, "Harepoint User Catalog Search Property List");

                    RemoveProperties(properties);

                    // Recreated in dependency order, property list first, since the layout and
                    // search lists look up its items.
                    CreatePropertyList(rootWeb);
                    CreatePropertyEditorList(rootWeb);
                    CreateSearchPropertyList(rootWeb);
                }

                rootWeb.Update();

                rootWeb.AllowUnsafeUpdates = prevAllowUnsafeUpdatesRemove;
                #endregion
            }

            // Assigns the build version to the settings object after the list work.
            settings.Version = VERSION_STRING;
            Globals.EventLog.WriteInformation(String.Format("{0} Feature {1} has been activated. Version {2}", siteCollection.Url, properties.Definition.DisplayName,
                VERSION_STRING));

        }

        #region Feature ActivateTimerJob(SPSite siteCollection)

        /// <summary>
        /// Replaces the catalog timer job on the web application: earlier instances with the same
        /// name are deleted, then a new TimerJob is scheduled every 3 minutes, saved and queued to
        /// run at once. Errors during creation are logged without details and not rethrown, so
        /// activation continues.
        /// </summary>
        private static void ActivateTimerJob(SPSite siteCollection)
        {
            SPWebApplication web = siteCollection.WebApplication;

            // Jobs are looked up on the web application, not the site, so one job serves every
            // site collection on that web application.
            foreach (SPJobDefinition job in web.JobDefinitions)
            {
                if (job.Name == UserCatalogJobFullName)
                {
                    job.Delete();
                }
            }
            try
            {
                TimerJob WorkItemTimerJob = new TimerJob(web);
                // Per-minute schedule: Interval 3 runs the job every third minute, and the 0 to 59
                // second window lets the timer service start it at any second within that minute.
                SPMinuteSchedule dailySchedule = new SPMinuteSchedule();
                dailySchedule.BeginSecond = 0;
                dailySchedule.EndSecond = 59;
                dailySchedule.Interval = 3;
                WorkItemTimerJob.Schedule = dailySchedule;
                // Update persists the job definition, which must exist before RunNow can queue it.
                WorkItemTimerJob.Update();
                WorkItemTimerJob.RunNow();

                Globals.EventLog.WriteInformation(String.Format("{0} Timer job {1} has been activated. Version {2}", siteCollection.Url, UserCatalogJobName,
                VERSION_STRING));
            }
            catch
            {
                Globals.EventLog.WriteError(String.Format("{0} Can't activate timer job {1}!", siteCollection.Url, UserCatalogJobName));
            }
        }
        #endregion
        #region Propertyes editor list
        /// <summary>
        /// Creates the layout list only when no list with that exact title exists; TryGetList
        /// returns null instead of throwing.
        /// </summary>
        private void EnsurePropertyEditorListExsists(SPWeb web)
        {
            if (web.Lists.TryGetList("UserCatalog User Properties Layout") == null)
            {
                CreatePropertyEditorList(web);
            }
        }

        /// <summary>
        /// Creates the property list only when it is missing; used on the upgrade and "Change"
        /// paths so existing items are preserved.
        /// </summary>
        private void EnsurePropertiesList(SPWeb web)
        {
            if (web.Lists.TryGetList("Harepoint User Catalog Property List") == null)
            {
                CreatePropertyList(web);
            }
        }

        /// <summary>
        /// Creates the search property list only when it is missing.
        /// </summary>
        private void EnsureSearchPropertiesList(SPWeb web)
        {
            if (web.Lists.TryGetList("Harepoint User Catalog Search Property List") == null)
            {
                CreateSearchPropertyList(web);
            }
        }

        #endregion        

        #region Modify SevicesConfig for DevExpress

        /// <summary>
        /// Registers or withdraws an HTTP module in web.config through owned
        /// SPWebConfigModification entries. It is added twice: under system.web/httpModules for the
        /// classic pipeline and under system.webServer/modules for the integrated pipeline. Every
        /// entry with this owner is removed first, so repeated activations don't stack duplicates.
        /// Install then adds both entries, and the changes are saved and applied with elevated
        /// privileges.
        /// </summary>
        private void ModifySPWebCfg(SPWebApplication webapplication, bool IsInstall)
        {
            //define what we need to modify
            SPWebConfigModification modification = new SPWebConfigModification();
            //type of modification to do
            modification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
            //xpath node to modify
            modification.Name = "add[@type='DevExpress.Web.ASPxClasses.ASPxHttpHandlerModule, DevExpress.Web.v9.2, Version=9.2.13.0, Culture=neutral, PublicKeyToken=b88d1754d700e49a']";
            // Classic-pipeline module section.
            modification.Path = @"configuration/system.web/httpModules";
            modification.Value = "<add type=\"DevExpress.Web.ASPxClasses.ASPxHttpHandlerModule, DevExpress.Web.v9.2, Version=9.2.13.0, Culture=neutral, PublicKeyToken=b88d1754d700e49a\" name=\"ASPxHttpHandlerModule\" />";
            //this bit is important!!!!  This is to track your change, and be able to remove it safely later.
            modification.Owner = "HarePoint.UserCatalog";

            SPWebConfigModification modification2 = new SPWebConfigModification();
            //type of modification to do
            modification2.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
            //xpath node to modify
            modification2.Name = "add[@type='DevExpress.Web.ASPxClasses.ASPxHttpHandlerModule, DevExpress.Web.v9.2, Version=9.2.13.0, Culture=neutral, PublicKeyToken=b88d1754d700e49a']";
            // Integrated-pipeline module section.
            modification2.Path = @"configuration/system.webServer/modules";
            modification2.Value = "<add type=\"DevExpress.Web.ASPxClasses.ASPxHttpHandlerModule, DevExpress.Web.v9.2, Version=9.2.13.0, Culture=neutral, PublicKeyToken=b88d1754d700e49a\" name=\"ASPxHttpHandlerModule\" />";
            //this bit is important!!!!  This is to track your change, and be able to remove it safely later.
            modification2.Owner = "HarePoint.UserCatalog";

            // Reverse iteration keeps RemoveAt from shifting entries that have not been visited
            // yet.
            for (int i = webapplication.WebConfigModifications.Count - 1; i >= 0; i--)
            {
                if (webapplication.WebConfigModifications[i].Owner == modification.Owner)
                {
                    webapplication.WebConfigModifications.RemoveAt(i);
                }
            }

            // The same method serves activation (true) and deactivation (false).
            if (IsInstall)
            {
                webapplication.WebConfigModifications.Add(modification);
                webapplication.WebConfigModifications.Add(modification2);
            }
            else
            {
                // Removal pass that matches either module name together with the shared owner,
                // also walking backwards for the same index-shift reason.
                int count = webapplication.WebConfigModifications.Count;
                for (int i = count - 1; i >= 0; i--)
                {
                    if ((modification.Name == webapplication.WebConfigModifications[i].Name
                        || modification2.Name == webapplication.WebConfigModifications[i].Name)
                        && modification.Owner == webapplication.WebConfigModifications[i].Owner)
                    {
                        webapplication.WebConfigModifications.RemoveAt(i);
                    }
                }
            }

            //set the task timer to make all the changes
            SPSecurity.CodeToRunElevated elevatedDelegate = delegate()
            {
                //must call DBUpdate before calling applywebconfigs for them to be persisted
                webapplication.Update();
                // Applies the saved modifications through the web application's web service, which
                // writes them into the web.config files of the servers.
                webapplication.WebService.ApplyWebConfigModifications();
            };
            //run as admin
            try
            {
                // Runs as the application pool account; a failure is logged with its message only
                // and does not stop activation or deactivation.
                SPSecurity.RunWithElevatedPrivileges(elevatedDelegate);
                Globals.EventLog.WriteInformation(string.Format("Web config has been modified. Version {0}", VERSION_STRING));

            }
            catch (Exception ex)
            {
                Globals.EventLog.WriteError(string.Format("Can't modify web config! {0}", ex.Message));
            }

        }
        #endregion

        #region Create lists

        /// <summary>
        /// Builds the search property list from the "UserCatalog - SearchProperties" template. It
        /// deletes any existing copy, adds a multi-value lookup into the property list, and seeds
        /// one item with the default search properties. It binds item and field receivers and
        /// blocks attachments and deletion. If the property list is missing, it returns with the
        /// bare list created. Any exception is logged and swallowed.
        /// </summary>
        private void CreateSearchPropertyList(SPWeb web)
        {
            try
            {
                RemoveList(web, "Harepoint User Catalog Search Property List");

                // The template indexer throws when no template has this name; the catch below logs
                // it and no list is created.
                SPListTemplate templateCatalog = web.ListTemplates["UserCatalog - SearchProperties"];
                Guid guid = web.Lists.Add("Harepoint User Catalog Search Property List", "", templateCatalog);
                SPList gList = web.Lists[guid];
                SPList PropertyList = web.Lists.TryGetList("Harepoint User Catalog Property List");
                if (PropertyList == null)
                {
                    return;
                }
                // AddLookup returns the internal name of the new field, which is needed to fetch
                // it as SPFieldLookup; the lookup targets the property list in the same web.
                var fieldNamecolumn = gList.Fields.AddLookup("User Search Properties List", PropertyList.ID, web.ID, false);
                SPFieldLookup lookupProperty = gList.Fields.GetFieldByInternalName(fieldNamecolumn) as SPFieldLookup;
                // Lookup values display the property list's PropertyInternalID column, the same
                // value used for matching below.
                lookupProperty.LookupField = PropertyList.Fields.TryGetFieldByStaticName("PropertyInternalID").InternalName;
                lookupProperty.AllowMultipleValues = true;
                lookupProperty.ShowInDisplayForm = false;
                lookupProperty.ShowInNewForm = true;
                lookupProperty.ShowInEditForm = true;
                lookupProperty.ShowInViewForms = true;
                lookupProperty.LinkToItem = true;
                lookupProperty.Update();
                // The list's first content type is unlocked just long enough to add a field link
                // for the lookup, so the column shows on that content type's forms.
                SPContentType ctype = gList.ContentTypes[0];
                ctype.ReadOnly = false;
                ctype.FieldLinks.Add(new SPFieldLink(lookupProperty));
                ctype.Update();
                ctype.ReadOnly = true;
                SPListItem item = gList.Items.Add();
                SPFieldLookupValueCollection value = new SPFieldLookupValueCollection();
                foreach (SPListItem webPart in PropertyList.Items)
                {
                    // Substring test against the whole comma-separated string: a property whose
                    // PropertyInternalID is "AD:Last Name" is found inside
                    // defaultSearchedProperties and selected.
                    if (defaultSearchedProperties.Contains(webPart["PropertyInternalID"].ToString()))
                    {
                        // Each lookup value pairs the property item's ID with its
                        // PropertyInternalID as display text.
                        value.Add(new SPFieldLookupValue(webPart.ID, webPart["PropertyInternalID"].ToString()));
                    }
                }
                // The single item stores the selection twice: as lookup values and as the raw
                // comma-separated string in UserSearchProperies.
                item["Title"] = "User Search Properties";
                item["User Search Properties List"] = value;
                item["UserSearchProperies"] = defaultSearchedProperties;
                item.Update();

                // Item events go to the search-properties receiver class, and field events go to
                // ListReceiver, both loaded from ReceiverAssemblyName.
                gList.EventReceivers.Add(SPEventReceiverType.ItemAdded, ReceiverAssemblyName,
                                                                 "HarePoint.UserCatalog.UserSearchPropertiesEventReceiver");
                gList.EventReceivers.Add(SPEventReceiverType.ItemAdding, ReceiverAssemblyName,
                                                                 "HarePoint.UserCatalog.UserSearchPropertiesEventReceiver");
                gList.EventReceivers.Add(SPEventReceiverType.ItemUpdating, ReceiverAssemblyName,
                                                                 "HarePoint.UserCatalog.UserSearchPropertiesEventReceiver");
                gList.EventReceivers.Add(SPEventReceiverType.ItemUpdated, ReceiverAssemblyName,
                                                                 "HarePoint.UserCatalog.UserSearchPropertiesEventReceiver");

                gList.EventReceivers.Add(SPEventReceiverType.FieldAdding, ReceiverAssemblyName,
                                                                 "HarePoint.UserCatalog.ListReceiver");
                gList.EventReceivers.Add(SPEventReceiverType.FieldDeleting, ReceiverAssemblyName,
                                                                 "HarePoint.UserCatalog.ListReceiver");
                gList.EventReceivers.Add(SPEventReceiverType.FieldUpdating, ReceiverAssemblyName,
                                                                 "HarePoint.UserCatalog.ListReceiver");
                // Deletion is disabled here, so RemoveList has to re-enable it before deleting
                // this list.
                gList.EnableAttachments = false;
                gList.AllowDeletion = false;
                gList.Update();
                Globals.EventLog.WriteInformation(String.Format("Search properties list has been created. Version {0}", VERSION_STRING));

            }
            catch (Exception ex)
            {
                Globals.EventLog.WriteError(String.Format("Can't create search properties list! {0}", ex.Message));
            }
        }

        /// <summary>
        /// Builds the layout list from the "UserCatalog - LayoutEditor" template with the same
        /// lookup setup as the search list. It seeds one item per property group, binds item and
        /// field receivers and blocks attachments and deletion. If the property list is missing, it
        /// returns with the bare list created. Any exception is logged and swallowed.
        /// </summary>
        private void CreatePropertyEditorList(SPWeb web)
        {
            try
            {
                RemoveList(web, "UserCatalog User Properties Layout");
                SPListTemplate templateCatalog = web.ListTemplates["UserCatalog - LayoutEditor"];
                Guid guid = web.Lists.Add("UserCatalog User Properties Layout", "", templateCatalog);
                SPList gList = web.Lists[guid];
                SPList PropertyList = web.Lists.TryGetList("Harepoint User Catalog Property List");
                if (PropertyList == null)
                {
                    return;
                }
                var fieldNamecolumn = gList.Fields.AddLookup("User Properties List", PropertyList.ID, web.ID, false);
                SPFieldLookup lookupProperty = gList.Fields.GetFieldByInternalName(fieldNamecolumn) as SPFieldLookup;
                lookupProperty.LookupField = PropertyList.Fields.TryGetFieldByStaticName("PropertyInternalID").InternalName;
                lookupProperty.AllowMultipleValues = true;
                lookupProperty.ShowInDisplayForm = false;
                lookupProperty.ShowInNewForm = true;
                lookupProperty.ShowInEditForm = true;
                lookupProperty.ShowInViewForms = true;
                lookupProperty.LinkToItem = true;
                lookupProperty.Update();
                SPContentType ctype = gList.ContentTypes[0];
                ctype.ReadOnly = false;
                ctype.FieldLinks.Add(new SPFieldLink(lookupProperty));
                ctype.Update();
                ctype.ReadOnly = true;
                // Groups are separated by ';' and properties within a group by ','; the group
                // count here (3) must equal the count of names in listGroups, because both arrays
                // are indexed by the same i.
                string listGroupsProperties = "AD:First Name,AD:Last Name,AD:Title,AD:Description,AD:Department,AD:Office,AD:Manager,AD:Picture;AD:Mobile,AD:Fax,AD:Telephone;AD:Street,AD:City,AD:State/province,AD:Country/region";
                string[] properties = listGroupsProperties.Split(new char[] { ';' });
                string listGroups = "General,Telephones,Address";
                string[] groups = listGroups.Split(new char[] { ',' });
                // Worked example: i = 1 gives properties[1] = "AD:Mobile,AD:Fax,AD:Telephone" and
                // groups[1] = "Telephones", producing a "Telephones" item that looks up those
                // three properties. If there were more groups than names, groups[i] would throw
                // after earlier items were saved.
                for (int i = 0; i < properties.Length; i++)
                {
                    SPListItem item = gList.Items.Add();
                    SPFieldLookupValueCollection value = new SPFieldLookupValueCollection();
                    foreach (SPListItem webPart in PropertyList.Items)
                    {
                        // Same substring match as the search list, applied to one group's property
                        // string.
                        if (properties[i].Contains(webPart["PropertyInternalID"].ToString()))
                        {
                            value.Add(new SPFieldLookupValue(webPart.ID, webPart["PropertyInternalID"].ToString()));
                        }
                    }
                    item["Title"] = groups[i];
                    item["PropertyGroupName"] = groups[i];
                    item["User Properties List"] = value;
                    // UserProperies keeps the raw group string next to the lookup values.
                    item["UserProperies"] = properties[i];
                    item.Update();
                }
                // Item events go to the layout editor receiver class, and field events go to
                // ListReceiver.
                gList.EventReceivers.Add(SPEventReceiverType.ItemAdded, ReceiverAssemblyName,
                                                                 "HarePoint.UserCatalog.UserPropertiesEditorEventReciever");
                gList.EventReceivers.Add(SPEventReceiverType.ItemAdding, ReceiverAssemblyName,
                                                                 "HarePoint.UserCatalog.UserPropertiesEditorEventReciever");
                gList.EventReceivers.Add(SPEventReceiverType.ItemUpdating, ReceiverAssemblyName,
                                                                 "HarePoint.UserCatalog.UserPropertiesEditorEventReciever");
                gList.EventReceivers.Add(SPEventReceiverType.ItemUpdated, ReceiverAssemblyName,
                                                                 "HarePoint.UserCatalog.UserPropertiesEditorEventReciever");

                gList.EventReceivers.Add(SPEventReceiverType.FieldAdding, ReceiverAssemblyName,
                                                                 "HarePoint.UserCatalog.ListReceiver");
                gList.EventReceivers.Add(SPEventReceiverType.FieldDeleting, ReceiverAssemblyName,
                                                                 "HarePoint.UserCatalog.ListReceiver");
                gList.EventReceivers.Add(SPEventReceiverType.FieldUpdating, ReceiverAssemblyName,
                                                                 "HarePoint.UserCatalog.ListReceiver");
                gList.EnableAttachments = false;
                gList.AllowDeletion = false;
                gList.Update();
                Globals.EventLog.WriteInformation(String.Format("Property editor list has been created. Version {0}", VERSION_STRING));
            }
            catch (Exception ex)
            {
                Globals.EventLog.WriteError(String.Format("Can't create property editor list! {0}", ex.Message));
            }
        }

        /// <summary>
        /// Builds the property list from the "Harepoint UserCatalog - Properties List" template and
        /// seeds it with one item per property deserialized from an embedded XML resource. It binds
        /// item receivers, including ItemDeleted, and field receivers, and disables deletion. The
        /// other two lists read this list's PropertyInternalID column. Any exception is logged and
        /// swallowed.
        /// </summary>
        private void CreatePropertyList(SPWeb web)
        {
            try
            {
                RemoveList(web, "Harepoint User Catalog Property List");
                //get the template for the list, which you will use to create it
                SPListTemplate templateCatalog = web.ListTemplates["Harepoint UserCatalog - Properties List"];
                Guid guid = web.Lists.Add("Harepoint User Catalog Property List", "", templateCatalog);
                SPList gList = web.Lists[guid];
                PropertyCollection Properties = new PropertyCollection();
                // The seed data comes from the XML string resource xmlProperties in the assembly's
                // resources.
                Properties.Deserialize(global::HarePoint.UserCatalog.UserCatalog.UserCatalogRes.xmlProperties);
                foreach (Property conf in Properties.Values)
                {
                    SPListItem item = gList.Items.Add();
                    item["Title"] = conf.DisplayName;
                    item["PropertyDispalyName"] = conf.DisplayName;
                    // PropertyInternalID is the column that the layout and search lists look up
                    // and match against.
                    item["PropertyInternalID"] = conf.PropertyInternalID;
                    item["PropertyInternalName"] = conf.PropertyName;
                    item["PropertyType"] = conf.PropertyType;
                    item["AdditionalProperty"] = conf.NameAdditionalProperty;
                    item.Update();
                }
                // This list also gets an ItemDeleted receiver, unlike the layout and search lists.
                gList.EventReceivers.Add(SPEventReceiverType.ItemAdded, ReceiverAssemblyName,
                                                                 "HarePoint.UserCatalog.UserPropertiesEventReceiver");
                gList.EventReceivers.Add(SPEventReceiverType.ItemAdding, ReceiverAssemblyName,
                                                                 "HarePoint.UserCatalog.UserPropertiesEventReceiver");
                gList.EventReceivers.Add(SPEventReceiverType.ItemUpdating, ReceiverAssemblyName,
                                                                 "HarePoint.UserCatalog.UserPropertiesEventReceiver");
                gList.EventReceivers.Add(SPEventReceiverType.ItemUpdated, ReceiverAssemblyName,
                                                                 "HarePoint.UserCatalog.UserPropertiesEventReceiver");
                gList.EventReceivers.Add(SPEventReceiverType.ItemDeleted, ReceiverAssemblyName,
                                                                 "HarePoint.UserCatalog.UserPropertiesEventReceiver");

                gList.EventReceivers.Add(SPEventReceiverType.FieldAdding, ReceiverAssemblyName,
                                                                 "HarePoint.UserCatalog.ListReceiver");
                gList.EventReceivers.Add(SPEventReceiverType.FieldDeleting, ReceiverAssemblyName,
                                                                 "HarePoint.UserCatalog.ListReceiver");
                gList.EventReceivers.Add(SPEventReceiverType.FieldUpdating, ReceiverAssemblyName,
                                                                 "HarePoint.UserCatalog.ListReceiver");

                // Attachments are left at the template default; only deletion is disabled.
                gList.AllowDeletion = false;
                gList.Update();
                Globals.EventLog.WriteInformation(String.Format("Property list has been created. Version {0}", VERSION_STRING));
            }
            catch (Exception ex)
            {
                Globals.EventLog.WriteError(String.Format("Can't create property list! {0}", ex.Message));
            }
        }
        #endregion

        #region Feature RemoveProperties(SPFeatureReceiverProperties properties)

        /// <summary>
        /// Clears the catalog settings stored on the root web under
        /// UserCatalogInstalledWorkPackageId-prefixed keys. It works through two stores: first
        /// web.Properties, the legacy property bag, saved with Properties.Update, then
        /// web.AllProperties, saved with web.Update. Keys absent from a store are simply skipped by
        /// Remove. Any exception is logged with the site URL and swallowed.
        /// </summary>
        private static void RemoveProperties(SPFeatureReceiverProperties properties)
        {
            SPSite siteCollection = properties.Feature.Parent as SPSite;
            try
            {
                SPWeb web = siteCollection.RootWeb;
                bool prevAllowUnsafeUpdates = web.AllowUnsafeUpdates;
                web.AllowUnsafeUpdates = true;

                // In the legacy property bag, assigning null and then calling Properties.Update
                // clears the entry.
                web.Properties[String.Format("{0}_ForceUpdateSite", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}_ForceUpdateOU", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}_ForceUpdateAl", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}_UnreachableDomains", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}_UserCatalogSearchType", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}_UserFilter", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}_UserFilterType", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}_UserCatalogOUXMl", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}_WebApplicationUserType", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}_UserCatalogViewType", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}_UserCatalogSelectedNode", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}_Grouping", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}_UserListSource", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}_UserListSourceType", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}_UserListDNSource", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}_UserCatalogSiteXMl", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}_UserCatalogOUXMl", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}_UserCatalogAplXMl", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}_ForceUpdateSite", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}_ForceUpdateOU", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}_ForceUpdateAl", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}_UnreachableDomains", UserCatalogInstalledWorkPackageId)] = null;
                web.Properties[String.Format("{0}_MaxPhotoHeight", UserCatalogInstalledWorkPackageId)] = null;

                // These keys are removed outright from the legacy bag instead of being set to
                // null.
                web.Properties.Remove(String.Format("{0}_AdminCredentials", UserCatalogInstalledWorkPackageId));
                web.Properties.Remove(String.Format("{0}_DisplayPictureStub", UserCatalogInstalledWorkPackageId));
                web.Properties.Remove(String.Format("{0}_DebugMode", UserCatalogInstalledWorkPackageId));

                web.Properties.Remove(String.Format("{0}_Theme", UserCatalogInstalledWorkPackageId));
                web.Properties.Remove(String.Format("{0}_GroupRowBackground", UserCatalogInstalledWorkPackageId));
                web.Properties.Remove(String.Format("{0}_RowBackground", UserCatalogInstalledWorkPackageId));
                web.Properties.Remove(String.Format("{0}_TitleRowBackGround", UserCatalogInstalledWorkPackageId));
                web.Properties.Remove(String.Format("{0}_LDAPFilter", UserCatalogInstalledWorkPackageId));
                // Saves the legacy bag before the AllProperties pass below.
                web.Properties.Update();


                web.AllowUnsafeUpdates = false;
                web.AllowUnsafeUpdates = true;

                // The same keys removed from AllProperties, which web.Update saves.
                web.AllProperties.Remove(String.Format("{0}_UserCatalogSearchType", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_UserFilter", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_UserFilterType", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_UserCatalogOUXMl", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_WebApplicationUserType", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_UserCatalogViewType", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_UserCatalogSelectedNode", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_Grouping", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_UserListSource", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_UserListSourceType", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_UserListDNSource", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_UserCatalogSiteXMl", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_UserCatalogOUXMl", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_UserCatalogAplXMl", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_ForceUpdateSite", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_ForceUpdateOU", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_ForceUpdateAl", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_UnreachableDomains", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_MaxPhotoHeight", UserCatalogInstalledWorkPackageId));

                web.AllProperties.Remove(String.Format("{0}_AdminCredentials", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_DisplayPictureStub", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_DebugMode", UserCatalogInstalledWorkPackageId));

                web.AllProperties.Remove(String.Format("{0}_Theme", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_GroupRowBackground", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_RowBackground", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_TitleRowBackGround", UserCatalogInstalledWorkPackageId));
                web.AllProperties.Remove(String.Format("{0}_LDAPFilter", UserCatalogInstalledWorkPackageId));


                web.Update();

                web.AllowUnsafeUpdates = prevAllowUnsafeUpdates;
                Globals.EventLog.WriteInformation(string.Format("Properties list has been removed from Site Collection {0}. Version {1}", siteCollection.Url,
                VERSION_STRING));
            }
            catch (Exception ex)
            {
                // Arguments are ordered so that {0} is the exception message and {1} is the site
                // URL.
                Globals.EventLog.WriteError(String.Format("Can't remove properties from Site Collection {1}! {0}", ex.Message, siteCollection.Url));
            }
        }
        #endregion

        #region Feature RemoveList(SPWeb spWeb, string title)

        /// <summary>
        /// Deletes a list by title if it exists. Lists created here have AllowDeletion set to
        /// false, and Delete fails in that state, so the flag is turned back on and saved first. A
        /// missing list is not an error.
        /// </summary>
        private static void RemoveList(SPWeb spWeb, string title)
        {
            SPList gList = spWeb.Lists.TryGetList(title);
            if (gList == null)
            {
                return;
            }
            if (!gList.AllowDeletion)
            {
                gList.AllowDeletion = true;
                gList.Update();
            }
            gList.Delete();
        }
        #endregion

        /// <summary>
        /// Deactivation order: remove the companion feature, withdraw web.config entries, delete
        /// gallery files, then delete data only when the installer flag asks for it.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPSite siteCollection = properties.Feature.Parent as SPSite;

            bool prevAllowUnsafeUpdates = siteCollection.AllowUnsafeUpdates;
            siteCollection.AllowUnsafeUpdates = true;
            try
            {
                // Any exception, for example when the companion feature is not active, is
                // swallowed so deactivation continues.
                siteCollection.Features.Remove(new Guid(UserCatalogStatusCLC));
                Globals.EventLog.WriteInformation(String.Format("{0} Feature HarePoint User Catalog Online Status has been removed. Version {1}", siteCollection.Url,
                    VERSION_STRING));
            }
            catch
            { }
            // Site-level AllowUnsafeUpdates is restored before the root web is used below.
            siteCollection.AllowUnsafeUpdates = prevAllowUnsafeUpdates;

            ModifySPWebCfg(siteCollection.WebApplication, false);
            
            SPWeb rootWeb = siteCollection.RootWeb;
            // The gallery is found by its display title; if it is not found, only an error is
            // logged and deactivation carries on.
            SPList webGallery = rootWeb.Lists.TryGetList("Web Part Gallery");
            if (webGallery != null)
            {
                // Selects the files of gallery items whose names contain "HarePointUserCatalog",
                // by substring and with case sensitivity.
                var webParts = from webPart in webGallery.Items.Cast<SPListItem>()
                               where webPart.Name.Contains("HarePointUserCatalog")
                               select webPart.File;
                foreach (var webPart in webParts)
                {
                    webPart.Delete();
                }
                // A second substring pass removes gallery items whose names contain "User
                // Catalog".
                var dllFiles = from dll in webGallery.Items.Cast<SPListItem>()
                               where dll.Name.Contains("User Catalog")
                               select dll.File;

                foreach (var webPart in dllFiles)
                {
                    webPart.Delete();
                }

            }
            else
            {
                Globals.EventLog.WriteError(String.Format("{0} Can't get web part gallery to remove web part.", siteCollection.Url));

            }

            Globals.EventLog.WriteInformation(String.Format("{0} Feature {1} has been deactivated. Version {2}", siteCollection.Url, properties.Definition.DisplayName,
               VERSION_STRING));
            #region Remove Data
            // With no flag, lists and settings are left in place so a later activation can keep
            // them.
            if (rootWeb.Properties.ContainsKey(INSTALLER_REMOVE_DATA))
            {
                // Only the exact value "remove" deletes data; any other value skips deletion but
                // still clears the flag below.
                if (rootWeb.Properties[INSTALLER_REMOVE_DATA] == "remove")
                {
                    RemoveList(rootWeb, "Harepoint User Catalog Property List");
                    RemoveList(rootWeb, "UserCatalog User Properties Layout");
                    RemoveList(rootWeb, "Harepoint User Catalog Search Property List");

                    RemoveProperties(properties);
                }
                bool prevAllowUnsafeUpdates2 = rootWeb.AllowUnsafeUpdates;
                rootWeb.AllowUnsafeUpdates = true;

                // The flag is cleared both in the legacy property bag and through DeleteProperty,
                // so the next deactivation keeps data unless the installer sets the flag again.
                rootWeb.Properties[INSTALLER_REMOVE_DATA] = null;
                rootWeb.DeleteProperty(INSTALLER_REMOVE_DATA);

                rootWeb.Update();
                rootWeb.Properties.Update();
                rootWeb.AllowUnsafeUpdates = prevAllowUnsafeUpdates2;
            }
            #endregion

        }



        #region Unnesessary Methods

        /// <summary>
        /// Installation needs no work; everything happens at activation.
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }


        /// <summary>
        /// Uninstallation needs no work; cleanup happens at deactivation.
        /// </summary>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        /// <summary>
        /// Upgrades are not handled here; version changes are detected in FeatureActivated.
        /// </summary>
        public override void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, IDictionary<string, string> parameters)
        {
        }
        #endregion
    }
}
