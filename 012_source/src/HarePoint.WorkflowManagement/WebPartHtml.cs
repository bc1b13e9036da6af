using System;
using System.Runtime.Serialization;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// A web part as it stands in the markup of a web part page: its id, zone, position, type and markup.
    /// </summary>
    [DataContract(Namespace = "")]
    public class WebPartHtml
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string ZoneName { get; set; }

        [DataMember]
        public int ZoneIndex { get; set; }

        /// <summary>Gets or sets the full name of the web part class.</summary>
        [DataMember]
        public string TypeName { get; set; }

        /// <summary>Gets or sets the assembly of the web part class.</summary>
        [DataMember]
        public string AssemblyName { get; set; }

        /// <summary>Gets or sets the web part's markup (the server control tag with its content).</summary>
        [DataMember]
        public string Html { get; set; }
    }
}
