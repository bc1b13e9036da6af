using System;
using System.Collections.Generic;

namespace HarePoint.WorkflowMigrator.Common.TopologicalSort
{
    /// <summary>
    /// Provides data for <see cref="DfsTopologicalSortNew{T}.CycleReferenceAdded"/>.
    /// </summary>
    /// <typeparam name="T">The item type.</typeparam>
    public class CycleReferenceEventArgs<T> : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CycleReferenceEventArgs{T}"/> class.
        /// </summary>
        public CycleReferenceEventArgs(T item, T reference, IEnumerable<T> dependencyChain)
        {
            Item = item;
            Reference = reference;
            DependencyChain = dependencyChain;
        }

        /// <summary>Gets the item whose dependency was not added.</summary>
        public T Item { get; private set; }

        /// <summary>Gets the item it would have depended on.</summary>
        public T Reference { get; private set; }

        /// <summary>Gets the cycle the dependency would have closed, starting and ending with <see cref="Item"/>.</summary>
        public IEnumerable<T> DependencyChain { get; private set; }
    }
}
