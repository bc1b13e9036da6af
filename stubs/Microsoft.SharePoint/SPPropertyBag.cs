// Stand-in for SharePoint's web property bag. Not the real product.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Microsoft.SharePoint
{
    public class SPPropertyBag : StringDictionary
    {
        private readonly WebData web;
        private readonly List<string> loaded;

        internal SPPropertyBag(WebData web)
        {
            this.web = web;
            lock (FarmData.Current.SyncRoot)
            {
                foreach (KeyValuePair<string, string> property in web.Properties)
                {
                    this[property.Key] = property.Value;
                }
            }

            loaded = Keys.Cast<string>().ToList();
        }

        /// <summary>Saves the bag: its entries are written, the ones removed from it are deleted.</summary>
        public void Update()
        {
            lock (FarmData.Current.SyncRoot)
            {
                foreach (string key in loaded.Where(k => !ContainsKey(k)))
                {
                    web.Properties.Remove(key);
                }

                foreach (DictionaryEntry entry in this)
                {
                    web.Properties[(string)entry.Key] = (string)entry.Value;
                }
            }
        }
    }
}
