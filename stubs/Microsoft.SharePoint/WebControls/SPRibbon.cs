// Stand-in for SharePoint's ribbon (Microsoft.SharePoint.WebControls.SPRibbon) and its page component commands:
// the registered tabs render as plain buttons that run their commands' handler scripts. Not the real product.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Xml;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>The page's ribbon: the tabs registered on it, less the controls trimmed away.</summary>
    public class SPRibbon : Control
    {
        private readonly List<XmlNode> extensions = new List<XmlNode>();
        private readonly HashSet<string> trimmed = new HashSet<string>();
        private readonly HashSet<string> availableTabs = new HashSet<string>();

        public string InitialTabId { get; set; }

        public bool Minimized { get; set; }

        public bool CommandUIVisible { get; set; }

        /// <summary>The ribbon of the page (the master page's), added to its form where there is none yet.</summary>
        public static SPRibbon GetCurrent(Page page)
        {
            SPRibbon ribbon = page.Items[typeof(SPRibbon)] as SPRibbon;
            if (ribbon == null)
            {
                ribbon = new SPRibbon { ID = "SPRibbon" };
                page.Items[typeof(SPRibbon)] = ribbon;
                (page.Form ?? (Control)page).Controls.AddAt(0, ribbon);
            }

            return ribbon;
        }

        /// <summary>Adds the ribbon XML (a tab, a template) to the location (such as "Ribbon.Tabs._children"); an element registered again replaces the one of its Id.</summary>
        public void RegisterDataExtension(XmlNode xmlNode, string xpath)
        {
            extensions.RemoveAll(e => e is XmlElement && xmlNode is XmlElement && ((XmlElement)e).GetAttribute("Id") == ((XmlElement)xmlNode).GetAttribute("Id"));
            extensions.Add(xmlNode.CloneNode(true));
        }

        /// <summary>Removes the control with the id from the ribbon.</summary>
        public void TrimById(string id)
        {
            trimmed.Add(id);
        }

        public bool IsTabAvailable(string tabId)
        {
            return availableTabs.Contains(tabId);
        }

        public void MakeTabAvailable(string tabId)
        {
            availableTabs.Add(tabId);
        }

        /// <summary>Each available tab with its buttons; a button runs its command through the page's handleCommand.</summary>
        protected override void Render(HtmlTextWriter writer)
        {
            foreach (XmlElement tab in extensions.OfType<XmlElement>().Where(t => t.Name == "Tab" && availableTabs.Contains(t.GetAttribute("Id"))))
            {
                writer.Write("<div class=\"ms-cui-tabContainer\" id=\"{0}\"><h2>{1}</h2>", HttpUtility.HtmlAttributeEncode(tab.GetAttribute("Id")), HttpUtility.HtmlEncode(tab.GetAttribute("Title")));
                foreach (XmlElement button in tab.SelectNodes(".//Button").OfType<XmlElement>().Where(b => !trimmed.Contains(b.GetAttribute("Id"))))
                {
                    writer.Write(
                        "<a class=\"ms-cui-ctl\" id=\"{0}\" href=\"javascript:handleCommand('{1}');\">{2}</a> ",
                        HttpUtility.HtmlAttributeEncode(button.GetAttribute("Id")),
                        HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(button.GetAttribute("Command"))),
                        HttpUtility.HtmlEncode(button.GetAttribute("LabelText")));
                }

                writer.Write("</div>");
            }
        }
    }

    public interface IRibbonCommand
    {
        string Id { get; }
    }

    /// <summary>A ribbon command: the script that handles it and the script that tells whether it is enabled.</summary>
    public class SPRibbonCommand : IRibbonCommand
    {
        public SPRibbonCommand(string id, string handlerScript, string enabledScript)
        {
            Id = id;
            HandlerScript = handlerScript;
            EnabledScript = enabledScript;
        }

        public string Id { get; private set; }

        public string HandlerScript { get; private set; }

        public string EnabledScript { get; private set; }
    }

    /// <summary>Writes the page component's functions for the page's ribbon commands.</summary>
    public class SPRibbonScriptManager
    {
        public void RegisterGetCommandsFunction(Page page, string functionName, IEnumerable<IRibbonCommand> commands)
        {
            Register(page, functionName, "return [" + string.Join(", ", commands.Select(c => "'" + HttpUtility.JavaScriptStringEncode(c.Id) + "'")) + "];");
        }

        public void RegisterCommandEnabledFunction(Page page, string functionName, IEnumerable<IRibbonCommand> commands)
        {
            Register(page, functionName + "(commandId)", Switch(commands, c => "return " + ((SPRibbonCommand)c).EnabledScript + ";"));
        }

        public void RegisterHandleCommandFunction(Page page, string functionName, IEnumerable<IRibbonCommand> commands)
        {
            Register(page, functionName + "(commandId)", Switch(commands, c => ((SPRibbonCommand)c).HandlerScript + " return;"));
        }

        /// <summary>Loads the page component's script and calls its initializer once the page has loaded.</summary>
        internal void RegisterInitializeFunction(Page page, string initFunctionName, string scriptSrc, bool registerCUIScript, string initFunction)
        {
            page.ClientScript.RegisterClientScriptInclude(typeof(SPRibbonScriptManager), scriptSrc, scriptSrc);
            Register(page, initFunctionName, initFunction + ";");
        }

        private static string Switch(IEnumerable<IRibbonCommand> commands, System.Func<IRibbonCommand, string> body)
        {
            StringBuilder script = new StringBuilder();
            foreach (IRibbonCommand command in commands)
            {
                script.AppendFormat("if (commandId == '{0}') {{ {1} }} ", HttpUtility.JavaScriptStringEncode(command.Id), body(command));
            }

            return script.ToString();
        }

        private static void Register(Page page, string function, string body)
        {
            string name = function.Contains("(") ? function : function + "()";
            page.ClientScript.RegisterClientScriptBlock(typeof(SPRibbonScriptManager), name, "function " + name + " { " + body + " }", true);
        }
    }
}
