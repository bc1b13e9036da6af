using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace HarePoint.WorkflowManagement.Lists
{
	/// <summary>
	/// Serializable collection of list items.
	/// </summary>
	[CollectionDataContract(Namespace = "")]
	public class ItemCollection : List<Item>
	{
		/// <summary>
		/// Creates list item collection
		/// </summary>
		public ItemCollection() : base()
		{
		}
	}
}
