// Stand-in for SharePoint's request context: the site and web of the current HTTP request's URL. Not the real product.
using System;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        private readonly SPSite site;
        private SPWeb web;
        private SPListItem listItem;

        private SPContext(SPSite site)
        {
            this.site = site;
        }

        /// <summary>The context of the current request; null outside a request or where no site collection holds its URL.</summary>
        public static SPContext Current
        {
            get { return HttpContext.Current == null ? null : GetContext(HttpContext.Current); }
        }

        /// <summary>
        /// The context of the request: the site and web of the URL it was made to (before the host rewrote it to a
        /// web's /_layouts/ or home page); null where no site collection holds it.
        /// </summary>
        public static SPContext GetContext(HttpContext context)
        {
            SPContext current = context.Items[typeof(SPContext)] as SPContext;
            if (current == null)
            {
                string url = new Uri(context.Request.Url, context.Request.RawUrl).AbsoluteUri;
                if (SPWebApplication.FindSite(url) == null)
                {
                    return null;
                }

                current = new SPContext(new SPSite(url));
                context.Items[typeof(SPContext)] = current;
            }

            return current;
        }

        /// <summary>Whether the page is shown in a modal dialog (IsDlg=1).</summary>
        public bool IsPopUI
        {
            get { return HttpContext.Current != null && HttpContext.Current.Request.QueryString["IsDlg"] == "1"; }
        }

        public SPSite Site
        {
            get { return site; }
        }

        public SPWeb Web
        {
            get { return web ?? (web = site.OpenWeb()); }
        }

        /// <summary>The regional settings of the request's web.</summary>
        public SPRegionalSettings RegionalSettings
        {
            get { return Web.RegionalSettings; }
        }

        /// <summary>The features active on the request's site collection.</summary>
        public SPFeatureCollection SiteFeatures
        {
            get { return Site.Features; }
        }

        /// <summary>The features active on the request's web.</summary>
        public SPFeatureCollection WebFeatures
        {
            get { return Web.Features; }
        }

        /// <summary>The list of a list form: the request's List parameter (its id), else the list whose folder holds the requested page.</summary>
        public SPList List
        {
            get
            {
                string list = HttpContext.Current.Request.QueryString["List"];
                if (!string.IsNullOrEmpty(list))
                {
                    return Web.Lists[new Guid(list)];
                }

                string path = SPWebApplication.ServerRelativePath(new Uri(HttpContext.Current.Request.Url, HttpContext.Current.Request.RawUrl).AbsoluteUri);
                return Web.Lists.FirstOrDefault(l => SPWebApplication.IsUnder(path, l.ServerRelativeUrl));
            }
        }

        /// <summary>The mode of the request's list form (NewForm, EditForm, DispForm); Invalid on other pages.</summary>
        public SPFormContext FormContext
        {
            get
            {
                string page = System.IO.Path.GetFileName(HttpContext.Current.Request.Path);
                return new SPFormContext
                {
                    FormMode = string.Equals(page, "NewForm.aspx", StringComparison.OrdinalIgnoreCase) ? WebControls.SPControlMode.New
                        : string.Equals(page, "EditForm.aspx", StringComparison.OrdinalIgnoreCase) ? WebControls.SPControlMode.Edit
                        : string.Equals(page, "DispForm.aspx", StringComparison.OrdinalIgnoreCase) ? WebControls.SPControlMode.Display
                        : WebControls.SPControlMode.Invalid
                };
            }
        }

        /// <summary>The item of a list form: the request's ID parameter, or a new item.</summary>
        public SPListItem ListItem
        {
            get
            {
                string id = HttpContext.Current.Request.QueryString["ID"];
                return listItem ?? (listItem = string.IsNullOrEmpty(id) ? List.AddItem() : List.GetItemById(int.Parse(id)));
            }
        }
    }

    public class SPFormContext
    {
        public WebControls.SPControlMode FormMode { get; internal set; }
    }
}
