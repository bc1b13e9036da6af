/*
 * Checks a SharePoint farm installation and reports the result as DataTables that share one
 * six-column string layout: main part, sub part, server, web application, status and message. Each
 * public check method covers one area: assemblies in the GAC of each online server, the farm's
 * global config object, the solution, web.config entries, global resource files, feature
 * definitions or timer jobs. Most of them insert a summary row at index 0 whose status is fail
 * when a row below it failed. Remote servers are pinged first, then probed over WMI and through
 * administrative file shares. ReportInstallationCheck runs the checks in turn, merges their tables
 * and formats the result as text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Text;
using Microsoft.SharePoint.Administration;
using System.Xml;
using HarePoint.SharePoint.HelpDesk.Deployment.ProductSettings;

namespace LorvoDor
{
    /// <summary>
    /// Holds only static members, so callers use the public check methods directly and no state is
    /// kept between calls.
    /// </summary>
    class MLInstallationChecker
    {
        /// <summary>
        /// Signature for a pass/fail test handed to GetRowWithStatus. That method turns true into
        /// pass, false into fail, and a thrown exception into fail plus the exception message.
        /// </summary>
        public delegate bool RowChecker();

        #region private
        /// <summary>
        /// Gets the empty installation data table.
        /// </summary>
        /// <returns></returns>
        private static DataTable GetEmptyInstallationDataTable()
        {
            // Every check table starts from this layout, so tables from different checks can be
            // merged into one report without column mismatches. Cells that are never set stay
            // DBNull.
            DataTable tab = new DataTable();

            tab.Columns.Add(new DataColumn(CommonStrings.InstallTblMain, typeof(string)));
            tab.Columns.Add(new DataColumn(CommonStrings.InstallTblSub, typeof(string)));
            tab.Columns.Add(new DataColumn(CommonStrings.InstallTblServer, typeof(string)));
            tab.Columns.Add(new DataColumn(CommonStrings.InstallTblWebApp, typeof(string)));
            tab.Columns.Add(new DataColumn(CommonStrings.InstallTblStatus, typeof(string)));
            tab.Columns.Add(new DataColumn(CommonStrings.InstallTblMessage, typeof(string)));

            return tab;
        }

        /// <summary>
        /// MLs the assemblies.
        /// </summary>
        /// <param name="isPelriria">if set to <c>true</c> [is pelriria].</param>
        /// <returns></returns>
        private static DataTable MLAssemblies(bool isPelriria)
        {
            // Detail rows for each server and assembly are added first. newRow is held back as the
            // summary row and is inserted at the top once the overall status is known.
            DataTable retval = GetEmptyInstallationDataTable();
            DataRow newRow = retval.NewRow();

            // The flag chooses both the label used in every row and the list of relative assembly
            // paths to look for.
            string mainPart = isPelriria ? CommonStrings.InstallPelririaAssemblies : CommonStrings.InstallDevexpressAssemblies;
            newRow[CommonStrings.InstallTblMain] = mainPart;

            string[] assembliesPaths = isPelriria ? MLInstallationVars.mlAssembliesPath : MLInstallationVars.otherAssembliesPath;

            foreach (SPServer server in SPFarm.Local.Servers)
            {
                // Servers that are not Online, or whose role is Invalid, are skipped without any
                // row, so they cannot make the summary fail.
                if( server.Status != SPObjectStatus.Online || server.Role == SPServerRole.Invalid )
                {
                    continue;
                }

                // no remote server no verification
                if (!IsServerAvailable(server.Name))
                {
                    // A server that does not answer the ping gets one fail row covering all
                    // assemblies, instead of one row per assembly.
                    DataRow serverRow = retval.NewRow();
                    serverRow = GetServerNotAvailableRow(mainPart, CommonStrings.InstallAllAssemblies, server.Name, serverRow);
                    retval.Rows.Add(serverRow);
                    continue;
                }

                try
                {
                    // Both WMI queries run once per server, before the assembly loop. If either
                    // throws, for example on access denied or an unreachable RPC service, the
                    // catch below writes a fail row with the exception text for every assembly
                    // path on that server.
                    string serverWinDir = GetWindowsDirectoryWMI(server.Name);
                    bool is64bit = IsWindows64bit(server.Name);

                    foreach (string assPath in assembliesPaths)
                    {
                        DataRow curRow = retval.NewRow();
                        curRow[CommonStrings.InstallTblMain] = mainPart;
                        curRow[CommonStrings.InstallTblSub] = assPath;
                        curRow[CommonStrings.InstallTblServer] = server.Name;
                        // The lambda captures server, serverWinDir, assPath and is64bit from this
                        // iteration. It is invoked right away inside GetRowWithStatus, before the
                        // loop moves on.
                        curRow = GetRowWithStatus(
                            () =>
                            {
                                return CheckAssemblyExist(server.Name, serverWinDir, assPath, is64bit);
                            }, curRow);
                        retval.Rows.Add(curRow);
                    }
                }
                catch (Exception ex)
                {
                    foreach (string assPath in assembliesPaths)
                    {
                        DataRow curRow = retval.NewRow();
                        curRow[CommonStrings.InstallTblMain] = mainPart;
                        curRow[CommonStrings.InstallTblServer] = server.Name;
                        curRow[CommonStrings.InstallTblSub] = assPath;
                        curRow[CommonStrings.InstallTblStatus] = CommonStrings.InstallFail;
                        curRow[CommonStrings.InstallTblMessage] = ex.Message;
                        retval.Rows.Add(curRow);
                    }
                }
            }

            // The scan covers every row added so far, including server-unavailable and exception
            // rows. One missing assembly on one server therefore marks the whole area as fail.
            if (IsFailExist(retval))
                newRow[CommonStrings.InstallTblStatus] = CommonStrings.InstallFail;
            else
                newRow[CommonStrings.InstallTblStatus] = CommonStrings.InstallPass;

            // Inserting at index 0 keeps the summary row first in this table and, after merging,
            // first in its block of the report.
            retval.Rows.InsertAt(newRow, 0);

            return retval;
        }

        /// <summary>
        /// Gets the server not available row.
        /// </summary>
        /// <param name="mainPart">The main part.</param>
        /// <param name="subPart">The sub part.</param>
        /// <param name="server">The server.</param>
        /// <param name="row">The row.</param>
        /// <returns></returns>
        private static DataRow GetServerNotAvailableRow(string mainPart, string subPart, string server, DataRow row)
        {
            // Fills the given row in place and returns it. The row is not added to any table here,
            // so the caller must add it.
            row[CommonStrings.InstallTblMain] = mainPart;
            row[CommonStrings.InstallTblSub] = subPart;
            row[CommonStrings.InstallTblServer] = server;
            row[CommonStrings.InstallTblStatus] = CommonStrings.InstallFail;
            row[CommonStrings.InstallTblMessage] = CommonStrings.InstallServerUnavailable;
            return row;
        }

        /// <summary>
        /// Gets the row with status.
        /// </summary>
        /// <param name="checker">The checker.</param>
        /// <param name="row">The row.</param>
        /// <returns></returns>
        private static DataRow GetRowWithStatus(RowChecker checker, DataRow row)
        {
            try
            {
                // A checker that returns false sets only the status and leaves the message cell
                // DBNull. MLResources relies on that to fill in its own message.
                bool checkResult = checker.Invoke();
                if (checkResult)
                    row[CommonStrings.InstallTblStatus] = CommonStrings.InstallPass;
                else
                {
                    row[CommonStrings.InstallTblStatus] = CommonStrings.InstallFail;
                }
            }
            catch (Exception ex)
            {
                // Exceptions become a fail row carrying the exception text instead of being
                // rethrown, so one failing check does not stop the rest of the table.
                row[CommonStrings.InstallTblStatus] = CommonStrings.InstallFail;
                row[CommonStrings.InstallTblMessage] = ex.Message;
            }
            return row;
        }

        /// <summary>
        /// Determines whether [is service instance in server] [the specified server].
        /// </summary>
        /// <param name="server">The server.</param>
        /// <param name="service">The service.</param>
        /// <returns></returns>
        private static bool IsServiceInstanceInServer(SPServer server, SPService service)
        {
            // Returns true at the first instance of the service whose Server equals the given
            // server and whose status is anything but Disabled. A service with no instances, or
            // none on that server, yields false.
            bool retval = false;
            foreach (SPServiceInstance serInstance in service.Instances)
            {
                if (serInstance.Server == server)
                {
                    if (serInstance.Status != SPObjectStatus.Disabled)
                    {
                        retval = true;
                        break;
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// MLs the web configs helper.
        /// </summary>
        /// <param name="server">The server.</param>
        /// <param name="webAppName">The web app name.</param>
        /// <param name="path">The path.</param>
        /// <param name="isAdministrative">if set to <c>true</c> [is administrative].</param>
        /// <returns></returns>
        private static DataTable MLWebConfigsHelper(string server, string webAppName, string path, bool isAdministrative)
        {
            // Produces one row per expected web.config modification for one IIS zone of one web
            // application on one server.
            DataTable retval = GetEmptyInstallationDataTable();
            Dictionary<string, bool> mods;
            try
            {
                // Any failure to open or parse the remote web.config lands in the catch below. So
                // does a repeated expression in the modification list, because Dictionary.Add
                // throws on a duplicate key. Either way every modification is marked fail with the
                // same message.
                mods = CheckWebconfig(server, path, MLInstallationVars.GetRightWebConfMods(isAdministrative));
            }
            catch (Exception ex)
            {
                // all modificators haf fail
                foreach (string mod in MLInstallationVars.GetRightWebConfMods(isAdministrative))
                {
                    DataRow newRow = retval.NewRow();
                    newRow[CommonStrings.InstallTblMain] = CommonStrings.InstallWebConfig;
                    newRow[CommonStrings.InstallTblSub] = mod;
                    newRow[CommonStrings.InstallTblServer] = server;
                    newRow[CommonStrings.InstallTblWebApp] = webAppName;
                    newRow[CommonStrings.InstallTblStatus] = CommonStrings.InstallFail;
                    newRow[CommonStrings.InstallTblMessage] = ex.Message;
                    retval.Rows.Add(newRow);
                }
                // Returning here skips the loop below, because mods was never assigned.
                return retval;
            }

            // Dictionary enumeration order is not guaranteed by .NET, so these rows are not
            // promised to follow the order of the modification list.
            foreach (KeyValuePair<string, bool> modEntry in mods)
            {
                DataRow newRow = retval.NewRow();
                newRow[CommonStrings.InstallTblMain] = CommonStrings.InstallWebConfig;
                newRow[CommonStrings.InstallTblSub] = modEntry.Key;
                newRow[CommonStrings.InstallTblServer] = server;
                newRow[CommonStrings.InstallTblWebApp] = webAppName;
                // True means the XPath expression matched at least one node in the remote
                // web.config.
                newRow[CommonStrings.InstallTblStatus] = modEntry.Value ? CommonStrings.InstallPass : CommonStrings.InstallFail;
                retval.Rows.Add(newRow);
            }

            return retval;
        }

        /// <summary>
        /// Determines whether [is server available] [the specified machine name].
        /// </summary>
        /// <param name="machineName">Name of the machine.</param>
        /// <returns></returns>
        private static bool IsServerAvailable(string machineName)
        {
            // Only a successful echo reply counts. A timeout, an unreachable host, or a
            // PingException such as an unknown host name all leave the result false.
            bool retval = false;
            Ping ping = new Ping();
            try
            {
                // The timeout is 10000 milliseconds, so each silent server can add up to ten
                // seconds to every check that visits it.
                PingReply status = ping.Send(machineName, 10000);
                retval = (status.Status == IPStatus.Success);
            }
            catch (PingException)
            {
            }
            return retval;
        }

        /// <summary>
        /// Gets the windows directory WMI.
        /// </summary>
        /// <param name="machineName">Name of the machine.</param>
        /// <returns></returns>
        private static string GetWindowsDirectoryWMI(string machineName)
        {
            // Connects to the root\cimv2 WMI namespace on the named machine. Connect throws on
            // failure, and MLAssemblies catches that per server.
            string patternManagementPath = string.Format(@"\\{0}\root\cimv2", machineName);
            string queryPattern = string.Format("SELECT windowsdirectory FROM Win32_OperatingSystem");

            ManagementScope scope = new ManagementScope(patternManagementPath);
            scope.Connect();

            ObjectQuery query = new ObjectQuery(queryPattern);
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

            string windowsPath = string.Empty;
            ManagementObjectCollection queryCollection = searcher.Get();
            // If several instances come back, the last one wins. If none do, the empty string is
            // returned, and the GAC paths are then built relative to nothing.
            foreach (ManagementObject wmiObj in queryCollection)
            {
                windowsPath = wmiObj["windowsdirectory"].ToString();
            }

            return windowsPath;
        }

        /// <summary>
        /// Determines whether [is windows64bit] [the specified machine name].
        /// </summary>
        /// <param name="machineName">Name of the machine.</param>
        /// <returns></returns>
        private static bool IsWindows64bit(string machineName)
        {
            // Opens the same kind of WMI connection as GetWindowsDirectoryWMI again rather than
            // sharing it, so each server is queried twice per MLAssemblies call.
            string patternManagementPath = string.Format(@"\\{0}\root\cimv2", machineName);
            string queryPattern = string.Format("SELECT * FROM Win32_OperatingSystem");

            ManagementScope scope = new ManagementScope(patternManagementPath);
            scope.Connect();

            ObjectQuery query = new ObjectQuery(queryPattern);
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

            bool retval = false;

            ManagementObjectCollection queryCollection = searcher.Get();
            foreach (ManagementObject wmiObj in queryCollection)
            {
                // Version
                string version = wmiObj["Version"].ToString();
                // Only the first character of Version is parsed. For "6.1.7601" that gives 6,
                // which goes on to the architecture test, while any version whose first digit is
                // below 6 is treated as not 64-bit. A non-digit first character makes int.Parse
                // throw to the caller.
                if (int.Parse(version.Substring(0, 1)) < 6)
                    continue;

                string osArchitecture = wmiObj["OSArchitecture"].ToString();
                // Any architecture text containing "64", such as "64-bit", makes the result true
                // and ends the scan. Any other text leaves it false.
                if (osArchitecture.IndexOf("64") >= 0)
                {
                    retval = true;
                    break;
                }
            }

            return retval;
        }

        /// <summary>
        /// Checks the file exist.
        /// </summary>
        /// <param name="machineName">Name of the machine.</param>
        /// <param name="filePath">The file path.</param>
        /// <returns></returns>
        private static bool CheckFileExist(string machineName, string filePath)
        {
            // Existence is tested through the administrative share path from GetRemotePath, so the
            // running account needs access to that share. File.Exists returns false rather than
            // throwing when access is denied or the path is invalid.
            return (File.Exists(GetRemotePath(machineName, filePath)));
        }

        /// <summary>
        /// Gets the remote path.
        /// </summary>
        /// <param name="machineName">Name of the machine.</param>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        private static string GetRemotePath(string machineName, string path)
        {
            // Every colon becomes a dollar sign to address the administrative share. Machine SRV1
            // with path C:\Windows\assembly gives \\SRV1\C$\Windows\assembly.
            return (string.Format("\\\\{0}\\{1}", machineName, path.Replace(':', '$')));
        }

        /// <summary>
        /// Checks the assembly exist.
        /// </summary>
        /// <param name="machineName">Name of the machine.</param>
        /// <param name="winDir">The win dir.</param>
        /// <param name="assPath">The ass path.</param>
        /// <param name="is64bit">if set to <c>true</c> [is64bit].</param>
        /// <returns></returns>
        private static bool CheckAssemblyExist(string machineName, string winDir, string assPath, bool is64bit)
        {
            // Lists both the Windows\assembly GAC folders and the Microsoft.NET\assembly ones. The
            // two 64-bit folders are added only when IsWindows64bit reported true for the server.
            List<string> gacLocations = new List<string>();
            gacLocations.Add(@"assembly\\GAC_MSIL");
            gacLocations.Add(@"assembly\\GAC");
            gacLocations.Add(@"assembly\\GAC_32");
            gacLocations.Add(@"Microsoft.NET\assembly\GAC_MSIL");
            gacLocations.Add(@"Microsoft.NET\assembly\GAC_32");
            if (is64bit)
            {
                gacLocations.Add(@"Microsoft.NET\assembly\GAC_64");
                gacLocations.Add(@"assembly\\GAC_64");
            }

            bool result = false;

            // The first location where the file exists ends the search with true; if no location
            // has it, the result is false. assPath is combined as given under each GAC folder, so
            // whatever subfolder structure it carries is expected directly beneath that root.
            foreach (string gac in gacLocations)
            {
                // With winDir C:\Windows, gac Microsoft.NET\assembly\GAC_MSIL and assPath A\A.dll,
                // this gives C:\Windows\Microsoft.NET\assembly\GAC_MSIL\A\A.dll. CheckFileExist
                // then turns that into \\SRV1\C$\Windows\Microsoft.NET\assembly\GAC_MSIL\A\A.dll.
                string assemblyLocation = Path.Combine(winDir, gac);
                assemblyLocation = Path.Combine(assemblyLocation, assPath);
                if (CheckFileExist(machineName, assemblyLocation))
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Determines whether [is fail exist] [the specified table].
        /// </summary>
        /// <param name="table">The table.</param>
        /// <returns></returns>
        private static bool IsFailExist(DataTable table)
        {
            // Compares the status text exactly with the fail string. A DBNull status reads as an
            // empty string and so never counts as a failure.
            foreach (DataRow row in table.Rows)
            {
                if (row[CommonStrings.InstallTblStatus].ToString() == CommonStrings.InstallFail)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// MLs the global config check.
        /// </summary>
        /// <returns></returns>
        public static DataTable MLGlobalConfigCheck()
        {
            // Produces a single row with a literal main-part label and no separate summary row.
            // Its own status is the area's result.
            DataTable retval = GetEmptyInstallationDataTable();

            DataRow newRow = retval.NewRow();
            newRow[CommonStrings.InstallTblMain] = "MLGlobalConfig";
            newRow = GetRowWithStatus(
                () => { return CheckMLGlobalConfig(); },
                newRow);

            retval.Rows.Add(newRow);

            return retval;
        }

        /// <summary>
        /// Checks the ML global config.
        /// </summary>
        /// <returns></returns>
        private static bool CheckMLGlobalConfig()
        {
            bool retVal;

            try
            {
                // Passes when the farm holds a child object of type MLGlobalConfig. Any exception
                // during the lookup is caught here, so it shows as a plain fail with no message
                // rather than reaching GetRowWithStatus.
                retVal = SPFarm.Local.GetChild<MLGlobalConfig>() != null;
            }
            catch
            {
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// MLs the help desk solution.
        /// </summary>
        /// <returns></returns>
        public static DataTable MLHelpDeskSolution()
        {
            // Single-row result in which the solution check's pass or fail is the area's status.
            // An exception from enumerating farm solutions is reported in the message cell.
            DataTable retval = GetEmptyInstallationDataTable();

            DataRow newRow = retval.NewRow();
            newRow[CommonStrings.InstallTblMain] = CommonStrings.InstallSolution;

            newRow = GetRowWithStatus(
                () => { return CheckSolutionExist(MLInstallationVars.solutionName); },
                newRow);

            retval.Rows.Add(newRow);

            return retval;
        }

        /// <summary>
        /// Checks the solution exist.
        /// </summary>
        /// <param name="solutionName">Name of the solution.</param>
        /// <returns></returns>
        private static bool CheckSolutionExist(string solutionName)
        {
            // The first solution whose name matches exactly, case-sensitively, decides the result.
            // Offline status gives false and any other status gives true. No match also gives
            // false.
            foreach (SPSolution solution in SPFarm.Local.Solutions)
            {
                if (solution.Name == solutionName)
                {
                    if (solution.Status == SPObjectStatus.Offline)
                        return false;
                    else
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// MLs the assemblies pelriria.
        /// </summary>
        /// <returns></returns>
        public static DataTable MLAssembliesPelriria()
        {
            // This wrapper and MLAssembliesOthers only select which assembly list and label
            // MLAssemblies uses.
            return MLAssemblies(true);
        }

        /// <summary>
        /// MLs the assemblies others.
        /// </summary>
        /// <returns></returns>
        public static DataTable MLAssembliesOthers()
        {
            return MLAssemblies(false);
        }

        /// <summary>
        /// MLs the timer jobs.
        /// </summary>
        /// <returns></returns>
        public static DataTable MLTimerJobs()
        {
            // Only web applications in MLHelpDeskInfo.WebAppsHHDDeployedToCollection are checked,
            // and the central administration application among them is skipped. No server
            // reachability is involved here.
            DataTable retval = GetEmptyInstallationDataTable();

            Collection<SPWebApplication> webApps = MLHelpDeskInfo.WebAppsHHDDeployedToCollection;
            foreach (SPWebApplication webApp in webApps)
            {
                if (webApp.IsAdministrationWebApplication)
                {
                    continue;
                }

                // Jobs are matched by their description text. Each value from GetAllMLJobs becomes
                // one row, which fails when the same string appears in GetNotDeployedMLJobs for
                // this web application.
                Dictionary<string, string> mlTimerJobs = MLJobsInfo.GetAllMLJobs();
                List<string> notDeployedJobs = MLJobsInfo.GetNotDeployedMLJobs(webApp);

                foreach (string jobDesc in mlTimerJobs.Values)
                {
                    DataRow newRow = retval.NewRow();
                    newRow[CommonStrings.InstallTblMain] = CommonStrings.InstallTimerJobs;
                    newRow[CommonStrings.InstallTblSub] = jobDesc;
                    newRow[CommonStrings.InstallTblWebApp] = webApp.Name;
                    newRow[CommonStrings.InstallTblStatus] = (notDeployedJobs.Contains(jobDesc) ? CommonStrings.InstallFail : CommonStrings.InstallPass);
                    retval.Rows.Add(newRow);
                }

                // A summary row is inserted at index 0 for each web application processed. Its
                // status looks at every row already in the table, including rows and summaries
                // from earlier web applications. With no qualifying web application the table
                // stays empty, with no summary row.
                DataRow firstRow = retval.NewRow();
                firstRow[CommonStrings.InstallTblMain] = CommonStrings.InstallTimerJobs;
                firstRow = GetRowWithStatus(
                    () => { return !IsFailExist(retval); },
                    firstRow);

                retval.Rows.InsertAt(firstRow, 0);
            }

            return retval;
        }

        /// <summary>
        /// MLs the web configs.
        /// </summary>
        /// <returns></returns>
        public static DataTable MLWebConfigs()
        {
            // Walks each server, then the web services with an active instance on it, then the
            // help desk web applications of those services, and checks the web.config in each IIS
            // zone directory.
            DataTable retval = GetEmptyInstallationDataTable();

            foreach (SPServer server in SPFarm.Local.Servers)
            {
                // The try covers the whole server. An exception from any web application on it
                // stops the remaining checks for that server and adds one fail row with no sub
                // part or web application.
                try
                {
                    // no remote server no verification
                    if( server.Status != SPObjectStatus.Online ||
                        server.Role == SPServerRole.Invalid )
                    {
                        continue;
                    }

                    if (!IsServerAvailable(server.Name))
                    {
                        DataRow serverRow = retval.NewRow();
                        serverRow = GetServerNotAvailableRow(CommonStrings.InstallWebConfig, CommonStrings.InstallAllWebconfigs, server.Name, serverRow);
                        retval.Rows.Add(serverRow);
                        continue;
                    }

                    foreach (SPService service in SPFarm.Local.Services)
                    {
                        if (!(service is SPWebService))
                            continue;
                        if (!IsServiceInstanceInServer(server, service))
                            continue;

                        SPWebService webService = service as SPWebService;
                        // Membership in the deployed collection decides which web applications are
                        // checked. Other applications on the same service get no rows.
                        Collection<SPWebApplication> webApps = MLHelpDeskInfo.WebAppsHHDDeployedToCollection;
                        foreach (SPWebApplication webApp in webService.WebApplications)
                        {
                            if (webApps.Contains(webApp))
                            {
                                // A web application extended to several zones has one IIS settings
                                // entry per zone, and each zone's web.config is read separately
                                // from its own directory.
                                foreach (SPIisSettings iisSett in webApp.IisSettings.Values)
                                {
                                    // Falls back to the display name when Name is empty, so the
                                    // web application column is not left blank.
                                    string WebAppName = string.IsNullOrEmpty(webApp.Name) ? webApp.DisplayName : webApp.Name;
                                    // Merge appends the helper's rows, because neither table has a
                                    // primary key that would let rows be matched and overwritten.
                                    retval.Merge(MLWebConfigsHelper(server.Name, WebAppName, iisSett.Path.FullName, webApp.IsAdministrationWebApplication));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DataRow BAT2010Row = retval.NewRow();
                    BAT2010Row[CommonStrings.InstallTblMain] = CommonStrings.InstallWebConfig;
                    BAT2010Row[CommonStrings.InstallTblServer] = server.Name;
                    BAT2010Row[CommonStrings.InstallTblStatus] = CommonStrings.InstallFail;
                    BAT2010Row[CommonStrings.InstallTblMessage] = ex.Message;
                    retval.Rows.Add(BAT2010Row);
                }
            }

            // final check
            DataRow firstRow = retval.NewRow();
            // The summary is computed after all servers, so it reflects every fail row, including
            // unavailable-server and exception rows. With no rows at all it passes.
            firstRow[CommonStrings.InstallTblMain] = CommonStrings.InstallWebConfig;
            firstRow = GetRowWithStatus(
                () => { return !IsFailExist(retval); },
                firstRow);
            retval.Rows.InsertAt(firstRow, 0);

            return retval;
        }

        /// <summary>
        /// MLs the resources.
        /// </summary>
        /// <returns></returns>
        public static DataTable MLResources()
        {
            // Follows the same server, web service, web application and zone walk as MLWebConfigs,
            // but produces one row per expected global resource file.
            DataTable retval = GetEmptyInstallationDataTable();

            // for each server
            foreach (SPServer server in SPFarm.Local.Servers)
            {
                try
                {
                    // no remote server no verification
                    if (server.Status != SPObjectStatus.Online ||
                        server.Role == SPServerRole.Invalid)
                    {
                        continue;
                    }

                    if (!IsServerAvailable(server.Name))
                    {
                        DataRow serverRow = retval.NewRow();
                        serverRow = GetServerNotAvailableRow(CommonStrings.InstallResources,
                            CommonStrings.InstallAllResources, server.Name, serverRow);
                        retval.Rows.Add(serverRow);
                        continue;
                    }

                    // for each web app in server
                    foreach (SPService service in SPFarm.Local.Services)
                    {
                        if (!(service is SPWebService))
                            continue;
                        if (!IsServiceInstanceInServer(server, service))
                            continue;

                        SPWebService webService = service as SPWebService;
                        Collection<SPWebApplication> webApps = MLHelpDeskInfo.WebAppsHHDDeployedToCollection;
                        foreach (SPWebApplication webApp in webService.WebApplications)
                        {
                            if (webApps.Contains(webApp))
                            {
                                foreach (SPIisSettings iisSett in webApp.IisSettings.Values)
                                {
                                    // check for all needed resources
                                    foreach (string resName in MLInstallationVars.globalResourcesNames)
                                    {
                                        // Resource files are expected in App_GlobalResources under
                                        // the zone's IIS directory, reached through the
                                        // administrative share of the server being checked.
                                        string filePath = Path.Combine(iisSett.Path.FullName, "App_GlobalResources");
                                        filePath = Path.Combine(filePath, resName);

                                        DataRow curRow = retval.NewRow();
                                        curRow[CommonStrings.InstallTblMain] = CommonStrings.InstallResources;
                                        curRow[CommonStrings.InstallTblServer] = server.Name;
                                        curRow[CommonStrings.InstallTblSub] = resName;

                                        string WebAppName = string.IsNullOrEmpty(webApp.Name) ? webApp.DisplayName : webApp.Name;
                                        curRow[CommonStrings.InstallTblWebApp] = WebAppName;

                                        // check for exist
                                        curRow = GetRowWithStatus(
                                            () =>
                                            {
                                                return (CheckFileExist(server.Name, filePath));
                                            }, curRow);

                                        string mesFileNotExistErr = string.Format(CommonStrings.ResFileNotExistErr, server.Name);

                                        // An exception message from GetRowWithStatus is kept. A
                                        // plain false result leaves the message DBNull, which
                                        // reads as empty, so it gets the formatted resources error
                                        // naming the server.
                                        if (curRow[CommonStrings.InstallTblStatus].Equals(CommonStrings.InstallFail))
                                        {
                                            // if reason is uncknown, write custom information
                                            if (string.IsNullOrEmpty(curRow[CommonStrings.InstallTblMessage].ToString()))
                                            {
                                                curRow[CommonStrings.InstallTblMessage] = string.Format(InterfaceStrings.ErrorResourcesMsg, server.Name);
                                            }
                                        }

                                        retval.Rows.Add(curRow);
                                    } // foreach (string resName inMLInstallationVars.globalResourcesNames)
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // As in MLWebConfigs, a server-level exception becomes one fail row without
                    // sub part or web application.
                    DataRow resRow = retval.NewRow();
                    resRow[CommonStrings.InstallTblMain] = CommonStrings.InstallResources;
                    resRow[CommonStrings.InstallTblServer] = server.Name;
                    resRow[CommonStrings.InstallTblStatus] = CommonStrings.InstallFail;
                    resRow[CommonStrings.InstallTblMessage] = ex.Message;
                    retval.Rows.Add(resRow);
                }
            }

            // final check
            DataRow firstRow = retval.NewRow();
            firstRow[CommonStrings.InstallTblMain] = CommonStrings.InstallResources;
            firstRow = GetRowWithStatus(
                () => { return !IsFailExist(retval); },
                firstRow);
            retval.Rows.InsertAt(firstRow, 0);

            return retval;
        }

        /// <summary>
        /// Gets the help desk features definitions.
        /// </summary>
        /// <returns></returns>
        public static DataTable MLFeaturesDefinitions()
        {
            // Checks feature definitions once for the farm rather than per server, with one row
            // per entry in MLInstallationVars.features.
            DataTable retval = GetEmptyInstallationDataTable();
            SPFarm farm = SPFarm.Local;

            // first row
            DataRow firstRow = retval.NewRow();
            // Tracks failure while the rows are added, which gives the same result IsFailExist
            // would give on the detail rows.
            bool firstRowError = false;
            firstRow[CommonStrings.InstallTblMain] = CommonStrings.InstallFeatureDefinitions;

            // for each feature
            foreach(KeyValuePair<Guid, string> featureDesc in MLInstallationVars.features)
            {
                DataRow newRow = retval.NewRow();
                newRow[CommonStrings.InstallTblMain] = CommonStrings.InstallFeatureDefinitions;
                newRow[CommonStrings.InstallTblSub] = featureDesc.Value;

                // The dictionary value is shown as the sub part, while the GUID key is what gets
                // matched. A farm that throws while enumerating definitions yields fail with the
                // exception message.
                newRow = GetRowWithStatus(
                    () => { return CheckFeatureDefinitions(farm, featureDesc.Key); },
                    newRow);

                if (newRow[CommonStrings.InstallTblStatus].ToString() == CommonStrings.InstallFail)
                    firstRowError = true;

                retval.Rows.Add(newRow);
            }

            // first row
            if (firstRowError)
            {
                firstRow[CommonStrings.InstallTblStatus] = CommonStrings.InstallFail;
            }
            else
            {
                firstRow[CommonStrings.InstallTblStatus] = CommonStrings.InstallPass;
            }

            retval.Rows.InsertAt(firstRow, 0);

            return retval;
        }

        #region - duplicate SPHelper

        /// <summary>
        /// Checks the webconfig.
        /// </summary>
        /// <param name="machineName">Name of the machine.</param>
        /// <param name="webAppPath">The web app path.</param>
        /// <param name="webConfigModifications">The web config modifications.</param>
        /// <returns></returns>
        private static Dictionary<string, bool> CheckWebconfig(string machineName, string webAppPath, string[] webConfigModifications)
        {
            // Returns one entry per XPath expression, true when SelectSingleNode finds a node. A
            // missing file, a share access error or malformed XML throws to MLWebConfigsHelper
            // instead.
            Dictionary<string, bool> webConfigModificationsResult = new Dictionary<string, bool>();
            string webConfigFile = GetRemotePath(machineName, webAppPath);
            webConfigFile = Path.Combine(webConfigFile, "web.config");

            XmlDocument config = new XmlDocument();
            // With no resolver, external resources referenced by the document, such as a DTD, are
            // not fetched while loading.
            config.XmlResolver = null;
            // The file is opened read-only and other readers are allowed. The using block closes
            // it only after every expression has been evaluated.
            using (StreamReader reader = new StreamReader(new FileStream(@webConfigFile, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                config.Load(reader);
                foreach (string webConfigMod in webConfigModifications)
                {
                    XmlNode nd = config.SelectSingleNode(webConfigMod);
                    if (nd == null)
                    {
                        webConfigModificationsResult.Add(webConfigMod, false);
                    }
                    else
                    {
                        webConfigModificationsResult.Add(webConfigMod, true);
                    }
                }
            }

            return webConfigModificationsResult;
        }

        /// <summary>
        /// Checks whether the feature definition exists in the farm.
        /// </summary>
        /// <returns></returns>
        private static bool CheckFeatureDefinitions(SPFarm farm, Guid featureId)
        {
            bool retval = false;

            // Scans the farm's feature definitions linearly, comparing GUIDs, and stops at the
            // first match. It returns false when no definition has the id.
            foreach (SPFeatureDefinition def in farm.FeatureDefinitions)
            {
                if (def.Id.Equals(featureId))
                {
                    retval = true;
                    break;
                }
            }

            return retval;
        }
        #endregion

        #endregion

        /// <summary>
        /// Reports the installation check.
        /// </summary>
        /// <returns></returns>
        public static string ReportInstallationCheck()
        {
            // The checks run one after another, so the total time is their sum, including ping
            // timeouts. An exception thrown outside a check's own catch blocks ends the whole
            // report.
            DataTable resultTable = MLAssembliesPelriria();
            // Merge appends each area's rows after the previous ones, so every area forms its own
            // block, most of them headed by their summary row.
            resultTable.Merge(MLAssembliesOthers());
            resultTable.Merge(MLGlobalConfigCheck());
            resultTable.Merge(MLWebConfigs());
            resultTable.Merge(MLResources());
            resultTable.Merge(MLFeaturesDefinitions());
            resultTable.Merge(MLTimerJobs());

            StringBuilder retval = new StringBuilder();
            // The heading is followed by the table text produced by
            // Helper.DataTableToFormattedString, and the result is returned as one string.
            retval.AppendLine("HarePoint HelpDesk installation info:");
            // print table
            retval.Append(Helper.DataTableToFormattedString(resultTable));

            return retval.ToString();
        }
    }
}
