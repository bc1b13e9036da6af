using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace FenmeBex.Installer.Core
{
    /// <summary>
    /// Installed SharePoint: found as a SharePoint server shows it, by the Microsoft.SharePoint assembly it loads.
    /// </summary>
    public class SPVersion
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SPVersion"/> class.
        /// </summary>
        public SPVersion()
        {
            Assembly sp = LoadInstalled("Microsoft.SharePoint");
            if (sp == null)
            {
                return;
            }

            Version version = sp.GetName().Version;
            switch (version.Major)
            {
                case 12:
                    Generation = SPGeneration.SP2007;
                    break;
                case 14:
                    Generation = SPGeneration.SP2010;
                    break;
                case 15:
                    Generation = SPGeneration.SP2013;
                    break;
                case 16:
                    // SharePoint 2019 shares version 16 with 2016; its builds start at 16.0.10000.
                    Generation = FileVersionInfo.GetVersionInfo(sp.Location).FileBuildPart >= 10000 ? SPGeneration.SP2019 : SPGeneration.SP2016;
                    break;
            }

            Edition = LoadInstalled("Microsoft.Office.Server") != null ? "Server" : "Foundation";
        }

        private static Assembly LoadInstalled(string name)
        {
            try
            {
                return Assembly.Load(name);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets SharePoint generation; Undefined when no SharePoint is installed.
        /// </summary>
        public SPGeneration Generation { get; private set; }

        /// <summary>
        /// Gets SharePoint edition (Foundation or Server).
        /// </summary>
        public string Edition { get; private set; }
    }
}
