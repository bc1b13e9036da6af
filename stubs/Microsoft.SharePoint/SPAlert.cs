// Stand-in for SharePoint's alerts: subscriptions, the farm's alert templates (TEMPLATE/XML/alerttemplates.xml
// under the host's root) and what alert handlers receive. Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPAlertFrequency
    {
        Immediate = 0,
        Daily = 1,
        Weekly = 2
    }

    public enum SPAlertType
    {
        Item,
        List
    }

    [Flags]
    public enum SPEventType
    {
        Add = 1,
        Modify = 2,
        Delete = 4,
        All = -1
    }

    public enum SPAlertTemplateType
    {
        GenericList,
        DocumentLibrary,
        Survey,
        Links,
        Announcements,
        Contacts,
        Events,
        Tasks,
        DiscussionBoard,
        PictureLibrary,
        XMLForm,
        DataConnectionLibrary,
        AssignedToNotification,
        CallTrack,
        Circulation,
        WebPageLibrary
    }

    public struct SPAlertEventData
    {
        public int eventType;
        public int itemId;
        public string itemFullUrl;
        public string eventXml;
        public string modifiedBy;
        public DateTime eventTime;
    }

    public struct SPAlertHandlerParams
    {
        public SPAlert a;
        public Guid siteId;
        public Guid webId;
        public string webUrl;
        public string body;
        public StringDictionary headers;
        public SPAlertEventData[] eventData;
    }

    public interface IAlertNotifyHandler
    {
        bool OnNotification(SPAlertHandlerParams ahp);
    }

    public interface IAlertUpdateHandler
    {
        bool PreUpdate(SPAlert a, SPWeb web, bool newAlert, string properties);

        bool PostUpdate(SPAlert a, SPWeb web, bool newAlert, string properties);
    }

    public class SPAlert
    {
        internal readonly AlertData Data;

        internal SPAlert(AlertData data)
        {
            Data = data;
        }

        public Guid ListID
        {
            get { return Data.ListId; }
        }

        public SPAlertType AlertType
        {
            get { return Data.AlertType; }
        }

        public SPAlertFrequency AlertFrequency
        {
            get { return Data.Frequency; }
        }
    }

    /// <summary>The alerts of one user on a web.</summary>
    public class SPAlertCollection : IEnumerable<SPAlert>
    {
        private readonly SPWeb web;
        private readonly SPUser user;

        internal SPAlertCollection(SPWeb web, SPUser user)
        {
            this.web = web;
            this.user = user;
        }

        /// <summary>Subscribes the user to the list's changes of the given kinds ("Alert me").</summary>
        public Guid Add(SPList list, SPEventType eventType, SPAlertFrequency alertFrequency)
        {
            lock (FarmData.Current.SyncRoot)
            {
                AlertData alert = new AlertData
                {
                    Title = list.Title,
                    ListId = list.ID,
                    UserId = user.ID,
                    AlertType = SPAlertType.List,
                    EventType = eventType,
                    Frequency = alertFrequency,
                    LastChangeNumber = FarmData.Current.LastChangeNumber
                };
                web.Data.Alerts.Add(alert);
                return alert.Id;
            }
        }

        public IEnumerator<SPAlert> GetEnumerator()
        {
            lock (FarmData.Current.SyncRoot)
            {
                return web.Data.Alerts.Where(a => a.UserId == user.ID).Select(a => new SPAlert(a)).ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPAlertTemplate
    {
        private readonly AlertTemplateData data;

        internal SPAlertTemplate(AlertTemplateData data)
        {
            this.data = data;
            Xml = data.Xml;
        }

        public Guid Id
        {
            get { return data.Id; }
        }

        public string Name
        {
            get { return data.Name; }
        }

        public string Xml { get; set; }

        public void Update()
        {
            lock (FarmData.Current.SyncRoot)
            {
                data.Xml = Xml;
            }
        }

        /// <summary>The farm's templates, read once from TEMPLATE/XML/alerttemplates.xml.</summary>
        internal static List<AlertTemplateData> All
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    return FarmData.Current.AlertTemplates ?? (FarmData.Current.AlertTemplates = XElement.Load(Path.Combine(FarmData.SetupPath, "TEMPLATE", "XML", "alerttemplates.xml"))
                        .Elements("AlertTemplate")
                        .Select(t => new AlertTemplateData { Name = (string)t.Attribute("Name"), Xml = t.ToString() })
                        .ToList());
                }
            }
        }
    }

    public class SPAlertTemplateCollection : IEnumerable<SPAlertTemplate>
    {
        public SPAlertTemplateCollection(SPWebService webService)
        {
        }

        public IEnumerator<SPAlertTemplate> GetEnumerator()
        {
            return SPAlertTemplate.All.Select(t => new SPAlertTemplate(t)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
