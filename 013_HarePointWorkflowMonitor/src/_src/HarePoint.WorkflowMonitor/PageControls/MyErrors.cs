/*
 * Maps an error type name to its localized status text.
 */
namespace HarePoint.WorkflowMonitor
{
    public static class MyErrors
    {
        public enum TypeErrors
        {
            NotData,            
            VsosError,
            VsosRunning,                       
        }

        /// <summary>
        /// Compares case-sensitively with the enum member names, so "VsosRunning" gives
        /// GraphStatusErrorFirstVsos. Any other string, null included, gives the undefined-error
        /// text.
        /// </summary>
        public static string Text(string type)
        {
            if (type == TypeErrors.NotData.ToString())
                return HPWFMMain.GraphStatusErrorLogsEmpty;
            if (type == TypeErrors.VsosRunning.ToString())
                return HPWFMMain.GraphStatusErrorFirstVsos;
            if (type == TypeErrors.VsosError.ToString())
                return HPWFMMain.GraphStatusErrorVsosError;            
            return HPWFMMain.GraphStatusErrorUndefined;
        }

    }
}
