using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace HarePoint.CustomAlerts.Lib
{
    /// <summary>
    /// The custom templates of the farm's alert templates, kept XML-serialized in the web's property bag.
    /// </summary>
    public class CustomAlertTemplateCollection : List<CustomAlertTemplate>
    {
        /// <summary>
        /// Adds a template for each farm alert template that has none yet; existing ones keep their edits.
        /// </summary>
        public void LoadAlertTemplates(SPWeb web)
        {
            foreach (SPAlertTemplate template in new SPAlertTemplateCollection(SPWebService.ContentService))
            {
                if (!Exists(t => t.AlertTemplateNameFull == template.Name))
                {
                    Add(new CustomAlertTemplate(template.Id, template.Name, template.Xml, web));
                }
            }
        }

        public CustomAlertTemplate FindByTemplateName(string name)
        {
            return Find(t => t.AlertTemplateName == name);
        }
    }
}
