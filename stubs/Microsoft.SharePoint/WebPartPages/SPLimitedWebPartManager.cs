// Stand-in for SharePoint's web part manager of a page file: the page's web parts (type, zone, title). Not the real product.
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

        public void AddWebPart(WebPart webPart, string zoneId, int zoneIndex)
        {
            lock (FarmData.Current.SyncRoot)
            {
                file.WebParts.Insert(Math.Min(zoneIndex, file.WebParts.Count), new WebPartData { Type = webPart.GetType().AssemblyQualifiedName, ZoneId = zoneId, Title = webPart.Title });
                file.Modified = DateTime.Now;
            }
        }

        public void Dispose()
        {
        }
    }
}
