/*
 * A date-time property variant whose editor is the base date-time control switched to time-only
 * mode, with its Syntax set to Time.
 */
using Microsoft.SharePoint.WebControls;
using System.Web.UI;

namespace HarePoint.SelfService.PropertyTypes
{
    internal class TimeProperty : DateTimeProperty
    {
        public TimeProperty()
        {
            Syntax = PropertySyntax.Time;
        }

        public override Control CreateEditor()
        {
            var control = base.CreateEditor() as DateTimeControl;
            control.TimeOnly = true;
            return control;
        }
    }
}
