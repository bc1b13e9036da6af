/*
 * Holds shared helpers for the self-service feature. They join URLs, create the log writer,
 * register the feature's script and stylesheet on a page, and look up resource strings. They also
 * build the default tab layout for editing Active Directory user properties. DefaultTabs takes the
 * common Active Directory property set from PropertyFactory and groups chosen attributes into four
 * tabs, with titles from GetLocalizedString. A language of 0 throughout means the resources of the
 * current HTTP context rather than a specific SharePoint language ID.
 */
using System;
using System.Globalization;
using System.Web;
using System.Linq;
using HarePoint.Diagnostics;
using HarePoint.Extensions;
using Microsoft.SharePoint.Utilities;
using HarePoint.SelfService.PropertyFactories;
using HarePoint.SelfService.PropertyStorages;

namespace HarePoint.SelfService
{
  internal static class Globals
  {

    /// <summary>
    /// Trims slashes from both ends of each part and joins the parts with single slashes, with no
    /// leading slash. For example, ("/_layouts/", "x/", "y.js") gives "_layouts/x/y.js". An empty
    /// part yields a double slash, and a null part throws.
    /// </summary>
    public static string CombineUrls(params string[] parts)
    {
      return string.Join("/", parts.Select(part => part.Trim('/')).ToArray());
    }

    public static LogOS CreateLogWriter()
    {
      return new LogOS("HarePoint Active Directory Self Service");
    }

    public static TabCollection DefaultTabs()
    {
      return DefaultTabs(0);
    }

    /// <summary>
    /// Each entry is looked up by its LDAP attribute name in the common Active Directory property
    /// set built for the same language. The order listed is the order of the properties inside each
    /// tab.
    /// </summary>
    public static TabCollection DefaultTabs(uint language)
    {
      PropertyCollection defaultProperties =
        PropertyFactory.GetCommonProperties(StorageType.ActiveDirectory, language);
      var result = new TabCollection() {
          new Tab(GetLocalizedString("TabNameGeneral", language), new PropertyCollection {
              defaultProperties.GetByPropertyName("givenName"),
              defaultProperties.GetByPropertyName("initials"),
              defaultProperties.GetByPropertyName("sn"),
              defaultProperties.GetByPropertyName("displayName"),
              defaultProperties.GetByPropertyName("description"),
              defaultProperties.GetByPropertyName("physicalDeliveryOfficeName"),
              defaultProperties.GetByPropertyName("telephoneNumber"),
              defaultProperties.GetByPropertyName("mail"),
              defaultProperties.GetByPropertyName("wWWHomePage"),
              defaultProperties.GetByPropertyName("thumbnailPhoto")                                                                                        }),
          new Tab(GetLocalizedString("TabNameAddress", language), new PropertyCollection {
              defaultProperties.GetByPropertyName("streetAddress"),
              defaultProperties.GetByPropertyName("postOfficeBox"),
              defaultProperties.GetByPropertyName("l"),
              defaultProperties.GetByPropertyName("st"),
              defaultProperties.GetByPropertyName("postalCode"),
              defaultProperties.GetByPropertyName("co")                                                                                                    }),
          new Tab(GetLocalizedString("TabNameTelephones", language), new PropertyCollection {
              defaultProperties.GetByPropertyName("homePhone"),
              defaultProperties.GetByPropertyName("pager"),
              defaultProperties.GetByPropertyName("mobile"),
              defaultProperties.GetByPropertyName("facsimileTelephoneNumber"),
              defaultProperties.GetByPropertyName("ipPhone"),
              defaultProperties.GetByPropertyName("info")                                                                                                  }),
          new Tab(GetLocalizedString("TabNameOrganization", language), new PropertyCollection {
              defaultProperties.GetByPropertyName("title"),
              defaultProperties.GetByPropertyName("department"),
              defaultProperties.GetByPropertyName("company"),
              defaultProperties.GetByPropertyName("manager")                                                                                               }),
      };
      return result;
    }

    /// <summary>
    /// Registers the include under the key "SODs.js". The script is served from the
    /// HarePointSelfService folder under _layouts.
    /// </summary>
    public static void EnsureCustomScripts(this System.Web.UI.ClientScriptManager csm)
    {
      csm.EnsureClientScriptIncludeIsRegistered("SODs.js", string.Format("/{0}/HarePointSelfService/SODs.js", "_layouts"));
    }

    public static void EnsureCustomStyles(this System.Web.UI.ClientScriptManager csm)
    {
      // The stylesheet is emitted as a raw link element through a script-block registration keyed
      // "SelfService.css".
      csm.EnsureClientScriptBlockIsRegistered("SelfService.css", string.Format("<link rel='stylesheet' type='text/css' href='/{0}/HarePointSelfService/SelfService.css' />", "_layouts"));
    }

    public static string GetLocalizedString(string source)
    {
      return GetLocalizedString(source, 0);
    }

    /// <summary>
    /// Language 0 reads the key from the HarePointSelfService global resource file through ASP.NET,
    /// using the current UI culture. Any other value builds a "$Resources:key" expression, such as
    /// "$Resources:TabNameGeneral". SharePoint then resolves that expression for the given language
    /// ID against the same resource file.
    /// </summary>
    public static string GetLocalizedString(string source, uint language)
    {
      if (language == 0)
        return (string)HttpContext.GetGlobalResourceObject("HarePointSelfService", source);
      return SPUtility.GetLocalizedString(string.Format(CultureInfo.InvariantCulture, "$Resources:{0}", source), "HarePointSelfService", language);
    }
  }
}
