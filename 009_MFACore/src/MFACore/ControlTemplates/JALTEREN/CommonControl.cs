namespace HarePoint.MFA.ControlTemplates.JALTEREN
{
    using HarePoint.MFA.Model;
    using HarePoint.MFA.Settings;
    using HarePoint.MFA.Utils;
    using System.Security;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    public class CommonControl : UserControl
    {}
}
