/*
 * Keeps the monitor's fixed settings (time zone, licensing data, notification recipients, and
 * per-minute, hourly and daily limits) as named string entries, serialized together as one XML
 * string in the Central Administration web application's property bag. NewProperty loads that XML.
 * When the XML is absent or unreadable, it falls back to an empty collection. It then adds
 * defaults for any missing entry, or for all entries when forced. The typed properties convert
 * each entry's string to and from its type. UpdateProperty writes the whole collection back under
 * elevated privileges, replacing the stored value, and RemoveProperties deletes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using HarePoint.WorkflowMonitor.LicensingWFM;


namespace HarePoint.WorkflowMonitor
{
    #region PropertyCollectionConst class
    /// <summary>
    /// Saved constant properties of the monitor
    /// </summary>
    [Serializable]
    public class PropertyCollectionConst : PropertyCollectionMain
    {
        #region For serialize and deserialize

        /// <summary>
        /// Serialize class
        /// </summary>
        /// <returns>XML version of this objekt</returns>
        public string Serialize()
        {
            // The XML is built in memory in a StringBuilder and returned as text that Deserialize
            // can read back.
            XmlSerializer xs = new XmlSerializer(typeof(PropertyCollectionConst));
            StringBuilder sb = new StringBuilder();
            XmlWriter xw = XmlWriter.Create(sb);
            xs.Serialize(xw, this);
            return sb.ToString();
        }

        /// <summary>
        /// Deserialize XML
        /// </summary>
        /// <param name="propertiesXML">XML to desirialize</param>
        public void Deserialize(string propertiesXML)
        {
            XmlSerializer xs = new XmlSerializer(typeof(PropertyCollectionConst));
            XmlReader xr = XmlReader.Create(new StringReader(propertiesXML));
            // Only the parsed object's list is kept, so this instance's entries are replaced
            // outright, not merged.
            list = (xs.Deserialize(xr) as PropertyCollectionConst).list;
        }
        #endregion

        #region Work with save properties

        /// <summary>
        /// Get save properties
        /// </summary>
        public PropertyCollectionConst GetSaveProperty()
        {
            PropertyCollectionConst result = new PropertyCollectionConst();
            if (SPAdministrationWebApplication.Local.Properties.ContainsKey(PARAM_NAME))
            {
                string prop = SPAdministrationWebApplication.Local.Properties[PARAM_NAME] as string;
                try
                {
                    result.Deserialize(prop);
                }
                catch { result = new PropertyCollectionConst(); }
                if (result == null) result = new PropertyCollectionConst();
            }
            // The returned collection comes from NewProperty(false), which reads the stored XML
            // again and fills in missing defaults.
            result = NewProperty(false);
            return result;
        }

        /// <summary>
        /// Generates class with new properies
        /// </summary>
        public PropertyCollectionConst NewProperty(bool force)
        {
            // With force set, the stored XML is never read, so every default below goes into a
            // fresh, empty collection.
            PropertyCollectionConst result = new PropertyCollectionConst();
            if (!force && SPAdministrationWebApplication.Local.Properties.ContainsKey(PARAM_NAME))
            {
                string prop = SPAdministrationWebApplication.Local.Properties[PARAM_NAME] as string;
                // Malformed stored XML yields an empty collection instead of an exception, so
                // defaults are then added for everything.
                try
                {
                    result.Deserialize(prop);
                }
                catch { result = new PropertyCollectionConst(); }
                if (result == null) result = new PropertyCollectionConst();
            }
            ushort tzIndex;
            // The default time zone is taken from the root web of the first site collection of
            // Central Administration. The using block disposes that SPSite.
            using (SPSite site = SPAdministrationWebApplication.Local.Sites[0])
            {
                tzIndex = site.RootWeb.RegionalSettings.TimeZone.ID;
            }
            // Each default is added only when its entry is missing or force is set, so stored
            // values survive. For example, XML holding only Licensing and TimeZone gains all three
            // limits at 5000 and NotificationMails as "empty".
            if (force || result[PARAM_LICENSING] == null)
            {
                result.Add(new Property(PARAM_LICENSING,
                    SaveLicensingInfo(new LicenseInfo())));
            }
            
            if (force || !result.Exist(PARAM_NAMETIMEZONE))
            {
                result.Add(new Property(PARAM_NAMETIMEZONE,tzIndex.ToString()));
            }
            if (force || result[PARAM_NAMELIMITMINUTLY] == null)
            {
                result.Add(new Property(PARAM_NAMELIMITMINUTLY, "5000"));
            }
            if (force || result[PARAM_NAMELIMITHOURLY] == null)
            {
                result.Add(new Property(PARAM_NAMELIMITHOURLY, "5000"));
            }
            if (force || result[PARAM_NAMELIMITDAYLY] == null)
            {
                result.Add(new Property(PARAM_NAMELIMITDAYLY, "5000"));
            }
            if (force || result[PARAM_NAMENOTIFICATIONMAILS] == null)
            {
                // "empty" is the marker that the NotificationMails getter turns into an empty
                // list.
                result.Add(new Property(PARAM_NAMENOTIFICATIONMAILS, "empty"));
            }

            

            return result;
        }

        /// <summary>
        /// Update propereties string
        /// </summary>
        public void UpdateProperty()
        {
            // Any existing entry is removed before Add, because adding a key that is already in
            // the property bag's Hashtable throws. Update then persists the new XML.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                if (SPAdministrationWebApplication.Local.Properties.ContainsKey(PARAM_NAME))
                {
                    SPAdministrationWebApplication.Local.Properties[PARAM_NAME] = null;
                    SPAdministrationWebApplication.Local.Properties.Remove(PARAM_NAME);
                }

                SPAdministrationWebApplication.Local.Properties.Add(PARAM_NAME, this.Serialize());
                SPAdministrationWebApplication.Local.Update();
            });
        }

        /// <summary>
        /// Remove properties string
        /// </summary>
        public static void RemoveProperties()
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // Update runs only when an entry was actually removed.
                if (SPAdministrationWebApplication.Local.Properties.ContainsKey(PARAM_NAME))
                {
                    SPAdministrationWebApplication.Local.Properties[PARAM_NAME] = null;
                    SPAdministrationWebApplication.Local.Properties.Remove(PARAM_NAME);
                    SPAdministrationWebApplication.Local.Update();
                }
            });
        }
        #endregion

        #region constants
        /// <summary>
        /// property name
        /// </summary>
        const string PARAM_NAME = "HarePointWFMonitorPropertiesConst";
        /// <summary>
        /// These are the names of entries inside the collection. They are distinct from PARAM_NAME,
        /// the property-bag key under which the whole XML is stored.
        /// </summary>
        const string PARAM_NAMETIMEZONE = "TimeZone";
        const string PARAM_LICENSING = "Licensing";
        const string PARAM_NAMENOTIFICATIONMAILS = "NotificationMails";
        const string PARAM_NAMELIMITMINUTLY = "LimitMinutly";
        const string PARAM_NAMELIMITHOURLY = "LimitHourly";
        const string PARAM_NAMELIMITDAYLY = "LimitDayly";
        #endregion

        #region Properties
        /// <summary>
        /// TimeZone describe
        /// </summary>
        public SPTimeZone TimeZone
        {
            get
            {
                // Relies on the TimeZone entry being present, as NewProperty adds it when missing.
                // The value is the string form of SaveTimeZone's result.
                return RestoreTimeZone(this[PARAM_NAMETIMEZONE].Value);
            }
            set
            {
                this[PARAM_NAMETIMEZONE].Value = SaveTimeZone(value).ToString();
            }
        }

        /// <summary>
        /// Notification mail addresses
        /// </summary>
        [XmlIgnore]
        public List<string> NotificationMails
        {
            get
            {
                // "(Sobaka)" stands in for "@" in storage. The value is split on commas, and any
                // "empty" marker is dropped, so a stored "empty" yields an empty list.
                string[] parsedString = this[PARAM_NAMENOTIFICATIONMAILS].Value.Replace("(Sobaka)", "@").Split(',');
                return parsedString.Where(s => s != "empty").ToList<string>();
            }
            set
            {
                // Items are joined with commas, trailing commas are trimmed, and "@" is encoded.
                // For example, ["x", ""] aggregates to "x,," and is stored as "x". A list with no
                // non-empty item is stored as "empty".
                this[PARAM_NAMENOTIFICATIONMAILS].Value = value.Any(s => !string.IsNullOrEmpty(s)) ? 
                    value.Aggregate(string.Empty, (result, id) => result = result + id.ToString() + ',').
                    TrimEnd(',').Replace("@", "(Sobaka)")
                    : "empty";
            }
        }

        public int LimitMinutly
        {
            get
            {
                // The stored text must be an integer, or int.Parse throws a FormatException.
                // NewProperty's default is "5000".
                return int.Parse(this[PARAM_NAMELIMITMINUTLY].Value.ToString());
            }
            set
            {
                this[PARAM_NAMELIMITMINUTLY].Value = value.ToString();
            }
        }

        public int LimitHourly
        {
            get
            {
                return int.Parse(this[PARAM_NAMELIMITHOURLY].Value.ToString());
            }
            set
            {
                this[PARAM_NAMELIMITHOURLY].Value = value.ToString();
            }
        }

        public int LimitDayly
        {
            get
            {
                return int.Parse(this[PARAM_NAMELIMITDAYLY].Value.ToString());
            }
            set
            {
                this[PARAM_NAMELIMITDAYLY].Value = value.ToString();
            }
        }
        #endregion

        #region Properties methods
        /// <summary>
        /// Licensing Item describe
        /// </summary>
        public LicenseInfo Licensing
        {
            get
            {
                // The entry holds the string produced by SaveLicensingInfo, which
                // RestoreLicensingInfo turns back into a LicenseInfo.
                return RestoreLicensingInfo(this[PARAM_LICENSING].Value.ToString());
            }
            set
            {
                this[PARAM_LICENSING].Value = SaveLicensingInfo(value);
            }
        }
        #endregion
    }
    #endregion

}
