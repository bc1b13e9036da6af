/*
 * Abstract base of serializable field values; each subtype converts itself for a target list
 * through the adapter.
 */
using System.Runtime.Serialization;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.ListFieldValues
{
    [DataContract(Namespace = "")]
    public abstract class FieldValue
    {
        internal abstract object ToTargetListValue(TargetSiteValueAdapter adapter,string fieldName);
    }
}
