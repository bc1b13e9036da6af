using System;
using System.ComponentModel;
using System.Web.UI;

namespace HarePoint.SelfService
{
    /// <summary>
    /// The self service web part: hosts the profile form, the user control
    /// _controltemplates/HarePointSelfService/UserControl.ascx (<see cref="UserControl" />).
    /// </summary>
    [ToolboxItem(false)]
    public class HarePointSelfServiceWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        private const string AscxPath = "~/_controltemplates/HarePointSelfService/UserControl.ascx";

        /// <summary>
        /// Gives the web part its title and description from the product's strings, where it has none of its own.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (string.IsNullOrEmpty(Title))
                Title = Globals.GetLocalizedString("WebPartTitle");
            if (string.IsNullOrEmpty(Description))
                Description = Globals.GetLocalizedString("WebPartDescription");
        }

        /// <summary>
        /// Loads the form's user control.
        /// </summary>
        protected override void CreateChildControls()
        {
            Control control = Page.LoadControl(AscxPath);
            Controls.Add(control);
        }
    }
}
