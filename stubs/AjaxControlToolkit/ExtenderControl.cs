// Stand-in for the AjaxControlToolkit's extender base (AjaxControlToolkit.ExtenderControlBase): not the real product.
// An extender is a control that adds behaviour to the control named by TargetControlID; it keeps its client state in a
// hidden input named after itself, and registers startup scripts that also reach UpdatePanel partial updates.
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;

namespace AjaxControlToolkit
{
    public abstract class ExtenderControlBase : Control, IPostBackDataHandler
    {
        public string TargetControlID { get; set; }

        /// <summary>The state the client keeps in the hidden input (posted back, and kept in view state).</summary>
        protected string ClientState
        {
            get { return (string)ViewState["ClientState"] ?? string.Empty; }
            set { ViewState["ClientState"] = value; }
        }

        bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            ClientState = postCollection[postDataKey] ?? string.Empty;
            OnClientStateLoaded();
            return false;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
        }

        protected virtual void OnClientStateLoaded()
        {
        }

        /// <summary>A control of the extender's naming container (or the page) by its ID.</summary>
        protected Control FindTarget(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            for (Control container = NamingContainer; container != null; container = container.NamingContainer)
            {
                Control found = container.FindControl(id);
                if (found != null)
                {
                    return found;
                }
            }

            return Page != null ? Page.FindControl(id) : null;
        }

        /// <summary>The client ID of a control found by its ID, or the ID itself.</summary>
        protected string ClientIDOf(string id)
        {
            Control control = FindTarget(id);
            return control != null ? control.ClientID : id;
        }

        protected void RegisterScript(string key, string script)
        {
            if (ScriptManager.GetCurrent(Page) != null)
            {
                ScriptManager.RegisterStartupScript(this, typeof(ExtenderControlBase), key, script, true);
            }
            else
            {
                Page.ClientScript.RegisterStartupScript(typeof(ExtenderControlBase), key, script, true);
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<input type=\"hidden\" name=\"" + UniqueID + "\" id=\"" + ClientID + "\" value=\"" + HttpUtility.HtmlAttributeEncode(ClientState) + "\" />");
        }

        protected static string Quote(string value)
        {
            return "'" + HttpUtility.JavaScriptStringEncode(value ?? string.Empty) + "'";
        }
    }
}
