// Stand-in for SharePoint's DelegateControl: renders the controls that the features active at the request's web,
// site, web application and farm register for its ControlId (Control elements of their element manifests). Not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.WebControls
{
    public class DelegateControl : Control
    {
        public string ControlId { get; set; }

        public bool AllowMultipleControls { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            IEnumerable<XElement> elements = ActiveElements("Control")
                .Where(c => (string)c.Attribute("Id") == ControlId)
                .OrderBy(c => (int?)c.Attribute("Sequence") ?? int.MaxValue);

            foreach (XElement element in AllowMultipleControls ? elements : elements.Take(1))
            {
                string source = (string)element.Attribute("ControlSrc");
                Controls.Add(source != null
                    ? Page.LoadControl(source)
                    : CreateControl(element));
            }
        }

        /// <summary>The elements of that name of the features active at the request's web, site, web application and farm (none outside a request).</summary>
        internal static IEnumerable<XElement> ActiveElements(string name)
        {
            SPContext context = SPContext.Current;
            if (context == null)
            {
                return Enumerable.Empty<XElement>();
            }

            return SPWebService.ContentService.Features
                .Concat(context.Site.WebApplication.Features)
                .Concat(context.Site.Features)
                .Concat(context.Web.Features)
                .Where(f => f.Definition != null)
                .SelectMany(f => f.Definition.Elements(name));
        }

        /// <summary>An instance of the element's ControlClass of its ControlAssembly.</summary>
        internal static Control CreateControl(XElement element)
        {
            return (Control)Activator.CreateInstance(Type.GetType((string)element.Attribute("ControlClass") + ", " + (string)element.Attribute("ControlAssembly"), true), true);
        }
    }
}
