namespace LorvoDor {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class InterfaceStrings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal InterfaceStrings() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("LorvoDor.InterfaceStrings", typeof(InterfaceStrings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string btnReinstallFeature {
            get {
                return ResourceManager.GetString("btnReinstallFeature", resourceCulture);
            }
        }
        
        internal static string btnRepairResources {
            get {
                return ResourceManager.GetString("btnRepairResources", resourceCulture);
            }
        }
        
        internal static string DataCollectionInProgress {
            get {
                return ResourceManager.GetString("DataCollectionInProgress", resourceCulture);
            }
        }
        
        internal static string DeployWebConfigBtn {
            get {
                return ResourceManager.GetString("DeployWebConfigBtn", resourceCulture);
            }
        }
        
        internal static string Done {
            get {
                return ResourceManager.GetString("Done", resourceCulture);
            }
        }
        
        internal static string ErrorResourcesMsg {
            get {
                return ResourceManager.GetString("ErrorResourcesMsg", resourceCulture);
            }
        }
        
        internal static string FromLbl {
            get {
                return ResourceManager.GetString("FromLbl", resourceCulture);
            }
        }
        
        internal static string GeneralInfoTb {
            get {
                return ResourceManager.GetString("GeneralInfoTb", resourceCulture);
            }
        }
        
        internal static string GenerateBtn {
            get {
                return ResourceManager.GetString("GenerateBtn", resourceCulture);
            }
        }
        
        internal static string GenInfoLbl {
            get {
                return ResourceManager.GetString("GenInfoLbl", resourceCulture);
            }
        }
        
        internal static string GetLogBtn {
            get {
                return ResourceManager.GetString("GetLogBtn", resourceCulture);
            }
        }
        
        internal static string GlobalWebConfLblText {
            get {
                return ResourceManager.GetString("GlobalWebConfLblText", resourceCulture);
            }
        }
        
        internal static string HarepointHelpDeskErrorMsg {
            get {
                return ResourceManager.GetString("HarepointHelpDeskErrorMsg", resourceCulture);
            }
        }
        
        internal static string InstallationCheckBtn {
            get {
                return ResourceManager.GetString("InstallationCheckBtn", resourceCulture);
            }
        }
        
        internal static string InstallationCheckerInProgress {
            get {
                return ResourceManager.GetString("InstallationCheckerInProgress", resourceCulture);
            }
        }
        
        internal static string InstallationInfo {
            get {
                return ResourceManager.GetString("InstallationInfo", resourceCulture);
            }
        }
        
        internal static string InstallationTb {
            get {
                return ResourceManager.GetString("InstallationTb", resourceCulture);
            }
        }
        
        internal static string MainFormTitle {
            get {
                return ResourceManager.GetString("MainFormTitle", resourceCulture);
            }
        }
        
        internal static string ManualConfigsApplyBtn {
            get {
                return ResourceManager.GetString("ManualConfigsApplyBtn", resourceCulture);
            }
        }
        
        internal static string ManualConfigsRefreshBtn {
            get {
                return ResourceManager.GetString("ManualConfigsRefreshBtn", resourceCulture);
            }
        }
        
        internal static string ManualConfigsRemoveBtn {
            get {
                return ResourceManager.GetString("ManualConfigsRemoveBtn", resourceCulture);
            }
        }
        
        internal static string ManualWebConfLblText {
            get {
                return ResourceManager.GetString("ManualWebConfLblText", resourceCulture);
            }
        }
        
        internal static string PelririasWebConfigLbl {
            get {
                return ResourceManager.GetString("PelririasWebConfigLbl", resourceCulture);
            }
        }
        
        internal static string RefreshBtn {
            get {
                return ResourceManager.GetString("RefreshBtn", resourceCulture);
            }
        }
        
        internal static string ReinstallFeatureInProgress {
            get {
                return ResourceManager.GetString("ReinstallFeatureInProgress", resourceCulture);
            }
        }
        
        internal static string RepairResourcesInProgress {
            get {
                return ResourceManager.GetString("RepairResourcesInProgress", resourceCulture);
            }
        }
        
        internal static string ReportIncludeLbl {
            get {
                return ResourceManager.GetString("ReportIncludeLbl", resourceCulture);
            }
        }
        
        internal static string ReportLbl0 {
            get {
                return ResourceManager.GetString("ReportLbl0", resourceCulture);
            }
        }
        
        internal static string ReportLbl1 {
            get {
                return ResourceManager.GetString("ReportLbl1", resourceCulture);
            }
        }
        
        internal static string RetractWebConfigBtn {
            get {
                return ResourceManager.GetString("RetractWebConfigBtn", resourceCulture);
            }
        }
        
        internal static string SavedOnlyReportFileMsg {
            get {
                return ResourceManager.GetString("SavedOnlyReportFileMsg", resourceCulture);
            }
        }
        
        internal static string SavedReportFileMsg {
            get {
                return ResourceManager.GetString("SavedReportFileMsg", resourceCulture);
            }
        }
        
        internal static string SharepointErrorMsg {
            get {
                return ResourceManager.GetString("SharepointErrorMsg", resourceCulture);
            }
        }
        
        internal static string SqlServSartError {
            get {
                return ResourceManager.GetString("SqlServSartError", resourceCulture);
            }
        }
        
        internal static string ToLbl {
            get {
                return ResourceManager.GetString("ToLbl", resourceCulture);
            }
        }
        
        internal static string UlsLogLbl {
            get {
                return ResourceManager.GetString("UlsLogLbl", resourceCulture);
            }
        }
        
        internal static string UlsLogTb {
            get {
                return ResourceManager.GetString("UlsLogTb", resourceCulture);
            }
        }
        
        internal static string WebConfigModTb {
            get {
                return ResourceManager.GetString("WebConfigModTb", resourceCulture);
            }
        }
        
        internal static string WebConfigTimeoutMessage {
            get {
                return ResourceManager.GetString("WebConfigTimeoutMessage", resourceCulture);
            }
        }
        
        internal static string WebConfLbl {
            get {
                return ResourceManager.GetString("WebConfLbl", resourceCulture);
            }
        }
    }
}
