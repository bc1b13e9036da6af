/*
 * Writes a WorkflowPackage as a zip archive to a caller-supplied stream. Package files go in
 * first, and each .xoml among them is also parsed for the fields it references; those references
 * are later matched against the package's Lists and Fields lookups. Details, content type,
 * approval content types, association columns, lists and fields are each SOAP-serialized into
 * memory streams and added as named entries. Every stream given to the zip stays open until Save
 * has written the archive, and all are disposed in the finally block.
 */
using Ionic.Zip;
using HarePoint.WorkflowManagement.Workflows;
using System.IO;
using System.Xml;
using System.Runtime.Serialization.Formatters.Soap;
using System.Collections.Generic;
using System;
using System.Linq;

namespace HarePoint.WorkflowManagement.Legacy
{
    public static class WorkflowPackageExtension
    {
        /// <summary>
        /// Nothing reaches writeTo until zip.Save at the end; an exception before that leaves
        /// writeTo untouched, and the collected streams are still disposed.
        /// </summary>
        public static void SaveTo(this WorkflowPackage package, Stream writeTo)
        {
            // Entry streams are held here instead of being disposed at once, because the zip reads
            // them only when Save runs.
            var disposables = new List<IDisposable>();
            try
            {
                using (ZipFile zip = new ZipFile())
                {
                    var xomlFields = new List<XomlField>();

                    // want to make sure that the added package files are saved to the zip archive first
                    foreach (var packageFile in package.GetFiles())
                    {
                        var file = packageFile.GetReadStream();
                        // The same stream serves as the zip entry source and as the XML input
                        // below.
                        zip.AddEntry(packageFile.FileName, file);

                        // not sure how to read back information from the zip without modifying it, so parsing the xoml here  
                        if (packageFile.FileName.EndsWith(".xoml"))
                        {
                            try
                            {
                                var xomlDoc = new XmlDocument();
                                // A .xoml that fails to load or parse is skipped silently and
                                // contributes no fields.
                                xomlDoc.Load(file);
                                xomlFields.AddRange(new XomlFileParser(xomlDoc, XomlFileParser.FieldScanMode.All).GetFields());
                            }
                            catch { }
                            // Loading leaves the stream at its end; rewinding lets the zip read
                            // the whole file on Save, which requires a seekable stream.
                            file.Position = 0; // reset so the zip archive is correctly saved
                        }

                        disposables.Add(file);
                    }

                    SoapFormatter formatter = new SoapFormatter();
                    using (MemoryStream stream = new MemoryStream())
                    {
                        disposables.Add(stream);
                        // Serializing Details triggers its callbacks, so the timestamps are
                        // written as local time.
                        formatter.Serialize(stream, package.Details);
                        stream.Position = 0;
                        zip.AddEntry(WorkflowPackageZip.WorkflowDetailsFileName, stream);

                        // Each optional entry below is written only when its data is present, so
                        // readers must allow for it to be absent.
                        if (package.ContentType != null)
                        {
                            SoapFormatter contentTypeFormatter = new SoapFormatter();
                            MemoryStream contentTypeStream = new MemoryStream();
                            {
                                disposables.Add(contentTypeStream);
                                contentTypeFormatter.Serialize(contentTypeStream, package.ContentType);
                                contentTypeStream.Position = 0;
                                zip.AddEntry(WorkflowPackageZip.WorkflowContentTypeFileName, contentTypeStream);
                            }
                        }

                        if (package.ApprovalContentTypes != null)
                        {
                            SoapFormatter contentTypeFormatter = new SoapFormatter();
                            MemoryStream contentTypeStream = new MemoryStream();
                            {
                                disposables.Add(contentTypeStream);
                                contentTypeFormatter.Serialize(contentTypeStream, package.ApprovalContentTypes.ToArray());
                                contentTypeStream.Position = 0;
                                zip.AddEntry(WorkflowPackageZip.WorkflowApprovalContentTypesFileName, contentTypeStream);
                            }
                        }

                        // AssociationColumns must not be null here; an empty array simply skips
                        // the entry.
                        if(package.AssociationColumns.Length > 0)
                        {
                            SoapFormatter columnFormatter = new SoapFormatter();
                            MemoryStream columnStream = new MemoryStream();
                            {
                                disposables.Add(columnStream);
                                columnFormatter.Serialize(columnStream, package.AssociationColumns);
                                columnStream.Position = 0;
                                zip.AddEntry(WorkflowPackageZip.WorkflowAssociationColumns, columnStream);
                            }
                        }

                        // No need to export list info if no lists were discovered in the workflow package
                        if (package.Lists.Count > 0)
                        {
                            // Only lists that are both referenced by a parsed xoml field and found
                            // in package.Lists are written; if none match, an empty array is still
                            // written.
                            SoapFormatter listFormatter = new SoapFormatter();
                            MemoryStream listStream = new MemoryStream();
                            {
                                disposables.Add(listStream);
                                var listInfos = new List<SerializedListInfo>();

                                foreach (var listGuidOnly in xomlFields)
                                {
                                    if (package.Lists.ContainsKey(listGuidOnly.ParentListId))
                                    {
                                        var serializedListInfo = new SerializedListInfo
                                        {
                                            id = listGuidOnly.ParentListId,
                                            name = package.Lists[listGuidOnly.ParentListId]
                                        };

                                        // Duplicates are filtered by SerializedListInfo equality,
                                        // since many fields can share one parent list.
                                        if (!listInfos.Contains(serializedListInfo))
                                        {
                                            listInfos.Add(serializedListInfo);
                                        }
                                            
                                    }
                                }
                                listFormatter.Serialize(listStream, listInfos.ToArray());
                                listStream.Position = 0;
                                zip.AddEntry(WorkflowPackageZip.WorkflowLists, listStream);
                            }
                        }
                        // No need to export field info if no fields were discovered in the workflow package
                        if (package.Fields.Count > 0)
                        {
                            SoapFormatter fieldFormatter = new SoapFormatter();
                            MemoryStream fieldStream = new MemoryStream();
                            {
                                disposables.Add(fieldStream);
                                var fieldInfos = new List<SerializedFieldInfo>();

                                foreach (var fieldInfo in xomlFields)
                                {
                                    // Fields with no parent list are looked up under the
                                    // workflow's associated list; for example, a field with
                                    // Guid.Empty in a workflow associated with list A is checked
                                    // as (name, A), while the record keeps Guid.Empty as its
                                    // parentListId.
                                    var listGuid = fieldInfo.ParentListId != Guid.Empty ? fieldInfo.ParentListId : package.Details.AssociatedListId;
                                    if (package.Fields.ContainsKey(fieldInfo.InternalName, listGuid))
                                    {
                                        var serializedFieldInfo = new SerializedFieldInfo
                                        {
                                            parentListId = fieldInfo.ParentListId,
                                            internalName = fieldInfo.InternalName,
                                            title = package.Fields.GetValue(fieldInfo.InternalName, fieldInfo.ParentListId)
                                        };
                                        if (!fieldInfos.Contains(serializedFieldInfo))
                                        {
                                            fieldInfos.Add(serializedFieldInfo);
                                        }
                                    }
                                }
                                fieldFormatter.Serialize(fieldStream, fieldInfos.ToArray());
                                fieldStream.Position = 0;
                                zip.AddEntry(WorkflowPackageZip.WorkflowFields, fieldStream);
                            }
                        }

                        // The zip reads all entry streams now, which is why none of them can be
                        // disposed before this call.
                        zip.Save(writeTo);
                    }
                }
            }
            finally
            {
                // Runs after the zip has been disposed, freeing the package read streams and every
                // memory stream, whether saving succeeded or failed.
                foreach (var disposeable in disposables)
                    disposeable.Dispose();
            }
        }
    }
}
