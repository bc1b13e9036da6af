// Stand-in for SharePoint's ULS trace log: LOGS/trace.log under the host's root. Not the real product.
using System;
using System.IO;

namespace Microsoft.SharePoint.Administration
{
    public enum TraceSeverity
    {
        None = 0,
        High = 20
    }

    public enum EventSeverity
    {
        None = 0,
        Error = 40
    }

    public class SPDiagnosticsCategory
    {
        public SPDiagnosticsCategory(string name, TraceSeverity traceSeverity, EventSeverity eventSeverity)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class SPDiagnosticsService
    {
        private static readonly object SyncRoot = new object();

        private SPDiagnosticsService()
        {
        }

        public static SPDiagnosticsService Local
        {
            get { return new SPDiagnosticsService(); }
        }

        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
        {
            string folder = Path.Combine(FarmData.SetupPath, "LOGS");
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.ff}\t{1:x8}\t{2}\t{3}\t{4}{5}", DateTime.Now, id, category.Name, severity, data == null || data.Length == 0 ? output : string.Format(output, data), Environment.NewLine);
            lock (SyncRoot)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "trace.log"), line);
            }
        }
    }
}
