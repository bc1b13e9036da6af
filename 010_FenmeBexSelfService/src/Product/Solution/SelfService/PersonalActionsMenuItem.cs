/*
 * Adds one SharePoint menu item whose title, description and link come from settings restored for
 * the current site URL, with an icon from the web's layouts images.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace HarePoint.SelfService
{
	[JetBrains.Annotations.UsedImplicitly]
	public class PersonalActionsMenuItem : WebControl
	{
		private MenuItemTemplate action;

		protected override void CreateChildControls()
		{
			// Any exception while building the item is swallowed, so the control has no child and
			// shows no entry.
			try
			{
				var app = AppSettings.Restore(SPContext.Current.Site.Url);
				// Without settings, no item is added.
				if (app == null)
					return;
				action = new MenuItemTemplate
				         	{
				         		Title = app.PersonalActionTitle,
				         		Text = app.PersonalActionTitle,
				         		Description = app.PersonalActionDescription,
				         		ImageUrl = Globals.CombineUrls(SPContext.Current.Web.Url, "_layouts", "Images/HarePointSelfService/Ss_48x48.png"),
				         		Sequence = 135,
				         		ClientOnClickNavigateUrl = app.GetPersonalActionUrl(SPContext.Current.Web)
				         	};
				Controls.Add(action);
			}
			catch
			{
			}
		}
	}
}
