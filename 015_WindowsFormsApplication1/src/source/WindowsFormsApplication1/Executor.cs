/*
 * Prepares and opens the installer's main window. It logs startup and system details, then detects
 * the installed SharePoint generation. That generation picks an installer assembly path from
 * Globals, and the first concrete IAppFormCreator type in that assembly that returns a form
 * supplies the window run by Application.Run. Detection must come before form creation because its
 * result chooses the assembly file. Each failure on this path reaches Start as an exception, which
 * shows an error box, logs the exception and exits; GetFileVersion only feeds log lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using FenmeBex.Installer.Core;
using System.Security.Policy;

namespace FenmeBex.Installer.Executor
{
    /// <summary>
    /// Provides methods to start the installer UI.
    /// </summary>
    [SPGenerationDependent(DependsOnSP2007: true,
        DependsOnSP2010: true,
        DependsOnSP2013: true,
        DependsOnSP2016: true,
        DependsOnSP2019: true)]
    internal class Executor
    {
        /// <summary>
        /// Log message templates; the {0} and {1} slots are filled by Log.Write's extra arguments
        /// or by string.Format.
        /// </summary>
        private static class StringConstants
        {
            public const string PreparationStarted = "Preparation Started.";
            public const string CoreAssembly = "Core assembly: {0} (version {1}).";
            public const string DetectionSPVersion = "Detection of the installed SP version...";
            public const string FoundInstalledSP = "Found installed SharePoint. Generation: {0}. Edition: {1}.";
            public const string UnableToDetermineSPVersionError = "Unable to determine the version of the SharePoint. (error was occured).";
            public const string UnableToDetermineSPVersionUnknown = "The Microsoft SharePoint is not found on the computer where installation has been started or the version of SharePoint is not supported.";
            public const string UnknownSPGeneration = "Unknown SharePoint generation: {0}.";
            public const string LoadingAssembly = "Loading assembly {0}...";
            public const string SearchingIAppFormCreator = "Assembly {0} (version {1}) has been loaded. Searching IAppFormCreator interface...";
            public const string TryCreateMainForm = "Try to create main form using creator type {0}...";
            public const string MainFormCreated = "Main form has been created.";
            public const string UnableToFindIAppFormCreator = "Unable to find type with inteface {0} in assembly {1}.";
            public const string UnableToStartApplication = "Unable to start application.";
            public const string PreparationCompleted = "Preparation Completed.";
        }



        /// <summary>
        /// Initializes a new instance of the <see cref="Executor"/> class.
        /// </summary>
        public Executor()
        {
        }

        /// <summary>
        /// Start the installer tool.
        /// </summary>
        public void Start()
        {
            Log.Write(LogLevel.Debug, StringConstants.PreparationStarted);

            Log.Write(LogLevel.Debug, Log.GetSystemInfo());

            try
            {
                // The core assembly is the one that defines Log; it is used only to log its full
                // name and file version.
                Assembly coreAssembly = Assembly.GetAssembly(typeof(Log));
                if (coreAssembly != null)
                {
                    Log.Write(LogLevel.Debug, StringConstants.CoreAssembly, coreAssembly.FullName, GetFileVersion(coreAssembly.Location));
                }

                // Both calls throw instead of returning a failure value, so Application.Run is
                // reached only with a form from a creator.
                SPGeneration generation = GetInstalledSPGeneration();
                Form mainForm = CreateMainForm(generation);

                Log.Write(LogLevel.Information, StringConstants.PreparationCompleted);

                Application.Run(mainForm);
            }
            catch (Exception ex)
            {
                // The text comes from a resource format string whose slots take the log file name,
                // a line break and the exception message.
                MessageBox.Show(
                    string.Format(
                        Resources.StrErrorUnhandledException,
                        Path.GetFileName("installation.log"),
                        Environment.NewLine,
                        ex.Message),
                    Resources.StrError,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                Log.WriteException(StringConstants.UnableToStartApplication, ex);

                // MessageBox.Show is modal, so the user has dismissed the error and it has been
                // logged before exit is requested.
                Application.Exit();
            }
        }

        /// <summary>
        /// Gets installed SharePoint generation.
        /// </summary>
        /// <returns>Installed SharePoint generation.</returns>
        private SPGeneration GetInstalledSPGeneration()
        {
            Log.Write(LogLevel.Debug, StringConstants.DetectionSPVersion);

            SPGeneration generation = SPGeneration.Undefined;
            // Any exception from building SPVersion or reading its properties is wrapped, and the
            // original is kept as InnerException.
            try
            {
                SPVersion sp = new SPVersion();
                generation = sp.Generation;

                Log.Write(LogLevel.Debug, StringConstants.FoundInstalledSP, sp.Generation, sp.Edition);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(StringConstants.UnableToDetermineSPVersionError, ex);
            }

            // A detection that ran without error but found Undefined means no supported
            // installation, which gets its own message apart from the error case above.
            if (generation == SPGeneration.Undefined)
            {
                throw new InvalidOperationException(StringConstants.UnableToDetermineSPVersionUnknown);
            }

            return generation;
        }

        /// <summary>
        /// Returns main form.
        /// </summary>
        /// <param name="generation">SharePoint generation.</param>
        /// <returns>Main form.</returns>
        [SPGenerationDependent(DependsOnSP2007: true,
                               DependsOnSP2010: true,
                               DependsOnSP2013: true,
                               DependsOnSP2016: true,
                               DependsOnSP2019: true)]
        private Form CreateMainForm(SPGeneration generation)
        {
            string assemblyFile = null;

            // Each supported generation maps to one assembly path; for example, SP2013 selects
            // Globals.FenmeBexInstallerSP2013Path. Any other value, such as Undefined, throws an
            // ArgumentException that names the generation.
            if (generation == SPGeneration.SP2007)
            {
                assemblyFile = Globals.FenmeBexInstallerSP2007Path;
            }
            else
                if (generation == SPGeneration.SP2010)
                {
                    assemblyFile = Globals.FenmeBexInstallerSP2010Path;
                }
                else
                    if (generation == SPGeneration.SP2013)
                    {
                        assemblyFile = Globals.FenmeBexInstallerSP2013Path;
                    }
                    else
                        if (generation == SPGeneration.SP2016)
                        {
                            assemblyFile = Globals.FenmeBexInstallerSP2016Path;
                        }
                        else
                            if (generation == SPGeneration.SP2019)
                            {
                                assemblyFile = Globals.FenmeBexInstallerSP2019Path;
                            }
                            else
                            {
                                throw new ArgumentException(string.Format(StringConstants.UnknownSPGeneration, generation));
                            }

            Log.Write(LogLevel.Debug, StringConstants.LoadingAssembly, assemblyFile);

            Evidence evidence = new Evidence();
            evidence.AddHost(new Url(assemblyFile));
            evidence.AddHost(new Zone(SecurityZone.MyComputer));

            // The assembly is loaded by file path, so a missing or unloadable file throws here and
            // the exception travels up to Start's handler.
            Assembly asm = Assembly.LoadFrom(assemblyFile);

            Log.Write(LogLevel.Debug, StringConstants.SearchingIAppFormCreator, asm.FullName, GetFileVersion(assemblyFile));

            // Candidates are matched by the interface's simple name rather than by type identity,
            // and abstract types are skipped because Activator cannot create them. They are tried
            // in the order GetTypes returns them.
            foreach (Type type in asm.GetTypes()
                .Where(type => type.GetInterface(typeof(IAppFormCreator).Name) != null && !type.IsAbstract))
            {
                Log.Write(LogLevel.Debug, StringConstants.TryCreateMainForm, type.FullName);

                IAppFormCreator creator = (IAppFormCreator)Activator.CreateInstance(type);
                try
                {
                    Form form = creator.CreateMainForm();
                    // A null form means this creator produced nothing, so the loop moves on to the
                    // next candidate type.
                    if (form != null)
                    {
                        Log.Write(LogLevel.Debug, StringConstants.MainFormCreated);

                        Log.Write(LogLevel.Debug, string.Format("Current UI Culture: {0}, Current Culture: {1}",
                            Thread.CurrentThread.CurrentUICulture.Name,
                            Thread.CurrentThread.CurrentCulture.Name));

                        return form;
                    }
                }
                catch (SecurityException ex)
                {
                    throw new SPInstallException(Resources.StrErrorNoPermissionsForMainForm, ex);
                }
            }

            // This is reached when no type in the assembly qualifies or when every creator
            // returned null.
            throw new InvalidOperationException(
                string.Format(
                    StringConstants.UnableToFindIAppFormCreator,
                    typeof(IAppFormCreator).Name,
                    assemblyFile));
        }

        /// <summary>
        /// Get version of assembly with specified path.
        /// </summary>
        /// <param name="path">Path to assembly or another file.</param>
        /// <returns>Version of file.</returns>
        private string GetFileVersion(string path)
        {
            // A relative path is resolved against the current directory before the existence
            // check.
            path = Path.GetFullPath(path);

            if (!File.Exists(path))
            {
                // A missing file gives the text "unknown" instead of throwing, so logging a
                // version cannot stop startup.
                return "unknown";
            }

            // FileVersionInfo reads the version resource embedded in the file, so a file without
            // one can yield a null version string.
            return System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion;
        }
    }
}
