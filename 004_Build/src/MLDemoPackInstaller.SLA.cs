namespace ValtaLia
{
    using System.Linq;
    using HarePoint.SharePoint.HelpDesk.ProductRules;
    using Microsoft.SharePoint;

    internal partial class MLDemoPackInstaller
    {
        /// <summary>
        /// Adds the SLA rule to the SLA settings list, unless a rule of that title is there.
        /// </summary>
        /// <returns>False where the site has no SLA settings list.</returns>
        private bool CreateSLARule(MLSLARule rule)
        {
            SPList list = SLASettingsList;
            if (list == null)
            {
                return false;
            }

            SPQuery query = new SPQuery { Query = string.Format("<Where><Eq><FieldRef Name=\"Title\"/><Value Type=\"Text\">{0}</Value></Eq></Where>", System.Security.SecurityElement.Escape(rule.Title)) };
            if (list.GetItems(query).Cast<SPListItem>().Any())
            {
                return true;
            }

            SPListItem item = list.AddItem();
            item["Title"] = rule.Title;
            item["SLARuleDescription"] = SLARuleDescription(rule.Title);
            item["ResolutionEscalation"] = rule.ResolutionEscalation;
            item.SystemUpdate();
            return true;
        }
    }
}
