using System;
using System.Collections.Generic;
using System.Linq;
using HarePoint.Monad;
using HarePoint.SelfService.PropertyStorages;
using Microsoft.SharePoint;

namespace HarePoint.SelfService.PropertyTypes
{
	/// <summary>
	/// Represents a lookup field property.
	/// </summary>
	class LookupProperty : ChoiceProperty
	{
		Guid fieldId;
		Guid listId;
		Guid webId;

		/// <summary>
		/// Initializes an instance of the
		/// <see cref="LookupProperty" /> class.
		/// </summary>
		public LookupProperty()
		{
			EditorType = PropertySyntax.Lookup;
		}

		/// <summary>
		/// Gets or sets the choices from which to select.
		/// </summary>
		public override IEnumerable<string> Choices
		{
			get { return base.Choices; }
			set { base.Choices = value.OrderBy(choice => choice).Distinct(); }
		}

		/// <summary>
		/// Gets the lookup field.
		/// </summary>
		public Guid FieldId
		{
			get { return fieldId; }
			set
			{
				ThrowIfFrozen();
				fieldId = value;
			}
		}

		/// <summary>
		/// Gets the lookup list.
		/// </summary>
		public Guid ListId
		{
			get { return listId; }
			set
			{
				ThrowIfFrozen();
				listId = value;
			}
		}

		/// <summary>
		/// Gets the web where the lookup list is.
		/// </summary>
		public Guid WebId
		{
			get { return webId; }
			set
			{
				ThrowIfFrozen();
				webId = value;
			}
		}
	}
}
