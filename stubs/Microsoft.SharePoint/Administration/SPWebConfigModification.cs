// Stand-in for SharePoint's web.config modifications and the internal job that writes them into web.config.
// Not the real product.
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace Microsoft.SharePoint.Administration
{
    [Serializable]
    public class SPWebConfigModification
    {
        public enum SPWebConfigModificationType
        {
            EnsureChildNode,
            EnsureAttribute,
            EnsureSection
        }

        public string Name { get; set; }

        public string Owner { get; set; }

        public string Path { get; set; }

        public uint Sequence { get; set; }

        public SPWebConfigModificationType Type { get; set; }

        public string Value { get; set; }

        internal SPWebConfigModification Copy()
        {
            return (SPWebConfigModification)MemberwiseClone();
        }

        public override bool Equals(object obj)
        {
            SPWebConfigModification other = obj as SPWebConfigModification;
            return other != null && other.Name == Name && other.Owner == Owner && other.Path == Path && other.Sequence == Sequence && other.Type == Type && other.Value == Value;
        }

        public override int GetHashCode()
        {
            return (Path + "/" + Name).GetHashCode();
        }
    }

    public enum SPUrlZone
    {
        Default
    }

    public class SPIisSettings
    {
        internal SPIisSettings(DirectoryInfo path)
        {
            Path = path;
        }

        public DirectoryInfo Path { get; private set; }
    }

    /// <summary>
    /// SharePoint's web.config job: removes the nodes of the modifications it applied before, then adds the child
    /// nodes of the current ones, in their sequence.
    /// </summary>
    internal class SPWebConfigJobDefinition : SPJobDefinition
    {
        private readonly SPWebApplication webApplication;

        public SPWebConfigJobDefinition(SPWebApplication webApplication)
        {
            this.webApplication = webApplication;
        }

        public override void Execute(Guid targetInstanceId)
        {
            lock (FarmData.Current.SyncRoot)
            {
                WebApplicationData data = webApplication.Data;
                foreach (SPIisSettings settings in webApplication.IisSettings.Values)
                {
                    string path = System.IO.Path.Combine(settings.Path.FullName, "web.config");
                    XmlDocument document = new XmlDocument { PreserveWhitespace = true };
                    document.Load(path);
                    foreach (SPWebConfigModification modification in data.AppliedWebConfigModifications)
                    {
                        XmlNode node = document.SelectSingleNode(modification.Path + "/" + modification.Name);
                        if (node != null)
                        {
                            node.ParentNode.RemoveChild(node);
                        }
                    }

                    foreach (SPWebConfigModification modification in data.WebConfigModifications.OrderBy(m => m.Sequence))
                    {
                        XmlNode parent = document.SelectSingleNode(modification.Path);
                        if (parent != null && parent.SelectSingleNode(modification.Name) == null)
                        {
                            XmlDocumentFragment fragment = document.CreateDocumentFragment();
                            fragment.InnerXml = modification.Value;
                            parent.AppendChild(fragment);
                        }
                    }

                    document.Save(path);
                }

                data.AppliedWebConfigModifications = data.WebConfigModifications.Select(m => m.Copy()).ToList();
            }
        }
    }
}
