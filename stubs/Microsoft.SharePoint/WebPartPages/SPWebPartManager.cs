// Stand-in for SharePoint's web part manager of a site page (Microsoft.SharePoint.WebPartPages.SPWebPartManager).
// Not the real product.
extern alias webparts;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>
    /// Places the page's web parts (kept with its file) in their zones, with their personalized properties. With
    /// MSOTlPn_SelectedWpId (the ID of one of them) the page is in edit mode and the tool pane shows that web part's
    /// tool parts (SharePoint's web parts) and editor parts: synchronized from the web part, and applied to it and
    /// saved on the tool pane's OK.
    /// </summary>
    public class SPWebPartManager : webparts::System.Web.UI.WebControls.WebParts.WebPartManager
    {
        private WebPartData editedData;
        private System.Web.UI.WebControls.WebParts.WebPart edited;
        private List<EditorPart> editorParts = new List<EditorPart>();
        private List<ToolPart> toolParts = new List<ToolPart>();
        private Panel toolPane;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.InitComplete += (sender, args) => AddWebParts();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (toolPane != null && toolPane.Visible)
            {
                editorParts.ForEach(part => part.SyncChanges());
                toolParts.ForEach(part => part.SyncChanges());
            }
        }

        /// <summary>
        /// The personalizable properties of the web part that have a value, as invariant strings; of SharePoint's own
        /// web parts (WebPartPages.WebPart) also their other public read-write properties of the part's own classes, as
        /// SharePoint keeps them (shared storage). A property that cannot be read here is left out.
        /// </summary>
        internal static Dictionary<string, string> Personalization(System.Web.UI.WebControls.WebParts.WebPart webPart)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (PropertyInfo property in webPart.GetType().GetProperties().Where(p => p.CanWrite && p.CanRead && (p.IsDefined(typeof(PersonalizableAttribute), true) || (webPart is WebPart && p.DeclaringType.Assembly != typeof(WebPart).Assembly && p.DeclaringType.Assembly != typeof(Control).Assembly))))
            {
                try
                {
                    object value = property.GetValue(webPart, null);
                    if (value != null && TypeDescriptor.GetConverter(property.PropertyType).CanConvertFrom(typeof(string)))
                    {
                        values[property.Name] = Convert.ToString(value, CultureInfo.InvariantCulture);
                    }
                }
                catch (TargetInvocationException)
                {
                }
            }

            return values;
        }

        private void AddWebParts()
        {
            SPWeb web = SPContext.Current.Web;
            FileData file = web.GetFile(Page.Request.Path).Data;
            foreach (WebPartData data in file == null ? new List<WebPartData>() : file.WebParts)
            {
                System.Web.UI.WebControls.WebParts.WebPart webPart = (System.Web.UI.WebControls.WebParts.WebPart)Activator.CreateInstance(Type.GetType(data.Type, true));
                webPart.ID = data.ControlId;
                webPart.Title = data.Title;
                foreach (KeyValuePair<string, string> property in data.Properties)
                {
                    PropertyInfo info = webPart.GetType().GetProperty(property.Key);
                    info.SetValue(webPart, TypeDescriptor.GetConverter(info.PropertyType).ConvertFromInvariantString(property.Value), null);
                }

                Zone(Page, data.ZoneId).Controls.Add(webPart);
                if (data.ControlId == Page.Request["MSOTlPn_SelectedWpId"])
                {
                    Edit(webPart, data);
                }
            }
        }

        /// <summary>Edit mode with the tool pane of the web part: its editor parts (CreateEditorParts) and OK.</summary>
        private void Edit(System.Web.UI.WebControls.WebParts.WebPart webPart, WebPartData data)
        {
            edited = webPart;
            editedData = data;
            DisplayMode = EditDisplayMode;
            Page.ClientScript.RegisterHiddenField("MSOTlPn_SelectedWpId", data.ControlId);
            toolPane = new Panel { ID = "MSOTlPn_ToolPane" };
            ToolPane pane = new ToolPane(webPart);
            foreach (ToolPart part in webPart is WebPart ? ((WebPart)webPart).GetToolParts() : new ToolPart[0])
            {
                part.ParentToolPane = pane;
                toolParts.Add(part);
                toolPane.Controls.Add(new LiteralControl("<h3>" + HttpUtility.HtmlEncode(part.Title) + "</h3>"));
                toolPane.Controls.Add(part);
            }

            // Mono's web part has no CreateEditorParts of its own: a web part without one has no editor parts.
            MethodInfo createEditorParts = webPart.GetType().GetMethod("CreateEditorParts");
            foreach (EditorPart part in createEditorParts == null ? new EditorPartCollection() : (EditorPartCollection)createEditorParts.Invoke(webPart, null))
            {
                // What an editor zone gives its parts (Mono's EditorPart keeps them in fields of its own).
                typeof(EditorPart).GetField("webPartToEdit", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(part, webPart);
                typeof(EditorPart).GetField("zone", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(part, toolPane);
                editorParts.Add(part);
                toolPane.Controls.Add(new LiteralControl("<h3>" + HttpUtility.HtmlEncode(part.Title) + "</h3>"));
                toolPane.Controls.Add(part);
            }

            Button ok = new Button { ID = "MSOTlPn_OK", Text = "OK" };
            ok.Click += (sender, e) => Apply();
            toolPane.Controls.Add(ok);
            pane.Cancel.Click += (sender, e) =>
            {
                toolParts.ForEach(part => part.CancelChanges());
                toolPane.Visible = false;
                DisplayMode = BrowseDisplayMode;
            };
            toolPane.Controls.Add(pane.Cancel);
            Controls.Add(toolPane);
        }

        /// <summary>
        /// Applies the editor parts to the web part and saves its properties; the tool pane closes. While a validator of
        /// the pane fails, nothing is applied and the pane stays open.
        /// </summary>
        private void Apply()
        {
            if (Page.IsValid && editorParts.All(part => part.ApplyChanges()))
            {
                toolParts.ForEach(part => part.ApplyChanges());
                lock (FarmData.Current.SyncRoot)
                {
                    editedData.Properties = Personalization(edited);
                }

                toolPane.Visible = false;
                DisplayMode = BrowseDisplayMode;
            }
        }

        private static Control Zone(Control parent, string id)
        {
            foreach (Control control in parent.Controls)
            {
                Control zone = control is WebPartZone && control.ID == id ? control : Zone(control, id);
                if (zone != null)
                {
                    return zone;
                }
            }

            return null;
        }
    }
}
