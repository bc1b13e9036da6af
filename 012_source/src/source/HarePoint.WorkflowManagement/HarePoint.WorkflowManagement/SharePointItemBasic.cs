/*
 * Minimal item that holds a SharePoint integer id and is serialized by data contract with an empty
 * namespace.
 */
using System.Diagnostics;
using System.Runtime.Serialization;

namespace HarePoint.WorkflowManagement
{
    [DebuggerDisplay("Id = {Id}")]
    [DataContract(Namespace = "")]
    public class SharePointItemBasic
    {
        public SharePointItemBasic(int id)
        {
            Id = id;
        }

        [DataMember]
        public int Id { get; set; }
    }
}
