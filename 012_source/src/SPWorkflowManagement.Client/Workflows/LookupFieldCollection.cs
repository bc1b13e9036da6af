/*
 * Maps a lookup field, keyed by internal name plus parent list id, to a title string.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace HarePoint.WorkflowManagement.Workflows
{
    [CollectionDataContract(Namespace = "")]
    public class LookupFieldCollection : Dictionary<LookupField, string>
    {
        public void Add(String internalName, Guid parentListID, String title)
        {
            // Dictionary.Add throws if an equal key is already present.
            this.Add(new LookupField(internalName, parentListID), title);
        }

        public bool ContainsKey(string internalName, Guid parentListID)
        {
            return this.ContainsKey(new LookupField(internalName, parentListID));
        }
    }
}
