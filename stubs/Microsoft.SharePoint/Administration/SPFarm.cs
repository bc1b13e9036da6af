// Stand-in for SharePoint's farm, web service and web application (Microsoft.SharePoint.Administration),
// over the in-memory FarmData. Not the real product.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm : SPPersistedObject
    {
        private SPFarm()
        {
        }

        /// <summary>The local farm; SharePoint 2013 (version 15).</summary>
        public static SPFarm Local
        {
            get { return new SPFarm(); }
        }

        public override Guid Id
        {
            get { return FarmData.Current.Id; }
        }

        public T GetChild<T>() where T : SPPersistedObject
        {
            return Find<T>();
        }

        /// <summary>SharePoint 2013's version; SharePoint 2010's where the setting SHAREPOINT_VERSION is 14 (a farm presenting version 14).</summary>
        public Version BuildVersion
        {
            get { return Environment.GetEnvironmentVariable("SHAREPOINT_VERSION") == "14" ? new Version(14, 0, 7015, 1000) : new Version(15, 0, 4569, 1000); }
        }

        public SPFeatureDefinitionCollection FeatureDefinitions
        {
            get { return new SPFeatureDefinitionCollection(); }
        }

        /// <summary>Saves the farm (to the farm file every process loads).</summary>
        public override void Update()
        {
            FarmData.Current.Save();
        }

        /// <summary>The farm's services: the content (web) service, the User Profile Service and the workflow timer service.</summary>
        public SPServiceCollection Services
        {
            get { return new SPServiceCollection(new SPService[] { SPWebService.ContentService, new SPService(FarmData.Current.UserProfiles.Id, "User Profile Service"), new SPService(WorkflowTimerServiceId, "Microsoft SharePoint Foundation Workflow Timer Service", "spworkflowtimerv4") }); }
        }

        private static readonly Guid WorkflowTimerServiceId = new Guid("6b9ad2e6-4a1c-4f3e-9c2d-3f0b8e2d51a7");

        /// <summary>The farm's property bag; Update saves it.</summary>
        public System.Collections.Hashtable Properties
        {
            get { return FarmData.Current.Properties; }
        }

        /// <summary>The timer service: one instance, on the farm's one server.</summary>
        public SPTimerService TimerService
        {
            get { return new SPTimerService(); }
        }

        /// <summary>The farm object with the id: the web application, or a persisted object.</summary>
        public SPPersistedObject GetObject(Guid id)
        {
            lock (FarmData.Current.SyncRoot)
            {
                return FarmData.Current.WebApplication.Id == id ? new SPWebApplication(FarmData.Current.WebApplication) : FarmData.Current.AdminWebApplication.Id == id ? SPAdministrationWebApplication.Local : FarmData.Current.PersistedObjects.Cast<SPPersistedObject>().FirstOrDefault(o => o.Id == id);
            }
        }

        public SPSolutionCollection Solutions
        {
            get { return new SPSolutionCollection(); }
        }

        /// <summary>The farm's one server: this machine.</summary>
        public SPServerCollection Servers
        {
            get { return new SPServerCollection(); }
        }
    }

    public class SPServerCollection : ReadOnlyCollection<SPServer>
    {
        internal SPServerCollection()
            : base(new[] { SPServer.Local })
        {
        }

        /// <summary>The server of the name, or null.</summary>
        public SPServer this[string name]
        {
            get { return this.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }
    }

    /// <summary>The web applications of the content service (the farm's one web application) or of the administration service (Central Administration's).</summary>
    public class SPWebApplicationCollection : IEnumerable<SPWebApplication>
    {
        private readonly bool administration;

        internal SPWebApplicationCollection(bool administration)
        {
            this.administration = administration;
        }

        public int Count
        {
            get { return 1; }
        }

        public SPWebApplication this[Guid id]
        {
            get { return this.FirstOrDefault(w => w.Id == id); }
        }

        public IEnumerator<SPWebApplication> GetEnumerator()
        {
            yield return administration ? SPAdministrationWebApplication.Local : new SPWebApplication(FarmData.Current.WebApplication);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPServiceCollection : IEnumerable<SPService>
    {
        private readonly SPService[] services;

        internal SPServiceCollection(SPService[] services)
        {
            this.services = services;
        }

        public T GetValue<T>() where T : SPService
        {
            return services.OfType<T>().FirstOrDefault();
        }

        public T GetValue<T>(string name) where T : SPService
        {
            return services.OfType<T>().FirstOrDefault(s => s.Name == name);
        }

        public IEnumerator<SPService> GetEnumerator()
        {
            return ((IEnumerable<SPService>)services).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPTimerService
    {
        internal SPTimerService()
        {
        }

        public ReadOnlyCollection<SPServiceInstance> Instances
        {
            get { return new ReadOnlyCollection<SPServiceInstance>(new[] { new SPServiceInstance() }); }
        }
    }

    public enum SPObjectStatus
    {
        Online,
        Disabled,
        Offline
    }

    public enum SPServerRole
    {
        Invalid,
        WebFrontEnd,
        Application,
        SingleServer
    }

    /// <summary>A service running on a server: each service runs on the farm's one server.</summary>
    public class SPServiceInstance
    {
        internal SPServiceInstance()
        {
        }

        public SPServer Server
        {
            get { return SPServer.Local; }
        }

        public SPObjectStatus Status
        {
            get { return SPObjectStatus.Online; }
        }
    }

    /// <summary>The outgoing e-mail service: SPUtility.SendEmail's mail folder.</summary>
    public class SPOutboundMailServiceInstance : SPServiceInstance
    {
        internal SPOutboundMailServiceInstance()
        {
        }
    }

    /// <summary>The web application of Central Administration: the host's one web application serves its pages (/_admin/) too.</summary>
    public class SPAdministrationWebApplication : SPWebApplication
    {
        private SPAdministrationWebApplication()
            : base(FarmData.Current.AdminWebApplication)
        {
        }

        public static SPAdministrationWebApplication Local
        {
            get { return new SPAdministrationWebApplication(); }
        }
    }

    public class SPServer
    {
        private static readonly SPServer local = new SPServer();

        private SPServer()
        {
        }

        /// <summary>This machine, the farm's one server: the same object each time, as SharePoint's cached farm objects are.</summary>
        public static SPServer Local
        {
            get { return local; }
        }

        public string Name
        {
            get { return Environment.MachineName; }
        }

        public string DisplayName
        {
            get { return Name; }
        }

        public SPObjectStatus Status
        {
            get { return SPObjectStatus.Online; }
        }

        /// <summary>The server's address: this machine, on loopback.</summary>
        public string Address
        {
            get { return "localhost"; }
        }

        public SPServerRole Role
        {
            get { return SPServerRole.SingleServer; }
        }
    }

    /// <summary>A farm service: the timer jobs registered under it, and its service applications.</summary>
    public class SPService
    {
        internal SPService(Guid id, string typeName = null, string name = "")
        {
            Id = id;
            TypeName = typeName;
            Name = name;
        }

        public Guid Id { get; private set; }

        public string Name { get; private set; }

        public string TypeName { get; private set; }

        /// <summary>The User Profile Service's one application; other services have none here.</summary>
        public IEnumerable<SPServiceApplication> Applications
        {
            get { return TypeName == "User Profile Service" ? new[] { new SPServiceApplication(FarmData.Current.UserProfiles.Administrators) } : new SPServiceApplication[0]; }
        }

        public SPFarm Farm
        {
            get { return SPFarm.Local; }
        }

        public SPJobDefinitionCollection JobDefinitions
        {
            get { return new SPJobDefinitionCollection(Id); }
        }

        public SPRunningJobCollection RunningJobs
        {
            get { return new SPRunningJobCollection(); }
        }

        public IEnumerable<SPServiceInstance> Instances
        {
            get { yield return new SPServiceInstance(); }
        }
    }

    public class SPWebService : SPService
    {
        private Collection<SPWebConfigModification> webConfigModifications;

        private readonly bool administration;

        private SPWebService(bool administration = false)
            : base(FarmData.Current.ContentServiceId)
        {
            this.administration = administration;
        }

        public static SPWebService ContentService
        {
            get { return new SPWebService(); }
        }

        /// <summary>The service of Central Administration's web application.</summary>
        public static SPWebService AdministrationService
        {
            get { return new SPWebService(true); }
        }

        /// <summary>Writes the web applications' modifications into their web.config, as SharePoint's web.config job does.</summary>
        public void ApplyWebConfigModifications()
        {
            foreach (SPWebApplication webApplication in WebApplications)
            {
                new SPWebConfigJobDefinition(webApplication).Execute(Guid.Empty);
            }
        }

        /// <summary>The web.config modifications of every web application; Update saves them, ApplyWebConfigModifications writes them.</summary>
        public Collection<SPWebConfigModification> WebConfigModifications
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    return webConfigModifications ?? (webConfigModifications = new Collection<SPWebConfigModification>(FarmData.Current.ContentServiceWebConfigModifications.Select(m => m.Copy()).ToList()));
                }
            }
        }

        public void Update()
        {
            if (webConfigModifications != null)
            {
                lock (FarmData.Current.SyncRoot)
                {
                    FarmData.Current.ContentServiceWebConfigModifications = webConfigModifications.Select(m => m.Copy()).ToList();
                }
            }
        }

        /// <summary>Farm-scoped features.</summary>
        public SPFeatureCollection Features
        {
            get { return new SPFeatureCollection(FarmData.Current.FarmFeatures, SPFeatureScope.Farm, this); }
        }

        public SPWebApplicationCollection WebApplications
        {
            get { return new SPWebApplicationCollection(administration); }
        }
    }

    public class SPWebApplication : SPPersistedObject
    {
        internal readonly WebApplicationData Data;
        private Collection<SPWebConfigModification> webConfigModifications;

        internal SPWebApplication(WebApplicationData data)
        {
            Data = data;
        }

        public override Guid Id
        {
            get { return Data.Id; }
        }

        public SPFarm Farm
        {
            get { return SPFarm.Local; }
        }

        /// <summary>The web application's one URL, in the Default zone.</summary>
        public IEnumerable<SPAlternateUrl> AlternateUrls
        {
            get { yield return new SPAlternateUrl(new Uri(PublicUrl), SPUrlZone.Default); }
        }

        /// <summary>The application pool: the host's process account.</summary>
        public SPApplicationPool ApplicationPool
        {
            get { return new SPApplicationPool(); }
        }

        /// <summary>The zone's IIS settings: claims authentication, with forms sign-in where web.config has a membership provider.</summary>
        public SPIisSettings GetIisSettingsWithFallback(SPUrlZone zone)
        {
            return IisSettings[SPUrlZone.Default];
        }

        public string Name
        {
            get { return Data.Name; }
        }

        public string DisplayName
        {
            get { return Data.Name; }
        }

        public bool IsAdministrationWebApplication
        {
            get { return this is SPAdministrationWebApplication; }
        }

        public SPFeatureCollection Features
        {
            get { return new SPFeatureCollection(Data.Features, SPFeatureScope.WebApplication, this); }
        }

        public string OutboundMailSenderAddress
        {
            get { return Data.OutboundMailSenderAddress; }
        }

        public string OutboundMailReplyToAddress
        {
            get { return Data.OutboundMailReplyToAddress ?? Data.OutboundMailSenderAddress; }
        }

        /// <summary>The outgoing e-mail server: set where the web application has a sender address and its settings name a server.</summary>
        public SPOutboundMailServiceInstance OutboundMailServiceInstance
        {
            get { return string.IsNullOrEmpty(Data.OutboundMailSenderAddress) || Data.OutboundMailServer == string.Empty ? null : new SPOutboundMailServiceInstance(); }
        }

        /// <summary>Sets the outgoing e-mail settings: the server (empty for none), the sender and reply-to addresses.</summary>
        internal void UpdateMailSettings(string server, string from, string replyTo)
        {
            lock (FarmData.Current.SyncRoot)
            {
                Data.OutboundMailServer = server;
                Data.OutboundMailSenderAddress = from;
                Data.OutboundMailReplyToAddress = replyTo;
            }
        }

        public SPJobDefinitionCollection JobDefinitions
        {
            get { return new SPJobDefinitionCollection(Data.Id); }
        }

        /// <summary>The web application's jobs the timer is running now.</summary>
        public SPRunningJobCollection RunningJobs
        {
            get { return new SPRunningJobCollection(Data.Id); }
        }

        /// <summary>The web application's property bag; Update saves it with the farm.</summary>
        public System.Collections.Hashtable Properties
        {
            get { return Data.Properties; }
        }

        public SPWebService WebService
        {
            get { return IsAdministrationWebApplication ? SPWebService.AdministrationService : SPWebService.ContentService; }
        }

        public Uri GetResponseUri(SPUrlZone zone)
        {
            return new Uri(PublicUrl);
        }

        public SPSiteCollection Sites
        {
            get { return new SPSiteCollection(this); }
        }

        /// <summary>The web.config modifications; Update saves them, SPWebService.ApplyWebConfigModifications writes them.</summary>
        public Collection<SPWebConfigModification> WebConfigModifications
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    return webConfigModifications ?? (webConfigModifications = new Collection<SPWebConfigModification>(Data.WebConfigModifications.Select(m => m.Copy()).ToList()));
                }
            }
        }

        /// <summary>The IIS web site of the web application: the host's web root.</summary>
        public Dictionary<SPUrlZone, SPIisSettings> IisSettings
        {
            get { return new Dictionary<SPUrlZone, SPIisSettings> { { SPUrlZone.Default, new SPIisSettings(new DirectoryInfo(FarmData.SetupPath)) } }; }
        }

        /// <summary>Web application objects with one Id are the same web application.</summary>
        public override bool Equals(object obj)
        {
            SPWebApplication other = obj as SPWebApplication;
            return other != null && other.Id == Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public override void Update()
        {
            if (webConfigModifications != null)
            {
                lock (FarmData.Current.SyncRoot)
                {
                    Data.WebConfigModifications = webConfigModifications.Select(m => m.Copy()).ToList();
                }
            }
        }

        /// <summary>The public URL of the web application: the requested one inside a request, else the farm's.</summary>
        internal static string PublicUrl
        {
            get
            {
                System.Web.HttpContext context = System.Web.HttpContext.Current;
                return context != null ? context.Request.Url.GetLeftPart(UriPartial.Authority) + "/" : FarmData.Current.Url;
            }
        }

        /// <summary>
        /// The site collection whose URL is the longest prefix of the given URL, or null; the URL must be absolute and
        /// name this machine (localhost, 127.0.0.1 or its name, any port), which the one web application answers to;
        /// Central Administration's pages (/_admin/) are its site's.
        /// </summary>
        internal static SiteData FindSite(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !uri.Scheme.StartsWith(Uri.UriSchemeHttp, StringComparison.Ordinal) || !new[] { "localhost", "127.0.0.1", Environment.MachineName }.Contains(uri.Host, StringComparer.OrdinalIgnoreCase))
            {
                return null;
            }

            string path = ServerRelativePath(url);
            if (IsUnder(path, "/_admin"))
            {
                return FarmData.Current.AdminWebApplication.Sites.FirstOrDefault();
            }

            return FarmData.Current.WebApplication.Sites
                .Where(s => IsUnder(path, s.ServerRelativeUrl))
                .OrderByDescending(s => s.ServerRelativeUrl.Length)
                .FirstOrDefault();
        }

        internal static string ServerRelativePath(string url)
        {
            Uri uri;
            string path = Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.AbsolutePath : url.Split('?')[0];
            return Uri.UnescapeDataString(path);
        }

        internal static bool IsUnder(string path, string url)
        {
            return url == "/" || string.Equals(path, url, StringComparison.OrdinalIgnoreCase) || path.StartsWith(url + "/", StringComparison.OrdinalIgnoreCase);
        }
    }
}
