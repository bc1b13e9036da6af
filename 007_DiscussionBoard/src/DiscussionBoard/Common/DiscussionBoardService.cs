using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel.Activation;
using Microsoft.SharePoint;

namespace HarePoint.DiscussionBoard
{
    /// <summary>
    /// Where the board's client sends what it stores: the web, and the upload page for the attachments library.
    /// </summary>
    [DataContract]
    public class DestinationUrls
    {
        [DataMember(Name = "webUrl")]
        public string WebUrl { get; set; }

        /// <summary>
        /// The upload page (AJAX mode) for the attachments library; null when the library does not exist.
        /// </summary>
        [DataMember(Name = "uploadUrl")]
        public string UploadUrl { get; set; }
    }

    /// <summary>
    /// A user of the site, as the board shows the authors of messages.
    /// </summary>
    [DataContract]
    public class User
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "login")]
        public string Login { get; set; }

        [DataMember(Name = "email")]
        public string Email { get; set; }

        /// <summary>
        /// The user's page in the site.
        /// </summary>
        [DataMember(Name = "url")]
        public string Url { get; set; }
    }

    /// <summary>
    /// The board's service (IService), answering from the web it is called on.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
    public class DiscussionBoardService : IService
    {
        public DestinationUrls GetDestinationUrl()
        {
            SPWeb web = SPContext.Current.Web;
            SPList attachments = web.Lists.TryGetList("MeldaToAttachStore");
            return new DestinationUrls
            {
                WebUrl = web.Url,
                UploadUrl = attachments == null ? null : string.Format("{0}/{1}/Upload.aspx?List={2}&IsAjax=1", web.Url, Globals.WebRelativeProjectFolderUrl, attachments.ID)
            };
        }
    }

    /// <summary>
    /// The board's client service (IClientService), answering from the web it is called on.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
    public class DiscussionBoardClientService : IClientService
    {
        public User GetUserItem(int id)
        {
            SPWeb web = SPContext.Current.Web;
            SPUser user = web.SiteUsers.GetByID(id);
            return new User { Id = user.ID, Name = user.Name, Login = user.LoginName, Email = user.Email, Url = string.Format("{0}/_layouts/15/userdisp.aspx?ID={1}", web.Url, user.ID) };
        }

        public List<User> GetUserItems(List<int> ids)
        {
            return ids.Select(GetUserItem).ToList();
        }

        /// <summary>
        /// Whether the web application has an outgoing e-mail server.
        /// </summary>
        public bool IsEmailServerSet()
        {
            return SPContext.Current.Site.WebApplication.OutboundMailServiceInstance != null;
        }
    }
}
