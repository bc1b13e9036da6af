/*
 * Samples Windows Workflow Foundation performance counters from SharePoint farm servers over WMI,
 * keeps the latest values per server, and turns them into XML or DataTable rows. Each per-server
 * object holds a dictionary of eight counters keyed by display name. The collection builds one
 * such object for each valid server and refreshes them all through UpdateCollection. The display
 * names used as dictionary keys are also the DataTable column names from CreateDB, so AddToDataSet
 * copies values by name. Both classes read and write their own XML, so a saved collection can be
 * restored without querying the servers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.SharePoint.Administration;
using System.Management;
using System.Xml;
using System.Xml.Schema;
using Microsoft.SharePoint;
using System.Data;

namespace HarePoint.WorkflowMonitor
{
    [Serializable]
    public class WorkflowPerfomanceCounters : IXmlSerializable
    {
        [XmlAttribute]
        public String ServerName { get; private set; }
        [XmlAttribute]
        public String ServerAddress { get; private set; }
        [XmlAttribute]
        public Boolean OnlyInit { get; private set; }

        /// <summary>
        /// Resolved from the local farm by name on every access rather than cached.
        /// </summary>
        [XmlIgnore]
        private SPServer Server { get { return SPFarm.Local.Servers[ServerName]; } }

        /// <summary>
        /// The field initializer gives an instance made by the parameterless constructor a
        /// dictionary for ReadXml to fill; binary serialization skips this field.
        /// </summary>
        [NonSerialized]
        private Dictionary<String, WorkflowPerfomanceValue> counters = new Dictionary<String, WorkflowPerfomanceValue>();

        public WorkflowPerfomanceCounters()
        {
        }

        /// <summary>
        /// Reads the counters once here, so constructing an instance contacts the server over WMI.
        /// </summary>
        public WorkflowPerfomanceCounters(SPServer server)
        {
            ServerName = server.DisplayName;
            ServerAddress = server.Address;
            InitCounters();
            UpdateCounters();
        }

        /// <summary>
        /// While OnlyInit is set, each counter that is read replaces its dictionary entry with a
        /// new value object; otherwise the existing entry's Value is updated in place.
        /// </summary>
        public void UpdateCounters()
        {
            Boolean isWorked = false;
            foreach (var counter in GetCounters())
            {
                String name = PrepareCounterName(counter.Name);
                if (String.IsNullOrEmpty(name))
                    continue;

                if (OnlyInit)
                    counters[name] = new WorkflowPerfomanceValue(name, Int32.Parse(counter.Value.ToString()));
                else
                    counters[name].Value = Int32.Parse(counter.Value.ToString());
                isWorked = true;
            }
            // If no counter was read, for example because GetCounters returned nothing, OnlyInit
            // becomes true, so the next successful read rebuilds the entries instead of updating
            // them.
            OnlyInit = !isWorked;
        }

        /// <summary>
        /// The class does not implement IEnumerable, but foreach still works on it through this
        /// GetEnumerator method, which AddRow relies on.
        /// </summary>
        public IEnumerator<WorkflowPerfomanceValue> GetEnumerator()
        {
            foreach (var name in counters.Keys)
                yield return counters[name];
        }

        private void InitCounters()
        {
            counters = new Dictionary<String, WorkflowPerfomanceValue>();
            InitValue("Workflows Aborted");
            InitValue("Workflows Completed");
            InitValue("Workflows Created");
            InitValue("Workflows Loaded");
            InitValue("Workflows Persisted");
            InitValue("Workflows Suspended");
            InitValue("Workflows Terminated");
            InitValue("Workflows Unloaded");
            // Marks the entries as placeholders so the first UpdateCounters recreates them with
            // values.
            OnlyInit = true;
        }

        private void InitValue(String name)
        {
            counters.Add(name, new WorkflowPerfomanceValue(name));
        }

        /// <summary>
        /// Maps a WMI property name to its dictionary key, for example WorkflowsAborted to
        /// Workflows Aborted; any other property, such as Name, yields an empty string, which the
        /// caller skips.
        /// </summary>
        private static String PrepareCounterName(String counterName)
        {
            var name = String.Empty;
            switch (counterName)
            {
                case ("WorkflowsAborted"):
                    name = "Workflows Aborted";
                    break;
                case ("WorkflowsCompleted"):
                    name = "Workflows Completed";
                    break;
                case ("WorkflowsCreated"):
                    name = "Workflows Created";
                    break;
                case ("WorkflowsLoaded"):
                    name = "Workflows Loaded";
                    break;
                case ("WorkflowsPersisted"):
                    name = "Workflows Persisted";
                    break;
                case ("WorkflowsSuspended"):
                    name = "Workflows Suspended";
                    break;
                case ("WorkflowsTerminated"):
                    name = "Workflows Terminated";
                    break;
                case ("WorkflowsUnloaded"):
                    name = "Workflows Unloaded";
                    break;
            }
            return name;
        }

        #region Work with WMI

        private IEnumerable<PropertyData> GetCounters()
        {
            try
            {
                // An offline server is turned into an exception, so the catch returns an empty
                // sequence without attempting a connection.
                if (Server.Status != SPObjectStatus.Online)
                    throw new Exception();

                // With ServerAddress srv01 this gives \\srv01\root\cimv2.
                var connectString = String.Format("\\\\{0}\\root\\cimv2", ServerAddress);
                var scope = new ManagementScope(connectString, new ConnectionOptions());
                var query = new ObjectQuery("select * from Win32_PerfFormattedData_WindowsWorkflowFoundation3000_WindowsWorkflowFoundation where Name = '_global_'");
                // Takes the first instance named _global_; if there is none, First throws and the
                // catch yields an empty sequence.
                return new ManagementObjectSearcher(scope, query).Get().Cast<ManagementObject>().First().Properties.Cast<PropertyData>();
            }
            catch
            {
                // Any failure, including a connection error, looks to UpdateCounters the same as
                // having no data.
                return Enumerable.Empty<PropertyData>();
            }
        }

        #endregion

        #region IXmlSerializable

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            if (reader.MoveToContent() == XmlNodeType.Element)
            {
                ServerName = reader["ServerName"];
                ServerAddress = reader["ServerAddress"];
                // Boolean.Parse throws if the attribute is missing; WriteXml writes it as True or
                // False.
                OnlyInit = Boolean.Parse(reader["OnlyInit"]);

                // Moves to the first Counter child, then reads Counter elements in turn until the
                // reader reaches a node that is not an element, such as the parent's end tag.
                if (reader.ReadToDescendant("Counter"))
                    while (reader.MoveToContent() == XmlNodeType.Element)
                    {
                        var perf = new WorkflowPerfomanceValue();
                        perf.ReadXml(reader);
                        // Add throws on a duplicate Name, so each counter may appear only once in
                        // the XML.
                        counters.Add(perf.Name, perf);
                        reader.Read();
                    }
                // Moves past the end tag so the caller's reader is positioned after this element.
                reader.Read();
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("ServerName", ServerName);
            writer.WriteAttributeString("ServerAddress", ServerAddress);
            writer.WriteAttributeString("OnlyInit", OnlyInit.ToString());
            
            // Wraps each counter in its own Counter element, the shape ReadXml expects.
            foreach (var perf in counters)
            {
                writer.WriteStartElement("Counter");
                perf.Value.WriteXml(writer);
                writer.WriteEndElement();
            }
        }

        #endregion

    }

    [Serializable]
    public class WorkflowPerfomanceCountersCollection : IXmlSerializable
    {
        [XmlArray]
        List<WorkflowPerfomanceCounters> _collection = new List<WorkflowPerfomanceCounters>();

        public WorkflowPerfomanceCountersCollection()
        {
            
        }

        /// <summary>
        /// Servers whose Role is Invalid are left out; each remaining server is queried over WMI
        /// during construction.
        /// </summary>
        public WorkflowPerfomanceCountersCollection(IEnumerable<SPServer> servers)
        {
            _collection = servers
                .Where(s => s.Role != SPServerRole.Invalid)
                .Select(server => new WorkflowPerfomanceCounters(server))
                .ToList();
        }

        public void UpdateCollection()
        {
            _collection.ForEach(counters => counters.UpdateCounters());
        }

        public IEnumerator<WorkflowPerfomanceCounters> GetEnumerator()
        {
            for (Int32 i = 0; i < _collection.Count; i++)
                yield return _collection[i];
        }


        #region IXmlSerializable

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            if (reader.MoveToContent() == XmlNodeType.Element)
            {
                // Reads one ServerCounters element per server, using the same loop pattern as the
                // per-server reader.
                if (reader.ReadToDescendant("ServerCounters"))
                    while (reader.MoveToContent() == XmlNodeType.Element)
                    {
                        var counters = new WorkflowPerfomanceCounters();
                        counters.ReadXml(reader);
                        _collection.Add(counters);
                        reader.Read();
                    }

                reader.Read();
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            foreach (var counters in _collection)
            {
                writer.WriteStartElement("ServerCounters");
                counters.WriteXml(writer);
                writer.WriteEndElement();
            }
        }

        #endregion

        #region datatable

        /// <summary>
        /// Adds one row per server, and all of those rows share the same time stamp.
        /// </summary>
        public void AddToDataSet(ref DataTable dt, DateTime time)
        {
            foreach (var counters in _collection)
                AddRow(ref dt, time, counters);
        }

        private void AddRow(ref DataTable dt, DateTime time, WorkflowPerfomanceCounters counters)
        {
            var srvName = counters.ServerName;

            var row = dt.NewRow();
            row.SetField<String>("ServerName", srvName);
            row.SetField<DateTime>("Time", time);

            // Each counter's Name is used as a column name, so it must match a column created by
            // CreateDB.
            foreach (var perf in counters)
                row.SetField<Int32>(perf.Name, perf.Value);
            dt.Rows.Add(row);
        }

        public static DataTable CreateDB()
        {
            // ServerName is added without a type and so holds strings.
            return new DataTable("Perfomance") 
            { 
                Columns = 
                { 
                    "ServerName", 
                    { "Time", typeof(DateTime) },
                    { "Workflows Aborted",      typeof(Int32) },
                    { "Workflows Completed",    typeof(Int32) },
                    { "Workflows Created",      typeof(Int32) },
                    { "Workflows Loaded",       typeof(Int32) },
                    { "Workflows Persisted",    typeof(Int32) },
                    { "Workflows Suspended",    typeof(Int32) },
                    { "Workflows Terminated",   typeof(Int32) },
                    { "Workflows Unloaded",     typeof(Int32) },
                }
            };
        }

        #endregion
    }

    /// <summary>
    /// Values are fixed explicitly, so stored integers keep their meaning if members are reordered.
    /// </summary>
    public enum WorkflowState
    {
        Any = 0,
        Succeeded = 1,
        Error = 2,
        Canceled = 3,
        Runnining = 4
    }

    /// <summary>
    /// All is 0, so a default-initialized field of this type holds All.
    /// </summary>
    public enum WFMWorkflowTemplateType
    {
        All = 0,
        List = 1,
        Site = 2,
        Reusable = 3,
        GloballyReusable = 4,
        Feature = 5,
    }

    public enum WorkflowAssociationType
    {
        List = 0,
        Web = 1,
        ListContent = 2,
        WebContent = 3,
    }

    /// <summary>
    /// None is 0, so a default-initialized field of this type holds None.
    /// </summary>
    public enum CarbonCopyType
    {
        None = 0,
        CC = 1,
        BCC = 2,
    }

    /// <summary>
    /// minutly is 0 and is therefore the default value of this type.
    /// </summary>
    public enum TimeSpanRound
    {
        minutly = 0,
        hourly = 1,
        dayly = 2,
        monthly = 3
    }
}
