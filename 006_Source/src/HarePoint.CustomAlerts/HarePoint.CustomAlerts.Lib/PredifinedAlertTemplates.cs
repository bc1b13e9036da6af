using FenmeBex.CustomAlerts.Lib;

namespace HarePoint.CustomAlerts.Lib
{
    /// <summary>
    /// The bodies a new template starts with.
    /// </summary>
    public class PredifinedAlertTemplates
    {
        private readonly PredifinedTemplate template = new PredifinedTemplate
        {
            Intermediate = "<DIV><B>#!ItemName!#</B> has been #!EventType!# by #!ModifiedBy!# in <A href=\"#!ListUrl!#\">#!ListName!#</A> at #!TimeLastModified!#.</DIV>"
                + "<DIV><A href=\"#!ItemUrl!#\">View #!ItemName!#</A> | <A href=\"#!MySubsUrl!#\">Manage my alerts</A></DIV>",
            Daily = "<DIV>Changes in <A href=\"#!ListUrl!#\">#!ListName!#</A> on #!SiteName!#:</DIV>"
                + "#!Items!#<DIV><A href=\"#!ItemUrl!#\">#!ItemName!#</A> #!EventType!# by #!ModifiedBy!# at #!TimeLastModified!#</DIV>#!/Items!#"
                + "<DIV><A href=\"#!MySubsUrl!#\">Manage my alerts</A></DIV>"
        };

        /// <summary>
        /// The body for an alert template ("Immediate" or "Digest").
        /// </summary>
        public string GetPredifinedTemplate(string alertTemplateName, string alertType)
        {
            return alertType == "Immediate" ? template.Intermediate : template.Daily;
        }
    }
}
