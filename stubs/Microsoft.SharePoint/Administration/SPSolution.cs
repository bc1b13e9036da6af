// Stand-in for SharePoint's farm solutions (.wsp packages): added and deployed by the host's stsadm. Not the real product.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public class SPSolution
    {
        private readonly SolutionData data;

        internal SPSolution(SolutionData data)
        {
            this.data = data;
        }

        public Guid Id
        {
            get { return data.Id; }
        }

        public string Name
        {
            get { return data.Name; }
        }

        public SPObjectStatus Status
        {
            get { return SPObjectStatus.Online; }
        }

        /// <summary>The farm's web application, once deployed.</summary>
        public Collection<SPWebApplication> DeployedWebApplications
        {
            get { return new Collection<SPWebApplication>(data.Deployed ? SPWebService.ContentService.WebApplications.ToList() : new List<SPWebApplication>()); }
        }

        /// <summary>The farm's one server, once deployed.</summary>
        public Collection<SPServer> DeployedServers
        {
            get { return new Collection<SPServer>(data.Deployed ? new List<SPServer> { SPServer.Local } : new List<SPServer>()); }
        }

        /// <summary>Deploys the solution: its root files (manifest RootFiles, in the package folder) are copied into the hive.</summary>
        public void DeployLocal(bool globalInstallWPPackDlls, bool force)
        {
            string package = System.IO.Path.Combine(FarmData.SetupPath, "SOLUTIONS", data.Name);
            string manifest = System.IO.Path.Combine(package, "manifest.xml");
            if (System.IO.File.Exists(manifest))
            {
                foreach (System.Xml.Linq.XElement rootFile in System.Xml.Linq.XElement.Load(manifest).Descendants().Where(e => e.Name.LocalName == "RootFile"))
                {
                    string location = ((string)rootFile.Attribute("Location")).Replace('\\', System.IO.Path.DirectorySeparatorChar);
                    string target = System.IO.Path.Combine(FarmData.SetupPath, location);
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                    System.IO.File.Copy(System.IO.Path.Combine(package, location), target, true);
                }
            }

            data.Deployed = true;
        }
    }

    public class SPSolutionCollection : IEnumerable<SPSolution>
    {
        internal SPSolutionCollection()
        {
        }

        public SPSolution this[string name]
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    SolutionData data = FarmData.Current.Solutions.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
                    return data == null ? null : new SPSolution(data);
                }
            }
        }

        public IEnumerator<SPSolution> GetEnumerator()
        {
            lock (FarmData.Current.SyncRoot)
            {
                return FarmData.Current.Solutions.Select(s => new SPSolution(s)).ToList().GetEnumerator();
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Adds the solution package of that file name: its parts are already in the host's web root, its id is the
        /// SolutionId of SOLUTIONS/NAME/manifest.xml there (a new id where there is none).
        /// </summary>
        public SPSolution Add(string filename)
        {
            lock (FarmData.Current.SyncRoot)
            {
                string name = System.IO.Path.GetFileName(filename);
                if (this[name] != null)
                {
                    throw new SPException(string.Format("A solution with the same name \"{0}\" already exists in the solution store.", name));
                }

                string manifest = System.IO.Path.Combine(FarmData.SetupPath, "SOLUTIONS", name, "manifest.xml");
                Guid id = System.IO.File.Exists(manifest) ? new Guid((string)System.Xml.Linq.XElement.Load(manifest).Attribute("SolutionId")) : Guid.NewGuid();
                SolutionData data = new SolutionData { Id = id, Name = name };
                FarmData.Current.Solutions.Add(data);
                return new SPSolution(data);
            }
        }
    }
}
