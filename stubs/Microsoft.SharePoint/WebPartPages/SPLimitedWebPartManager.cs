// Stand-in for SharePoint's web part manager of a page file: the page's web parts (type, zone, title and
// personalized properties). Not the real product.
using System;
using System.Collections.Generic;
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

        public void Dispose()
        {
        }
    }
}
