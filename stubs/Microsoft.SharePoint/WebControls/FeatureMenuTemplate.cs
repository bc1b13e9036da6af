// Stand-in for SharePoint's FeatureMenuTemplate: the items that the features active at the request's web, site, web
// application and farm add to a menu (CustomAction elements of its Location and GroupId whose ControlClass is a control
// of menu items, such as the personal actions menu's). Not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Xml.Linq;

namespace Microsoft.SharePoint.WebControls
{
    public class FeatureMenuTemplate : Control
    {
        /// <summary>The custom actions' Location, such as Microsoft.SharePoint.StandardMenu.</summary>
        public string Location { get; set; }

        /// <summary>The custom actions' GroupId, such as PersonalActions.</summary>
        public string GroupId { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            IEnumerable<XElement> actions = DelegateControl.ActiveElements("CustomAction")
                .Where(a => (string)a.Attribute("Location") == Location && (string)a.Attribute("GroupId") == GroupId && a.Attribute("ControlClass") != null)
                .OrderBy(a => (int?)a.Attribute("Sequence") ?? int.MaxValue);

            foreach (XElement action in actions)
            {
                Controls.Add(DelegateControl.CreateControl(action));
            }
        }
    }
}
