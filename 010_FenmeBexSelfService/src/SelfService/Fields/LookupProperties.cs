/*
 * A SharePoint lookup field that differs from SPFieldLookup only by supplying its own rendering
 * control. Both constructors just forward to the base.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace HarePoint.SelfService.Fields
{
	public class LookupProperties : SPFieldLookup
	{
		public LookupProperties(SPFieldCollection fields, string fieldName) : base(fields, fieldName) {}

		public LookupProperties(SPFieldCollection fields, string fieldName, string displayName) : base(fields, fieldName, displayName) {}

			/// <summary>
			/// Built afresh on each read and bound to this field through its InternalName.
			/// </summary>
			public override BaseFieldControl FieldRenderingControl 
			{
				get {
					var field = new LookupPropertiesControl {FieldName = InternalName};
					return field;
				}
			}
		}
}
