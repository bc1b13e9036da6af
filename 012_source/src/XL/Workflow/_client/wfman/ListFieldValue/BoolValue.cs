using System.Runtime.Serialization;

namespace HarePoint.WorkflowManagement.ListFieldValues
{
    /// <summary>
    /// A bool field value of a list item.
    /// </summary>
    [DataContract(Namespace = "")]
    public class BoolValue : FieldValue
    {
        public BoolValue(bool value)
        {
            Value = value;
        }

        private BoolValue()
        {
        }

        [DataMember]
        public bool Value { get; set; }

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
