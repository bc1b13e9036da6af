// Stand-in for SharePoint's features: definitions read from TEMPLATE/FEATURES/<Name>/feature.xml under the host's
// root, activation per scope that provisions its ListInstance elements, calls its receiver and records it in FarmData. Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPFeatureScope
    {
        ScopeInvalid,
        Farm,
        WebApplication,
        Site,
        Web
    }

    public class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, IDictionary<string, string> parameters)
        {
        }
    }

    public class SPFeatureReceiverProperties
    {
        internal SPFeatureReceiverProperties(SPFeature feature)
        {
            Feature = feature;
            Definition = feature.Definition;
        }

        /// <summary>The properties of an installation: the definition, no feature.</summary>
        internal SPFeatureReceiverProperties(SPFeatureDefinition definition)
        {
            Definition = definition;
        }

        public SPFeature Feature { get; private set; }

        public SPFeatureDefinition Definition { get; private set; }
    }

    public class SPFeature
    {
        internal SPFeature(Guid definitionId, SPFeatureDefinition definition, object parent)
        {
            DefinitionId = definitionId;
            Definition = definition;
            Parent = parent;
        }

        internal SPFeature(FeatureData data, SPFeatureDefinition definition, object parent)
            : this(data.DefinitionId, definition, parent)
        {
            TimeActivated = data.TimeActivated;
        }

        public SPFeatureDefinition Definition { get; private set; }

        public Guid DefinitionId { get; private set; }

        /// <summary>The SPWebService, SPWebApplication, SPSite or SPWeb the feature is activated on.</summary>
        public object Parent { get; private set; }

        /// <summary>When the feature was activated here (UTC).</summary>
        public DateTime TimeActivated { get; private set; }

        /// <summary>The feature's properties (the Properties of its feature.xml).</summary>
        public SPFeaturePropertyCollection Properties
        {
            get { return Definition.Properties; }
        }
    }

    public class SPFeatureProperty
    {
        internal SPFeatureProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public string Value { get; set; }
    }

    public class SPFeaturePropertyCollection : Dictionary<string, SPFeatureProperty>
    {
        internal SPFeaturePropertyCollection()
        {
        }
    }

    /// <summary>The kind of a feature's Workflow elements (SPFeatureDefinition.HasElementType).</summary>
    internal class SPWorkflowElement
    {
    }

    /// <summary>The features activated on one farm, web application, site or web.</summary>
    public class SPFeatureCollection : IEnumerable<SPFeature>
    {
        private readonly List<FeatureData> features;
        private readonly SPFeatureScope scope;
        private readonly object parent;

        internal SPFeatureCollection(List<FeatureData> features, SPFeatureScope scope, object parent)
        {
            this.features = features;
            this.scope = scope;
            this.parent = parent;
        }

        public SPFeature this[Guid featureId]
        {
            get { return this.FirstOrDefault(f => f.DefinitionId == featureId); }
        }

        public SPFeature Add(Guid featureId)
        {
            return Add(featureId, false);
        }

        /// <summary>Activates the feature here and calls its receiver; a receiver's error undoes the activation.</summary>
        public SPFeature Add(Guid featureId, bool force)
        {
            SPFeatureDefinition definition = SPFarm.Local.FeatureDefinitions[featureId];
            if (definition == null)
            {
                throw new SPException(string.Format("Feature with Id '{0}' is not installed in this farm, and cannot be added to this scope.", featureId));
            }

            if (definition.Scope != scope)
            {
                throw new SPException(string.Format("Feature '{0}' is scoped to {1} and cannot be activated at {2} scope.", definition.DisplayName, definition.Scope, scope));
            }

            bool wasActive;
            lock (FarmData.Current.SyncRoot)
            {
                wasActive = features.Any(f => f.DefinitionId == featureId);
                if (wasActive && !force)
                {
                    throw new SPException(string.Format("Feature '{0}' ({1}) is already activated at this scope.", definition.DisplayName, featureId));
                }

                if (!wasActive)
                {
                    features.Add(new FeatureData { DefinitionId = featureId, TimeActivated = DateTime.UtcNow });
                }
            }

            SPFeature feature = new SPFeature(featureId, definition, parent);
            SPFeatureReceiver receiver = definition.CreateReceiver();
            try
            {
                SPWeb web = parent as SPWeb ?? (parent is SPSite ? ((SPSite)parent).RootWeb : null);
                foreach (XElement instance in web == null ? Enumerable.Empty<XElement>() : definition.Elements("ListInstance"))
                {
                    // SharePoint provisions the element's list where it is not there yet; deactivation leaves it.
                    if (web.Lists.TryGetList((string)instance.Attribute("Title")) == null)
                    {
                        SPList list = web.Lists[web.Lists.Add((string)instance.Attribute("Title"), (string)instance.Attribute("Description") ?? string.Empty, web.ListTemplates.First(t => t.Type == (int)instance.Attribute("TemplateType")))];
                        list.EnableVersioning = string.Equals((string)instance.Attribute("VersioningEnabled"), "TRUE", StringComparison.OrdinalIgnoreCase);
                        list.Update();
                    }
                }

                // Its site columns and content types (with the columns they reference, by ID), where the web has none of
                // that name or ID yet, and its content types' bindings to the web's lists.
                foreach (XElement field in web == null ? Enumerable.Empty<XElement>() : definition.Elements("Field"))
                {
                    if (web.Fields.TryGetFieldByStaticName((string)field.Attribute("Name")) == null)
                    {
                        web.Fields.AddFieldAsXml(field.ToString());
                    }
                }

                foreach (XElement type in web == null ? Enumerable.Empty<XElement>() : definition.Elements("ContentType"))
                {
                    SPContentTypeId id = new SPContentTypeId((string)type.Attribute("ID"));
                    if (web.ContentTypes[id] == null)
                    {
                        SPContentType created = web.ContentTypes.Add(new SPContentType(id, web.ContentTypes, (string)type.Attribute("Name")));
                        foreach (XElement fieldRef in type.Descendants(type.Name.Namespace + "FieldRef"))
                        {
                            created.FieldLinks.Add(new SPFieldLink(web.Fields[new Guid((string)fieldRef.Attribute("ID"))]));
                        }

                        created.Update();
                    }
                }

                foreach (XElement binding in web == null ? Enumerable.Empty<XElement>() : definition.Elements("ContentTypeBinding"))
                {
                    SPList list = web.GetList(web.ServerRelativeUrl.TrimEnd('/') + "/" + (string)binding.Attribute("ListUrl"));
                    SPContentType bound = web.ContentTypes[new SPContentTypeId((string)binding.Attribute("ContentTypeId"))];
                    if (list.ContentTypes.Cast<SPContentType>().All(c => c.Name != bound.Name))
                    {
                        list.ContentTypes.Add(bound);
                    }
                }

                if (receiver != null)
                {
                    receiver.FeatureActivated(new SPFeatureReceiverProperties(feature));
                }
            }
            catch
            {
                if (!wasActive)
                {
                    Forget(featureId);
                }

                throw;
            }

            return feature;
        }

        /// <summary>Calls the receiver's FeatureDeactivating, then deactivates the feature here.</summary>
        public void Remove(Guid featureId)
        {
            SPFeature feature = this[featureId];
            if (feature == null)
            {
                throw new SPException(string.Format("Feature '{0}' is not activated at this scope.", featureId));
            }

            SPFeatureReceiver receiver = feature.Definition != null ? feature.Definition.CreateReceiver() : null;
            if (receiver != null)
            {
                receiver.FeatureDeactivating(new SPFeatureReceiverProperties(feature));
            }

            Forget(featureId);
        }

        public IEnumerator<SPFeature> GetEnumerator()
        {
            SPFeatureDefinitionCollection definitions = SPFarm.Local.FeatureDefinitions;
            lock (FarmData.Current.SyncRoot)
            {
                return features.Select(f => new SPFeature(f, definitions[f.DefinitionId], parent)).ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private void Forget(Guid featureId)
        {
            lock (FarmData.Current.SyncRoot)
            {
                features.RemoveAll(f => f.DefinitionId == featureId);
            }
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPFeatureDefinition
    {
        private static readonly XNamespace Ns = "http://schemas.microsoft.com/sharepoint/";
        private readonly XElement xml;

        internal SPFeatureDefinition(string directory)
        {
            RootDirectory = directory;
            xml = XElement.Load(Path.Combine(directory, "feature.xml"));
        }

        public Guid Id
        {
            get { return new Guid((string)xml.Attribute("Id")); }
        }

        public string DisplayName
        {
            get { return Path.GetFileName(RootDirectory); }
        }

        public SPFeatureScope Scope
        {
            get { return (SPFeatureScope)Enum.Parse(typeof(SPFeatureScope), (string)xml.Attribute("Scope"), true); }
        }

        public string ReceiverAssembly
        {
            get { return (string)xml.Attribute("ReceiverAssembly"); }
        }

        public string ReceiverClass
        {
            get { return (string)xml.Attribute("ReceiverClass"); }
        }

        public string RootDirectory { get; private set; }

        /// <summary>Who installed the definition and when (UTC): the setup account, when its feature.xml was written.</summary>
        internal SPLastUpdateInfo LastUpdateInfo
        {
            get { return new SPLastUpdateInfo { User = "SHAREPOINT\\system", Time = File.GetLastWriteTimeUtc(Path.Combine(RootDirectory, "feature.xml")) }; }
        }

        public SPFeaturePropertyCollection Properties
        {
            get
            {
                SPFeaturePropertyCollection properties = new SPFeaturePropertyCollection();
                foreach (XElement property in xml.Elements(Ns + "Properties").Elements(Ns + "Property"))
                {
                    properties[(string)property.Attribute("Key")] = new SPFeatureProperty((string)property.Attribute("Key"), (string)property.Attribute("Value"));
                }

                return properties;
            }
        }

        internal static IEnumerable<SPFeatureDefinition> LoadAll()
        {
            string features = Path.Combine(FarmData.SetupPath, "TEMPLATE", "FEATURES");
            return Directory.Exists(features)
                ? Directory.GetDirectories(features).Where(d => File.Exists(Path.Combine(d, "feature.xml"))).Select(d => new SPFeatureDefinition(d)).Where(d => !FarmData.Current.UninstalledFeatures.Contains(d.Id)).ToList()
                : new List<SPFeatureDefinition>();
        }

        /// <summary>The elements of the feature's element manifests.</summary>
        public SPElementDefinitionCollection GetElementDefinitions(System.Globalization.CultureInfo culture)
        {
            return new SPElementDefinitionCollection(xml.Elements(Ns + "ElementManifests").Elements(Ns + "ElementManifest")
                .SelectMany(m => XElement.Load(Path.Combine(RootDirectory, (string)m.Attribute("Location"))).Elements())
                .Select(e => new SPElementDefinition(e, this))
                .ToList());
        }

        /// <summary>Whether the feature's element manifests hold elements of the kind (SPWorkflowElement: Workflow).</summary>
        internal bool HasElementType(Type elementType)
        {
            return Elements(elementType.Name.Substring(2, elementType.Name.Length - "SPElement".Length)).Any();
        }

        /// <summary>The elements of the given kind in the feature's element manifests.</summary>
        internal IEnumerable<XElement> Elements(string name)
        {
            return xml.Elements(Ns + "ElementManifests").Elements(Ns + "ElementManifest")
                .SelectMany(m => XElement.Load(Path.Combine(RootDirectory, (string)m.Attribute("Location"))).Elements(Ns + name));
        }

        internal SPFeatureReceiver CreateReceiver()
        {
            return string.IsNullOrEmpty(ReceiverClass)
                ? null
                : (SPFeatureReceiver)Activator.CreateInstance(Type.GetType(ReceiverClass + ", " + ReceiverAssembly, true));
        }
    }

    /// <summary>The last change of a feature definition.</summary>
    internal class SPLastUpdateInfo
    {
        internal string User;

        internal DateTime Time;
    }

    public class SPFeatureDefinitionCollection : IEnumerable<SPFeatureDefinition>
    {
        private readonly List<SPFeatureDefinition> definitions = SPFeatureDefinition.LoadAll().ToList();

        internal SPFeatureDefinitionCollection()
        {
        }

        public SPFeatureDefinition this[Guid featureId]
        {
            get { return definitions.FirstOrDefault(d => d.Id == featureId); }
        }

        public SPFeatureDefinition this[string name]
        {
            get { return definitions.FirstOrDefault(d => string.Equals(d.DisplayName, name, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>Installs the feature of TEMPLATE/FEATURES/PATH (the relative path of its feature.xml) and calls its receiver's FeatureInstalled.</summary>
        public SPFeatureDefinition Add(string relativePathToFeatureManifest, Guid solutionId, bool force)
        {
            string directory = Path.Combine(FarmData.SetupPath, "TEMPLATE", "FEATURES", Path.GetDirectoryName(relativePathToFeatureManifest.Replace('\\', '/')));
            if (!File.Exists(Path.Combine(directory, "feature.xml")))
            {
                throw new SPException(string.Format("Failed to find the XML file at location '{0}'.", relativePathToFeatureManifest));
            }

            SPFeatureDefinition definition = new SPFeatureDefinition(directory);
            lock (FarmData.Current.SyncRoot)
            {
                if (!FarmData.Current.UninstalledFeatures.Remove(definition.Id) && !force)
                {
                    throw new SPException(string.Format("A feature with ID {0} has already been installed in this farm. Use the force attribute to explicitly re-install the feature.", definition.Id));
                }
            }

            SPFeatureReceiver receiver = definition.CreateReceiver();
            if (receiver != null)
            {
                receiver.FeatureInstalled(new SPFeatureReceiverProperties(definition));
            }

            return definition;
        }

        /// <summary>Calls the receiver's FeatureUninstalling, then uninstalls the feature definition from the farm.</summary>
        public void Remove(Guid featureId, bool force)
        {
            SPFeatureDefinition definition = this[featureId];
            SPFeatureReceiver receiver = definition != null ? definition.CreateReceiver() : null;
            if (receiver != null)
            {
                receiver.FeatureUninstalling(new SPFeatureReceiverProperties(definition));
            }

            lock (FarmData.Current.SyncRoot)
            {
                if (!FarmData.Current.UninstalledFeatures.Contains(featureId))
                {
                    FarmData.Current.UninstalledFeatures.Add(featureId);
                }
            }
        }

        public IEnumerator<SPFeatureDefinition> GetEnumerator()
        {
            return definitions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>An element of a feature's element manifest.</summary>
    public class SPElementDefinition
    {
        internal SPElementDefinition(XElement element, SPFeatureDefinition feature)
        {
            XmlDefinition = new System.Xml.XmlDocument().ReadNode(element.CreateReader());
            FeatureDefinition = feature;
        }

        /// <summary>The element's name (Workflow, ListInstance, ...).</summary>
        public string ElementType
        {
            get { return XmlDefinition.LocalName; }
        }

        public System.Xml.XmlNode XmlDefinition { get; private set; }

        public SPFeatureDefinition FeatureDefinition { get; private set; }
    }

    public class SPElementDefinitionCollection : IEnumerable<SPElementDefinition>
    {
        private readonly List<SPElementDefinition> elements;

        internal SPElementDefinitionCollection(List<SPElementDefinition> elements)
        {
            this.elements = elements;
        }

        public IEnumerator<SPElementDefinition> GetEnumerator()
        {
            return elements.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
