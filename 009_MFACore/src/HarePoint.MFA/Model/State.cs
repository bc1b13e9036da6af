using System.Web;
using HarePoint.MFA.Settings;

namespace HarePoint.MFA.Model
{
    /// <summary>
    /// The sign-in state of the current browser session.
    /// </summary>
    public static class State
    {
        private const string Key = "jalteren:state";

        public static UserData Get()
        {
            HttpContext context = HttpContext.Current;
            return context == null || context.Session == null ? null : context.Session[Key] as UserData;
        }

        public static void Set(UserData userData)
        {
            HttpContext.Current.Session[Key] = userData;
        }
    }
}
