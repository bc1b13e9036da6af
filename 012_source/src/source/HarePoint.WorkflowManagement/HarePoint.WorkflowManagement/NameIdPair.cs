/*
 * Holds a Guid and a name for data-contract serialization, with flags telling whether each one is
 * set.
 */
using System;
using System.Runtime.Serialization;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Represents name and identifier pair.
    /// </summary>
    [DataContract(Namespace = "")]
    public class NameIdPair
    {
        /// <summary>
        /// Leaves Id as Guid.Empty and Name null, so both HasId and HasName start out false.
        /// </summary>
        public NameIdPair() { }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="name"></param>
        public NameIdPair(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        [DataMember] public Guid Id { get; set; }
        [DataMember] public string Name { get; set; }
        /// <summary>
        /// These flags carry no DataMember, so the data contract serializer does not write them.
        /// </summary>
        public bool HasId { get { return Id != Guid.Empty; } }
        public bool HasName { get { return !string.IsNullOrEmpty(Name); } }
    }
}
