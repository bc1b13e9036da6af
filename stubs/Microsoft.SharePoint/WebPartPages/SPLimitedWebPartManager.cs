// Stand-in for SharePoint's web part manager of a page file: the page's web parts (type, zone, title and
// personalized properties). Not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
    public class SPLimitedWebPartManager : IDisposable
    {
        private readonly FileData file;

        internal SPLimitedWebPartManager(FileData file)
        {
            this.file = file;
        }

        public ICollection<string> WebParts
        {
            get { return file.WebParts.ConvertAll(w => w.Type); }
        }

        /// <summary>Adds the web part, with its property values, to the zone; it gets its ID on the page.</summary>
        public void AddWebPart(System.Web.UI.WebControls.WebParts.WebPart webPart, string zoneId, int zoneIndex)
        {
            WebPartData data = new WebPartData { Type = webPart.GetType().AssemblyQualifiedName, ZoneId = zoneId, Title = webPart.Title, Properties = SPWebPartManager.Personalization(webPart) };
            webPart.ID = data.ControlId;
            lock (FarmData.Current.SyncRoot)
            {
                file.WebParts.Insert(Math.Min(zoneIndex, file.WebParts.Count), data);
                file.Modified = DateTime.Now;
            }
        }

        /// <summary>The storage keys (ids) of the page's web parts, in order (what the client object model lists).</summary>
        public IList<Guid> StorageKeys
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    return file.WebParts.ConvertAll(w => w.Id);
                }
            }
        }

        /// <summary>
        /// Adds a web part given by its exported XML (v3 webParts or v2 WebPart: type, title, properties) to the zone
        /// and returns its storage key, as the client object model's ImportWebPart and AddWebPart do; XML that is no
        /// web part cannot be imported.
        /// </summary>
        public Guid ImportWebPart(string webPartXml, string zoneId, int zoneIndex)
        {
            WebPartData data = new WebPartData { ZoneId = zoneId };
            try
            {
                XElement root = XElement.Parse(webPartXml);
                XElement v3 = root.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "webPart");
                if (v3 != null)
                {
                    XNamespace ns = v3.Name.Namespace;
                    data.Type = (string)v3.Element(ns + "metaData").Element(ns + "type").Attribute("name");
                    foreach (XElement property in v3.Element(ns + "data").Element(ns + "properties").Elements(ns + "property"))
                    {
                        data.Properties[(string)property.Attribute("name")] = property.Value;
                    }
                }
                else if (root.Name.LocalName == "WebPart")
                {
                    XNamespace ns = root.Name.Namespace;
                    data.Type = (string)root.Element(ns + "TypeName") + ", " + (string)root.Element(ns + "Assembly");
                    foreach (XElement property in root.Elements().Where(e => e.Name.LocalName != "TypeName" && e.Name.LocalName != "Assembly"))
                    {
                        data.Properties[property.Name.LocalName] = property.HasElements ? string.Concat(property.Nodes()) : property.Value;
                    }
                }

                if (string.IsNullOrEmpty(data.Type))
                {
                    throw new WebPartPageUserException("Cannot import this Web Part.");
                }
            }
            catch (Exception e)
            {
                if (e is WebPartPageUserException)
                {
                    throw;
                }

                throw new WebPartPageUserException("Cannot import this Web Part.");
            }

            string title;
            data.Title = data.Properties.TryGetValue("Title", out title) ? title : null;
            data.Properties.Remove("Title");
            lock (FarmData.Current.SyncRoot)
            {
                file.WebParts.Insert(Math.Max(0, Math.Min(zoneIndex, file.WebParts.Count)), data);
                file.Modified = DateTime.Now;
            }

            return data.Id;
        }

        /// <summary>Deletes the web part with the storage key from the page.</summary>
        public void DeleteWebPart(Guid storageKey)
        {
            lock (FarmData.Current.SyncRoot)
            {
                file.WebParts.RemoveAll(w => w.Id == storageKey);
                file.Modified = DateTime.Now;
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>An error of a web part page the user can mend (a web part that cannot be imported, ...).</summary>
    public class WebPartPageUserException : Exception
    {
        public WebPartPageUserException(string message)
            : base(message)
        {
        }
    }
}
