using System;

namespace HarePoint.WorkflowManagement.Workflows
{
    /// <summary>
    /// A list field referenced from a workflow markup (XOML or rules): the field's internal name and the ID of its list
    /// (<see cref="Guid.Empty"/> for the list the workflow is associated with).
    /// </summary>
    public class XomlField : IEquatable<XomlField>
    {
        public XomlField(string internalName, Guid parentListId)
        {
            InternalName = internalName;
            ParentListId = parentListId;
        }

        public string InternalName { get; private set; }

        public Guid ParentListId { get; private set; }

        public bool Equals(XomlField other)
        {
            return other != null
                && ParentListId == other.ParentListId
                && string.Equals(InternalName, other.InternalName, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as XomlField);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ParentListId.GetHashCode() * 397
                    ^ (InternalName != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(InternalName) : 0);
            }
        }

        public override string ToString()
        {
            return InternalName + "@" + ParentListId.ToString("B");
        }
    }
}
