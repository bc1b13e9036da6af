using System.Runtime.Serialization;

namespace HarePoint.WorkflowManagement.Lists.Models
{
    /// <summary>
    /// A SharePoint group as a principal of a role assignment.
    /// </summary>
    [DataContract(Namespace = "")]
    public class SharePointGroup : SharePointPrincipal
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SharePointGroup"/> class.
        /// </summary>
        public SharePointGroup(int id, string loginName, string displayName)
            : base(id, loginName, displayName)
        {
        }
    }
}
