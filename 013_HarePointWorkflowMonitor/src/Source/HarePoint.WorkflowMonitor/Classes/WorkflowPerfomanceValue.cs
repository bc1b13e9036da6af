using System;
using System.Xml;

namespace HarePoint.WorkflowMonitor
{
    /// <summary>
    /// The value of one workflow performance counter (written as the attributes of its Counter element).
    /// </summary>
    public class WorkflowPerfomanceValue
    {
        public WorkflowPerfomanceValue()
        {
        }

        public WorkflowPerfomanceValue(String name)
            : this(name, 0)
        {
        }

        public WorkflowPerfomanceValue(String name, Int32 value)
        {
            Name = name;
            Value = value;
        }

        public String Name { get; private set; }

        public Int32 Value { get; set; }

        public void ReadXml(XmlReader reader)
        {
            Name = reader["Name"];
            Value = Int32.Parse(reader["Value"]);
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("Name", Name);
            writer.WriteAttributeString("Value", Value.ToString());
        }
    }
}
