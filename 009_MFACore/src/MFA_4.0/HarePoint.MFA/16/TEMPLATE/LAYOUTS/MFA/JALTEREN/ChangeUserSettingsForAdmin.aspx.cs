using Microsoft.Office.SecureStoreService.Server;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.AccessControl;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using HarePoint.MFA.Licensing;
using HarePoint.MFA.Settings;
using HarePoint.MFA.Utils;

namespace HarePoint.MFA.Layouts.JALTEREN
{
    public partial class ChangeUserSettingsForAdmin : LayoutsPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string valueType = Request.QueryString["valueType"];
            string userNameEncoded = Request.QueryString["user"];
            userNameLabel1.Text = userNameLabel2.Text = SPHttpUtility.HtmlEncode(System.Linq.Enumerable.Last(userNameEncoded.Split(new char[] { '|' })));
            var userSettings = SettingsManager.Get(SPContext.Current.Site, userNameEncoded);
            if (valueType == "0")
            {
                changePhonePanel.Visible = true;
                changeEmailPanel.Visible = false;
                okButton.Enabled = true;
                phoneNumber.Text = userSettings.UserPhone;
            }
            else if (valueType == "1")
            {
                changePhonePanel.Visible = false;
                changeEmailPanel.Visible = true;
                okButton.Enabled = true;
                emailInput.Text = userSettings.UserEmail;
            }
        }
    }
}
