// Stand-in for the AjaxControlToolkit's CascadingDropDown (AjaxControlToolkit.CascadingDropDown): not the real product.
// Its script fills the target <select> from the web service method (a JSON call to ServicePath/ServiceMethod with
// knownCategoryValues "Category:value;" of the parents and category), selects SelectedValue, and reloads the children
// when the choice changes. SelectedValue is "value:::text", from the posted choice; the target list then holds it.
using System;
using System.Collections.Specialized;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace AjaxControlToolkit
{
    public class CascadingDropDown : ExtenderControlBase
    {
        private const string Script =
            "function cddInit(o) {" +
            " var t = document.getElementById(o.target), h = document.getElementById(o.id); if (!t) { return; } t.cdd = o;" +
            " function option(text, value) { var e = document.createElement('option'); e.text = text; e.value = value; t.appendChild(e); return e; }" +
            " function notify() { (t.cddChildren || []).forEach(function(c) { c.load(); }); }" +
            " function known() { var s = '', p = o; while (p.parent) { var e = document.getElementById(p.parent); if (!e || !e.cdd) { break; }" +
            "  s = e.cdd.category + ':' + e.value + ';' + s; p = e.cdd; } return s; }" +
            " function keep() { h.value = t.value ? t.value + ':::' + t.options[t.selectedIndex].text : ''; o.selected = t.value; }" +
            " function fill(items) { t.options.length = 0; option(o.prompt, o.promptValue);" +
            "  items.forEach(function(i) { var e = option(i.name, i.value); if (o.selected ? i.value == o.selected : i.isDefaultValue) { e.selected = true; } });" +
            "  t.disabled = false; keep(); notify(); }" +
            " o.load = function() { var p = o.parent ? document.getElementById(o.parent) : null;" +
            "  if (p && !p.value) { t.options.length = 0; option(o.prompt, o.promptValue); t.disabled = true; keep(); notify(); return; }" +
            "  t.options.length = 0; option(o.loading, ''); t.disabled = true;" +
            "  var x = new XMLHttpRequest(); x.open('POST', o.path + '/' + o.method, true); x.setRequestHeader('Content-Type', 'application/json; charset=utf-8');" +
            "  x.onreadystatechange = function() { if (x.readyState != 4) { return; } var r = []; try { r = JSON.parse(x.responseText); r = r.d !== undefined ? r.d : r; } catch (e) { } fill(r || []); };" +
            "  var a = { knownCategoryValues: known(), category: o.category }; if (o.useContextKey) { a.contextKey = o.contextKey; } x.send(JSON.stringify(a)); };" +
            " t.addEventListener('change', function() { keep(); notify(); });" +
            " if (o.parent) { var p = document.getElementById(o.parent); if (p) { (p.cddChildren = p.cddChildren || []).push(o); } } else { o.load(); } }";

        public string Category { get; set; }

        public string PromptText { get; set; }

        public string PromptValue { get; set; }

        public string LoadingText { get; set; }

        public string ServicePath { get; set; }

        public string ServiceMethod { get; set; }

        public string ParentControlID { get; set; }

        public string ContextKey { get; set; }

        public bool UseContextKey { get; set; }

        /// <summary>The choice as "value:::text" (or as set); empty when none.</summary>
        public string SelectedValue
        {
            get { return ClientState; }
            set { ClientState = value ?? string.Empty; }
        }

        /// <summary>Reads "Category1:value1;Category2:value2;" into a dictionary by category.</summary>
        public static StringDictionary ParseKnownCategoryValuesString(string knownCategoryValues)
        {
            StringDictionary values = new StringDictionary();
            foreach (string pair in (knownCategoryValues ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = pair.IndexOf(':');
                if (colon > 0)
                {
                    values[pair.Substring(0, colon)] = pair.Substring(colon + 1);
                }
            }

            return values;
        }

        /// <summary>Puts the posted choice into the target list, so that its SelectedValue reads it too.</summary>
        protected override void OnClientStateLoaded()
        {
            DropDownList target = FindTarget(TargetControlID) as DropDownList;
            int separator = SelectedValue.IndexOf(":::", StringComparison.Ordinal);
            if (target != null && SelectedValue.Length > 0)
            {
                target.Items.Clear();
                target.Items.Add(separator < 0 ? new ListItem(SelectedValue) : new ListItem(SelectedValue.Substring(separator + 3), SelectedValue.Substring(0, separator)));
                target.SelectedIndex = 0;
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            string path = string.IsNullOrEmpty(ServicePath) ? Page.Request.Path : ResolveUrl(ServicePath);
            string selected = SelectedValue.Split(new[] { ":::" }, StringSplitOptions.None)[0];
            RegisterScript("cddInit", Script);
            RegisterScript(ClientID, string.Format(
                "cddInit({{ id: {0}, target: {1}, parent: {2}, category: {3}, prompt: {4}, promptValue: {5}, loading: {6}, path: {7}, method: {8}, contextKey: {9}, useContextKey: {10}, selected: {11} }});",
                Quote(ClientID), Quote(ClientIDOf(TargetControlID)), string.IsNullOrEmpty(ParentControlID) ? "null" : Quote(ClientIDOf(ParentControlID)),
                Quote(Category), Quote(PromptText), Quote(PromptValue), Quote(LoadingText ?? PromptText), Quote(path), Quote(ServiceMethod),
                Quote(ContextKey), UseContextKey ? "true" : "false", Quote(selected)));
        }
    }

    /// <summary>One entry of a cascading list, as a web service method returns it (its fields are its JSON names).</summary>
    [Serializable]
    public class CascadingDropDownNameValue
    {
        public string name;

        public string value;

        public bool isDefaultValue;

        public CascadingDropDownNameValue()
        {
        }

        public CascadingDropDownNameValue(string name, string value)
            : this(name, value, false)
        {
        }

        public CascadingDropDownNameValue(string name, string value, bool defaultValue)
        {
            this.name = name;
            this.value = value;
            isDefaultValue = defaultValue;
        }
    }
}
