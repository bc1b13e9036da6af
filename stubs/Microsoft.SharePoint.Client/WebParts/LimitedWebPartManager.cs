// Stand-in for SharePoint's client object model (CSOM): the web part manager of a page and its web part definitions (Microsoft.SharePoint.Client.WebParts). Not the real product.
using System;
using System.Linq;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint.Client.WebParts
{
    public enum PersonalizationScope
    {
        User = 0,
        Shared = 1
    }

    /// <summary>The web part manager of a page file, resolved to the server stand-in's SPLimitedWebPartManager.</summary>
    public class LimitedWebPartManager : ClientObject
    {
        internal LimitedWebPartManager(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        /// <summary>The manager of the file's page (for File.GetLimitedWebPartManager).</summary>
        internal static LimitedWebPartManager Of(File file, PersonalizationScope scope)
        {
            return new LimitedWebPartManager(file.Context, () => file.Server<SPFile>().GetLimitedWebPartManager(scope == PersonalizationScope.Shared ? System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared : System.Web.UI.WebControls.WebParts.PersonalizationScope.User));
        }

        /// <summary>The page's web parts.</summary>
        public WebPartDefinitionCollection WebParts
        {
            get { return GetChild("WebParts", () => new WebPartDefinitionCollection(this)); }
        }

        /// <summary>A web part read from its exported XML, not yet on the page (AddWebPart adds it).</summary>
        public WebPartDefinition ImportWebPart(string webPartXml)
        {
            var definition = new WebPartDefinition(this, () => null);
            definition.WebPart.Xml = webPartXml;
            return definition;
        }

        /// <summary>Adds the imported web part to the zone; the definition returned is the one on the page.</summary>
        public WebPartDefinition AddWebPart(WebPart webPart, string zoneId, int zoneIndex)
        {
            var definition = new WebPartDefinition(this, () => null);
            AddAction(() =>
            {
                Guid id = Server<SPLimitedWebPartManager>().ImportWebPart(webPart.Xml, zoneId, zoneIndex);
                definition.SetResolver(Find(id));
                definition.WebPart.SetResolver(Find(id));
            });
            return definition;
        }

        /// <summary>The resolver of a web part of the page by its id (storage key): the id while it is there.</summary>
        internal Func<object> Find(Guid id)
        {
            return () => Server<SPLimitedWebPartManager>().StorageKeys.Contains(id) ? (object)id : null;
        }
    }

    /// <summary>A web part on a page (or imported for one): its id and its web part.</summary>
    public class WebPartDefinition : ClientObject
    {
        private readonly LimitedWebPartManager manager;

        internal WebPartDefinition(LimitedWebPartManager manager, Func<object> resolver)
            : base(manager.Context, resolver)
        {
            this.manager = manager;
        }

        /// <summary>The web part's id on the page (its storage key).</summary>
        public Guid Id
        {
            get { return (Guid)Read<object>(); }
        }

        public WebPart WebPart
        {
            get { return GetChild("WebPart", () => new WebPart(Context, () => ResolveServerObject())); }
        }

        /// <summary>Removes the web part from the page.</summary>
        public void DeleteWebPart()
        {
            AddAction(() => manager.Server<SPLimitedWebPartManager>().DeleteWebPart((Guid)Server<object>()));
        }
    }

    /// <summary>The web parts of a page.</summary>
    public class WebPartDefinitionCollection : ClientObjectCollection<WebPartDefinition>
    {
        private readonly LimitedWebPartManager manager;

        internal WebPartDefinitionCollection(LimitedWebPartManager manager)
            : base(manager.Context, () => manager.Server<SPLimitedWebPartManager>().StorageKeys.Cast<object>().ToList())
        {
            this.manager = manager;
        }

        public WebPartDefinition GetById(Guid id)
        {
            return new WebPartDefinition(manager, manager.Find(id));
        }

        protected internal override WebPartDefinition CreateItem(object serverItem)
        {
            return new WebPartDefinition(manager, manager.Find((Guid)serverItem));
        }
    }

    /// <summary>A web part: an imported one keeps its XML until it is added to a page.</summary>
    public class WebPart : ClientObject
    {
        internal WebPart(ClientRuntimeContext context, Func<object> resolver)
            : base(context, resolver)
        {
        }

        /// <summary>The exported XML an imported web part was read from.</summary>
        internal string Xml { get; set; }
    }
}
