// Stand-in for SharePoint's configuration and content databases: the farm's state as plain data classes,
// in memory, that every SharePoint object of the stand-in reads and writes. Not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Hosting;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    internal class FarmData
    {
        public static readonly FarmData Current = new FarmData();

        public readonly object SyncRoot = new object();
        public Guid Id = Guid.NewGuid();
        public Guid ContentServiceId = Guid.NewGuid();
        public string Url = "http://localhost/";
        public List<FeatureData> FarmFeatures = new List<FeatureData>();
        public WebApplicationData WebApplication = new WebApplicationData();
        public List<JobData> Jobs = new List<JobData>();

        /// <summary>The root of the host's SharePoint files (web.config, TEMPLATE, CONFIG, LOGS): the web root, or the program's folder outside ASP.NET.</summary>
        public static string SetupPath
        {
            get { return HostingEnvironment.IsHosted ? HostingEnvironment.ApplicationPhysicalPath : AppDomain.CurrentDomain.BaseDirectory; }
        }
    }

    internal class WebApplicationData
    {
        public Guid Id = Guid.NewGuid();
        public string Name = "SharePoint - localhost";
        public List<FeatureData> Features = new List<FeatureData>();
        public List<SiteData> Sites = new List<SiteData>();
        public List<SPWebConfigModification> WebConfigModifications = new List<SPWebConfigModification>();
        public List<SPWebConfigModification> AppliedWebConfigModifications = new List<SPWebConfigModification>();
    }

    internal class JobData
    {
        public Guid Id = Guid.NewGuid();
        public string Name;
        public string Type;
        public Guid ParentId;
        public SPJobLockType LockType;
        public SPSchedule Schedule;
    }

    internal class SiteData
    {
        public Guid Id = Guid.NewGuid();
        public string ServerRelativeUrl;
        public List<FeatureData> Features = new List<FeatureData>();
        public List<WebData> Webs = new List<WebData>();
        public List<UserData> Users = new List<UserData>();

        public UserData EnsureUser(string login)
        {
            UserData user = Users.FirstOrDefault(u => string.Equals(u.LoginName, login, StringComparison.OrdinalIgnoreCase));
            if (user == null)
            {
                user = new UserData { Id = Users.Count + 1, LoginName = login, Name = login.Substring(login.IndexOf('\\') + 1), Sid = SidOf(login) };
                Users.Add(user);
            }

            return user;
        }

        // A stable Windows-style SID for a login name.
        private static string SidOf(string login)
        {
            byte[] hash;
            using (MD5 md5 = MD5.Create())
            {
                hash = md5.ComputeHash(Encoding.UTF8.GetBytes(login.ToLowerInvariant()));
            }

            return string.Format("S-1-5-21-{0}-{1}-{2}-{3}", BitConverter.ToUInt32(hash, 0), BitConverter.ToUInt32(hash, 4), BitConverter.ToUInt32(hash, 8), 1000 + BitConverter.ToUInt32(hash, 12) % 100000);
        }
    }

    internal class WebData
    {
        public Guid Id = Guid.NewGuid();
        public string ServerRelativeUrl;
        public string Title;
        public Dictionary<string, string> Properties = new Dictionary<string, string>();
        public List<FeatureData> Features = new List<FeatureData>();
    }

    internal class FeatureData
    {
        public Guid DefinitionId;
    }

    internal class UserData
    {
        public int Id;
        public string LoginName;
        public string Name;
        public string Sid;
    }
}
