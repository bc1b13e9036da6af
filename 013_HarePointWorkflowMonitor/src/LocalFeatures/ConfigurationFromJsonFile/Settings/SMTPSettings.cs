/*
 * Describes an SMTP server and sender identity and turns it into a System.Net.Mail SmtpClient. The
 * settings are either set directly or read from the SharePoint web application's outgoing mail
 * configuration. GetWebAppSmtpClient returns null when no outgoing mail server is set for the web,
 * and callers use that null to mean "not configured". Otherwise it fills in the host, sender and
 * reply-to from the web application. Port stays 25, credentials and SSL stay off from the
 * constructor defaults, and Enabled stays false.
 */
using System;
using System.Net.Mail;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Xml.Serialization;

namespace HarePoint.WorkflowMonitor
{
    [Serializable]
    public class SMTPSettings
    {
        [XmlAttribute]
        public bool Enabled { get; set; }

        [XmlAttribute]
        public string Host { get; set; }

        [XmlAttribute]
        public int Port { get; set; }

        [XmlAttribute]
        public string SenderDisplayName { get; set; }

        [XmlAttribute]
        public string SenderAddress { get; set; }

        [XmlAttribute]
        public string ReplyToAddress { get; set; }

        [XmlAttribute]
        public bool UseDefaultCredentials { get; set; }

        [XmlAttribute]
        public bool EnableSSL { get; set; }

        public SMTPSettings()
        {
            Enabled = false;
            Host = "";
            Port = 25;
            SenderDisplayName = "";
            SenderAddress = "";
            ReplyToAddress = "";
            UseDefaultCredentials = false;
            EnableSSL = false;
        }

        /// <summary>
        /// Only the host, port, default-credentials flag and SSL flag reach the client; the caller
        /// applies the sender and reply-to addresses to the message instead.
        /// </summary>
        public SmtpClient GetSmtpClient()
        {
            return new SmtpClient(Host) { Port = Port, UseDefaultCredentials = UseDefaultCredentials, EnableSsl = EnableSSL }; ;
        }



        public static SMTPSettings GetWebAppSmtpClient(SPWeb spWeb)
        {
            if (!SPUtility.IsEmailServerSet(spWeb))
            {
                return null;
            }

            SPWebApplication webApplication = spWeb.Site.WebApplication;

            SMTPSettings smtpSettings = new SMTPSettings();
            // The host is the address of the server that runs the web application's outbound mail
            // service instance.
            smtpSettings.Host = ((SPServiceInstance)webApplication.OutboundMailServiceInstance).Server.Address;
            // Empty web application values are skipped, so the constructor's empty-string defaults
            // remain.
            if (!string.IsNullOrEmpty(webApplication.OutboundMailSenderAddress))
            {
                smtpSettings.SenderAddress = webApplication.OutboundMailSenderAddress;
            }
            if (!string.IsNullOrEmpty(webApplication.OutboundMailReplyToAddress))
            {
                smtpSettings.ReplyToAddress = webApplication.OutboundMailReplyToAddress;
            }
            return smtpSettings;
        }

        public static SMTPSettings GetWebAppSmtpClient(SPSite siteCollection)
        {
            // The web opened here is disposed when the block exits, after the settings have been
            // read from it; the returned object keeps only strings, not the web.
            using (SPWeb spWeb = siteCollection.OpenWeb())
            {
                return GetWebAppSmtpClient(spWeb);
            }
        }
    }
}
