using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace HarePoint.WorkflowManagement.Lists
{
	/// <summary>
	/// Serializable collection of list items.
	/// </summary>
	[DataContract(Namespace = "")]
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
