using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using System.Linq;
using System.Collections.Generic;


namespace HarePoint.DiscussionBoard.Features.Feature1
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("f34ce096-4bd7-4593-85b3-68e4bbf26d9b")]
    public class Feature1EventReceiver : SPFeatureReceiver
    {
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPWeb web = properties.Feature.Parent as SPWeb;
            string projectFolderSPLibrary = (web.ServerRelativeUrl != "/" ? web.ServerRelativeUrl : String.Empty) + Globals.WebRelativeProjectSPFolderUrl;
            SPFolder attachesFolder = null;
            try { attachesFolder = web.Folders[projectFolderSPLibrary]; }
            catch { }
            if (attachesFolder != null && attachesFolder.Exists)
            {
                RemoveFilesInFolder(attachesFolder);
                attachesFolder.Delete();
            }

            SPList atachesList = web.Lists.TryGetList("MeldaToAttachStore");
            if (atachesList != null)
            {
                atachesList.Delete();
            }
            web.Update();
        }

        /// <summary>
        /// Recursively removes all files in specified folder using Delete method of SPFolder.Files,
        /// this is done because SPFolder.Delete() works terribly slow
        /// </summary>
        private void RemoveFilesInFolder(SPFolder folder)
        {
            foreach (SPFolder subFolder in folder.SubFolders)
            {
                RemoveFilesInFolder(subFolder);
            }
            List<string> files = folder.Files.Cast<SPFile>().Select(file => file.ServerRelativeUrl).ToList();
            foreach (string file in files)
            {
                folder.Files.Delete(file);
            }
        }
    }
}
