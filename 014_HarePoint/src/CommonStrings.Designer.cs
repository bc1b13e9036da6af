namespace LorvoDor {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class CommonStrings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal CommonStrings() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("LorvoDor.CommonStrings", typeof(CommonStrings).Assembly);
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
        
        internal static string GnrlInfDeployedTo {
            get {
                return ResourceManager.GetString("GnrlInfDeployedTo", resourceCulture);
            }
        }
        
        internal static string GnrlInfInstallVersion {
            get {
                return ResourceManager.GetString("GnrlInfInstallVersion", resourceCulture);
            }
        }
        
        internal static string GnrlInfLicStatus {
            get {
                return ResourceManager.GetString("GnrlInfLicStatus", resourceCulture);
            }
        }
        
        internal static string GnrlInfServerCount {
            get {
                return ResourceManager.GetString("GnrlInfServerCount", resourceCulture);
            }
        }
        
        internal static string GnrlInfServers {
            get {
                return ResourceManager.GetString("GnrlInfServers", resourceCulture);
            }
        }
        
        internal static string GnrlInfTblAttribute {
            get {
                return ResourceManager.GetString("GnrlInfTblAttribute", resourceCulture);
            }
        }
        
        internal static string GnrlInfTblValue {
            get {
                return ResourceManager.GetString("GnrlInfTblValue", resourceCulture);
            }
        }
        
        internal static string InstallAllAssemblies {
            get {
                return ResourceManager.GetString("InstallAllAssemblies", resourceCulture);
            }
        }
        
        internal static string InstallAllResources {
            get {
                return ResourceManager.GetString("InstallAllResources", resourceCulture);
            }
        }
        
        internal static string InstallAllWebconfigs {
            get {
                return ResourceManager.GetString("InstallAllWebconfigs", resourceCulture);
            }
        }
        
        internal static string InstallDevexpressAssemblies {
            get {
                return ResourceManager.GetString("InstallDevexpressAssemblies", resourceCulture);
            }
        }
        
        internal static string InstallFail {
            get {
                return ResourceManager.GetString("InstallFail", resourceCulture);
            }
        }
        
        internal static string InstallFeatureDefinitions {
            get {
                return ResourceManager.GetString("InstallFeatureDefinitions", resourceCulture);
            }
        }
        
        internal static string InstallPelririaAssemblies {
            get {
                return ResourceManager.GetString("InstallPelririaAssemblies", resourceCulture);
            }
        }
        
        internal static string InstallPass {
            get {
                return ResourceManager.GetString("InstallPass", resourceCulture);
            }
        }
        
        internal static string InstallResources {
            get {
                return ResourceManager.GetString("InstallResources", resourceCulture);
            }
        }
        
        internal static string InstallServerUnavailable {
            get {
                return ResourceManager.GetString("InstallServerUnavailable", resourceCulture);
            }
        }
        
        internal static string InstallSolution {
            get {
                return ResourceManager.GetString("InstallSolution", resourceCulture);
            }
        }
        
        internal static string InstallTblMain {
            get {
                return ResourceManager.GetString("InstallTblMain", resourceCulture);
            }
        }
        
        internal static string InstallTblMessage {
            get {
                return ResourceManager.GetString("InstallTblMessage", resourceCulture);
            }
        }
        
        internal static string InstallTblServer {
            get {
                return ResourceManager.GetString("InstallTblServer", resourceCulture);
            }
        }
        
        internal static string InstallTblStatus {
            get {
                return ResourceManager.GetString("InstallTblStatus", resourceCulture);
            }
        }
        
        internal static string InstallTblSub {
            get {
                return ResourceManager.GetString("InstallTblSub", resourceCulture);
            }
        }
        
        internal static string InstallTblWebApp {
            get {
                return ResourceManager.GetString("InstallTblWebApp", resourceCulture);
            }
        }
        
        internal static string InstallTimerJobs {
            get {
                return ResourceManager.GetString("InstallTimerJobs", resourceCulture);
            }
        }
        
        internal static string InstallWebConfig {
            get {
                return ResourceManager.GetString("InstallWebConfig", resourceCulture);
            }
        }
        
        internal static string LicRegistered {
            get {
                return ResourceManager.GetString("LicRegistered", resourceCulture);
            }
        }
        
        internal static string LicTrial {
            get {
                return ResourceManager.GetString("LicTrial", resourceCulture);
            }
        }
        
        internal static string LicUnregistered {
            get {
                return ResourceManager.GetString("LicUnregistered", resourceCulture);
            }
        }
        
        internal static string ResFileNotExistErr {
            get {
                return ResourceManager.GetString("ResFileNotExistErr", resourceCulture);
            }
        }
        
        internal static string UlsTblArea {
            get {
                return ResourceManager.GetString("UlsTblArea", resourceCulture);
            }
        }
        
        internal static string UlsTblEventId {
            get {
                return ResourceManager.GetString("UlsTblEventId", resourceCulture);
            }
        }
        
        internal static string UlsTblLevel {
            get {
                return ResourceManager.GetString("UlsTblLevel", resourceCulture);
            }
        }
        
        internal static string UlsTblMessage {
            get {
                return ResourceManager.GetString("UlsTblMessage", resourceCulture);
            }
        }
        
        internal static string UlsTblProcess {
            get {
                return ResourceManager.GetString("UlsTblProcess", resourceCulture);
            }
        }
        
        internal static string UlsTblTime {
            get {
                return ResourceManager.GetString("UlsTblTime", resourceCulture);
            }
        }
        
        internal static string WebModAdministration {
            get {
                return ResourceManager.GetString("WebModAdministration", resourceCulture);
            }
        }
        
        internal static string WebModContent {
            get {
                return ResourceManager.GetString("WebModContent", resourceCulture);
            }
        }
        
        internal static string WebModsInvalidVersion {
            get {
                return ResourceManager.GetString("WebModsInvalidVersion", resourceCulture);
            }
        }
        
        internal static string WebModTblInfoColumn {
            get {
                return ResourceManager.GetString("WebModTblInfoColumn", resourceCulture);
            }
        }
        
        internal static string WebModTblInfoDesc {
            get {
                return ResourceManager.GetString("WebModTblInfoDesc", resourceCulture);
            }
        }
        
        internal static string WebModTblName {
            get {
                return ResourceManager.GetString("WebModTblName", resourceCulture);
            }
        }
        
        internal static string WebModTblPath {
            get {
                return ResourceManager.GetString("WebModTblPath", resourceCulture);
            }
        }
        
        internal static string WebModTblWebService {
            get {
                return ResourceManager.GetString("WebModTblWebService", resourceCulture);
            }
        }
    }
}
