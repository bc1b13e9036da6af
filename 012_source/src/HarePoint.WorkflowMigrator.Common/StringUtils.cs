using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace HarePoint.WorkflowMigrator.Common
{
    /// <summary>
    /// String helpers for names, paths and URLs (callable as methods or as string extensions).
    /// </summary>
    public static class StringUtils
    {
        /// <summary>The "true" value of SharePoint XML attributes.</summary>
        public static readonly string TrueString = "true";

        /// <summary>The "false" value of SharePoint XML attributes.</summary>
        public static readonly string FalseString = "false";

        private static readonly char[] PathSeparators = { '/', '\\' };

        /// <summary>
        /// Escapes the markup characters (&amp;, &lt;, &gt;, &quot;) of a name as SharePoint keeps them in its web service answers.
        /// </summary>
        public static string EscapeSharePointString(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// Turns the character references of a name given by SharePoint back into characters.
        /// </summary>
        public static string UnescapeSharePointString(this string value)
        {
            return string.IsNullOrEmpty(value) ? value : WebUtility.HtmlDecode(value);
        }

        /// <summary>
        /// Returns <paramref name="name"/> if it is not among <paramref name="existingNames"/>, else the name with the first
        /// free number appended: name + prefix + n + suffix (n = 1, 2, ...).
        /// </summary>
        public static string AppendNumericSuffix(this string name, ISet<string> existingNames, string prefix = "", string suffix = "")
        {
            if (existingNames == null || !existingNames.Contains(name))
            {
                return name;
            }

            for (int i = 1; ; i++)
            {
                var candidate = name + prefix + i + suffix;
                if (!existingNames.Contains(candidate))
                {
                    return candidate;
                }
            }
        }

        /// <summary>
        /// Joins two path parts with one separator between them.
        /// </summary>
        public static string CombinePath(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path1))
            {
                return path2;
            }

            if (string.IsNullOrEmpty(path2))
            {
                return path1;
            }

            return path1.TrimEnd(PathSeparators) + Path.DirectorySeparatorChar + path2.TrimStart(PathSeparators);
        }

        /// <summary>
        /// Gets the last segment of a URL or a path.
        /// </summary>
        public static string GetFileName(this string path)
        {
            if (path == null)
            {
                return null;
            }

            var index = path.LastIndexOfAny(PathSeparators);
            return index < 0 ? path : path.Substring(index + 1);
        }

        /// <summary>
        /// Gets a URL or a path without its last segment.
        /// </summary>
        public static string GetFolderName(this string path)
        {
            if (path == null)
            {
                return null;
            }

            var index = path.LastIndexOfAny(PathSeparators);
            return index < 0 ? string.Empty : path.Substring(0, index);
        }

        /// <summary>
        /// Removes the characters that cannot be part of a file name.
        /// </summary>
        public static string RemoveInvalidFilenameChars(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return fileName;
            }

            var invalid = Path.GetInvalidFileNameChars();
            var result = new StringBuilder(fileName.Length);
            foreach (var c in fileName)
            {
                if (!invalid.Contains(c))
                {
                    result.Append(c);
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Sets the DisplayName of a field schema to its internal Name, so that a field created from the schema
        /// gets the source's internal name (the title is set back afterwards).
        /// </summary>
        public static string RepaceTitleWithInternalName(string schemaXml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(schemaXml);
            var field = doc.DocumentElement;
            if (field == null || !field.HasAttribute("Name"))
            {
                return schemaXml;
            }

            field.SetAttribute("DisplayName", field.GetAttribute("Name"));
            return doc.OuterXml;
        }

        /// <summary>
        /// Compares two strings ignoring case.
        /// </summary>
        public static bool EqualsNoCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }
    }
}
