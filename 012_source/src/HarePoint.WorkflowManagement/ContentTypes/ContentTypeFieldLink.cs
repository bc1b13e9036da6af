using System;
using System.Runtime.Serialization;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.ContentTypes
{
    /// <summary>
    /// Represents ContentTypeFieldLink
    /// </summary>
    [DataContract(Namespace = "")]
    public class ContentTypeFieldLink
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ContentTypeFieldLink"/> class.
        /// </summary>
        /// <param name="link">The link.</param>
        public ContentTypeFieldLink(FieldLink link)
        {
            Id = link.Id;
            Name = link.Name;
            Required = link.Required;
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [DataMember]
        public string Name { get; private set; }

        /// <summary>
        /// Gets the id.
        /// </summary>
        /// <value>
        /// The id.
        /// </value>
        [DataMember]
        public Guid Id { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="ContentTypeFieldLink"/> is required.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if required; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool Required { get; private set; }
    }
}
