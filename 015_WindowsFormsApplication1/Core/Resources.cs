using System.Resources;

namespace FenmeBex.Installer.Core
{
    /// <summary>
    /// Strings of the installers (Resources.resx).
    /// </summary>
    public static class Resources
    {
        private static readonly ResourceManager Manager = new ResourceManager(typeof(Resources));

        public static string StrError
        {
            get { return Manager.GetString("StrError"); }
        }

        public static string StrErrorAdminRequired
        {
            get { return Manager.GetString("StrErrorAdminRequired"); }
        }

        public static string StrErrorUnhandledException
        {
            get { return Manager.GetString("StrErrorUnhandledException"); }
        }

        public static string StrErrorNoPermissionsForMainForm
        {
            get { return Manager.GetString("StrErrorNoPermissionsForMainForm"); }
        }

        public static string StrMainFormTitle
        {
            get { return Manager.GetString("StrMainFormTitle"); }
        }
    }
}
