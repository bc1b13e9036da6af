/*
 * Builds and sends SharePoint notification emails through System.Net.Mail. The main SendEmail
 * overload assembles a MailMessage from recipients, message settings and SMTP settings. If the
 * supplied SMTP settings are not Enabled, it falls back to the web application's settings and
 * throws when neither is available. The chart overloads wrap a ChartImageGenerator's picture as an
 * inline JPEG attachment and reference it from an HTML body by content id. The user overload
 * reduces to the list-of-recipients chart overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Mail;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Mime;
using System.Drawing.Drawing2D;

namespace HarePoint.WorkflowMonitor
{
    internal static class EmailUtils
    {
        /// <summary>
        /// Disposing the MailMessage at the end also disposes the attachments added to it, so
        /// callers must not reuse them afterwards.
        /// </summary>
        public static void SendEmail(
            SPWeb spWeb,
           IEnumerable<string> tos,
           EmailSettings emailSettings,
           SMTPSettings smtpSettings,
           IEnumerable<Attachment> attach)
        {
            using (MailMessage mailmsg = new MailMessage())
            {
                foreach (var to in tos)
                {
                    // Recipients are added before the SMTP check, so a malformed address throws a
                    // FormatException before any configuration error can surface.
                    mailmsg.To.Add(to);
                }
                // Short-circuit order matters: only when the passed settings are not Enabled is
                // smtpSettings overwritten with the web application's settings; if those are null,
                // sending stops here.
                if (!smtpSettings.Enabled && !TryGetSMTPClient(spWeb, out smtpSettings))
                {
                    throw new Exception("SMTP mail server not configured");
                }

                if (!string.IsNullOrEmpty(smtpSettings.SenderAddress))
                {
                    mailmsg.From = new MailAddress(smtpSettings.SenderAddress, smtpSettings.SenderDisplayName);
                }
                if (!string.IsNullOrEmpty(smtpSettings.ReplyToAddress))
                {
                    mailmsg.ReplyTo = new MailAddress(smtpSettings.ReplyToAddress);
                }
                mailmsg.Subject = emailSettings.Subject;
                mailmsg.Body = emailSettings.Message;
                mailmsg.IsBodyHtml = emailSettings.SendMessageInHTML;

                // Any CarbonCopy value other than CC or BCC leaves CarbonCopyAddresses unused.
                if (emailSettings.CarbonCopy == CarbonCopyType.CC)
                {
                    foreach (var address in emailSettings.CarbonCopyAddresses)
                    {
                        mailmsg.CC.Add(address);
                    }
                }
                else if (emailSettings.CarbonCopy == CarbonCopyType.BCC)
                {
                    foreach (var address in emailSettings.CarbonCopyAddresses)
                    {
                        mailmsg.Bcc.Add(address);
                    }
                }

                SmtpClient mailClient = smtpSettings.GetSmtpClient();
                foreach (var item in attach)
                {
                    mailmsg.Attachments.Add(item);
                }
                try
                {
                    mailClient.Send(mailmsg);
                }
                catch (Exception err)
                {
                    // Logging the error because it is hard to debug
                    LoggingService.LogError("Error", err.Message, err.StackTrace);
                    throw new Exception("Send mail failure");
                }
            }
        }

        public static bool TryGetSMTPClient(SPWeb web, out SMTPSettings settings)
        {
            settings = SMTPSettings.GetWebAppSmtpClient(web);
            return settings != null;
        }

        public static bool IsSMTPServerConfigured(SPWeb web)
        {
            SMTPSettings settings = null;
            return TryGetSMTPClient(web, out settings);
        }

        public static void SendEmail(SPWeb web, IEnumerable<string> tos, ChartImageGenerator chartImage)
        {
            EmailSettings emailSettings = new EmailSettings();
            // ToShortDateString follows the current thread culture, so the subject's date format
            // depends on the server's locale.
            emailSettings.Subject = string.Format("Chart from {0} to {1}", chartImage.After.ToShortDateString(), chartImage.Before.ToShortDateString());
            // The img src cid must match the attachment's ContentId, which CreateAttachment sets
            // to the same chartImage.Name.
            emailSettings.Message = string.Format("It is chart with workflow activity from {0} to {1}. You can go to the <a href='{2}/_admin/HarePoint/WFMChart.aspx'> chart page </a> and to use filters. <br/> <img src='cid:{3}'/>", chartImage.After.ToShortDateString(), chartImage.Before.ToShortDateString(), web.Url, chartImage.Name);
            emailSettings.SendMessageInHTML = true;

            List<Attachment> attach = new List<Attachment>()
                    {
						CreateAttachment(chartImage)
                    };
            // A fresh SMTPSettings is passed, so the web application's settings are used whenever
            // that instance is not Enabled.
            SendEmail(web, tos, emailSettings, new SMTPSettings(), attach);
        }
        public static void SendEmail(SPWeb web, SPUser spUser, ChartImageGenerator chartImage)
        {
            // A null or empty Email makes To.Add throw inside the main overload.
            IEnumerable<string> tos = new string[] { spUser.Email };
            SendEmail(web, tos, chartImage);
        }

        private static Attachment CreateAttachment(ChartImageGenerator chartImage)
        {
            System.Drawing.Image image = chartImage.image;
            // The image is copied into a Bitmap and then disposed, so chartImage.image cannot be
            // used after this call.
            Bitmap bitmap = new Bitmap(image);
            image.Dispose();
            var memoryStream = new MemoryStream();
            bitmap.Save(memoryStream, ImageFormat.Jpeg);

            ContentType ct = new ContentType("image/jpeg");
            ct.Name = chartImage.Name;
            // The stream is rewound after saving; otherwise the attachment would read from the end
            // and carry no data.
            memoryStream.Position = 0;
            var item = new Attachment(memoryStream, ct);
            item.ContentId = chartImage.Name;
            return item;
        }

    }
}
