// Stand-in for SharePoint's ULS trace log: LOGS/trace.log under the host's root. Not the real product.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum TraceSeverity
    {
        None = 0,
        Unexpected = 10,
        Monitorable = 15,
        High = 20,
        Medium = 50,
        Verbose = 100
    }

    public enum EventSeverity
    {
        None = 0,
        Error = 40,
        Information = 80,
        Verbose = 100
    }

    [Serializable]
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
            Trace(id, category, severity, output, data);
        }

        internal static void Trace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, object[] data)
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

    public class SPDiagnosticsArea
    {
        public SPDiagnosticsArea(string name, IEnumerable<SPDiagnosticsCategory> categories)
        {
            Name = name;
            Categories = categories.ToDictionary(c => c.Name);
        }

        public string Name { get; private set; }

        public Dictionary<string, SPDiagnosticsCategory> Categories { get; private set; }
    }

    /// <summary>A product's own diagnostics service: its areas and categories, written to the ULS trace.</summary>
    [Serializable]
    public abstract class SPDiagnosticsServiceBase : SPPersistedObject
    {
        protected SPDiagnosticsServiceBase()
        {
        }

        protected SPDiagnosticsServiceBase(string name, SPFarm farm)
            : base(name, farm)
        {
        }

        public Dictionary<string, SPDiagnosticsArea> Areas
        {
            get { return ProvideAreas().ToDictionary(a => a.Name); }
        }

        protected abstract IEnumerable<SPDiagnosticsArea> ProvideAreas();

        protected virtual bool HasAdditionalUpdateAccess()
        {
            return false;
        }

        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
        {
            SPDiagnosticsService.Trace(id, category, severity, output, data);
        }

        /// <summary>Windows event log entries go to the ULS trace here.</summary>
        public void WriteEvent(ushort id, SPDiagnosticsCategory category, EventSeverity severity, string output, params object[] data)
        {
            SPDiagnosticsService.Trace(id, category, TraceSeverity.High, severity + ": " + output, data);
        }
    }
}
