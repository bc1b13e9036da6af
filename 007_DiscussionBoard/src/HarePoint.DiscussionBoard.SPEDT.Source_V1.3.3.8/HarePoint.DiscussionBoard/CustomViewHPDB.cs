/*
 * A web control that renders a discussion board view. In OnLoad it reads the view name, list id,
 * root item id, title and a show-root flag from the query string. In CreateChildControls it adds a
 * placeholder panel and, when the web feature is active and the list exists or choose mode is on,
 * a script literal from ScriptGenerator that targets the panel's client id. The panel first shows
 * either a loading image or a localized message that explains why nothing will load. In choose
 * mode the query string is ignored, and the List view with management settings is used.
 */
#region usings

using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Client.Services;
using System.Security.Permissions;
using Microsoft.SharePoint.Administration;
using System.ServiceModel;
using Microsoft.SharePoint.Utilities;
using System.Web;
using System.Web.Script.Serialization;
using System.ComponentModel;
using System.Xml.XPath;
using System.Xml.Xsl;
using Microsoft.SharePoint.WebControls;


#endregion

namespace HarePoint.DiscussionBoard
{
    [ToolboxData("<{0}:CustomViewHPDB runat=server></{0}:CustomViewHPDB>")]
    public class CustomViewHPDB : WebControl
    {
        /// <summary>
        /// This is the ID of the placeholder panel. CreateChildControls finds the panel again by
        /// this ID so it can pass the panel's ClientID to the generated script.
        /// </summary>
        private string MainControlId = "HPDB_Main";

        [Category("Appearance")]
        [DefaultValue(false)]
        public bool ChooseMode { get; set; }
        /// <summary>
        /// Set from the showroot query parameter in OnLoad, and passed to the script only for the
        /// Tree view.
        /// </summary>
        public bool ShowRoot { get; set; }

        private View View { get; set; }
        private string Title { get; set; }
        private string ListId { get; set; }
        private string RootItemId { get; set; }

