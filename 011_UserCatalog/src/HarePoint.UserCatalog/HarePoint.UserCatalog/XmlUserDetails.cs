/*
 * Keeps per-user properties in an in-memory XML tree shaped Users/User(SID,
 * WebID)/Properties/Property(Name, Value). The tree is either parsed from a string or started
 * empty, and GetXmlData turns it back into a string. AddUpdateProperty creates a User element on
 * first use through CreateBasicUser, then overwrites or appends a Property by name. The search and
 * lookup methods read the same tree and consider only users whose WebID equals the requested one
 * or the literal "None". Every User element must carry SID and WebID attributes, because the
 * filters read them without null checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Linq;
using System.Text;

namespace HarePoint.UserCatalog
{
  internal class XmlUserDetails
  {
    private string xmldata = "";
    private XDocument document = new XDocument();

    /// <summary>
    /// A null or empty string builds a new empty root; any other text goes to XDocument.Parse,
    /// which throws on malformed XML.
    /// </summary>
    public XmlUserDetails(string XmlData)
    {
      this.xmldata = XmlData;
      if (string.IsNullOrEmpty(this.xmldata))
        this.CreateXmlFoundation();
      else
        this.document = XDocument.Parse(XmlData);
    }

    private void CreateXmlFoundation()
    {
      // Declares version 1.0 and UTF-8 with an empty standalone value, then adds the single Users
      // root that CreateBasicUser later looks up.
      this.document.Declaration = new XDeclaration("1.0", "UTF-8", string.Empty);
      this.document.Add((object) new XElement((XName) "Users"));
    }

    /// <summary>
    /// Makes sure a User element exists for the SID/WebID pair and creates one only when no match
    /// is found.
    /// </summary>
    private void AddUser(string SID, string WebID)
    {
      IEnumerable<XElement> source = this.document.Descendants((XName) "User").Where<XElement>((Func<XElement, bool>) (useritem => useritem.Attribute((XName) "SID").Value == SID && useritem.Attribute((XName) "WebID").Value == WebID));
      if (source.Count<XElement>() > 0)
        source.First<XElement>();
      else
        this.CreateBasicUser(SID, WebID);
    }

    public void AddUpdateProperty(
      string SID,
      string WebID,
      string PropertyName,
      string propertyValue)
    {
      // SID and WebID are compared exactly and case-sensitively; if several User elements match,
      // the first in document order is updated.
      IEnumerable<XElement> source1 = this.document.Descendants((XName) "User").Where<XElement>((Func<XElement, bool>) (useritem => useritem.Attribute((XName) "SID").Value == SID && useritem.Attribute((XName) "WebID").Value == WebID));
      XElement basicUser = source1.Count<XElement>() <= 0 ? this.CreateBasicUser(SID, WebID) : source1.First<XElement>();
      // Properties is created with every new user; a parsed User without it makes First throw.
      XElement xelement1 = basicUser.Descendants((XName) "Properties").First<XElement>();
      // Property names match case-sensitively here, so "Title" and "title" end up as two separate
      // Property elements.
      IEnumerable<XElement> source2 = xelement1.Descendants((XName) "Property").Where<XElement>((Func<XElement, bool>) (userproperty => userproperty.Attribute((XName) "Name").Value == PropertyName));
      if (source2.Count<XElement>() > 0)
      {
        XElement xelement2 = source2.First<XElement>();
        this.SetPropertyAttr(xelement2, PropertyName, propertyValue);
      }
      else
      {
        XElement xelement2 = new XElement((XName) "Property");
        this.SetPropertyAttr(xelement2, PropertyName, propertyValue);
        xelement1.Add((object) xelement2);
      }
    }

    /// <summary>
    /// SearchFields is checked against lowercased property names, so it only matches when callers
    /// pass lowercase field names.
    /// </summary>
    public List<string> SearchSIDByFieldListAndOR(
      string QueryStr,
      List<string> SearchFields,
      string WebID,
      bool AndOrORMode,
      SearchType UserCatalogSearchType)
    {
      List<string> stringList = new List<string>();
      IEnumerable<string> data = null;
      if (string.IsNullOrEmpty(QueryStr))
      {
        // With an empty query, each in-scope user yields its SID once per Property it has, so
        // users without properties are left out; Distinct below removes the repeats.
        data = from elem in this.document.Descendants((XName) "User")
               where elem.Attribute((XName) "WebID").Value == WebID || elem.Attribute((XName) "WebID").Value == "None"
               from cc in elem.Descendants((XName) "Property")
               select elem.Attribute((XName) "SID").Value;
      }
      else
      {
        // Values are compared ignoring case. For query "jo", StartsWith matches "John", EndsWith
        // matches "Mojo", and the contains test (IndexOf >= 0) matches "Major". Properties with no
        // Value attribute are skipped.
        switch (UserCatalogSearchType)
        {
          case SearchType.DispayNameStartWithValue:
            data = from elem in this.document.Descendants((XName) "User")
                   where elem.Attribute((XName) "WebID").Value == WebID || elem.Attribute((XName) "WebID").Value == "None"
                   from cc in elem.Descendants((XName) "Property")
                   where cc.Attribute((XName) "Value") != null && cc.Attribute((XName) "Value").Value.StartsWith(QueryStr, StringComparison.InvariantCultureIgnoreCase) && SearchFields.Contains(cc.Attribute((XName) "Name").Value.ToLowerInvariant())
                   select elem.Attribute((XName) "SID").Value;
            break;
          case SearchType.DispayNameEndWithValue:
            data = from elem in this.document.Descendants((XName) "User")
                   where elem.Attribute((XName) "WebID").Value == WebID || elem.Attribute((XName) "WebID").Value == "None"
                   from cc in elem.Descendants((XName) "Property")
                   where cc.Attribute((XName) "Value") != null && cc.Attribute((XName) "Value").Value.EndsWith(QueryStr, StringComparison.InvariantCultureIgnoreCase) && SearchFields.Contains(cc.Attribute((XName) "Name").Value.ToLowerInvariant())
                   select elem.Attribute((XName) "SID").Value;
            break;
          case SearchType.DisplayNameContainsValue:
            data = from elem in this.document.Descendants((XName) "User")
                   where elem.Attribute((XName) "WebID").Value == WebID || elem.Attribute((XName) "WebID").Value == "None"
                   from cc in elem.Descendants((XName) "Property")
                   where cc.Attribute((XName) "Value") != null && cc.Attribute((XName) "Value").Value.IndexOf(QueryStr, StringComparison.InvariantCultureIgnoreCase) >= 0 && SearchFields.Contains(cc.Attribute((XName) "Name").Value.ToLowerInvariant())
                   select elem.Attribute((XName) "SID").Value;
            break;
        }
      }
      // Distinct keeps the first occurrence of each SID, so order follows the document; no match
      // gives an empty list.
      if (data.Count<string>() > 0)
        stringList = data.Distinct<string>().ToList<string>();
      return stringList;
    }

    /// <summary>
    /// Finds the first in-scope user with any property value equal to DN, ignoring case, then
    /// returns that user's msRTCSIP-PrimaryUserAddress value. It returns "" when no user or no such
    /// property is found.
    /// </summary>
    public string GetSIPAddressFromDN(string DN, string WebID)
    {
      string str = "";
      IEnumerable<XElement> users = from elem in this.document.Descendants((XName) "User")
                                    where elem.Attribute((XName) "WebID").Value == WebID || elem.Attribute((XName) "WebID").Value == "None"
                                    from cc in elem.Descendants((XName) "Property")
                                    where cc.Attribute((XName) "Value") != null && cc.Attribute((XName) "Value").Value.ToLowerInvariant() == DN.ToLowerInvariant()
                                    select elem;
      if (users.Count<XElement>() > 0)
      {
        XElement xelement = users.First<XElement>();
        if (xelement != null)
        {
          IEnumerable<string> source = xelement.Descendants((XName) "Property").Where<XElement>((Func<XElement, bool>) (sipe => sipe.Attribute((XName) "Name").Value.ToLowerInvariant() == "msRTCSIP-PrimaryUserAddress".ToLowerInvariant())).Select<XElement, string>((Func<XElement, string>) (sipe => sipe.Attribute((XName) "Value").Value));
          if (source.Count<string>() > 0)
          {
            str = source.First<string>();
            // Only a leading "sip:" in any letter case is cut, so "SIP:user" becomes "user" while
            // "user;sip:" is left unchanged.
            if (str.IndexOf("sip:", StringComparison.InvariantCultureIgnoreCase) == 0)
              str = str.Remove(0, 4);
          }
        }
      }
      return str;
    }

    /// <summary>
    /// SetAttributeValue adds or replaces an attribute, and a null value removes it. That is why
    /// the searches test Value for null before reading it.
    /// </summary>
    private void SetPropertyAttr(XElement propertyelement, string PropertyName, string PropertyValue)
    {
      propertyelement.SetAttributeValue((XName) "Name", (object) PropertyName);
      propertyelement.SetAttributeValue((XName) "Value", (object) PropertyValue);
    }

    private XElement CreateBasicUser(string SID, string WebID)
    {
      // The new user goes under the root Users element and is returned so the caller can add
      // properties to its empty Properties child at once.
      XElement xelement1 = this.document.Element((XName) "Users");
      XElement xelement2 = new XElement((XName) "User");
      xelement2.SetAttributeValue((XName) "SID", (object) SID);
      xelement2.SetAttributeValue((XName) "WebID", (object) WebID);
      XElement content = new XElement((XName) "Properties");
      xelement2.Add((object) content);
      xelement1.Add((object) xelement2);
      return xelement2;
    }

    public void AddUserProperty(string UID, string PropertyName, string PropertyValue)
    {
    }

    /// <summary>
    /// Matches on SID alone, across all WebIDs.
    /// </summary>
    private bool IsSIDExists(string SID)
    {
      if (this.document.Descendants((XName) "User").Where<XElement>((Func<XElement, bool>) (useritem => useritem.Attribute((XName) "SID").Value == SID)).Count<XElement>() > 0)
        return true;
      return false;
    }

    /// <summary>
    /// The whole document is written through an XmlTextWriter into the StringBuilder; Close flushes
    /// the writer before the text is read.
    /// </summary>
    public string GetXmlData()
    {
      StringBuilder output = new StringBuilder();
      StringWriter w = new StringWriter(output);
      XmlTextWriter w1 = new XmlTextWriter((TextWriter) w);
      this.document.WriteTo((XmlWriter) w1);
      w1.Close();
      return output.ToString();
    }

    /// <summary>
    /// Returns true when at least one User element exists anywhere; the shape of the rest of the
    /// tree is not checked.
    /// </summary>
    public bool isValidXml()
    {
      if (this.document.Descendants((XName) "User").Count<XElement>() > 0)
        return true;
      return false;
    }
  }
}
