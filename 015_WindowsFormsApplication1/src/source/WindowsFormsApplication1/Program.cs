/*
 * Entry point that wires global exception and exit handlers, sets up Windows Forms rendering and
 * stops unless the process holds the Administrators role. It then opens the log and hands control
 * to Executor.Start. Unhandled exceptions go to a crash file, and the exit handler closes the log
 * session.
 */
using System;
using System.Security.Policy;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using FenmeBex.Installer.Core;

namespace FenmeBex.Installer.Executor
{
    /// <summary>
    /// Entry point.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Run the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Handlers are attached first, so they are in place for the admin check's exit and for
            // failures in Executor.Start.
            Application.ApplicationExit += new EventHandler(Application_ApplicationExit);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);

            // Both calls come before the first window, including the admin error box, as Windows
            // Forms requires.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // check permissions
            if (!IsRunAsAdmin())
            {
                MessageBox.Show(
                    Resources.StrErrorAdminRequired,
                    Resources.StrError,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                Application.Exit();

                return;
            }

            Log.Initialize();
            Log.Write(LogLevel.Separator, "================ Session Started ================");

            Executor executor = new Executor();
            executor.Start();
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject may not be an Exception, in which case the cast passes null.
            Globals.DumpErrorToCrashFile("Installer", e.ExceptionObject as Exception);
        }

        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Globals.DumpErrorToCrashFile("Installer", e.Exception);
        }

        static void Application_ApplicationExit(object sender, EventArgs e)
        {
            Log.Write(LogLevel.Separator, "================ Session Ended ================");
            Log.WriteEmptyLine();

            Log.Shutdown();
        }

        static bool IsRunAsAdmin()
        {
            WindowsIdentity id = WindowsIdentity.GetCurrent();
            WindowsPrincipal p = new WindowsPrincipal(id);
            // Under UAC, an administrator running without elevation does not hold this role, so
            // the installer must be started elevated.
            return p.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