        /// <summary>
        /// Any exception, whether from parsing ListId as a GUID (for example when it is empty) or
        /// from the list lookup, is swallowed and reported as false.
        /// </summary>
        private bool ListIsExist()
        {
            bool result = false;
            try
            {
                var lList = SPContext.Current.Web.Lists.GetList(new Guid(ListId), false);
                result = lList != null;
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// True when a feature whose definition id is Globals.WebFeatureId is activated on the
        /// current web.
        /// </summary>
        protected bool IsActivateOnThisWeb
        {
            get
            {
                return SPContext.Current.WebFeatures.Any(feature => feature.DefinitionId == Globals.WebFeatureId);
            }
        }

        private Control CreateMainControl(string mainControlId)
        {
            var langId = SPContext.Current.Web.Language;
            var panel = new Panel() { ID = mainControlId };
            // The {0} placeholder is filled with either a loader image or a localized message, so
            // the same heading serves as the loading indicator and as the error text.
            string mainMessage = "<h2 class='startLoader' style='text-align:center'>{0}</h2>";
            string innerMessage = String.Empty;
            if (IsActivateOnThisWeb)
            {
                if (ChooseMode || ListIsExist())
                    innerMessage = string.Format("<img alt='Loading' src='{0}'/>", SPContext.Current.Web.Url + "/" + Globals.WebRelativeProjectFolderUrl + "/Images/bigLoader.gif");
                else
                    innerMessage = Globals.GetLocalizedString("ListNoExistMessage", langId);
            }
            else
                innerMessage = Globals.GetLocalizedString("ProductNoActivateInThisWebMessage", langId);
            panel.Controls.Add(new Literal() { Mode = LiteralMode.PassThrough, Text = String.Format(mainMessage, innerMessage) });
            // The Tree view gets a fixed height of 600px; every other view inherits its height
            // from its container.
            if (View != View.Tree)
                panel.Style.Add(HtmlTextWriterStyle.Height, "inherit");
            else
                panel.Style.Add(HtmlTextWriterStyle.Height, "600px");
            panel.Style.Add(HtmlTextWriterStyle.Margin, "5px");
            return panel;
        }

        protected override void OnLoad(EventArgs e)
        {
            // Outside choose mode, every field is first reset and then filled from the query keys
            // that match. Keys are matched case-insensitively and unknown keys are ignored; for
            // example ?ViewName=List gives View.List.
            if (!ChooseMode)
            {
                base.OnLoad(e);
                var collection = Page.Request.QueryString;
                var viewName = "Tree";
                this.ListId = "";
                this.RootItemId = "";
                this.ShowRoot = false;
                bool bTmp = false;
                this.Title = "";
                foreach (string key in collection.Keys)
                {
                    switch (key.ToLower())
                    {
                        case "viewname": viewName = collection[key]; break;
                        case "listid": ListId = collection[key]; break;
                        case "rootitemid": RootItemId = collection[key]; break;
                        case "title": Title = collection[key]; break;
                        // ShowRoot is true only when the value parses as a boolean and that
                        // boolean is true; both "yes" and "false" give false.
                        case "showroot": ShowRoot = Boolean.TryParse(collection[key], out bTmp) & bTmp; break;
                    }
                }
                //convert to enum View
                try
                {
                    // Enum.Parse ignores case but throws on an unknown name. That exception is
                    // replaced by a localized message about wrong query string parameters and
                    // rethrown.
                    View = (View)Enum.Parse(typeof(View), viewName, true);
                }
                catch (Exception)
                {
                    throw new Exception(Globals.GetLocalizedString("WrongQueryStringParametrsMessage", SPContext.Current.Web.Language));
                }
            }
            else
            {
                // Choose mode always uses the List view.
                View = View.List;
            }
        }

        /// <summary>
        /// Under elevated privileges, opens a new SPSite and SPWeb for the current site and web,
        /// and reports whether that web's feature collection contains the feature with the fixed
        /// id. Any exception leaves the result false.
        /// </summary>
        private bool IsSharePointServerEdition()
        {
            var result = false;
            var context = SPContext.Current;
            SPSecurity.RunWithElevatedPrivileges(
                delegate()
                {
                    using (
                        SPSite site = new SPSite(context.Site.Url))
                    using (var web = site.OpenWeb(context.Web.ID))
                    {
                        try
                        {
                            result = (web.Features[new Guid("99fe402e-89a0-45aa-9163-85342e865dc8")] != null);
                        }
                        catch (Exception) { }
                    }
                });
            return result;
        }

        /// <summary>
        /// The placeholder panel is added first so that FindControl(MainControlId) can resolve it
        /// later. Nothing else is added when the web feature is not active.
        /// </summary>
        protected override void CreateChildControls()
        {
            this.Controls.Add(CreateMainControl(MainControlId));
            if (IsActivateOnThisWeb)
            {
                JavaScriptSerializer js = new JavaScriptSerializer();
                string jsonArgs = "";
                DBSettings dbsettings = new DBSettings();
                if (this.ChooseMode)
                {
                    // Choose mode uses ManageSettings with the entry-point chooser turned on and
                    // empty JSON arguments.
                    dbsettings = new ManageSettings() { ChooseEntryPoint = true };
                    jsonArgs = "{}";
                }
                else
                {
                    if (ListIsExist())
                    {
                        if (View == View.Tree)
                            dbsettings = new TreeSettings() { showRoot = ShowRoot };
                        else
                            dbsettings = new DBSettings();
                        // Rating is enabled only when IsSharePointServerEdition finds its feature.
                        dbsettings.ratingEnabled = this.IsSharePointServerEdition();
                        // The JSON is assembled by hand: the list GUID in its default hyphenated
                        // form, and the root item id serialized as a JSON string. For example,
                        // RootItemId "5" gives "rootItemId":"5".
                        jsonArgs =
                            @"{""listIdentificator"":""" + new Guid(ListId).ToString(null) +
                                    @""", ""rootItemId"":" + js.Serialize(RootItemId) + "}";
                    }
                }
                // The script is emitted only in choose mode or when the list exists; otherwise the
                // panel's message is all the user sees. ListIsExist is evaluated again here, and
                // once more for the last argument to Generate.
                if (ChooseMode || ListIsExist())
                    this.Controls.Add(new Literal() { Text = ScriptGenerator.Generate(this.FindControl(MainControlId).ClientID, View, jsonArgs, dbsettings, false, ListIsExist()), Mode = LiteralMode.PassThrough });
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
        }
    }
}
