/*
 * Keeps one farm-level persisted settings object, stored as an unnamed child of the local
 * SharePoint farm. Local returns the stored instance or a fresh unsaved one, UpdateConfig writes
 * it to the configuration store, and Retract deletes it.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint.Security;
using HarePoint.KnowledgeBase.Diagnostics;

namespace HarePoint.KnowledgeBase.Configuration
{
    [Guid("D0A4109B-8C46-4E52-A1E6-5DE3AE837E25")]
    [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
    [SharePointPermission(SecurityAction.InheritanceDemand, ObjectModel = true)]
    public class HKBGlobalConfig : SPPersistedObject
    {
        public static HKBGlobalConfig Local
        {
            get
            {
                SPFarm farm = SPFarm.Local;
                HKBGlobalConfig gl = null;
                // A null result means nothing has been saved yet, and the instance built below
                // exists only in memory until UpdateConfig is called on it.
                gl = farm.GetChild<HKBGlobalConfig>();
                if (gl == null)
                {
                    HKBLog.WriteTrace(TraceSeverity.Verbose, "Creating new HKBGlobalConfig object");
                    gl = new HKBGlobalConfig(farm);
                }

                return gl;
            }
        }

        /// <summary>
        /// SharePoint needs this parameterless constructor to load the persisted object back from
        /// the configuration store.
        /// </summary>
        public HKBGlobalConfig()
        {
        }

        /// <summary>
        /// Created with an empty name under the given parent, which Local passes as the farm.
        /// </summary>
        public HKBGlobalConfig(SPPersistedObject parent)
            : base(string.Empty, parent)
        {
        }

        internal static void Retract()
        {
            HKBGlobalConfig conf = null;
            // Any failure, including one from Delete, is caught and ignored, so removal never
            // throws to its caller.
            try
            {
                conf = SPFarm.Local.GetChild<HKBGlobalConfig>();
                if (conf != null)
                {
                    conf.Delete();
                }
            }
            catch
            {
            }
        }

        public void UpdateConfig()
        {
            Update();
        }
    }
}
