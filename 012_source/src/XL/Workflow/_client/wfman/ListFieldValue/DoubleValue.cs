using System.Runtime.Serialization;

namespace HarePoint.WorkflowManagement.ListFieldValues
{
    /// <summary>
    /// A double field value of a list item.
    /// </summary>
    [DataContract(Namespace = "")]
    public class DoubleValue : FieldValue
    {
        public DoubleValue(double value)
        {
            Value = value;
        }

        private DoubleValue()
        {
        }

        [DataMember]
        public double Value { get; set; }

        public override string ToString()
        {
            return Value.ToString();
        }

        internal override object ToTargetListValue(TargetSiteValueAdapter adapter, string fieldName)
        {
            return adapter.ToTargetListValue(this, fieldName);
        }
    }
}
