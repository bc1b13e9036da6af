/*
 * Installs and removes SharePoint alert-template handlers across the farm, and sets up or tears
 * down per-web data when a web-scoped feature is activated or deactivated. At farm level, each
 * SPWebService's alert templates are parsed as XML, given Properties entries that name the handler
 * assembly and class, and saved back through SPAlertTemplate.Update. At web level, the serialized
 * template collection is kept in the web's property bag. Stored settings are restored and compared
 * by version, and a template list is created or its "List Type" choices refreshed. Deactivation
 * deletes the list and stored properties only when the web carries an installer flag with the
 * value "remove".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using System.Security;
using System.Xml;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using System.Reflection;

namespace HarePoint.CustomAlerts.Lib
{
    public static class FeaturesManagment
    {
        /// <summary>
        /// Visits each service in the local farm and installs handlers only on those that are
        /// SPWebService. Because SetHandlers rethrows, a failure on one web service stops the loop
        /// before the remaining ones are reached.
        /// </summary>
        [SecuritySafeCritical()]
        public static void ActivateWebApplicationFeature()
        {

            foreach (SPService spService in SPFarm.Local.Services)
            {
                if (spService is SPWebService)
                {
                    SetHandlers(spService as SPWebService);
                }
            }
        }

        /// <summary>
        /// Counterpart of ActivateWebApplicationFeature. RemoveHandlers logs its errors instead of
        /// throwing, so every web service is visited even when one of them fails.
        /// </summary>
        [SecuritySafeCritical()]
        public static void DeActivateWebApplicationFeature()
        {

            foreach (SPService spService in SPFarm.Local.Services)
            {
                if (spService is SPWebService)
                {
                    RemoveHandlers(spService as SPWebService);
                }
            }
        }

        /// <summary>
        /// Rewrites each alert template of the web service so that it references the assembly
        /// loaded by simple name. Every failure, including a missing assembly or an unaccepted
        /// public key, is logged and rethrown to the caller; on success the method returns true.
        /// </summary>
        [SecuritySafeCritical()]
        private static bool SetHandlers(SPWebService webService)
        {

            try
            {
                Assembly asm = Assembly.LoadWithPartialName("HarePoint.CustomAlerts.Lib");
                if (asm != null)
                {
                    string asmfullname = asm.FullName;
                    // The offset 15 is the length of "PublicKeyToken=". The substring runs from
                    // just after it to the end of the full name, so "..., PublicKeyToken=0123abcd"
                    // yields "0123abcd".
                    string currentAssemblyPublicKeyToken = asmfullname.Substring(
                        asmfullname.LastIndexOf("PublicKeyToken=") + 15,
                        asmfullname.Length - asmfullname.LastIndexOf("PublicKeyToken=") - 15);

                    Globals.EventLog.WriteInformation(string.Format("Asm Full Name: {0}", asmfullname));

                    // The handler is installed only when the loaded assembly's token is one of the
                    // accepted keys; otherwise no template is changed and an exception is raised.
                    if (Globals.NotifyAssebmlyPublicKeys.Contains(currentAssemblyPublicKeyToken))
                    {
                        SPAlertTemplateCollection spAlerts = new SPAlertTemplateCollection(webService);

                        foreach (SPAlertTemplate alert in spAlerts)
                        {
                            Globals.EventLog.WriteInformation(string.Format("Loading template file..."));
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(alert.Xml);
                            Globals.EventLog.WriteInformation(string.Format("Template file has been loaded."));

                            XmlNodeList nodeList = doc.GetElementsByTagName("Properties");
                            // With exactly one Properties element, a new Properties sibling
                            // holding the handler entries is inserted right after it, in the same
                            // namespace URI. A template with no Properties element is saved back
                            // unchanged.
                            if (nodeList.Count == 1)
                            {
                                XmlNode oldPropertiesNode = nodeList[0];
                                XmlNode newPropertiesNode = CreateHandlerNode(asmfullname, doc, doc.CreateNode(XmlNodeType.Element, "Properties", oldPropertiesNode.NamespaceURI));

                                oldPropertiesNode.ParentNode.InsertAfter(newPropertiesNode, oldPropertiesNode);
                            }
                            else if (nodeList.Count > 1)
                            {
                                // With several Properties elements, the one that already holds a
                                // handler assembly entry is reused, so repeated activation
                                // rewrites it instead of adding another. Notification entries are
                                // searched first, then update entries.
                                XmlNodeList assemblyNameNodeList = doc.GetElementsByTagName("NotificationHandlerAssembly");
                                if (assemblyNameNodeList.Count == 0)
                                {
                                    assemblyNameNodeList = doc.GetElementsByTagName("UpdateHandlerAssembly");

                                }
                                // If neither lookup finds exactly one element, the last Properties
                                // element is the one overwritten.
                                XmlNode propertiesNodeWithoutHandler = nodeList[nodeList.Count - 1];
                                if (assemblyNameNodeList.Count == 1)
                                {
                                    propertiesNodeWithoutHandler = assemblyNameNodeList[0].ParentNode;
                                }
                                else
                                {
                                    propertiesNodeWithoutHandler = nodeList[nodeList.Count - 1];
                                }
                                // Clearing the node drops any earlier handler entries before
                                // CreateHandlerNode appends fresh ones.
                                propertiesNodeWithoutHandler.InnerXml = "";

                                propertiesNodeWithoutHandler = CreateHandlerNode(asmfullname, doc, propertiesNodeWithoutHandler);
                            }
                            try
                            {
                                Globals.EventLog.WriteInformation(string.Format("Trying to save..."));
                                Globals.EventLog.WriteInformation(string.Format("Content:{0}", doc.InnerXml));
                                alert.Xml = doc.InnerXml;
                                alert.Update();
                            }
                            catch (Exception ex)
                            {
                                // Wraps the save error with the web service name; the outer catch
                                // then logs it and rethrows.
                                throw new Exception(string.Format("Error while installing E-mail handler on the following Web Service {0}. Error message: Public key is not found. Exception: {1}",
                                    webService.Name, ex.Message), ex);
                            }

                        }
                        Globals.EventLog.WriteInformation(string.Format("E-mail handler has been installed on following Web service {0}", webService.Name));
                    }
                    else
                    {
                        throw new Exception(string.Format("Can't install E-mail handler on the following Web Service {0}. Error message: Public key is not found.", webService.Name));
                    }
                }
                else
                {
                    throw new Exception(string.Format("Can't install E-mail handler on the following Web Service {0}. Error message: Handler Assemly is not found in GAC.", webService.Name));
                }
            }
            catch (Exception ex)
            {
                Globals.EventLog.WriteError(string.Format("Can't install E-mail handler on the following Web Service {0}. Error message: {1}.", webService.Name, ex.Message));
                throw;
            }

            return true;
        }

        /// <summary>
        /// Appends to the given node a NotificationHandlerAssembly element holding the assembly
        /// full name and a NotificationHandlerClassName element, then returns that same node. The
        /// elements are created with CreateElement(name), so they carry no namespace URI.
        /// </summary>
        [SecuritySafeCritical()]
        private static XmlNode CreateHandlerNode(string asmfullname, XmlDocument doc, XmlNode parentPropertiesNode)
        {
            XmlElement asmElement = doc.CreateElement("NotificationHandlerAssembly");
            asmElement.InnerText = asmfullname;

            XmlElement classElement = doc.CreateElement("NotificationHandlerClassName");
            classElement.InnerText = "HarePoint.CustomAlerts.AlertsHandler.CustomAlertNotifyHandler";

            XmlElement asmUpElement = doc.CreateElement("UpdateHandlerAssembly");
            asmUpElement.InnerText = asmfullname;

            XmlElement classUpElement = doc.CreateElement("UpdateHandlerClassName");
            classUpElement.InnerText = "HarePoint.CustomAlerts.AlertsHandler.CustomAlertUpdateHandler";

            parentPropertiesNode.AppendChild(asmElement);
            parentPropertiesNode.AppendChild(classElement);

            return parentPropertiesNode;
        }
        /// <summary>
        /// Removes the handler-bearing Properties element from each template of the web service.
        /// Errors are logged and not rethrown, so the caller keeps going.
        /// </summary>
        [SecuritySafeCritical()]
        private static void RemoveHandlers(SPWebService webService)
        {
            try
            {
                SPAlertTemplateCollection spAlerts = new SPAlertTemplateCollection(webService);

                foreach (SPAlertTemplate alert in spAlerts)
                {
                    Globals.EventLog.WriteInformation(string.Format("Loading template file..."));
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(alert.Xml);
                    Globals.EventLog.WriteInformation(string.Format("Template file has been loaded."));

                    XmlNodeList nodeList = doc.GetElementsByTagName("NotificationHandlerAssembly");
                    // A template has its containing element removed only when it has exactly one
                    // NotificationHandlerAssembly. Every template is saved back, whether it
                    // changed or not.
                    if (nodeList.Count == 1)
                    {
                        XmlNode propertiesNodeWithoutHandler = nodeList[0].ParentNode;
                        propertiesNodeWithoutHandler.ParentNode.RemoveChild(propertiesNodeWithoutHandler);
                    }
                    Globals.EventLog.WriteInformation(string.Format("Trying to save..."));
                    Globals.EventLog.WriteInformation(string.Format("Content:{0}", doc.InnerXml));
                    alert.Xml = doc.InnerXml;
                    alert.Update();
                }
                Globals.EventLog.WriteInformation(string.Format("E-mail handler has been removed on following Web service {0}", webService.Name));
            }
            catch (Exception ex)
            {
                Globals.EventLog.WriteError(string.Format("Can't remove E-mail handler on the following Web Service {0}. Error message: {1}.",
                    webService.Name, ex.Message));
            }

        }

        /// <summary>
        /// Runs on web feature activation. It refreshes the stored template collection, creates or
        /// updates the template list, and finally stores settings stamped with the hard-coded
        /// library version.
        /// </summary>
        [SecuritySafeCritical]
        public static void ActivateWebFeature(SPFeatureReceiverProperties properties)
        {
            CustomAlertTemplateCollection _templates = new CustomAlertTemplateCollection();
            bool needSetTemplates;

            var web = properties.Feature.Parent as SPWeb;
            Globals.EventLog.WriteInformation(string.Format("Start  Web {0} activation", web.Name));

            CustomAlertTemplateCollection _templates2 = new CustomAlertTemplateCollection();
            // The property key is a fixed prefix plus "_AlertTemplates"; RemoveProperties deletes
            // the same key.
            string keyName = string.Format("{0}_AlertTemplates", "8415c204-302c-436c-9f10-e8aefe3d0fed");
            if (web.AllProperties.ContainsKey(keyName))
            {
                // The stored XML is deserialized, LoadAlertTemplates is run on it whether or not
                // it is empty, and the result is serialized back under the same key.
                _templates2 = (CustomAlertTemplateCollection)XmlSerilizeUtility.XmlStr2Obj<CustomAlertTemplateCollection>(web.AllProperties[keyName].ToString());
                if (_templates2.Count == 0)
                    _templates2.LoadAlertTemplates(web);
                else
                    _templates2.LoadAlertTemplates(web);
                web.SetProperty(string.Format("{0}_AlertTemplates", "8415c204-302c-436c-9f10-e8aefe3d0fed"), XmlSerilizeUtility.Obj2XmlStr(_templates2));
            }
            else
            {
                // With no stored value, templates are loaded from the web and added as a new
                // property.
                _templates2.LoadAlertTemplates(web);
                web.AddProperty(string.Format("{0}_AlertTemplates", "8415c204-302c-436c-9f10-e8aefe3d0fed"), XmlSerilizeUtility.Obj2XmlStr(_templates2));
            }
            _templates = _templates2;
            
            try
            {
                // A failure while saving the property is only logged, and activation goes on.
                web.Update();
                Globals.EventLog.WriteInformation(string.Format("Web {0} property has been created!", web.Name));
            }
            catch (Exception ex)
            {
                Globals.EventLog.WriteError(string.Format("Can't create web {0} property {1}!", web.Name, ex.Message));
            }
            var currentLibVersion = new Version("1.3.3918.1055"); 
            var s = new Settings();


            var installedLibVersion = default(Version);
            
            try
            {

                s.RestoreSettings(web);

                installedLibVersion = s.Version;
                // needSetTemplates is true only when the hard-coded version is strictly newer than
                // the stored one. For example, a stored 1.3.3900.0 gives 1 and true, while an
                // equal version gives 0 and false. A null stored version also counts as older,
                // because Version.CompareTo(null) returns 1.
                needSetTemplates = currentLibVersion.CompareTo(installedLibVersion) == 1;
            }
            catch (Exception ex)
            {
                Globals.EventLog.WriteError(string.Format("{0} Can't restore settings of the product.", web.Url), ex);

                // If the settings can't be restored, fresh defaults are used instead and saved at
                // the end, replacing what was stored.
                s = new Settings();

                installedLibVersion = s.Version;
                needSetTemplates = false;

            }

            // Both branches ensure the template list while unsafe updates are temporarily allowed.
            // An upgrade additionally resets the installation time in the license info.
            if (needSetTemplates)
            {
                s.LicenseInfo.InstallationTime = DateTime.Now;
                var w = web;
                var originalAllowUnsafeUpdates = w.AllowUnsafeUpdates;
                w.AllowUnsafeUpdates = true;

                EnsureTemplatesList(web, _templates);

                w.Update();
                w.AllowUnsafeUpdates = originalAllowUnsafeUpdates;
            }
            else
            {
                var w = web;
                var originalAllowUnsafeUpdates = w.AllowUnsafeUpdates;
                w.AllowUnsafeUpdates = true;

                EnsureTemplatesList(web, _templates);

                w.Update();
                w.AllowUnsafeUpdates = originalAllowUnsafeUpdates;
            }

            // The current version is saved last, so a later activation with the same library
            // version compares equal and does not reset the installation time.
            s.Version = currentLibVersion;
            s.SaveSettings(web);
            Globals.EventLog.WriteInformation(string.Format("End Web {0} activation", web.Name));
        }

        /// <summary>
        /// Cleanup runs only when the web carries the installer flag. With the value "remove", the
        /// template list and stored properties are deleted; in either case the flag is then
        /// cleared.
        /// </summary>
        [SecuritySafeCritical]
        public static void DeactivateFeature(SPFeatureReceiverProperties properties)
        {
            var web = properties.Feature.Parent as SPWeb;
            if (web.Properties.ContainsKey("harepoint_installer_removedata_HCA"))
            {
                if (web.Properties["harepoint_installer_removedata_HCA"] == "remove")
                {
                    RemoveList(web, "HarePoint Custom Alert Templates");
                    RemoveProperties(web);
                }

                var originalAllowUnsafeUpdates = web.AllowUnsafeUpdates;
                web.AllowUnsafeUpdates = true;

                // The flag is nulled and deleted, then both the web and its Properties bag are
                // updated so that the removal is persisted.
                web.Properties["harepoint_installer_removedata_HCA"] = null;

                web.DeleteProperty("harepoint_installer_removedata_HCA");

                web.Update();
                web.Properties.Update();
                web.AllowUnsafeUpdates = originalAllowUnsafeUpdates;
            }
        }

        /// <summary>
        /// Creates the template list when no list with that title exists; otherwise it only
        /// refreshes the list's choice values from the collection.
        /// </summary>
        [SecuritySafeCritical]
        private static void EnsureTemplatesList(SPWeb web,
			CustomAlertTemplateCollection _templates)
        {
			if (web.Lists.TryGetList("HarePoint Custom Alert Templates") == null)
			{
				CreateTemplateList(web, _templates);
			}
			else
			{
				AddChoices(web.Lists.TryGetList("HarePoint Custom Alert Templates"), _templates);
			}
        }

        /// <summary>
        /// Builds the list from the named list template, makes it undeletable, and then fills its
        /// choices. Any error is logged and swallowed, so activation continues without the list.
        /// </summary>
        [SecuritySafeCritical]
        private static void CreateTemplateList(SPWeb web,
			CustomAlertTemplateCollection _templates)
        {
            try
            {
                RemoveList(web, "HarePoint Custom Alert Templates");
				var template = web.ListTemplates["HarePoint Custom Alerts - Alert Templates"];

                var listGuid = web.Lists.Add("HarePoint Custom Alert Templates", String.Empty, template);
				var list = web.Lists[listGuid];
                list.AllowDeletion = false;
                list.Update();
                Globals.EventLog.WriteInformation(string.Format("Template list has been created. Version {0}", "1.3.3918.1055"));

                AddChoices(list, _templates);
            }
            catch (Exception ex)
            {
                Globals.EventLog.WriteError(string.Format("Can't create template list! {0}", ex.Message));

            }
        }
        
        /// <summary>
        /// Replaces all choices of the list's "List Type" field with the non-empty template names,
        /// in collection order, and sets the default to the first template's name. For example,
        /// names "A", "" and "B" give choices A and B with default A.
        /// </summary>
        [SecuritySafeCritical]
        private static void AddChoices(SPList templatelist, CustomAlertTemplateCollection _templates)
        {
            SPFieldChoice choice = templatelist.Fields["List Type"] as SPFieldChoice;
            choice.Choices.Clear();
			for (int i = 0; i < _templates.Count; i++)
			{
				if (!String.IsNullOrEmpty(_templates[i].AlertTemplateName))
				{
					choice.Choices.Add(_templates[i].AlertTemplateName);
				}
			}
            choice.DefaultValue = _templates[0].AlertTemplateName;
            choice.Update();
        }

        /// <summary>
        /// Does nothing when no list has the title. Deletion is re-enabled first, because
        /// CreateTemplateList sets AllowDeletion to false.
        /// </summary>
        [SecuritySafeCritical]
        private static void RemoveList(SPWeb spWeb, String title)
        {
            var list = spWeb.Lists.TryGetList(title);
            if (list == null) return;
            if (!list.AllowDeletion)
            {
                list.AllowDeletion = true;
                list.Update();
            }

            list.Delete();
        }

        /// <summary>
        /// Deletes the three property-bag keys built from the fixed prefix with the suffixes
        /// "_AlertTemplates", "_Version" and "_Lic", skipping any that are absent. It then saves
        /// the web and restores the previous unsafe-updates setting.
        /// </summary>
        [SecuritySafeCritical]
        private static void RemoveProperties(SPWeb web)
        {
            bool originalAllowUnsafeUpdates = web.AllowUnsafeUpdates;
            web.AllowUnsafeUpdates = true;

            var propertyName = string.Format("{0}_AlertTemplates", "8415c204-302c-436c-9f10-e8aefe3d0fed");
            if (web.AllProperties.ContainsKey(propertyName))
            {
                web.DeleteProperty(propertyName);
            }

            propertyName = string.Format("{0}_Version", "8415c204-302c-436c-9f10-e8aefe3d0fed");
            if (web.AllProperties.ContainsKey(propertyName))
            {
                web.DeleteProperty(propertyName);
            }

            propertyName = string.Format("{0}_Lic", "8415c204-302c-436c-9f10-e8aefe3d0fed");
            if (web.AllProperties.ContainsKey(propertyName))
            {
                web.DeleteProperty(propertyName);
            }
            web.Update();

            web.AllowUnsafeUpdates = originalAllowUnsafeUpdates;
        }

    }

}
