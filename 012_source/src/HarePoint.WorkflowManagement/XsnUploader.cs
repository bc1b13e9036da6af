using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using HarePoint.WorkflowManagement.Base;
using HarePoint.WorkflowManagement.ContentTypes;
using HarePoint.WorkflowManagement.Lists;
using HarePoint.WorkflowMigrator.Common;
using Microsoft.Deployment.Compression.Cab;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Uploads InfoPath form templates (*.xsn, cabinet archives) with their manifest (manifest.xsf) pointed at
    /// their new location, and InfoPath form data files pointed at their new template.
    /// </summary>
    public static class XsnUploader
    {
        private const string ManifestFileName = "manifest.xsf";

        private static readonly KeyValuePair<string, string>[] ManifestNamespaces =
        {
            new KeyValuePair<string, string>("xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition"),
            new KeyValuePair<string, string>("xsf2", "http://schemas.microsoft.com/office/infopath/2006/solutionDefinition/extensions"),
            new KeyValuePair<string, string>("xsf3", "http://schemas.microsoft.com/office/infopath/2009/solutionDefinition/extensions")
        };

        /// <summary>
        /// Returns the form template with its manifest's publish URL and base URL set to the new location
        /// (<paramref name="baseUrl"/>: the folder, <paramref name="publishUrl"/>: the template; by default the
        /// template's file name in that folder), after the caller's changes (<paramref name="patchData"/>).
        /// </summary>
        public static Stream PrepareForUpload(UploadOptions options, FileItem file, string baseUrl, string publishUrl,
            Action<XmlDocument, XmlNamespaceManager> patchData)
        {
            var absoluteBaseUrl = GetAbsoluteUrl(options, baseUrl).TrimEnd('/') + "/";
            var absolutePublishUrl = publishUrl != null
                ? GetAbsoluteUrl(options, publishUrl)
                : absoluteBaseUrl + file.FileName;

            // Unpacked into a temporary folder (under numbered names) and packed back from it.
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            try
            {
                List<string> fileNames;
                var unpackedNames = new List<string>();
                using (var template = new MemoryStream())
                using (var engine = new CabEngine())
                {
                    using (var input = file.GetContentReadStream())
                    {
                        input.CopyTo(template);
                    }
                    fileNames = new List<string>(engine.GetFiles(template));
                    foreach (var fileName in fileNames)
                    {
                        var unpackedName = unpackedNames.Count.ToString();
                        using (var unpacked = File.Create(Path.Combine(folder, unpackedName)))
                        using (var content = engine.Unpack(template, fileName))
                        {
                            content.CopyTo(unpacked);
                        }
                        unpackedNames.Add(unpackedName);
                    }
                }

                var index = fileNames.FindIndex(f => f.Equals(ManifestFileName, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    throw new InvalidDataException("The form template has no " + ManifestFileName + ": " + file.FileName);
                }

                var manifestPath = Path.Combine(folder, unpackedNames[index]);
                var manifest = new XmlDocument { PreserveWhitespace = true };
                manifest.Load(manifestPath);

                var nsmgr = new XmlNamespaceManager(manifest.NameTable);
                foreach (var ns in ManifestNamespaces)
                {
                    nsmgr.AddNamespace(ns.Key, ns.Value);
                }

                var documentClass = manifest.SelectSingleNode("/xsf:xDocumentClass", nsmgr) as XmlElement;
                if (documentClass != null && documentClass.HasAttribute("publishUrl"))
                {
                    documentClass.SetAttribute("publishUrl", absolutePublishUrl);
                }
                foreach (XmlElement baseUrlNode in manifest.SelectNodes("//xsf2:baseUrl", nsmgr))
                {
                    baseUrlNode.SetAttribute("relativeUrlBase", absoluteBaseUrl);
                }

                if (patchData != null)
                {
                    patchData(manifest, nsmgr);
                }

                manifest.Save(manifestPath);

                var packedPath = Path.Combine(folder, "packed.xsn");
                new CabInfo(packedPath).PackFiles(folder, unpackedNames, fileNames);

                options.WriteLogFull("Form template {0} has been prepared for {1}.", file.FileName, absolutePublishUrl);
                return new MemoryStream(File.ReadAllBytes(packedPath), false);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Uploads the form template to <paramref name="url"/> (server-relative), pointed at its new location.
        /// </summary>
        public static void Upload(UploadOptions options, FileItem file, string url, MetaInfoDictionary metaInfo,
            Action<XmlDocument, XmlNamespaceManager> patchData)
        {
            var folder = url.Substring(0, url.LastIndexOf('/') + 1);
            using (var stream = PrepareForUpload(options, file, folder, url, patchData))
            {
                AuthorDll.PutDocument(options.TargetSiteContext, url, stream, stream.Length, true, null, metaInfo);
            }
        }

        /// <summary>
        /// Uploads an InfoPath form (XML data) to <paramref name="url"/>, its mso-infoPathSolution instruction
        /// pointed at the form template of the target list content type.
        /// </summary>
        public static void UploadFormData(ListItemUploadOptions options, ListItemUploadVariables vars, FileItem file,
            ContentTypeItem contentType, string url)
        {
            var form = new XmlDocument { PreserveWhitespace = true };
            using (var input = file.GetContentReadStream())
            {
                form.Load(input);
            }

            var template = contentType.DocumentTemplateUrl;
            if (string.IsNullOrEmpty(template) && !string.IsNullOrEmpty(contentType.DocumentTemplate))
            {
                template = contentType.DocumentTemplate.Contains("/")
                    ? contentType.DocumentTemplate
                    : vars.TargetList.RootFolder.ServerRelativeUrl.TrimEnd('/') + "/Forms/" + contentType.DocumentTemplate;
            }

            var solution = form.ChildNodes.OfType<XmlProcessingInstruction>().FirstOrDefault(p => p.Name == "mso-infoPathSolution");
            if (solution != null && !string.IsNullOrEmpty(template))
            {
                solution.Data = SetPseudoAttribute(solution.Data, "href", GetAbsoluteUrl(options, template));
            }

            var metaInfo = new MetaInfoDictionary();
            if (file.TimeCreated != DateTime.MinValue)
            {
                metaInfo.Add(MetaInfoProperty.TimeCreated, MetaInfoProperty.FromDateTime(file.TimeCreated));
            }
            if (file.TimeLastModified != DateTime.MinValue)
            {
                metaInfo.Add(MetaInfoProperty.TimeLastModified, MetaInfoProperty.FromDateTime(file.TimeLastModified));
            }

            using (var stream = new MemoryStream())
            {
                form.Save(stream);
                stream.Position = 0;
                AuthorDll.PutDocument(options.TargetSiteContext, url, stream, stream.Length, true, null, metaInfo);
            }
        }

        /// <summary>
        /// Sets name="value" in the data of a processing instruction.
        /// </summary>
        private static string SetPseudoAttribute(string data, string name, string value)
        {
            var pattern = new System.Text.RegularExpressions.Regex("\\b" + name + "=\"[^\"]*\"");
            var replacement = name + "=\"" + value.Replace("\"", "&quot;") + "\"";
            return pattern.IsMatch(data)
                ? pattern.Replace(data, replacement.Replace("$", "$$"), 1)
                : data + " " + replacement;
        }

        private static string GetAbsoluteUrl(UploadOptions options, string url)
        {
            if (url.StartsWith(Uri.UriSchemeHttp + ":", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith(Uri.UriSchemeHttps + ":", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }
            return new Uri(new Uri(options.TargetSiteContext.Url), url).ToString();
        }
    }
}
