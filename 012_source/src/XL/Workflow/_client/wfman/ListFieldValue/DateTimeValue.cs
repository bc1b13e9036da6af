/*
 * Wraps a DateTime as a serializable list field value and hands it to the target site adapter for
 * conversion.
 */
using System;
using System.Runtime.Serialization;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.ListFieldValues
{
    [DataContract(Namespace = "")]
    public class DateTimeValue : FieldValue
    {
        public DateTimeValue(DateTime dateTime)
        {
            Value = dateTime;
        }

        private DateTimeValue()
        {

        }

        [DataMember]
        public DateTime Value { get; set; }

        public override string ToString()
        {
            return Value.ToString();
        }

        /// <summary>
        /// Passing this as DateTimeValue selects the adapter's DateTimeValue overload at compile
        /// time.
        /// </summary>
        internal override object ToTargetListValue(TargetSiteValueAdapter adapter,string fieldName)
        {
            return adapter.ToTargetListValue(this,fieldName);
        }
    }
}
