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

    [Flags]
    public enum SPBasePermissions : ulong
    {
        AddListItems = 0x2,
        ManageWeb = 0x40000000
    }
}
