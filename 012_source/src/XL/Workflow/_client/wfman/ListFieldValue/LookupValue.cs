/*
 * Holds one or more lookup selections as parallel arrays of ids and display texts, for
 * serialization and for conversion through the adapter.
 */
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.ListFieldValues
{
    [DataContract(Namespace = "")]
    public class LookupValue : FieldValue
    {
        public LookupValue(FieldLookupValue value)
        {
            // A single lookup becomes two one-element arrays, so single and multiple lookups share
            // one shape.
            LookupId = new int[] {value.LookupId};
            Value = new string[] {value.LookupValue};
        }

        public LookupValue(FieldLookupValue[] value)
        {
            // Index i of LookupId pairs with index i of Value; an empty input gives two empty
            // arrays.
            LookupId = value.Select(v => v.LookupId).ToArray();
            Value = value.Select(v => v.LookupValue).ToArray();
        }

        private LookupValue()
        {
            
        }

        [DataMember]
        public int[] LookupId { get; set; }

        [DataMember]
        public string[] Value { get; set; }

        public override string ToString()
        {
            // Texts are joined with semicolons, e.g. A and B give "A;B".
            return string.Join(";", Value);
        }

        internal override object ToTargetListValue(TargetSiteValueAdapter adapter,string fieldName)
        {
            return adapter.ToTargetListValue(this,fieldName);
        }
    }
}
