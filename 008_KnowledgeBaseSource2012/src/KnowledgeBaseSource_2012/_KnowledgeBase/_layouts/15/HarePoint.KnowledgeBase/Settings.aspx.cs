using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using HarePoint.KnowledgeBase.Configuration;
using HarePoint.KnowledgeBase.WebControls;

namespace HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase
{
    /// <summary>
    /// The Knowledge Base's settings: the users of each role, who may comment articles, the feed's title, description
    /// and comments, and the product's name and e-mail address in mails. Only those who may manage settings see it.
    /// </summary>
    public class Settings : HKBPageBase
    {
        private static readonly HKBUserRoles.UserRole[] Roles = { HKBUserRoles.UserRole.Administrator, HKBUserRoles.UserRole.Editor, HKBUserRoles.UserRole.Manager, HKBUserRoles.UserRole.MyPages };
        private static readonly string[] PropertyNames = { "RssFeedTitle", "RssFeedDescription", "RssFeedComments", "ProductFullName", "ProductEmail" };

        protected PlaceHolder settings;
        protected Label message;
        private DropDownList commentPermissions;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (!LocalConfig.UserRoles.CanUserManageSettings(SPContext.Current))
            {
                SPUtility.HandleAccessDenied(new UnauthorizedAccessException("Access to the Knowledge Base settings is denied"));
            }

            foreach (HKBUserRoles.UserRole role in Roles)
            {
                AddSetting(role + " accounts", new TextBox { ID = "role" + role, Columns = 60 });
            }

            commentPermissions = new DropDownList { ID = "commentPermissions" };
            commentPermissions.Items.AddRange(Enum.GetNames(typeof(HKBCommentPermissionsMode)).Select(name => new ListItem(name)).ToArray());
            AddSetting("Who may comment articles", commentPermissions);
            foreach (string property in PropertyNames)
            {
                AddSetting(property, new TextBox { ID = property, Columns = 60 });
            }

            Button save = new Button { ID = "save", Text = "Save" };
            save.Click += (sender, args) => Save();
            settings.Controls.Add(save);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (IsPostBack)
            {
                return;
            }

            foreach (HKBUserRoles.UserRole role in Roles)
            {
                ((TextBox)settings.FindControl("role" + role)).Text = string.Join("; ", LocalConfig.UserRoles.GetUserIdsForRole(role).Select(id => HKBUserRoles.ConvertIdToAccount(KbWeb, id)));
            }

            commentPermissions.SelectedValue = LocalConfig.CommentPermissions.ToString();
            foreach (string property in PropertyNames)
            {
                ((TextBox)settings.FindControl(property)).Text = LocalConfig.Properties.GetValue(property, string.Empty);
            }
        }

        private void AddSetting(string title, Control input)
        {
            settings.Controls.Add(new LiteralControl("<p>" + title + "<br />"));
            settings.Controls.Add(input);
            settings.Controls.Add(new LiteralControl("</p>"));
        }

        private void Save()
        {
            HKBLocalConfig config = LocalConfig;
            foreach (HKBUserRoles.UserRole role in Roles)
            {
                string[] accounts = ((TextBox)settings.FindControl("role" + role)).Text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                config.UserRoles.SetUserIdsForRole(role, accounts.Select(account => HKBUserRoles.ConvertAccountToId(KbWeb, account.Trim())).ToList());
            }

            config.CommentPermissions = (HKBCommentPermissionsMode)Enum.Parse(typeof(HKBCommentPermissionsMode), commentPermissions.SelectedValue);
            foreach (string property in PropertyNames)
            {
                config.Properties.SetValue(property, ((TextBox)settings.FindControl(property)).Text);
            }

            config.Save(KbWeb);
            message.Text = "The settings have been saved.";
        }
    }
}
