using System;
using System.Collections.Generic;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Changes to apply to a web part before it is imported into a target page: property values and string replacements.
    /// </summary>
    public class WebPartImportParameters
    {
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Gets the property values to set, by property name.</summary>
        public IDictionary<string, string> Properties
        {
            get { return _properties; }
        }

        /// <summary>Gets the strings to replace (case-insensitive) and their replacements.</summary>
        public IDictionary<string, string> Strings
        {
            get { return _strings; }
        }

        /// <summary>Sets the value of a web part property.</summary>
        public void AddProperty(string name, string value)
        {
            _properties[name] = value;
        }

        /// <summary>Replaces every occurrence of a string (ignoring case) in the web part.</summary>
        public void AddString(string oldValue, string newValue)
        {
            if (string.IsNullOrEmpty(oldValue))
                throw new ArgumentNullException(nameof(oldValue));
            _strings[oldValue] = newValue;
        }
    }
}
