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
    }
}
