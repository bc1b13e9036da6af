/*
 * Reads a workflow package from a zip archive in which fixed-name entries hold SOAP-serialized
 * metadata and every other entry is a workflow file. Construction opens the archive and
 * deserializes the details entry at once; association columns, content type, fields, lists and
 * approval content types are each deserialized from their own entry on first access and then
 * cached. Every deserialization goes through WorkflowPackageBinder, which accepts only a short
 * list of package types and their arrays. SerializedListInfo and SerializedFieldInfo are the
 * stored record shapes behind Lists and Fields, whose entries are unpacked into dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.XPath;
using System.Runtime.Serialization.Formatters.Soap;
using HarePoint.WorkflowMigrator.Common;
using System.IO.Compression;
using HarePoint.WorkflowManagement.Workflows;
using Ionic.Crc;
using Ionic.Zip;
using Microsoft.SharePoint.Client;
using HarePoint.WorkflowManagement;
using System.Xml.Schema;
using HarePoint.WorkflowManagement.WebService.WebPartPages;
using HarePoint.WorkflowManagement.WebServiceWrappers;

namespace HarePoint.WorkflowManagement.Legacy
{
    /// <summary>
    /// Represents a package of files making up a workflow, stored inside
    /// of a .harewf.zip file.
    /// </summary>
    /// <remarks>
    /// This class is not thread-safe.
    /// </remarks>
    public sealed class WorkflowPackageZip : WorkflowPackage
    {
        /// <summary>
        /// Fixed entry names for the metadata entries; GetFiles leaves entries with these names out
        /// of the package's files.
        /// </summary>
        public static readonly string WorkflowAssociationColumns = @"HAREPOINT-5078C79A-11BA-4590-B7B0-45B31FB4229A.xml";
        public static readonly string WorkflowContentTypeFileName = @"HAREPOINT-564FA46E-F1BC-4BB8-BDD7-38EE81B8C74B.xml";
        public static readonly string WorkflowApprovalContentTypesFileName = @"HAREPOINT-8E9FF766-2F06-4CC5-B224-92DEB53CC06D.xml";
        public static readonly string WorkflowDetailsFileName = @"HAREPOINT-AEF8A562-D658-4805-8ACF-302F8F5E06E1.xml";
        public static readonly string WorkflowFields = @"HAREPOINT-E662BD5E-2E60-42CB-9113-8D951DDD0267.xml";
        public static readonly string WorkflowLists = @"HAREPOINT-11507723-76DE-4CE2-B874-80C77E84BFA0.xml";

        /// <summary>
        /// Cached on the first read; a package without the entry gets an empty array, which is
        /// cached too.
        /// </summary>
        private List<WorkflowContentTypeField> _associationColumns;
        public override WorkflowContentTypeField[] AssociationColumns
        {
            get
            {
                if (_associationColumns != null)
                    return _associationColumns.ToArray();

                _associationColumns = new List<WorkflowContentTypeField>();

                if (!_zipFile.ContainsEntry(WorkflowAssociationColumns))
                    return _associationColumns.ToArray();

                ZipEntry wfAssocEntry = _zipFile[WorkflowAssociationColumns];

                using (var zipStream = wfAssocEntry.OpenReader())
                {
                    // The binder limits which types the SOAP data may create; without it the
                    // formatter would build any serializable type that the entry names.
                    SoapFormatter sf = new SoapFormatter { Binder = new WorkflowPackageBinder() };
                    // The entry must hold an array of WorkflowContentTypeField, otherwise the cast
                    // throws InvalidCastException.
                    var contentTypes = (WorkflowContentTypeField[])sf.Deserialize(zipStream);
                    _associationColumns.AddRange(contentTypes);
                }

                return _associationColumns.ToArray();
            }
        }

        private WorkflowContentType _contentType;
        public override WorkflowContentType ContentType
        {
            get
            {
                // A missing entry returns null without caching, so the archive is checked again on
                // the next read.
                if (_contentType != null)
                    return _contentType;

                if (!_zipFile.ContainsEntry(WorkflowContentTypeFileName))
                    return null;

                ZipEntry ctEntry = _zipFile[WorkflowContentTypeFileName];

                using (var zipStream = ctEntry.OpenReader())
                {
                    SoapFormatter sf = new SoapFormatter { Binder = new WorkflowPackageBinder() };
                    _contentType = (WorkflowContentType)sf.Deserialize(zipStream);

                    return _contentType;
                }
            }
        }

        /// <summary>
        /// Cached on the first read; a package without the fields entry gets an empty dictionary,
        /// which is cached.
        /// </summary>
        private XomlFieldDictionary _fields;
        public override XomlFieldDictionary Fields
        {
            get
            {
                if (_fields != null)
                    return _fields;

                _fields = new XomlFieldDictionary();

                if (!_zipFile.ContainsEntry(WorkflowFields))
                    return _fields;

                ZipEntry fieldsEntry = _zipFile[WorkflowFields];

                using (var zipStream = fieldsEntry.OpenReader())
                {
                    SoapFormatter sf = new SoapFormatter { Binder = new WorkflowPackageBinder() };
                    SerializedFieldInfo[] fields = (SerializedFieldInfo[])sf.Deserialize(zipStream);

                    foreach (SerializedFieldInfo field in fields)
                    {
                        // Each stored record supplies the internal name, the parent list id and
                        // the title of one field.
                        _fields.Add(field.internalName, field.parentListId, field.title);
                    }
                }

                return _fields;
            }
        }

        /// <summary>
        /// Maps list id to list name; cached on the first read, and empty when the package has no
        /// lists entry.
        /// </summary>
        private Dictionary<Guid, string> _lists;
        public override Dictionary<Guid, string> Lists
        {
            get
            {
                if (_lists != null)
                    return _lists;

                _lists = new Dictionary<Guid, string>();

                if (!_zipFile.ContainsEntry(WorkflowLists))
                    return _lists;
                ZipEntry listsEntry = _zipFile[WorkflowLists];

                using (var zipStream = listsEntry.OpenReader())
                {
                    SoapFormatter sf = new SoapFormatter { Binder = new WorkflowPackageBinder() };
                    SerializedListInfo[] lists = (SerializedListInfo[])sf.Deserialize(zipStream);

                    foreach (SerializedListInfo list in lists)
                    {
                        // Dictionary.Add throws ArgumentException on a repeated key, so two stored
                        // records with the same list id make this read fail.
                        _lists.Add(list.id, list.name);
                    }
                }

                return _lists;
            }
        }

        /// <summary>
        /// Opened by Init and read by every property and by GetFiles.
        /// </summary>
        private ZipFile _zipFile;

        /// <summary>
        /// The stream is handed to Init, which reads the archive and its details entry at once.
        /// </summary>
        public WorkflowPackageZip(Stream inputStream)
        {
            this.Init(inputStream);
        }

        public WorkflowPackageZip(string zipFilePath)
        {
            // The file is opened read-only and shares read access with other readers.
            var stream = new FileStream(zipFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            this.Init(stream);
        }

        /// <summary>
        /// Yields entries lazily in archive order, skipping every metadata entry, so only workflow
        /// files reach the caller.
        /// </summary>
        public override IEnumerable<WorkflowPackageFile> GetFiles()
        {
            foreach (ZipEntry entry in _zipFile)
            {
                if (entry.FileName != WorkflowDetailsFileName && entry.FileName != WorkflowContentTypeFileName
                    && entry.FileName != WorkflowAssociationColumns && entry.FileName != WorkflowApprovalContentTypesFileName
                    && entry.FileName != WorkflowFields && entry.FileName != WorkflowLists && entry.FileName != WorkflowApprovalContentTypesFileName)
                {
                    yield return new WorkflowPackageFileZip(entry);
                }
            }
        }

        /// <summary>
        /// Details are read eagerly, so construction fails if the archive cannot be read or its
        /// details entry cannot be deserialized into WorkflowDetails.
        /// </summary>
        private void Init(Stream inputStream)
        {
            this._zipFile = ZipFile.Read(inputStream);

            var details = this._zipFile[WorkflowDetailsFileName];

            using (CrcCalculatorStream zipStream = details.OpenReader())
            {
                SoapFormatter sf = new SoapFormatter { Binder = new WorkflowPackageBinder() };
                Details = (WorkflowDetails)sf.Deserialize(zipStream);
            }
        }

        /// <summary>
        /// Gets the source of the workflow package. This could be the path to
        /// a .harewf.zip file, the path to a .harewf.xml file, the URL to a
        /// SharePoint site, or some other identifier.
        /// </summary>
        public override string Source
        {
            get
            {
                // The name ZipFile reports for the archive.
                return _zipFile.Name;
            }
        }
    
        /// <summary>
        /// Cached after the entry is first deserialized; later enumerations replay this array
        /// without reading the archive.
        /// </summary>
        private WorkflowContentType[] _approvalContentTypes;
        public override IEnumerable<WorkflowContentType> ApprovalContentTypes
        {
            get
            {
                if (_approvalContentTypes != null)
                {
                    foreach (WorkflowContentType ctype in _approvalContentTypes)
                    {
                        yield return ctype;
                    }
                    yield break;
                }

                if (!_zipFile.ContainsEntry(WorkflowApprovalContentTypesFileName))
                    yield break;

                ZipEntry ctEntry = _zipFile[WorkflowApprovalContentTypesFileName];

                using (var zipStream = ctEntry.OpenReader())
                {
                    SoapFormatter sf = new SoapFormatter { Binder = new WorkflowPackageBinder() };
                    // The array is cached before anything is yielded, so a caller that stops after
                    // the first item still leaves the full cache in place.
                    _approvalContentTypes = (WorkflowContentType[])sf.Deserialize(zipStream);

                    foreach (WorkflowContentType ctype in _approvalContentTypes)
                    {
                        yield return ctype;
                    }
                }
            }
        }
    }

    /// <summary>
    /// A stored list record; equality and hash depend on the id alone, so two records with the same
    /// id and different names compare equal.
    /// </summary>
    [Serializable]
    internal class SerializedListInfo : IEquatable<SerializedListInfo>
    {
        public Guid id;
        public string name;

        public override bool Equals(object obj)
        {
            if (obj is SerializedListInfo) return Equals((SerializedListInfo)obj);
            throw new InvalidOperationException();
        }

        public bool Equals(SerializedListInfo other)
        {
            return id == other.id;
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }
    }

    [Serializable]
    internal class SerializedFieldInfo : IEquatable<SerializedFieldInfo>
    {
        public string internalName;
        public Guid parentListId;
        public string title;

        public override bool Equals(object obj)
        {
            if (obj is SerializedFieldInfo) return Equals((SerializedFieldInfo)obj);
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Equal when the parent list ids match and the internal names match ignoring case, so
        /// "Title" equals "TITLE"; a null internal name equals only another null, and the title is
        /// ignored.
        /// </summary>
        public bool Equals(SerializedFieldInfo other)
        {
            if (!parentListId.Equals(other.parentListId)) return false;
            if (internalName == null) return (internalName == other.internalName);
            return internalName.Equals(other.internalName, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            // Kept in step with Equals: the case-insensitive string hash gives "Title" and "TITLE"
            // the same value, and a null name adds 0 to the list id's hash.
            return parentListId.GetHashCode() ^ (internalName != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(internalName) : 0);
        }
    }

    /// <summary>
    /// Binds the type names of a package's entries only to the types that a package holds (SoapFormatter would
    /// otherwise create any serializable type that an entry names).
    /// </summary>
    internal sealed class WorkflowPackageBinder : System.Runtime.Serialization.SerializationBinder
    {
        /// <summary>
        /// The only types an entry may name; each is also accepted as a single-dimension array.
        /// </summary>
        private static readonly Type[] PackageTypes =
        {
            typeof(WorkflowDetails), typeof(WorkflowContributor), typeof(WorkflowTemplateType), typeof(WorkflowContentType),
            typeof(WorkflowContentTypeField), typeof(WorkflowContentTypeFieldLink), typeof(SerializedListInfo),
            typeof(SerializedFieldInfo), typeof(Guid), typeof(DateTime), typeof(string)
        };

        /// <summary>
        /// Only the type name is checked and the assembly name is ignored; "System.Guid[]", for
        /// example, matches the second test for Guid and resolves to a Guid array, and any name not
        /// in the list throws, which stops the deserialization.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            foreach (Type type in PackageTypes)
            {
                if (typeName == type.FullName)
                    return type;
                if (typeName == type.FullName + "[]")
                    return type.MakeArrayType();
            }

            throw new System.Runtime.Serialization.SerializationException("A workflow package may not hold the type " + typeName + ".");
        }
    }
}
