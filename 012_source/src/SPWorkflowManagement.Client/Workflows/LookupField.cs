/*
 * Identifies a lookup field by its internal name and parent list GUID, carried as a data contract.
 * Equality and hashing both treat the name case-insensitively, so equal instances always hash
 * alike.
 */
using System;
using System.Runtime.Serialization;

namespace HarePoint.WorkflowManagement.Workflows
{
    [DataContract(Namespace = "")]
    public class LookupField : IEquatable<LookupField>
    {
        public LookupField(string internalName, Guid parentListId)
        {
            this.ParentListId = parentListId;
            this.InternalName = internalName;
        }

        /// <summary>
        /// Gets the name of the lookup field in the parent.
        /// </summary>
        [DataMember]
        public string InternalName { get; private set; }

        /// <summary>
        /// The GUID of the parent list to which this field belongs.
        /// </summary>
        [DataMember]
        public Guid ParentListId { get; private set; }

        public override bool Equals(object obj)
        {
            if (obj is LookupField)
            {
                return this.Equals((LookupField)obj);
            }
            // Any argument that is not a LookupField, null included, throws
            // InvalidOperationException instead of returning false.
            throw new InvalidOperationException();
        }

        public override int GetHashCode()
        {
            var hash = 19;
            if (this.InternalName != null)
            {
                // The OrdinalIgnoreCase hash makes "Title" and "TITLE" hash the same, as Equals
                // requires; a null name skips this term.
                hash = (hash * 13) + StringComparer.OrdinalIgnoreCase.GetHashCode(this.InternalName);
            }
            hash = (hash * 13) + this.ParentListId.GetHashCode();
            return hash;
        }

        public bool Equals(LookupField f)
        {
#pragma warning disable CA1310 // StringComparison parameter required
            // Names are compared ordinally, ignoring case; if f's name is null, the names match
            // only when this name is also null.
            return (f.InternalName != null ? f.InternalName.Equals(this.InternalName, StringComparison.OrdinalIgnoreCase) : f.InternalName == this.InternalName) &&
#pragma warning restore CA1310
                   f.ParentListId == this.ParentListId;
        }
    }
}
