/*
 * Holds the XML-serializable content of an outgoing email, which EmailUtils.SendEmail copies onto
 * a MailMessage: subject, body, the HTML flag, and a carbon-copy mode with its addresses. The
 * parameterless constructor gives every property a non-null default, so an instance starts with
 * empty strings and an empty address list. The three-argument constructor runs that constructor
 * first. NotificationEmailSettings adds three integers on top of the same defaults.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Xml.Serialization;

namespace HarePoint.WorkflowMonitor
{
    [Serializable]
    public class EmailSettings
    {
        [XmlAttribute]
        public bool Enabled { get; set; }

        [XmlAttribute]
        public string Subject { get; set; }

        [XmlAttribute]
        public string Message { get; set; }

        [XmlAttribute]
        public bool SendMessageInHTML { get; set; }

        [XmlAttribute]
        public CarbonCopyType CarbonCopy { get; set; }

        /// <summary>
        /// Written as a wrapped list of elements rather than an attribute, since an XML attribute
        /// cannot hold a collection.
        /// </summary>
        [XmlArray]
        public List<string> CarbonCopyAddresses
        {
            get;
            set;
        }

        public EmailSettings()
        {
            Enabled = false;
            Subject = "";
            Message = "";
            SendMessageInHTML = false;
            CarbonCopy = CarbonCopyType.None;
            CarbonCopyAddresses = new List<string>();
        }

        public EmailSettings(string subject, string message, bool sendMessageInHtml)
            : this()
        {
            Subject = subject;
            Message = message;
            SendMessageInHTML = sendMessageInHtml;
        }


        /// <summary>
        /// Builds a new list and copies each address into it, so adding to or removing from the
        /// clone's list leaves the original's list untouched.
        /// </summary>
        public object Clone()
        {
            EmailSettings result = new EmailSettings();
            result.Enabled = this.Enabled;
            result.Subject = this.Subject;
            result.Message = this.Message;
            result.SendMessageInHTML = this.SendMessageInHTML;
            result.CarbonCopy = this.CarbonCopy;
            result.CarbonCopyAddresses = new List<string>();
            foreach (string s in this.CarbonCopyAddresses)
            {
                result.CarbonCopyAddresses.Add(s);
            }
            return result;
        }

    }

    [Serializable]
    public class NotificationEmailSettings : EmailSettings
    {
        [XmlAttribute]
        public int First { get; set; }
        [XmlAttribute]
        public int Second { get; set; }
        [XmlAttribute]
        public int EveryDay { get; set; }

        /// <summary>
        /// The base parameterless constructor runs before these assignments, so the inherited
        /// properties still get their defaults.
        /// </summary>
        public NotificationEmailSettings()
        {
            First = 10;
            Second = -1;
            EveryDay = -1;
        }
    }
}
