/*
 * Sets up the knowledge base when its feature is installed or activated, and undoes the farm-level
 * part when it is uninstalled. Install adds a diagnostics service and three web.config entries
 * through the farm's content web service. Uninstall retracts the same entries and then the
 * diagnostics service. Activation on a web provisions lists in the feature's configured language,
 * makes sure a site-level client web part feature is active, and fills an empty default page with
 * two web parts. Errors inside the try blocks are logged and rethrown, except in the page step,
 * where they are only logged.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI;
using Microsoft.SharePoint.WebPartPages;
using HarePoint.KnowledgeBase.Deployment;
using HarePoint.KnowledgeBase.Diagnostics;
using HarePoint.KnowledgeBase.DevExpressUtils;
using System.Xml;
using HarePoint.KnowledgeBase.Http;
using Microsoft.SharePoint.Utilities;
using System.Web.UI.WebControls;
using HarePoint.KnowledgeBase.EmbeddedResources;

namespace HarePoint.KnowledgeBase.Features.WebInstaller
{
    [Guid("810485ea-770d-400a-a38f-4cbb97954d0b")]
    public class HarePointKnowledgeBaseEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// The steps run in a fixed order, and each runs inside a monitored scope so that its
        /// duration is traced. The page step has to come after the client feature step.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                SPFeature installFeature = properties.Feature;
                using (new SPMonitoredScope("[HKB] Creating HarePoint Knowledge Base lists"))
                {
                    // The provisioning language comes from the feature's own property bag, so
                    // activation relies on a "Language" property being supplied with the feature.
                    string language = installFeature.Properties["Language"].Value;
                    HKBDataProvisioningProvider.Deploy(installFeature.Parent as SPWeb, language);
                }
                // ensure that HarePoint.Knowledgebase.ClientWebParts.WebPart was activated
                // to avoid "cannot import web part" error during installation
                using (new SPMonitoredScope("[HKB] Ensure HarePoint Knowledge Base Client Web Part feature activated"))
                {
                    SPSite kbSite = (installFeature.Parent as SPWeb).Site;
                    Guid kbClientWebPartFeatureId = new Guid("4cc8bc9b-0b0f-430b-9add-79ec4f82f8ef");
                    SPFeature kbClientWebPartFeature = kbSite.Features[kbClientWebPartFeatureId];
                    // The feature is added only when it is missing from the site collection's
                    // features, so repeated activations leave an active feature alone.
                    if (kbClientWebPartFeature == null)
                        kbSite.Features.Add(kbClientWebPartFeatureId);
                }

                using (new SPMonitoredScope("[HKB] Modify default page in HarePoint Knowledge Base site"))
                {
                    ModifyDefaultPage(installFeature.Parent as SPWeb);
                }
            }
            catch (Exception ex)
            {
                HKBLog.WriteException(ex, "Failed to activate HarePointKnowledgeBase feature");
                throw;
            }
        }

        /// <summary>
        /// Only a default page with no web parts at all is changed, so a page that already holds
        /// web parts, including one filled by an earlier activation, is left as it is. Errors are
        /// logged and swallowed, so a failure here does not fail activation.
        /// </summary>
        private void ModifyDefaultPage(SPWeb rootWeb)
        {
            try
            {
                SPFile defaultFile = rootWeb.GetFile("default.aspx");
                SPLimitedWebPartManager wpMan = defaultFile.GetLimitedWebPartManager(PersonalizationScope.Shared);
                if (wpMan.WebParts.Count == 0)
                {
                    // add web parts 
                    var wpContentEditor = new ContentEditorWebPart();
                    XmlDocument doc = new XmlDocument();
                    XmlElement rootElement = doc.CreateElement("MyElement");

                    // The embedded HTML template has two tokens. [%weburl%] becomes the web's
                    // server-relative URL, so a web at /sites/kb yields /sites/kb, and
                    // [%NewHivePrefix%] becomes the hive prefix. The result is stored as the
                    // element's inner text, which is how the content editor web part receives its
                    // HTML.
                    var configContent = EmbeddedResources.EmbeddedResources.defaultpagecontentright.Replace("[%weburl%]", rootWeb.ServerRelativeUrl);
                    rootElement.InnerText = configContent.Replace("[%NewHivePrefix%]", Globals.NewHivePrefix);
                    wpContentEditor.Content = rootElement;
                    wpContentEditor.ChromeType = PartChromeType.None;
                    wpMan.AddWebPart(wpContentEditor, "Left", 0);

                    var wpImage = new ImageWebPart();
                    wpImage.ChromeType = PartChromeType.None;
                    // The prefix is appended straight after /_layouts, so it has to carry any
                    // leading slash itself.
                    wpImage.ImageLink = "/_layouts" + Globals.NewHivePrefix + "/images/HarePoint/KnowledgeBase/hkb-boxshot.png";
                    wpMan.AddWebPart(wpImage, "Right", 0);
                    rootWeb.Update();
                }
                else
                {
                    HKBLog.WriteTrace(Microsoft.SharePoint.Administration.TraceSeverity.Medium, "Skipping modification of default page");
                }
            }
            catch (Exception ex)
            {
                HKBLog.WriteException(ex, "Unable to modify default page");
            }
        }

        /// <summary>
        /// Deactivation undoes nothing: the lists, the client web part feature and the page web
        /// parts all stay in place.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        /// <summary>
        /// The diagnostics service is deployed before the try block, so an exception from it
        /// propagates without the log entry written below.
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            //deploy HarePoint KB Diagnostics Service
            HKBDiagnosticsService.Deploy();

            // deploy devexpress http handlers
            try
            {
                using (new SPMonitoredScope("[HKB] Deploying HarePoint Knowledge Base web.config modifications"))
                {
                    SPWebService service = SPWebService.ContentService;
                    DevExpressHttpHandler.Deploy(service.WebConfigModifications);
                    DevExpressHttpModule.Deploy(service.WebConfigModifications);
                    HKBHttpModule.Deploy(service.WebConfigModifications);
                    // Update persists the changed modification collection, and
                    // ApplyWebConfigModifications then writes the entries into the web.config
                    // files, so Update has to come first.
                    service.Update();
                    service.ApplyWebConfigModifications();
                }
            }
            catch (Exception ex)
            {
                HKBLog.WriteException(ex, "Failed to install HarePointKnowledgeBase feature");
                throw;
            }
        }

        /// <summary>
        /// Reverses installation: the web.config entries are retracted and applied first, and the
        /// diagnostics service is removed last. Because the catch rethrows, a failure in the
        /// web.config step leaves the diagnostics service in place.
        /// </summary>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            // remove devexpress http handlers
            try
            {
                using (new SPMonitoredScope("[HKB] Retracting HarePoint Knowledge Base web.config modifications"))
                {
                    SPWebService service = SPWebService.ContentService;
                    DevExpressHttpHandler.Retract(service.WebConfigModifications);
                    DevExpressHttpModule.Retract(service.WebConfigModifications);
                    HKBHttpModule.Retract(service.WebConfigModifications);
                    service.Update();
                    service.ApplyWebConfigModifications();
                }
            }
            catch (Exception ex)
            {
                HKBLog.WriteException(ex, "Failed to uninstall HarePointKnowledgeBase feature");
                throw;
            }

            // remove HarePoint KB diagnostics service
            HKBDiagnosticsService.Retract();
        }

    }

}
