using System.Globalization;
using System.Resources;

namespace HarePoint.MFA.Utils
{
    /// <summary>
    /// The product's strings (JALTEREN_Main.resx, embedded), in the language asked for.
    /// </summary>
    public static class Resources
    {
        private static readonly ResourceManager Manager = new ResourceManager("HarePoint.MFA.Resources.JALTEREN_Main", typeof(Resources).Assembly);

        public static string GetLocalizedString(string key, uint lcid)
        {
            return Manager.GetString(key, new CultureInfo((int)lcid));
        }
    }
}
