/*
 * Maps list ids to list titles.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace HarePoint.WorkflowManagement.Workflows
{
    [CollectionDataContract(Namespace = "")]
    internal class LookupListsCollection : Dictionary<Guid, string>
    {
        /// <summary>
        /// Throws KeyNotFoundException for an unknown id; TryGetListTitle returns false instead.
        /// </summary>
        public string GetListTitle(Guid listId) => this[listId];

        public bool TryGetListTitle(Guid listId, out string title) => TryGetValue(listId, out title);
    }
}
