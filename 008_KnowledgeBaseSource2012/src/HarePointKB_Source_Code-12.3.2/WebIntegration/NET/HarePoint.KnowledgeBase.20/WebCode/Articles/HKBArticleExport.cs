/*
 * Turns one knowledge base article into a PDF and delivers it either as a browser download or as
 * an e-mail attachment. The constructor loads the article item and its title once. Both delivery
 * paths render a fresh PDF into a memory stream through the report class and name it after the
 * title, cut to 64 characters. Downloads are written straight into the current HTTP response,
 * which is then ended. E-mail goes through the outbound SMTP server to the given recipients, or to
 * the current user when none are given. The static helpers resolve a user's e-mail address and can
 * be called on their own.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using System.Web;
using HarePoint.KnowledgeBase.Configuration;
using HarePoint.KnowledgeBase.Diagnostics;
using HarePoint.KnowledgeBase.Extensions;
using DevExpress.XtraReports.UI;
using Microsoft.SharePoint;

namespace HarePoint.KnowledgeBase.WebControls
{
    public class HKBArticleExport
    {
        /// <summary>
        /// Supplies the ProductFullName and ProductEmail settings used for the subject and the
        /// sender.
        /// </summary>
        private HKBLocalConfig localConfig;
        private readonly SPWeb kbWeb;
        private readonly Int32 articleId;
        private readonly SPList articleList;
        private readonly SPListItem articleItem;
        private readonly String articleTitle;
        /// <summary>
        /// Holds the title cut to its first 64 characters, with no extension; a 100-character title
        /// keeps characters 0 to 63. It names both the download and the attachment.
        /// </summary>
        private String articleFileName;

        public HKBArticleExport(HKBLocalConfig localConfig, SPWeb kbWeb, Int32 articleId)
        {
            this.localConfig = localConfig;
            this.kbWeb = kbWeb;
            this.articleId = articleId;

            this.articleList = this.kbWeb.TryGetList("Lists/HKBArticle");
            this.articleItem = this.articleList.GetItemById(this.articleId);
            var value = this.articleItem["Title"];
            // An item with no title yields "article", which then also becomes the file name.
            this.articleTitle = value != null ? value.ToString() : "article";
            this.articleFileName = this.articleTitle;
            if (this.articleFileName.Length > 64)
            {
                this.articleFileName = this.articleFileName.Substring(0, 64);
            }
        }

        /// <summary>
        /// Needs a current HTTP request, because the response comes from HttpContext.Current. After
        /// the call that response is finished and nothing else is rendered to it.
        /// </summary>
        public void SaveArticleAsPdf()
        {
            using (var stream = this.CreateReportStream())
            {
                WriteResponse(GetCurrentHttpResponse(), stream, "pdf", this.GetFileNameForArticleFileWithoutExtension());
            }
        }

        /// <summary>
        /// Recipients are a semicolon-separated list; a null or empty list sends the mail to the
        /// current user instead. The SMTP server and the sender are looked up before the message is
        /// built.
        /// </summary>
        public void SendArticleByEmail(string recipients)
        {
            string smtpServer;
            string smtpFrom;
            GetSmtpOptions(out smtpServer, out smtpFrom);
            var smtpClient = CreateSmtpClient(smtpServer);
            var mailMessage = this.CreateMailMessage(smtpFrom, recipients);
            this.PerformAndSendMail(smtpClient, mailMessage);
        }

        private String GetFileNameForArticleFileWithoutExtension()
        {
            return this.articleFileName;
        }

        private String GetEmailSubject()
        {
            // A stored but empty product name still falls back to the default. For a title
            // "Setup", the subject is the product name followed by ": Setup".
            string productName = this.localConfig.Properties.GetValue("ProductFullName", "HarePoint Knowledge Base");
            if (String.IsNullOrEmpty(productName))
            {
                productName = "HarePoint Knowledge Base"; // Product could have been renamed by white label solution.
            }
            return productName + ": " + this.articleTitle;
        }

        private HttpContext GetCurrentHttpContext()
        {
            HttpContext context = HttpContext.Current;
            return context;
        }

        private HttpResponse GetCurrentHttpResponse()
        {
            HttpContext context = this.GetCurrentHttpContext();
            var response = context.Response;
            return response;
        }

        private MemoryStream CreateReportStream()
        {
            var report = new ArticleDetailsReport(this.kbWeb, this.articleId);
            var stream = new System.IO.MemoryStream();
            report.ExportToPdf(stream);
			// Rewinding lets the mail attachment read the PDF from its start; ToArray in
			// WriteResponse copies the whole buffer whatever the position is.
			stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Clears any buffered page output so it cannot precede the PDF bytes, and sends headers
        /// that mark the body as a download named fileName.pdf. It writes the bytes with buffering
        /// off. SuppressContent and CompleteRequest then stop the page and the pipeline from adding
        /// output. Response.End raises a ThreadAbortException by design, which the empty catch
        /// absorbs.
        /// </summary>
        private void WriteResponse(HttpResponse response, MemoryStream stream, string exportType, string fileName)
        {
            response.Clear();
            response.Buffer = false;
            response.AppendHeader("Content-Type", String.Format("application/{0}", exportType));
            response.AppendHeader("Content-Transfer-Encoding", "binary");
            response.AppendHeader("Content-Disposition",
                String.Format("{0};filename=\"{1}.{2}\"", "attachment", fileName, exportType));
            response.BinaryWrite(stream.ToArray());
            response.Buffer = true;
            response.SuppressContent = true;
            HttpContext.Current.ApplicationInstance.CompleteRequest();
            try
            {
                response.End();
            }
            catch { }
        }

        private SmtpClient CreateSmtpClient(String smtpServer)
        {
            SmtpClient client = new SmtpClient(smtpServer);
            return client;
        }

        /// <summary>
        /// The sender comes from the ProductEmail setting, and the server from the web's own web
        /// application. The web application's sender address is used only when ProductEmail is
        /// empty. If that lookup throws, the same values are read from the Central Administration
        /// web application. If that also throws, the error is logged and the method returns with
        /// the server still empty.
        /// </summary>
        private void GetSmtpOptions(out String smtpServer, out String smtpFrom)
        {
            smtpServer = String.Empty;
            smtpFrom = this.localConfig.Properties.GetValue("ProductEmail", String.Empty);
            // get smtp params
            try
            {
                smtpServer = this.kbWeb.Site.WebApplication.OutboundMailServiceInstance.Server.Address;
                if(String.IsNullOrEmpty(smtpFrom))
                {
                    smtpFrom = this.kbWeb.Site.WebApplication.OutboundMailSenderAddress;
                }
            }
            catch
            {
                try
                {
                    smtpServer = Microsoft.SharePoint.Administration.SPAdministrationWebApplication.Local.OutboundMailServiceInstance.Server.Address;
                    if(String.IsNullOrEmpty(smtpFrom))
                    {
                        smtpFrom = Microsoft.SharePoint.Administration.SPAdministrationWebApplication.Local.OutboundMailSenderAddress;
                    }
                }
                catch (Exception ex)
                {
                    HKBLog.WriteException(ex, "Unable to get SMTP params");
                    return;
                }
            }
        }

        private void PerformAndSendMail(SmtpClient client, MailMessage mailMessage)
        {
            // The attachment reads from the stream during Send, so sending has to happen inside
            // the using block, before the stream is disposed.
            using (var stream = this.CreateReportStream())
            {
                string mediaType = "application/pdf";
                string extension = ".pdf";
                Attachment attachment = new Attachment(stream, this.GetFileNameForArticleFileWithoutExtension() + extension);
                attachment.ContentType = new ContentType(mediaType);
                mailMessage.Attachments.Add(attachment);
                client.Send(mailMessage);
            }
        }

        private MailMessage CreateMailMessage(String smtpFrom, String smtpTo)
        {
            var mailMessage = new MailMessage();
            mailMessage.Priority = MailPriority.High;
            mailMessage.From = new MailAddress(smtpFrom);
            mailMessage.Subject = this.GetEmailSubject();
            mailMessage.Body = String.Empty;
            if (!String.IsNullOrEmpty(smtpTo))
            {
                this.AddSmtpEmailAddress(mailMessage, smtpTo);
            }
            else
            {
                this.AddCurrentUserEmailAddress(mailMessage);
            }
            return mailMessage;
        }

        private void AddSmtpEmailAddress(MailMessage mailMessage, String smtpTo)
        {
            if (String.IsNullOrEmpty(smtpTo))
            {
                return;
            }
            // Empty entries are dropped, so "a;;b;" gives two recipients. Each remaining entry has
            // to parse as an address, or MailAddress throws.
            var emails = smtpTo.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var email in emails)
            {
                mailMessage.To.Add(new MailAddress(email));
            }
        }

        public static String GetEmailFromCurrentSpUser(SPWeb web)
        {
            return GetEmailFromSpUser(web, web.CurrentUser);
        }

        /// <summary>
        /// Tries, in order, the user's Email property, then the SipAddress field of the user's
        /// entry in the site user information list, then its EMail field, and returns the first
        /// non-empty value. A null user returns an empty string. When nothing is found, a
        /// high-severity trace is written and an empty string is returned.
        /// </summary>
        public static String GetEmailFromSpUser(SPWeb web, SPUser user)
        {
            if(user == null)
            {
                return String.Empty;
            }

            if(!String.IsNullOrEmpty(user.Email))
            {
                return user.Email;
            }

            // get user email from UserInformation field "SipAddress"
            var siteUserList = web.SiteUserInfoList;
            var siteUserItem = siteUserList.GetItemById(user.ID);
            var sipField = siteUserItem.Fields.GetFieldByInternalName("SipAddress");
            string userEmail = HKBArticleExport.GetStringListItemValue(sipField, siteUserItem);
            if(String.IsNullOrEmpty(userEmail))
            {
                var emailField = siteUserItem.Fields.GetFieldByInternalName("EMail");
                userEmail = HKBArticleExport.GetStringListItemValue(emailField, siteUserItem);
            }

            if(String.IsNullOrEmpty(userEmail))
            {
                HKBLog.WriteTrace(Microsoft.SharePoint.Administration.TraceSeverity.High, "User {0} hasn't e-mail address", user.LoginName);
            }
            return userEmail;
        }

        private static String GetStringListItemValue(SPField Field, SPListItem ListItem)
        {
            // The value is read by the field's display title, not its internal name, and a missing
            // value becomes an empty string.
            var value = ListItem[Field.Title];
            if (value != null)
            {
                return value.ToString();
            }
            return "";
        }

        /// <summary>
        /// When the current user has no address, no recipient is added and the message keeps an
        /// empty To list.
        /// </summary>
        private void AddCurrentUserEmailAddress(MailMessage mailMessage)
        {
            var email = HKBArticleExport.GetEmailFromCurrentSpUser(this.kbWeb);
            if (!String.IsNullOrEmpty(email))
            {
                mailMessage.To.Add(new MailAddress(email));
            }
        }

        private SPUser GetCurrentUser()
        {
            return this.kbWeb.CurrentUser;
        }
    }
}
