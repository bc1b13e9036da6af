/*
 * Hosts one knowledge-base page view inside a SharePoint page, picking the view from the
 * HkbClientMode query-string value. OnInit opens the site and web from KbWebUrl and keeps them in
 * fields. CreateChildControls and OnPreRender hand that web to the chosen child control and to the
 * ribbon. Dispose releases them. Any failure in opening the web or building the control replaces
 * the part's contents with a red, localized error message.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using HarePoint.KnowledgeBase.Configuration;
using HarePoint.KnowledgeBase.Extensions;
using HarePoint.KnowledgeBase.Utils;
using HarePoint.KnowledgeBase.Ribbon;
using HarePoint.KnowledgeBase.DevExpressUtils;

namespace HarePoint.KnowledgeBase.WebParts
{
    [ToolboxItemAttribute(false)]
    public class HarePointKnowledgeBaseClientWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        /// <summary>
        /// Every mode except CategoriesTree has its own branch in CreateChildControls; a mode
        /// without a branch reaches the throw there and is shown as an error.
        /// </summary>
        public enum HKBClientWebPartMode
        {
            CategoriesList,
            CategoryNew,
            CategoryEdit,
            CategoryDelete,
            ArticlesList,
            ArticleDetails,
            ArticleNew,
            ArticleEdit,
            ArticleTemplatesList,
            ArticleTemplateDetails,
            ArticleTemplateNew,
            ArticleTemplateEdit,
            ArticleSearch,
            CategoriesTree
        };

        /// <summary>
        /// Reads the standard ASP.NET postback argument field; it is null when the request carries
        /// no such form field.
        /// </summary>
        protected string OperationArgument
        {
            get { return Page.Request.Form["__EVENTARGUMENT"]; }
        }        

        /// <summary>
        /// Reads the standard ASP.NET postback target field; it is null when the request carries no
        /// such form field.
        /// </summary>
        protected string OperationType
        {
            get { return Page.Request.Form["__EVENTTARGET"]; }
        }

        private HKBClientWebPartMode webPartMode;
        /// <summary>
        /// Recomputed from the query string on every read, so the backing field only holds the last
        /// result.
        /// </summary>
        public HKBClientWebPartMode WebPartMode
        {
            get
            {
                // The default applies when the parameter is absent or cannot be parsed.
                webPartMode = HKBClientWebPartMode.CategoriesList;
                try
                {
                    if (Page.Request.QueryString["HkbClientMode"] != null)
                    {
                        // Matching ignores case, so "articledetails" gives ArticleDetails.
                        // Enum.Parse also accepts numbers, so "4" gives ArticlesList. A number
                        // outside the enum yields an undefined mode that the parse does not
                        // reject.
                        webPartMode = (HKBClientWebPartMode)Enum.Parse(typeof(HKBClientWebPartMode), Page.Request.QueryString["HkbClientMode"], true);
                    }
                }
                catch
                {
                }

                return webPartMode;
            }
        }

        private Configuration.HKBLocalConfig localConfig;
        /// <summary>
        /// Loaded once and then cached. It depends on kbSite and kbWeb, so it can only work after
        /// EnsureSiteWeb has run.
        /// </summary>
        public Configuration.HKBLocalConfig LocalConfig
        {
            get
            {
                if (localConfig == null)
                {
                    try
                    {
                        // The configuration is read under elevated privileges, so its loading does
                        // not depend on the current user's rights.
                        SPSecurity.RunWithElevatedPrivileges(() =>
                            {
                                localConfig = Configuration.HKBLocalConfig.GetConfig(kbSite.ID, kbWeb.ID);
                            });
                    }
                    catch
                    {
                    }
                }

                // Null when loading threw, and in that case the next read tries again.
                return localConfig;
            }
        }

        /// <summary>
        /// These objects are opened here with new SPSite and so belong to this part: DisposeSiteWeb
        /// must release them.
        /// </summary>
        private SPSite kbSite;
        private SPWeb kbWeb;
        private string kbWebUrl;
        private DevExpressThemeApplier themeApplier;

        /// <summary>
        /// The Knowledge Base web URL.
        /// </summary>
        public string KbWebUrl
        {
            get
            {
                // An empty or null value falls back to the current context web, and that URL is
                // then kept for later reads.
                if (String.IsNullOrEmpty(kbWebUrl))
                {
                    kbWebUrl = SPContext.Current.Web.Url;
                }

                return kbWebUrl;
            }
            set
            {
                kbWebUrl = value;
            }
        }

        private DevExpressThemeApplier ThemeApplier
        {
            get
            {
                if (themeApplier == null)
                {
                    // Created on first use with a fixed theme name; OnPreRender applies it.
                    themeApplier = new DevExpressThemeApplier(this, "Office2010Silver", null);
                }

                return themeApplier;
            }
        }
       
        protected override void OnLoad(EventArgs e)
        {
            // The DevExpress IE compatibility mode is set before base.OnLoad runs.
            DevExpress.Web.ASPxClasses.ASPxWebControl.SetIECompatibilityMode(8, this);

            base.OnLoad(e);
        }

        protected override void OnInit(EventArgs e)
        {
            try
            {
                // Opening the web this early lets CreateChildControls and OnPreRender use kbWeb.
                EnsureSiteWeb();
            }
            catch (Exception ex)
            {
                // If opening fails, kbWeb stays null, so CreateChildControls shows this same error
                // again and returns.
                FillWithError("HKBClientWebPartWebUrlError", ex);
            }

            base.OnInit(e);
        }

        public override void Dispose()
        {
            // Release the opened site and web before the base cleanup.
            DisposeSiteWeb();

            base.Dispose();
        }

        protected override void CreateChildControls()
        {
            // The web must exist and contain the Article list; otherwise no child control is
            // built.
            if (kbWeb == null || kbWeb.TryGetList(Deployment.HKBWellknownLists.Article) == null)
            {
                FillWithError("HKBClientWebPartWebUrlError", null);
                return;
            }

            // In a dialog the part drops its frame and title.
            if (SPContext.Current != null && SPContext.Current.IsPopUI)
            {
                ChromeType = PartChromeType.None;
            }

            try
            {
                // New and Edit modes use the same control class, for categories, articles and
                // templates alike.
                WebControls.HKBControlBase hkbControl = null;
                if (WebPartMode == HKBClientWebPartMode.CategoriesList)
                {
                    hkbControl = new WebControls.CategoriesListClientControl();
                }
                else if (WebPartMode == HKBClientWebPartMode.CategoryNew)
                {
                    hkbControl = new WebControls.CategoryEditClientControl();
                }
                else if (WebPartMode == HKBClientWebPartMode.CategoryEdit)
                {
                    hkbControl = new WebControls.CategoryEditClientControl();
                }
                else if (WebPartMode == HKBClientWebPartMode.CategoryDelete)
                {
                    hkbControl = new WebControls.CategoryDeleteClientControl();
                }
                else if (WebPartMode == HKBClientWebPartMode.ArticlesList)
                {
                    hkbControl = new WebControls.ArticlesListClientControl();
                }
                else if (WebPartMode == HKBClientWebPartMode.ArticleDetails)
                {
                    hkbControl = new WebControls.ArticleDetailsClientControl();
                }
                else if (WebPartMode == HKBClientWebPartMode.ArticleNew)
                {
                    hkbControl = new WebControls.ArticleEditClientControl();
                }
                else if (WebPartMode == HKBClientWebPartMode.ArticleEdit)
                {
                    hkbControl = new WebControls.ArticleEditClientControl();
                }
                else if (WebPartMode == HKBClientWebPartMode.ArticleSearch)
                {
                    hkbControl = new WebControls.SearchClientControl();
                }
                else if (WebPartMode == HKBClientWebPartMode.ArticleTemplatesList)
                {
                    hkbControl = new WebControls.ArticleTemplatesListClientControl();
                }
                else if (WebPartMode == HKBClientWebPartMode.ArticleTemplateDetails)
                {
                    hkbControl = new WebControls.ArticleTemplateDetailsClientControl();
                }
                else if (WebPartMode == HKBClientWebPartMode.ArticleTemplateNew)
                {
                    hkbControl = new WebControls.ArticleTemplateEditClientControl();
                }
                else if (WebPartMode == HKBClientWebPartMode.ArticleTemplateEdit)
                {
                    hkbControl = new WebControls.ArticleTemplateEditClientControl();
                }
                else
                {
                    throw new InvalidOperationException(string.Format("Unknown web part mode {0}", WebPartMode));
                }

                // The web and the in-web-part flag are set before Controls.Add, so the child has
                // them when its own lifecycle starts.
                if (hkbControl != null)
                {
                    hkbControl.KbWeb = kbWeb;
                    hkbControl.InWebPart = true;

                    Controls.Add(hkbControl);
                }
            }
            catch (Exception ex)
            {
                FillWithError("HKBClientWebPartCreationUnexpectedError", ex);
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            // Theme first, then the ribbon is built from an id taken from the request.
            ThemeApplier.ApplyTheme();

            // Add the WebPart Ribbon.
            int articleId = -1;
            // articleId starts at -1 and stays -1 outside the listed modes or when the id is
            // missing or not a number; e.g. "12" gives 12 and "abc" gives -1. Any exception here
            // leaves the value as it was.
            try
            {
                if (WebPartMode == HKBClientWebPartMode.ArticleDetails || WebPartMode == HKBClientWebPartMode.ArticleEdit)
                {
                    string articleIdStr = Page.Request[Constants.ArticleIdParam];
                    int id;
                    if (Int32.TryParse(articleIdStr, out id))
                    {
                        articleId = id;
                    }
                    else
                    {
                        articleId = -1;
                    }
                }
                else if (WebPartMode == HKBClientWebPartMode.ArticlesList || WebPartMode == HKBClientWebPartMode.CategoryEdit)
                {
                    // In ArticlesList and CategoryEdit modes the ribbon receives the category id
                    // in the same variable.
                    string categoryIdStr = Page.Request[Constants.CategoryIdParam];
                    int id;
                    if (Int32.TryParse(categoryIdStr, out id))
                    {
                        articleId = id;
                    }
                    else
                    {
                        articleId = -1;
                    }
                }
                else if (WebPartMode == HKBClientWebPartMode.ArticleTemplateDetails || WebPartMode == HKBClientWebPartMode.ArticleTemplateEdit)
                {
                    // Template modes pass the template id the same way.
                    string articleIdStr = Page.Request[Constants.ArticleTemplateIdParam];
                    int id;
                    if (Int32.TryParse(articleIdStr, out id))
                    {
                        articleId = id;
                    }
                    else
                    {
                        articleId = -1;
                    }
                }
            }
            catch
            {
            }

            // LocalConfig may be null here if loading failed.
            HKBRibbon ribbon = new HKBRibbon(kbWeb, LocalConfig, articleId);
            ribbon.AddInWebPart(this);

            // If we are in a popup dialog, then hide the SharePoint ribbon.
            if (SPContext.Current != null && SPContext.Current.IsPopUI)
            {
                ribbon.HideRibbon(Page);
            }

            base.OnPreRender(e);
        }

        /// <summary>
        /// Returns three tool parts in fixed order: the standard one, the custom-property one, then
        /// the knowledge-base one.
        /// </summary>
        public override ToolPart[] GetToolParts()
        {
            ToolPart[] toolparts = new ToolPart[3];
            WebPartToolPart standardParts = new WebPartToolPart();
            CustomPropertyToolPart customParts = new CustomPropertyToolPart();
            HarePointKnowledgeBaseClientWebPartToolPart hkb = new HarePointKnowledgeBaseClientWebPartToolPart();

            toolparts[0] = standardParts;
            toolparts[1] = customParts;
            toolparts[2] = hkb;

            return toolparts;
        }

        /// <summary>
        /// Replaces all current children with one red span. The text is the localized resource
        /// string, followed by "&lt;br&gt;" and the exception message when an exception is given.
        /// </summary>
        private void FillWithError(string errorDescResourceName, Exception error)
        {
            var errorDesc = ResourceUtils.GetLocalizedString(errorDescResourceName);
            if (error != null)
            {
                errorDesc += "<br>" + error.Message;
            }

            // Clearing first means a partly built child control is not rendered beside the error.
            Controls.Clear();
            Controls.Add(new LiteralControl(string.Format("<span style=\"color:red\">{0}</span>", errorDesc)));
        }

        /// <summary>
        /// Make sure the kbSite and kbWeb object are instantiated or Dispose.
        /// </summary>
        private void EnsureSiteWeb()
        {
            // Only opens when no web is held. Any site left from an earlier attempt, such as one
            // where OpenWeb threw, is released before a new one is created.
            if (kbWeb == null)
            {
                DisposeSiteWeb();
                kbSite = new SPSite(KbWebUrl);
                kbWeb = kbSite.OpenWeb();
            }
        }

        /// <summary>
        /// Dispose kbSite and kbWeb.
        /// </summary>
        private void DisposeSiteWeb()
        {
            // Both fields are set back to null, so later calls and EnsureSiteWeb see them as
            // released.
            if (kbSite != null)
            {
                kbSite.Dispose();
                kbSite = null;
            }
            if (kbWeb != null)
            {
                kbWeb.Dispose();
                kbWeb = null;
            }
        }
    }
}
