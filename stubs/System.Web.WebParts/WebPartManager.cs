// Stand-in for the part of ASP.NET's Web Parts framework that Mono's System.Web lacks: WebPartManager and its
// display modes, and the web part's WebPartManager and Direction (which Mono's WebPart does not implement). The
// parts' compiled references are pointed here at build (WebParts.targets); a page's web part manager (SharePoint's
// SPWebPartManager) derives from WebPartManager. [TypeForwardedFrom] names the assembly of the type each one stands in for
// (the build tool reads it). Not .NET's code.
extern alias sysweb;

using System.Runtime.CompilerServices;

namespace System.Web.UI.WebControls.WebParts
{
    /// <summary>The web part manager of a page: its display mode.</summary>
    [TypeForwardedFrom("System.Web, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    public class WebPartManager : Control
    {
        public static readonly WebPartDisplayMode BrowseDisplayMode = new WebPartDisplayMode("Browse");

        public static readonly WebPartDisplayMode EditDisplayMode = new WebPartDisplayMode("Edit");

        public WebPartManager()
        {
            DisplayMode = BrowseDisplayMode;
        }

        public virtual WebPartDisplayMode DisplayMode { get; protected set; }

        /// <summary>The manager of the page, or null.</summary>
        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            return page == null ? null : page.Items[typeof(WebPartManager)] as WebPartManager;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.Items[typeof(WebPartManager)] = this;
        }
    }

    [TypeForwardedFrom("System.Web, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    public class WebPartDisplayMode
    {
        internal WebPartDisplayMode(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>Mono's web part with what it lacks: the base of the parts' web parts.</summary>
    public abstract class WebPart : sysweb::System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>The manager of the web part's page.</summary>
        public WebPartManager WebPartManager
        {
            get { return WebPartManager.GetCurrentWebPartManager(Page); }
        }

        /// <summary>A web part takes the page's direction.</summary>
        public override ContentDirection Direction
        {
            get { return ContentDirection.NotSet; }
            set { }
        }
    }
}
