using System;

namespace HarePoint.SelfService
{
    /// <summary>
    /// Stops the saving of the settings page; the page has shown the reason already.
    /// </summary>
    public class SaveSettingsException : Exception
    {
        public SaveSettingsException(string message)
            : base(message)
        {
        }
    }
}
