/*
 * Holds a named tab and the properties shown on it.
 */
using System;
using Microsoft.SharePoint;

namespace HarePoint.SelfService
{
	public class Tab
	{
		public string Name
		{
			get;
			set;
		}

		public string Title
		{
			get;
			set;
		}

		public PropertyCollection Properties
		{
			get;
			set;
		}

		public Tab()
		{
		}

		public Tab(string tabName) : this(tabName, new PropertyCollection())
		{
		}

		/// <summary>
		/// Name swaps spaces for underscores while Title keeps the original text: "My Info" gives
		/// the name "My_Info".
		/// </summary>
		public Tab(string tabName, PropertyCollection properties)
		{
			this.Name = tabName.Replace(' ', '_');
			this.Title = tabName;
			this.Properties = properties;
		}
	}
}
