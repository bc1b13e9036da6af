using System.Windows.Forms;

namespace FenmeBex.Installer.Core
{
    /// <summary>
    /// Creates the main form of a per-generation installer.
    /// </summary>
    public interface IAppFormCreator
    {
        /// <summary>
        /// Creates the main form.
        /// </summary>
        /// <returns>Main form.</returns>
        Form CreateMainForm();
    }
}
