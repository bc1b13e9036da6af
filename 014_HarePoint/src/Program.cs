using System;
using System.Windows.Forms;
using FenmeBex.Installer.Core;

namespace LorvoDor
{
    /// <summary>
    /// Entry point of the HelpDesk utility.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Log.Initialize("HelpDeskUtil.log");
            try
            {
                Application.Run(new MainForm());
            }
            finally
            {
                Log.Shutdown();
            }
        }
    }
}
