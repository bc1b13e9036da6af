/*
 * Keeps the monitor's general settings (filter data for the job, version, style name and a
 * job-disable flag) as name/value entries. It saves them as one XML string under a single key in
 * the property bag of the Central Administration web application. NewProperty reads and
 * deserializes that string unless forced, then fills each missing entry with a default, and
 * GetSaveProperty returns NewProperty(false). UpdateProperty replaces the stored string with this
 * instance's serialized form, and RemoveProperties deletes it; both run elevated and call Update
 * to persist. The typed properties convert between entry strings and bool or DataSet values.
 */
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Data;

namespace HarePoint.WorkflowMonitor
{
    #region PropertyCollection class
    /// <summary>
    /// Saved properties of the monitor
    /// </summary>
    [Serializable]
    public class PropertyCollection : PropertyCollectionMain
    {
        #region For serialize and deserialize

        /// <summary>
        /// Serialize class
        /// </summary>
        /// <returns>XML version of this objekt</returns>
        public string Serialize()
        {
            XmlSerializer xs = new XmlSerializer(typeof(PropertyCollection));
            StringBuilder sb = new StringBuilder();
            // The writer targets the StringBuilder, so the returned text is the XML document
            // produced for this instance.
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
            XmlSerializer xs = new XmlSerializer(typeof(PropertyCollection));
            XmlReader xr = XmlReader.Create(new StringReader(propertiesXML));
            // Only the deserialized list is copied into this instance. Malformed XML throws here,
            // and the callers in this class catch that and fall back to an empty collection.
            list = (xs.Deserialize(xr) as PropertyCollection).list;
        }
        #endregion


        #region Work with save properties
        /// <summary>
        /// Get save properties
        /// </summary>
        public PropertyCollection GetSaveProperty()
        {
            PropertyCollection result = new PropertyCollection();

            // The stored string is read only when the key is present in the Central Administration
            // property bag.
            if (SPAdministrationWebApplication.Local.Properties.ContainsKey(PARAM_NAME))
            {
                string prop = SPAdministrationWebApplication.Local.Properties[PARAM_NAME] as string;
                try
                {
                    result.Deserialize(prop);
                }
                catch { result = new PropertyCollection(); }
                if (result == null) result = new PropertyCollection();
            }
            // The returned collection comes from NewProperty(false), which does its own read and
            // deserialization and adds defaults for any missing entry.
            result = NewProperty(false);
            return result;
        }

        /// <summary>
        /// Generates class with new properies
        /// </summary>
        public PropertyCollection NewProperty(bool force)
        {
            PropertyCollection result = new PropertyCollection();
            // With force false, the stored XML seeds the result. With force true, the store is not
            // read and Add is called for every entry below with its default value.
            if (!force && SPAdministrationWebApplication.Local.Properties.ContainsKey(PARAM_NAME))
            {
                string prop = SPAdministrationWebApplication.Local.Properties[PARAM_NAME] as string;
                try
                {
                    result.Deserialize(prop);
                }
                catch { result = new PropertyCollection(); }
                if (result == null) result = new PropertyCollection();
            }
            if (force || result[PARAM_NAMEDATAJOB] == null)
            {
                // The filter-data default is built from FilterData.GetFilterData() and turned into
                // a string by SaveDataJob.
                result.Add(new Property(PARAM_NAMEDATAJOB,
                    SaveDataJob(FilterData.GetFilterData())));
            }
            if (force || result[PARAM_NAMEVERSION] == null)
            {
                result.Add(new Property(PARAM_NAMEVERSION, "0.0.0.0"));
            }
            if (force || result[PARAM_NAMESTYLE] == null)
            {
                result.Add(new Property(PARAM_NAMESTYLE, "Northern Lights"));
            }
            if (force || result[PARAM_NAME_JOB_DISABLE] == null)
            {
                // The job starts out disabled: the stored text is true.ToString(), that is "True",
                // which JobDisable reads back with bool.Parse.
                result.Add(new Property(PARAM_NAME_JOB_DISABLE, true.ToString()));
            }
            return result;
        }

        /// <summary>
        /// Update propereties string
        /// </summary>
        public void UpdateProperty()
        {
            // Runs elevated so the property bag change and Update are made under the application
            // pool identity rather than the current user.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                if (SPAdministrationWebApplication.Local.Properties.ContainsKey(PARAM_NAME))
                {
                    // The old entry is removed first because Add on the property bag's Hashtable
                    // throws on a duplicate key.
                    SPAdministrationWebApplication.Local.Properties[PARAM_NAME] = null;
                    SPAdministrationWebApplication.Local.Properties.Remove(PARAM_NAME);
                }

                SPAdministrationWebApplication.Local.Properties.Add(PARAM_NAME, this.Serialize());
                // Update persists the changed property bag to the configuration store.
                SPAdministrationWebApplication.Local.Update();
            });
        }

        /// <summary>
        /// Remove properties string
        /// </summary>
        public static void RemoveProperties()
        {
            // Does nothing when the key is absent, so a repeated call is harmless; Update runs
            // only after an actual removal.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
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
        const string PARAM_NAME = "HarePointWFMonitorProperties";
        /// <summary>
        /// Entry names inside the serialized collection; each typed property below finds its entry
        /// by one of these.
        /// </summary>
        const string PARAM_NAMEDATAJOB = "FilterDataJob";
        const string PARAM_NAMEVERSION = "Version";
        const string PARAM_NAMESTYLE = "StyleName";
        const string PARAM_NAME_JOB_DISABLE = "JobDisable";
        #endregion

        #region Properties
        /// <summary>
        /// Colculate dataset for xml string
        /// </summary>
        public DataSet FilterDataJob
        {
            get
            {
                // Expects the entry to exist, since the lookup result is used directly; a
                // collection from NewProperty has every entry. RestoreDataJob turns the stored
                // text back into a DataSet.
                return RestoreDataJob(this[PARAM_NAMEDATAJOB].Value);
            }
            set
            {
                this[PARAM_NAMEDATAJOB].Value = SaveDataJob(value).ToString();
            }
        }

        public string Version
        {
            get
            {
                return this[PARAM_NAMEVERSION].Value.ToString();
            }
            set
            {
                this[PARAM_NAMEVERSION].Value = value;
            }
        }

        public string StyleName
        {
            get
            {
                return (this[PARAM_NAMESTYLE].Value);
            }
            set
            {
                this[PARAM_NAMESTYLE].Value = value;
            }
        }

        public bool JobDisable
        {
            get
            {
                // bool.Parse accepts "True" or "False" in any letter case and throws on any other
                // text.
                return bool.Parse(this[PARAM_NAME_JOB_DISABLE].Value);
            }
            set
            {
                this[PARAM_NAME_JOB_DISABLE].Value = value.ToString();
            }
        }
        #endregion
    }
    #endregion
}
