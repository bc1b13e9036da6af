/*
 * Connects to a SharePoint site through the client object model and then collects declarative
 * workflow packages from the site's workflow lists. Connect(string) chooses the login: cookies
 * from a claims-based login, or network credentials. Either way it builds the shared
 * ClientContextEx held in _clientContext. Both login paths call Refresh, which asks
 * GetWorkflowsList for the workflow lists and RefreshList for the folders inside each one. Refresh
 * and the web-related properties read _clientContext, so a Connect overload must run first.
 * Dispose releases the context, whether it was created here or handed to Connect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Security;
using Microsoft.Deployment.Compression;
using Microsoft.Deployment.Compression.Cab;
using Microsoft.SharePoint.Client;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using AuthenticationService = HarePoint.WorkflowMigrator.Common.AuthenticationService;
using File = Microsoft.SharePoint.Client.File;
using IO = System.IO;
using List = Microsoft.SharePoint.Client.List;

namespace HarePoint.WorkflowManagement.Legacy
{
    /// <summary>
    /// The Obsolete attribute with its error flag set to true turns every reference to this class
    /// elsewhere into a compile error.
    /// </summary>
    [Obsolete("Do not use this class.", true)]
    public class WorkflowConnection : IDisposable
    {
        public WorkflowConnection() { }

        /// <summary>
        /// Shared context used by every query. It is replaced on each Connect and disposed by
        /// Dispose, so a context passed to Connect(ClientContextEx) is disposed by this object as
        /// well.
        /// </summary>
        private ClientContextEx _clientContext;
        public string Url { get; set; }
        public NetworkCredential Credentials { get; set; }

        public ClientContextEx ClientContext { get { return _clientContext; } }
        /// <summary>
        /// Reads values loaded by the Connect methods. Before a Connect call _clientContext is
        /// null, and these getters throw a NullReferenceException.
        /// </summary>
        public string CurrentUser { get { return ((Principal)_clientContext.Web.CurrentUser).LoginName; } }
        public string WebTitle { get { return _clientContext.Web.Title; } }
        public string WebDescription { get { return _clientContext.Web.Description; } }

        /// <summary>
        /// Session cookies for the claims path. When they are already filled before
        /// Connect(string), no login is attempted and they are used as they are.
        /// </summary>
        public CookieCollection Cookies { get; set; }

        /// <summary>
        /// Web object of the current context, loaded together with its current user at the end of
        /// each Connect.
        /// </summary>
        Web _web;

        /// <summary>
        /// Adopts an existing context instead of authenticating. WorkflowPackages is set to an
        /// empty array before Refresh, so it is not null if Refresh throws.
        /// </summary>
        public void Connect(ClientContextEx clientContext)
        {
            _clientContext = clientContext;
            Url = _clientContext.Url;

            _web = _clientContext.Web;
            _clientContext.Load(_web);
            _clientContext.Load(_web.CurrentUser);
            _clientContext.ExecuteQuery();
            WorkflowPackages = new WorkflowPackageOnline[0];
            Refresh();
        }

        /// <summary>
        /// Chooses the login path from the claim parameters of the url: a non-empty suffix means a
        /// claims site handled with cookies, otherwise a context with network credentials is built.
        /// Both helpers run Refresh, so WorkflowPackages is filled before the web is loaded again
        /// at the end.
        /// </summary>
        public void Connect(string url)
        {
            Url = url;
            WorkflowPackages = new WorkflowPackageOnline[0];

            if (_clientContext != null)
            {
                _clientContext.Dispose();
                _clientContext = null;
            }

            // Assigns the process-wide certificate validation callback of ServicePointManager,
            // which applies to every later HTTPS request in the process, not only to this
            // connection.
            ServicePointManager.ServerCertificateValidationCallback = CertificateValidators.CertificateValidationCallBack;

            string urlSuffix; Uri stsUri;
            ClaimsWebAuth.GetClaimParams(url, out urlSuffix, out stsUri);

            if (!string.IsNullOrEmpty(urlSuffix))
            {
                // Cookies are fetched only when none are present and a user name is given. The
                // form-based login runs first, and the WIF login is tried only when it left no
                // cookies. Without credentials, the context is built with whatever Cookies holds,
                // possibly null.
                if (Cookies == null || Cookies.Count == 0)
                {
                    if (Credentials != null && !string.IsNullOrEmpty(Credentials.UserName))
                    {
                        RetrieveCookiesFormBased(url);

                        if (Cookies == null || Cookies.Count == 0)
                        {
                            RetrieveCookiesWif(url);
                        }
                    }
                }
                ConfigureClientContextExCookies(url);
            }
            else
            {
                GetClientContextExCredentials(url);
            }

            _web = _clientContext.Web;
            _clientContext.Load(_web);
            _clientContext.Load(_web.CurrentUser);
            _clientContext.ExecuteQuery();
        }

        /// <summary>
        /// Creates the cookie-based context and verifies it by running Refresh. A
        /// ServerUnauthorizedAccessException or an HTTP 403 becomes
        /// ClientContextUnauthorizedException(true), and any other error is rethrown unchanged.
        /// </summary>
        private ClientContextEx ConfigureClientContextExCookies(string url)
        {
            _clientContext = new ClientContextEx(url, Cookies);
            try
            {
                Refresh();
            }
            catch (ServerUnauthorizedAccessException)
            {
                throw new ClientContextUnauthorizedException(true);
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse)
                {
                    var r = ex.Response as HttpWebResponse;
                    if (r.StatusCode == HttpStatusCode.Forbidden)
                    {
                        throw new ClientContextUnauthorizedException(true);
                    }
                    else throw;
                }
                else throw;
            }
            return _clientContext;
        }

        /// <summary>
        /// Creates a context authenticated with Credentials and verifies it by running Refresh.
        /// ServerUnauthorizedAccessException, HTTP 401 and HTTP 403 become
        /// ClientContextUnauthorizedException(false), and other errors are rethrown.
        /// </summary>
        private ClientContextEx GetClientContextExCredentials(string url)
        {
            _clientContext = new ClientContextEx(url);
            if (Credentials != null)
            {
                _clientContext.Credentials = Credentials;
                // NetworkCredential doesn't support '[domain]\[name]' as username so we need to make one.
                if (!string.IsNullOrEmpty(Credentials.UserName) && !string.IsNullOrEmpty(Credentials.Password))
                {
                    var names = Credentials.UserName.Split(new[] { '\\' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (names.Length == 2)
                    {
                        _clientContext.Credentials = new NetworkCredential(names[1], Credentials.Password, names[0]);
                    }
                }
            }

            try
            {
                Refresh();
            }
            catch (ServerUnauthorizedAccessException)
            {
                throw new ClientContextUnauthorizedException(false);
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse)
                {
                    var r = ex.Response as HttpWebResponse;
                    switch (r.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                        case HttpStatusCode.Forbidden:
                            throw new ClientContextUnauthorizedException(false);
                        default:
                            throw;
                    }
                }
                else throw;
            }
            return _clientContext;
        }

        public static NetworkCredential GetCredential(string username, string password)
        {
            string domain = null;
            if (username.Contains('\\'))
            {
                var names = username.Split('\\');
                domain = names[0];
                username = names[1];
            }
            if (username.Contains('@'))
            {
                var names = username.Split('@');
                domain = names[1];
                username = names[0];
            }
            return new NetworkCredential(username, password, domain);
        }

        /// <summary>
        /// Packages found by the last completed Refresh. The array is empty after Connect until
        /// Refresh finishes.
        /// </summary>
        public WorkflowPackageOnline[] WorkflowPackages { get; private set; }

        /// <summary>
        /// Loads the web, its current user and the site in one round trip, then gathers packages
        /// from every list GetWorkflowsList returns. The property is replaced only after all lists
        /// are processed, so an exception keeps the previous array.
        /// </summary>
        public void Refresh()
        {
            Trace.WriteLine("WorkflowConnection.Refresh called.");

            _clientContext.Load(_clientContext.Web);
            _clientContext.Load(_clientContext.Web.CurrentUser);
            _clientContext.Load(_clientContext.Site);
            _clientContext.ExecuteQuery();

            var packages = new List<WorkflowPackageOnline>();

            var lists = GetWorkflowsList(_clientContext);
            Trace.WriteLine("Number of workflow folders: " + lists.Count().ToString());

            foreach (var list in lists)
            {
                RefreshList(packages, list);
            }

            WorkflowPackages = packages.ToArray();
        }


        /// <summary>
        /// Adds to r one package for each subfolder of the list's root folder that holds at least
        /// one .xoml file and whose package title is not empty. The work runs in three rounds of
        /// queries: first the folders and their files, then the author and editor of each .xoml
        /// file, then package construction.
        /// </summary>
        private void RefreshList(List<WorkflowPackageOnline> r, List list)
        {
            Trace.WriteLine(string.Format("WorkflowConnection.RefreshList called. list.Title={0}", list.Title));
            _clientContext.Load(list);
            _clientContext.ExecuteQuery();
            Folder rootFolder = list.RootFolder;
            _clientContext.Load(rootFolder);
            _clientContext.Load(rootFolder.Folders);
            _clientContext.ExecuteQuery();

            Trace.WriteLine(string.Format("Workflow folder contains {0} subfolders.", rootFolder.Folders.Count));

            int loadedItems = 0;
            foreach (Folder folder in rootFolder.Folders)
            {
                _clientContext.Load(folder);
                _clientContext.Load(folder.Files);

                // to not exceed query limits, fetch partially divided on chunks
                if (loadedItems++ % 200 == 0)
                    _clientContext.ExecuteQuery();
            }

            _clientContext.ExecuteQuery();

            foreach (Folder folder in rootFolder.Folders)
            {
                foreach (File file in folder.Files)
                {
                    if (file.Name.EndsWith(".xoml", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Author and ModifiedBy are loaded only for .xoml files, all sent in the
                        // single query that follows.
                        _clientContext.Load(file.Author);
                        _clientContext.Load(file.ModifiedBy);
                    }
                }
            }

            _clientContext.ExecuteQuery();

            foreach (Folder folder in rootFolder.Folders)
            {
                Trace.Write("Processing folder: " + folder.Name);
                try
                {
                    bool hasWorkflow = false;
                    foreach (File file in folder.Files)
                    {
                        if (file.Name.EndsWith(".xoml", StringComparison.CurrentCultureIgnoreCase))
                        {
                            hasWorkflow = true;
                        }
                    }

                    if (hasWorkflow)
                    {
                        // The last argument is true for lists of template 122, the kind
                        // GetWorkflowsList gathers from the root web as reusable workflow folders.
                        WorkflowPackageOnline pkg = new WorkflowPackageOnline(_clientContext, folder, list.BaseTemplate == 122);

                        // A package with an empty title is dropped. The continue still passes
                        // through the finally block, which ends the trace line for the folder.
                        if (string.IsNullOrEmpty(pkg.Details.Title))
                        {
                            Trace.Write(" - folder does not contain declarative workflow (no title).");
                            continue; // скипаем, если нет имени
                        }

                        r.Add(pkg);
                        Trace.Write(" - ok.");
                    }
                    else
                    {
                        Trace.Write(" - folder does not contain declarative workflow (no .xoml).");
                    }
                }
                finally
                {
                    Trace.WriteLine(string.Empty);
                }
            }
            Trace.WriteLine(string.Format("WorkflowConnection.RefreshList completed. list.Title={0}", list.Title));
        }

        /// <summary>
        /// Logs in through the site's authentication web service with the domain-qualified user
        /// name. It keeps the returned cookies only when the error code is NoError. Failures and
        /// exceptions leave Cookies untouched, and Connect checks that before trying the WIF login.
        /// </summary>
        private void RetrieveCookiesFormBased(string url)
        {
            if (Credentials == null)
                return;

            using (var client = new AuthenticationService.Authentication())
            {
                client.Url = url.TrimEnd('/') + "/_vti_bin/authentication.asmx";
                client.AllowAutoRedirect = true;
                client.CookieContainer = new CookieContainer();
                client.UseDefaultCredentials = true;
                try
                {
                    var userName = (string.IsNullOrEmpty(Credentials.Domain) ? string.Empty : Credentials.Domain + '\\') +
                                   Credentials.UserName;
                    var result = client.Login(userName, Credentials.Password);
                    if (result.ErrorCode == AuthenticationService.LoginErrorCode.NoError)
                    {
                        Cookies = client.CookieContainer.GetCookies(new Uri(url));
                    }
                }
                catch
                {
                }
            }
        }

        private void RetrieveCookiesWif(string url)
        {
            if (Credentials == null)
                return;

            try
            {
                var userName = (string.IsNullOrEmpty(Credentials.Domain) ? string.Empty : Credentials.Domain + '\\') +
                               Credentials.UserName;
                if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    url = "https://" + url.Substring("http://".Length);
                }
                if (!url.EndsWith("/"))
                {
                    url += "/";
                }
                var msoClaimsHelper = new MsOnlineClaimsHelper(userName, Credentials.Password, url);
                Cookies = msoClaimsHelper.CookieContainer.GetCookies(new Uri(url));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Collects lists of template 117 from the current web, or the list titled "Workflows" when
        /// that query fails with a ServerException. It then adds lists of template 122 from the
        /// site's root web. Each list is loaded with its parent web and root folder. Only lists
        /// whose parent web is the current web are returned, so the root web lists remain only when
        /// the current web is the root web.
        /// </summary>
        internal static IEnumerable<List> GetWorkflowsList(ClientContextEx context)
        {
            Trace.WriteLine("WorkflowConnection.GetWorkflowsList called.");
            Trace.WriteLine("Lookiing for no code workflows folder.");

            var lists = new List<List>();

            try
            {
                var items = context.LoadQuery(context.Web.Lists.Where(l => l.BaseTemplate == 117));
                context.ExecuteQuery();
                lists.AddRange(items);
            }
            catch (ServerException ex)
            {
                Trace.WriteLine("Could not get no-code workflows folder, " + ex.ToString());

                // fallback
                var workflow = context.Web.Lists.GetByTitle("Workflows");
                if (workflow != null)
                {
                    context.ExecuteQuery();
                    lists.Add(workflow);
                    Trace.WriteLine("Default 'Workflows' folder will be used.");
                }
            }

            if (lists.Count == 0)
            {
                Trace.WriteLine("Could not find any declarative workflows folder.");
            }

            try
            {
                Trace.WriteLine("Looking for reusable workflows folder...");
                context.Load(context.Site.RootWeb);
                context.ExecuteQuery();

                var items = context.LoadQuery(context.Site.RootWeb.Lists.Where(l => l.BaseTemplate == 122));
                context.ExecuteQuery();
                lists.AddRange(items);
                Trace.WriteLine(string.Format("{0} reusable workflow folders have been added.", items.Count()));
            }
            catch (ServerException ex)
            {
                Trace.WriteLine("Could not get reusable workflows folder, " + ex.ToString());
            }

            foreach (var list in lists)
            {
                context.Load(list);
                context.Load(list.ParentWeb);
                context.Load(list.RootFolder);
            }

            context.ExecuteQuery();

            return lists.Where(l => l.ParentWeb.Id == context.Web.Id).ToArray();
        }

        /// <summary>
        /// Copies in 32 KB chunks until Read returns 0; the last pass writes zero bytes.
        /// </summary>
        private static void CopyStream(IO.Stream source, IO.Stream destination)
        {
            var buffer = new byte[32768];
            int bytesRead;
            do
            {
                bytesRead = source.Read(buffer, 0, buffer.Length);
                destination.Write(buffer, 0, bytesRead);
            } while (bytesRead != 0);
        }

        #region IDisposable Members

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the
        /// <see cref="WorkflowConnection" /> is reclaimed by garbage collection.
        /// </summary>
        ~WorkflowConnection()
        {
            Dispose(false);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, 
        /// or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _isDisposed;

        /// <summary>
        /// The flag makes repeated calls harmless. The context is disposed only on an explicit
        /// Dispose; the finalizer path just sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    if (_clientContext != null)
                    {
                        _clientContext.Dispose();
                        _clientContext = null;
                    }
                }
                _isDisposed = true;
            }
        }
        #endregion
    }
}
