using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using HarePoint.MFA.Settings;
using HarePoint.MFA.Utils;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace HarePoint.MFA.Layouts.JALTEREN
{
    public partial class ChangePhoneNumber : LayoutsPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            var userSettings = SettingsManager.Get(SPContext.Current.Site, SPContext.Current.Web.CurrentUser.LoginName);
            phoneNumber.Text = userSettings.UserPhone;
        }

    }
}
