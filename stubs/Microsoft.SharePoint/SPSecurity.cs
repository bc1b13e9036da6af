// Stand-in for SharePoint's SPSecurity: elevated code runs as the farm account. Not the real product.
using System;

namespace Microsoft.SharePoint
{
    public static class SPSecurity
    {
        [ThreadStatic]
        private static bool elevated;

        public delegate void CodeToRunElevated();

        static SPSecurity()
        {
            CatchAccessDeniedException = true;
        }

        public static bool CatchAccessDeniedException { get; set; }

        internal static bool IsElevated
        {
            get { return elevated; }
        }

        /// <summary>Runs the code; the sites it opens act as the farm account.</summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            bool old = elevated;
            elevated = true;
            try
            {
                secureCode();
            }
            finally
            {
                elevated = old;
            }
        }

        /// <summary>Access denied errors in the scope are thrown, not turned into the access denied page.</summary>
        public sealed class SuppressAccessDeniedRedirectInScope : IDisposable
        {
            private readonly bool old = CatchAccessDeniedException;

            public SuppressAccessDeniedRedirectInScope()
            {
                CatchAccessDeniedException = false;
            }

            public void Dispose()
            {
                CatchAccessDeniedException = old;
            }
        }
    }

    /// <summary>SharePoint's permissions, as the bits of a permission level's mask.</summary>
    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0x0,
        ViewListItems = 0x1,
        AddListItems = 0x2,
        EditListItems = 0x4,
        DeleteListItems = 0x8,
        ApproveItems = 0x10,
        OpenItems = 0x20,
        ViewVersions = 0x40,
        DeleteVersions = 0x80,
        CancelCheckout = 0x100,
        ManagePersonalViews = 0x200,
        ManageLists = 0x800,
        ViewFormPages = 0x1000,
        Open = 0x10000,
        ViewPages = 0x20000,
        AddAndCustomizePages = 0x40000,
        ApplyThemeAndBorder = 0x80000,
        ApplyStyleSheets = 0x100000,
        CreateSSCSite = 0x400000,
        BrowseDirectories = 0x4000000,
        BrowseUserInfo = 0x8000000,
        AddDelPrivateWebParts = 0x10000000,
        UpdatePersonalWebParts = 0x20000000,
        ManageWeb = 0x40000000,
        UseClientIntegration = 0x1000000000,
        UseRemoteAPIs = 0x2000000000,
        CreateAlerts = 0x8000000000,
        EditMyUserInfo = 0x10000000000,
        FullMask = 0x7FFFFFFFFFFFFFFF
    }
}
