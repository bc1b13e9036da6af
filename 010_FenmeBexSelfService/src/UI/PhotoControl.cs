using HarePoint.Monad;
using HarePoint.SelfService.PropertyFactories;
using HarePoint.SelfService.PropertyStorages;
using HarePoint.SelfService.PropertyTypes;
using HarePoint.SelfService.PropertyValueTypes;
using Microsoft.SharePoint;
using System;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace HarePoint.SelfService.UI
{
	/// <summary>
	/// The photo cell of a tab: the user's photo (the Active Directory one first, then the other storages'; SharePoint's
	/// person picture where there is none) and, where it is enabled, a link that opens the photo dialog
	/// /_layouts/HarePointSelfService/ChangePhoto.aspx?login=&lt;account&gt; of the web. When the dialog closes the
	/// control posts back, so that the photo shows as it is now.
	/// </summary>
	public class PhotoControl : WebControl, IPostBackEventHandler
	{
		private const string ChangePhotoPage = "_layouts/HarePointSelfService/ChangePhoto.aspx";
		private static readonly string DefaultPictureUrl = Globals.CombineUrls("_layouts", "images/person.gif");
		private string _photoUrl;

		/// <summary>
		/// Gets or sets the account of the user whose photo shows; empty for none.
		/// </summary>
		public string UserLogin
		{
			get
			{
				return (this.ViewState["UserLogin"] as string) ?? string.Empty;
			}

			set
			{
				this.ViewState["UserLogin"] = value;
			}
		}

		/// <summary>
		/// Initializes an instance of the <see cref="PhotoControl" /> class for the photo cell of the tab's table.
		/// </summary>
		public PhotoControl(TabTable table) : base(HtmlTextWriterTag.Div)
		{
			base.CssClass = "selfservice-photo";
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			this._photoUrl = this.GetPhotoUrl();
			this.Page.ClientScript.RegisterClientScriptBlock(typeof(PhotoControl), "openPhotoDialog", @"function selfServiceOpenPhotoDialog(url, title, refresh) {
 if (window.SP && SP.UI && SP.UI.ModalDialog) {
  SP.UI.ModalDialog.showModalDialog({ url: url, title: title, dialogReturnValueCallback: function (result) { if (result == SP.UI.DialogResult.OK) { refresh(); } } });
  return;
 }
 var popup = window.open(url, '_blank', 'width=760,height=560,resizable=yes,scrollbars=yes');
 var timer = window.setInterval(function () { if (!popup || popup.closed) { window.clearInterval(timer); refresh(); } }, 500);
}", true);
		}

		protected override void RenderContents(HtmlTextWriter writer)
		{
			writer.AddAttribute(HtmlTextWriterAttribute.Src, this._photoUrl ?? this.GetPhotoUrl());
			writer.AddAttribute(HtmlTextWriterAttribute.Alt, HttpUtility.HtmlAttributeEncode(Globals.GetLocalizedString("DisplayNamePhoto") ?? string.Empty), false);
			writer.AddStyleAttribute("max-width", "144px");
			writer.AddStyleAttribute("max-height", "144px");
			writer.RenderBeginTag(HtmlTextWriterTag.Img);
			writer.RenderEndTag();
			if (!this.IsEnabled || string.IsNullOrEmpty(this.UserLogin))
			{
				return;
			}
			string dialogUrl = this.GetDialogUrl();
			string title = Globals.GetLocalizedString("PhotoEditorPopupTitle") ?? string.Empty;
			writer.Write("<br />");
			writer.AddAttribute(HtmlTextWriterAttribute.Href, dialogUrl);
			writer.AddAttribute(HtmlTextWriterAttribute.Target, "_blank");
			writer.AddAttribute(HtmlTextWriterAttribute.Onclick, string.Format(CultureInfo.InvariantCulture, "selfServiceOpenPhotoDialog('{0}', '{1}', function () {{ {2}; }}); return false;", HttpUtility.JavaScriptStringEncode(dialogUrl), HttpUtility.JavaScriptStringEncode(title), this.Page.ClientScript.GetPostBackEventReference(this, "refresh")));
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "selfservice-photo-change ms-standardheader");
			writer.RenderBeginTag(HtmlTextWriterTag.A);
			writer.Write(HttpUtility.HtmlEncode(Globals.GetLocalizedString("ChangeButton") ?? title));
			writer.RenderEndTag();
		}

		/// <summary>
		/// The postback of the closed dialog: the photo is read again as the control renders.
		/// </summary>
		public void RaisePostBackEvent(string eventArgument)
		{
			this._photoUrl = null;
		}

		/// <summary>
		/// The URL of the photo dialog of the request's web for the user.
		/// </summary>
		private string GetDialogUrl()
		{
			return string.Format(CultureInfo.InvariantCulture, "{0}/{1}?login={2}", SPContext.Current.Web.ServerRelativeUrl.TrimEnd('/'), ChangePhotoPage, HttpUtility.UrlEncode(this.UserLogin));
		}

		/// <summary>
		/// The user's photo as a data: URL; SharePoint's person picture where the user has none or it cannot be read.
		/// </summary>
		private string GetPhotoUrl()
		{
			string defaultUrl = Globals.CombineUrls(SPContext.Current.Site.Url, DefaultPictureUrl);
			if (string.IsNullOrEmpty(this.UserLogin))
			{
				return defaultUrl;
			}
			try
			{
				byte[] photo;
				AppSettings settings = AppSettings.Restore(SPContext.Current.Site.Url);
				using (User user = new User(this.UserLogin, settings == null ? new Credentials(string.Empty, string.Empty) : settings.AdminCredentials))
				{
					if (user.isNTLMorCredentialsSupplied)
					{
						photo = ReadPhoto(user);
					}
					else
					{
						using (HostingEnvironment.Impersonate())
						{
							photo = ReadPhoto(user);
						}
					}
				}
				if (photo == null)
				{
					return defaultUrl;
				}
				return string.Format(CultureInfo.InvariantCulture, "data:{0};base64,{1}", GetImageType(photo), Convert.ToBase64String(photo));
			}
			catch (Exception ex)
			{
				using (var logWriter = Globals.CreateLogWriter())
				{
					logWriter.WriteError(string.Format(CultureInfo.InvariantCulture, "Error occured when read the photo of user {0}", this.UserLogin), ex);
				}
				return defaultUrl;
			}
		}

		/// <summary>
		/// The first photo of the user's storages, Active Directory first; null for none.
		/// </summary>
		private static byte[] ReadPhoto(User user)
		{
			return PropertyFactory.GetPhotoProperties()
				.Where((property) => property != null)
				.OrderBy((property) => property.Storage != StorageType.ActiveDirectory)
				.Select((property) => Maybe<IPropertyValue>.ToMaybe(PropertyStorageManager.GetPropertyValue(user, property))
					.Apply((value) => value.DoCastToPhotoPropertyValue())
					.Apply((value) => value.Value)
					.ResultOrDefault)
				.FirstOrDefault((bytes) => bytes != null && bytes.Length > 0);
		}

		private static string GetImageType(byte[] photo)
		{
			if (photo.Length > 3 && photo[0] == 0x89 && photo[1] == 0x50 && photo[2] == 0x4E && photo[3] == 0x47)
			{
				return "image/png";
			}
			if (photo.Length > 2 && photo[0] == 0x47 && photo[1] == 0x49 && photo[2] == 0x46)
			{
				return "image/gif";
			}
			if (photo.Length > 1 && photo[0] == 0x42 && photo[1] == 0x4D)
			{
				return "image/bmp";
			}
			return "image/jpeg";
		}
	}
}
