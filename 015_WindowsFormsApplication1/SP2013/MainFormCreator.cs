using System.Windows.Forms;
using FenmeBex.Installer.Core;

namespace FenmeBex.Installer.SP2013
{
    /// <summary>
    /// Creates the main form of the installer for SharePoint 2013.
    /// </summary>
    public class MainFormCreator : IAppFormCreator
    {
        /// <summary>
        /// Creates the main form.
        /// </summary>
        /// <returns>Main form.</returns>
        public Form CreateMainForm()
        {
            return new Form { Text = string.Format(Resources.StrMainFormTitle, "2013") };
        }
    }
}
