using System.Runtime.Serialization;

namespace HarePoint.WorkflowManagement.ListFieldValues
{
    /// <summary>
    /// A int field value of a list item.
    /// </summary>
    [DataContract(Namespace = "")]
    public class IntValue : FieldValue
    {
        public IntValue(int value)
        {
            Value = value;
        }

        private IntValue()
        {
        }

        [DataMember]
        public int Value { get; set; }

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
