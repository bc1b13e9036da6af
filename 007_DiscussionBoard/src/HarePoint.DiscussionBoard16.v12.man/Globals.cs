/*
 * Shared constants and localization helpers. Three GetLocalizedString overloads all end in one
 * that reads the global resource file for the current UI culture when language is 0, or asks
 * SharePoint for a specific locale ID otherwise. The format and enum-description helpers build on
 * that lookup. The static fields hold the feature IDs checked elsewhere, the folder used to build
 * layout URLs, and naming constants.
 */
using System;
using System.Globalization;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Web;
using System.Reflection;
using System.ComponentModel;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Utilities;

namespace HarePoint.DiscussionBoard
{
    static class Globals
    {
// General
        private const string resourceName = "HarePointDiscussionBoard";

        public static string GetLocalizedString(string source)
        {
            return GetLocalizedString(source, 0);
        }

        public static string GetLocalizedString(string source, uint language)
        {
            return GetLocalizedString(resourceName, source, language);
        }

        /// <summary>
        /// Any nonzero language is treated as a locale ID, such as 1033, and the key is resolved as
        /// the expression "$Resources:key" against resName.
        /// </summary>
        public static string GetLocalizedString(string resName, string source, uint language)
        {
            if (language == 0)
                return (string)System.Web.HttpContext.GetGlobalResourceObject(resName, source);
            return
                SPUtility.GetLocalizedString(
                    string.Format(CultureInfo.InvariantCulture, "$Resources:{0}", source),
                    resName, language);
        }

        /// <summary>
        /// If the lookup yields null, string.Format throws ArgumentNullException.
        /// </summary>
        public static string GetLocalizedStringFormat(string source, uint language, params object[] args)
        {
            return string.Format(GetLocalizedString(source, language), args);
        }

        /// <summary>
        /// The member's Description attribute text is used as a resource key, not as display text.
        /// </summary>
        public static string GetLocalizedDescription(this Enum value, uint language)
        {
            Type type = value.GetType();
            string name = Enum.GetName(type, value);
            if (name != null)
            {
                FieldInfo field = type.GetField(name);
                if (field != null)
                {
                    DescriptionAttribute attr =
                           Attribute.GetCustomAttribute(field,
                             typeof(DescriptionAttribute)) as DescriptionAttribute;

                    if (attr != null)
                    {
                        return GetLocalizedString(attr.Description, language);
                    }
                }
            }
            // Reached for members without a Description attribute, and for undefined values whose
            // name is null, so a cast value of 99 returns "99".
            return value.ToString();
        }

        /// <summary>
        /// Identifier of the activation feature
        /// </summary>
        public static readonly string ActivationFeatureId = new Guid("ee039948-c512-4433-a0f7-b9d468733e02").ToString();

        /// <summary>
        /// Identifier of the web-scoped feature
        /// </summary>
        public static readonly Guid WebFeatureId = new Guid("49d1d24f-e387-44e4-974b-4647e3da6c64");

        /// <summary>
        /// HP_DB_Tree prefixes this path with the web URL and a slash, so it carries no leading
        /// slash.
        /// </summary>
        public static readonly string WebRelativeProjectFolderUrl = "_layouts/MeldaTo";
        /// <summary>
        /// Site-relative project folder
        /// </summary>
        public static readonly string WebRelativeProjectSPFolderUrl = "MeldaTo";

/// <summary>
/// The solution name
/// </summary>
        public static readonly string SolutionName = "HarePoint.DiscussionBoard";
/// <summary>
/// The project title
/// </summary>
        public static readonly string ProjectTitle = "HarePoint Discussion Board";
/// <summary>
/// Project version
/// </summary>
        public static readonly Version Version = new Version(1, 2, 2809, 5);
    }
}
