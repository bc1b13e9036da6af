// Stand-in for SharePoint's web property bag (keys in lower case). Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Microsoft.SharePoint
{
    public class SPPropertyBag : StringDictionary
    {
        private readonly WebData web;
        private Dictionary<string, string> loaded;

        internal SPPropertyBag(WebData web)
        {
            this.web = web;
            loaded = web.CopyProperties();
            foreach (KeyValuePair<string, string> property in loaded)
            {
                this[property.Key] = property.Value;
            }
        }

        /// <summary>Saves what changed in the bag since it was loaded; a null value deletes the property.</summary>
        public void Update()
        {
            Dictionary<string, string> current = this.Cast<DictionaryEntry>().ToDictionary(e => (string)e.Key, e => (string)e.Value, StringComparer.OrdinalIgnoreCase);
            web.WriteProperties(loaded, current);
            loaded = current;
        }
    }
}
