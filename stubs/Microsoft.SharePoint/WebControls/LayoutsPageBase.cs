// Stand-in for SharePoint's application page base and the page furniture controls its pages declare
// (registration, titles, tool bars): they render nothing of their own. Not the real product.
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>An application page (/_layouts/...) of the request's web.</summary>
    public class LayoutsPageBase : Page
    {
        /// <summary>Whether only the site collection's administrator may open the page.</summary>
        protected virtual bool RequireSiteAdministrator
        {
            get { return false; }
        }

        /// <summary>Whether anonymous users may open the page: not an application page, whose users sign in first.</summary>
        protected virtual bool AllowAnonymousAccess
        {
            get { return false; }
        }

        /// <summary>
        /// Sends anonymous users to sign in (access denied, 401) unless the page allows them, and denies the page to other
        /// users where it requires the site collection's administrator.
        /// </summary>
        protected override void OnPreInit(System.EventArgs e)
        {
            if ((!AllowAnonymousAccess && (Context.User == null || !Context.User.Identity.IsAuthenticated)) || (RequireSiteAdministrator && !SPContext.Current.Web.UserIsSiteAdmin))
            {
                Utilities.SPUtility.HandleAccessDenied(new System.UnauthorizedAccessException());
            }

            base.OnPreInit(e);
        }
    }

    public class CssRegistration : Control
    {
    }

    public class InputFormSection : UserControl
    {
    }

    public class ScriptLink : Control
    {
        /// <summary>Adds the script of the layouts folder (a path under /_layouts/15/) to the page.</summary>
        public static void Register(Page page, string name, bool localizable, bool defer)
        {
            page.ClientScript.RegisterClientScriptInclude(typeof(ScriptLink), name, "/_layouts/15/" + name);
        }
    }

    /// <summary>A text box of a form; its rich text settings are kept (the box stays a plain text box).</summary>
    public class InputFormTextBox : TextBox
    {
        public bool RichText { get; set; }

        public SPRichTextMode RichTextMode { get; set; }

        public bool AllowHyperlink { get; set; }
    }

    public class ListFormPageTitle : Control
    {
    }

    public class ListProperty : Control
    {
    }

    public class UIVersionedContent : Control
    {
    }

    public class FormToolBar : Control
    {
    }

    public class FieldDescription : Control
    {
    }

    public class AttachmentUpload : Control
    {
    }

    public class ItemHiddenVersion : Control
    {
    }
}
