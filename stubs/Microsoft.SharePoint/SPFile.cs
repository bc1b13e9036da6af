// Stand-in for SharePoint's files in a web's root folder (site pages) and their web part manager. Not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint
{
    public class SPFolder
    {
        private readonly SPWeb web;

        internal SPFolder(SPWeb web)
        {
            this.web = web;
        }

        public SPFileCollection Files
        {
            get { return new SPFileCollection(web); }
        }
    }

    public class SPFileCollection
    {
        private readonly SPWeb web;

        internal SPFileCollection(SPWeb web)
        {
            this.web = web;
        }

        public SPFile Add(string urlOfFile, byte[] file)
        {
            lock (FarmData.Current.SyncRoot)
            {
                string url = urlOfFile.TrimStart('/');
                if (web.Data.Files.Any(f => string.Equals(f.Url, url, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new SPException(string.Format("A file with the name {0} already exists.", url));
                }

                web.Data.Files.Add(new FileData { Url = url, Content = file });
                return new SPFile(web, url);
            }
        }
    }

    public class SPFile
    {
        private readonly SPWeb web;
        private readonly string url;

        internal SPFile(SPWeb web, string url)
        {
            this.web = web;
            this.url = url;
        }

        public bool Exists
        {
            get { return Data != null; }
        }

        public string Url
        {
            get { return url; }
        }

        public DateTime TimeCreated
        {
            get { return Data.Created; }
        }

        public DateTime TimeLastModified
        {
            get { return Data.Modified; }
        }

        public byte[] OpenBinary()
        {
            return Data.Content;
        }

        public SPLimitedWebPartManager GetLimitedWebPartManager(PersonalizationScope scope)
        {
            return new SPLimitedWebPartManager(Data);
        }

        internal FileData Data
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    return web.Data.Files.FirstOrDefault(f => string.Equals(f.Url, url, StringComparison.OrdinalIgnoreCase));
                }
            }
        }
    }
}
