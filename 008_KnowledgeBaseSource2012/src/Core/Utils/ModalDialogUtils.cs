using System.Web;
using Microsoft.SharePoint.Utilities;

namespace HarePoint.KnowledgeBase.Utils
{
	/// <summary>
	/// SharePoint modal dialogs (SP.UI.ModalDialog) opened by the ribbon.
	/// </summary>
	public static class ModalDialogUtils
	{
		/// <summary>
		/// Closes the dialog the page runs in with OK and the URL as its return value, which the ribbon's
		/// openPopupCallback goes to; a page opened outside a dialog goes to the URL itself.
		/// </summary>
		public static void CommitPopupDialog(HttpContext context, string url)
		{
			string encodedUrl = SPHttpUtility.EcmaScriptStringLiteralEncode(url);
			context.Response.Clear();
			context.Response.Write(string.Format(
				"<script type=\"text/javascript\">if (window.frameElement && window.frameElement.commitPopup) {{ window.frameElement.commitPopup('{0}'); }} else {{ window.location.href = '{0}'; }}</script>",
				encodedUrl));
			context.Response.Flush();
			context.Response.End();
		}
	}
}
