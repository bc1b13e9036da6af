using System.Runtime.Serialization;

namespace HarePoint.WorkflowManagement.ContentTypes
{
    /// <summary>
    /// The ID and name of a content type.
    /// </summary>
    [DataContract(Namespace = "")]
    public class CtNameId
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CtNameId"/> class.
        /// </summary>
        public CtNameId(string id, string name)
        {
            Id = id;
            Name = name;
        }

        /// <summary>Gets the content type ID.</summary>
        [DataMember]
        public string Id { get; private set; }

        /// <summary>Gets the content type name.</summary>
        [DataMember]
        public string Name { get; private set; }
    }
}
