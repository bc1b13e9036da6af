/*
 * Declares a SharePoint layouts page whose Page_Load handler is empty, so its code adds no
 * behavior.
 */
namespace HarePoint.MFA.Layouts.JALTEREN
{
    using System;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;

    using HarePoint.MFA.Model;
    using Microsoft.SharePoint.WebControls;


    public class DisableMethod : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
