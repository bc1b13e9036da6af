// Stand-in for SharePoint's PowerShell snap-in (Microsoft.SharePoint.PowerShell): the commands HelpDesk's
// utility sends, run against the farm. Not the real product.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace System.Management.Automation.Runspaces
{
    internal class SharePointSnapIn
    {
        public const string Name = "Microsoft.SharePoint.PowerShell";

        /// <summary>Runs the command; null when it is not one of the snap-in's.</summary>
        public List<PSObject> Run(string command, string[] args)
        {
            switch (command.ToLowerInvariant())
            {
                case "get-spsolution":
                    string identity = Parameter(args, "Identity");
                    List<SPSolution> solutions = SPFarm.Local.Solutions.Where(s => identity == null || string.Equals(s.Name, identity, StringComparison.OrdinalIgnoreCase) || s.Id.ToString() == identity.ToLowerInvariant()).ToList();
                    if (identity != null && solutions.Count == 0)
                    {
                        throw new RuntimeException(string.Format("Cannot find an SPSolution object with Id or Name: {0}.", identity));
                    }

                    return solutions.Select(s => new PSObject(s)).ToList();
                case "install-spfeature":
                    SPFarm.Local.FeatureDefinitions.Add(Parameter(args, "Path") + "/feature.xml", Guid.Empty, args.Contains("-force", StringComparer.OrdinalIgnoreCase));
                    SPFarm.Local.Update();
                    return new List<PSObject>();
                case "uninstall-spfeature":
                    SPFeatureDefinition definition = SPFarm.Local.FeatureDefinitions[Parameter(args, "Identity")];
                    if (definition == null)
                    {
                        throw new RuntimeException(string.Format("Cannot find a Feature object with Path or Id: {0} in scope Local farm.", Parameter(args, "Identity")));
                    }

                    SPFarm.Local.FeatureDefinitions.Remove(definition.Id, args.Contains("-force", StringComparer.OrdinalIgnoreCase));
                    SPFarm.Local.Update();
                    return new List<PSObject>();
                case "stsadm":
                    if (Parameter(args, "o") != "copyappbincontent")
                    {
                        throw new RuntimeException("Command line error.");
                    }

                    CopyAppBinContent();
                    return new List<PSObject>();
                default:
                    return null;
            }
        }

        /// <summary>The value after -NAME (or -NAME:value).</summary>
        private static string Parameter(string[] args, string name)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], "-" + name, StringComparison.OrdinalIgnoreCase))
                {
                    return i + 1 < args.Length ? args[i + 1] : string.Empty;
                }

                if (args[i].StartsWith("-" + name + ":", StringComparison.OrdinalIgnoreCase))
                {
                    return args[i].Substring(name.Length + 2);
                }
            }

            return null;
        }

        /// <summary>Copies the hive's CONFIG/BIN and CONFIG/Resources into each web application's _app_bin and App_GlobalResources.</summary>
        private static void CopyAppBinContent()
        {
            foreach (SPWebApplication webApplication in SPWebService.ContentService.WebApplications)
            {
                foreach (SPIisSettings settings in webApplication.IisSettings.Values)
                {
                    Copy(SPUtility.GetGenericSetupPath(@"CONFIG\BIN"), Path.Combine(settings.Path.FullName, "_app_bin"));
                    Copy(SPUtility.GetGenericSetupPath(@"CONFIG\Resources"), Path.Combine(settings.Path.FullName, "App_GlobalResources"));
                }
            }
        }

        private static void Copy(string from, string to)
        {
            if (!Directory.Exists(from))
            {
                return;
            }

            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            }
        }
    }
}
