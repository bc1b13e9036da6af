/*
 * Holds a text value for a list field so it can be serialized and handed to a target site;
 * ToString yields the raw text, and conversion is passed to the adapter.
 */
using System.Runtime.Serialization;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.ListFieldValues
{
    [DataContract(Namespace = "")]
    public class StringValue : FieldValue
    {
        public StringValue(string v)
        {
            Value = v;
        }

        private StringValue()
        {

        }

        /// <summary>
        /// gets or sets the text value of the StringValue
        /// </summary>
        [DataMember]
        public string Value { get; set; }

        public override string ToString()
        {
            // Returns null when Value is null.
            return Value;
        }

        internal override object ToTargetListValue(TargetSiteValueAdapter adapter,string fieldName)
        {
            // Passing this, typed as StringValue, makes the compiler pick the adapter's overload
            // for text values.
            return adapter.ToTargetListValue(this,fieldName);
        }
    }
}
