/*
 * Builds a printable report of one article, with the title in a report header band and the article
 * HTML in a rich-text detail band, inside 20-unit side margins. Before the HTML is loaded, images
 * hosted on the same server as the knowledge-base site are downloaded and inlined as base64 data
 * URIs, so the report carries the image bytes itself.
 */
using System;
using System.Net;
using System.Drawing;
using System.Drawing.Printing;
using System.Text.RegularExpressions;
using DevExpress.XtraReports.UI;
using Microsoft.SharePoint;
using HarePoint.KnowledgeBase.Diagnostics;
using HarePoint.KnowledgeBase.Extensions;
using Microsoft.SharePoint.Utilities;

namespace HarePoint.KnowledgeBase.WebControls
{
	public class ArticleDetailsReport : XtraReport
	{
		private readonly SPWeb kbWeb;
		private readonly int articleId;
		private DetailBand reportDetail;
		private TopMarginBand reportTopMargin;
		private BottomMarginBand reportBottomMargin;
		private ReportHeaderBand reportHeader;

		/// <summary>
		/// The web and article id are stored before InitializeComponent runs, because it reads the
		/// article item through them.
		/// </summary>
		public ArticleDetailsReport(SPWeb kbWeb, int articleId)
		{
			this.kbWeb = kbWeb;
			this.articleId = articleId;
			InitializeComponent();
		}

		private void InitializeComponent()
		{
            this.Margins.Left = 20;
            this.Margins.Right = 20;

			int contentWidth = PageWidth - (Margins.Left + Margins.Right);
			SPList articleList = kbWeb.TryGetList("Lists/HKBArticle");
            SPListItem itemArticle = articleList.GetItemById(articleId);

            this.BeginInit();

            #region ArticleContent
            XRRichText articleContent = new XRRichText();
            string content = itemArticle["ArticleContent"].ToString();
            content = this.EmbedImages(content);
            articleContent.Html = content;            
            articleContent.Size = new Size(contentWidth, 0);
            #endregion

            #region HeaderObject
            XRLabel labelHeader = new XRLabel();
            labelHeader.Font = new Font("Arial", 22f, FontStyle.Bold);
            labelHeader.Name = "labelHeader";
            labelHeader.WordWrap = true;
            labelHeader.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            labelHeader.Size = new Size(contentWidth, 0);
            labelHeader.Text = itemArticle["Title"].ToString();
            #endregion

            reportDetail = new DetailBand();
            reportTopMargin = new TopMarginBand();
            reportBottomMargin = new BottomMarginBand();
            reportHeader = new ReportHeaderBand();

            #region DetailBand
            reportDetail.Controls.Add(articleContent);
            reportDetail.HeightF = 10;
            reportDetail.Name = "Detail";
            reportDetail.MultiColumn.Mode = MultiColumnMode.UseColumnCount;
            reportDetail.MultiColumn.Layout = DevExpress.XtraPrinting.ColumnLayout.DownThenAcross;
            reportDetail.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            #endregion

            #region TopMarginBand
            reportTopMargin.Name = "TopMargin";
            reportTopMargin.HeightF = 20;
            reportTopMargin.TextAlignment = DevExpress.XtraPrinting.TextAlignment.TopLeft;
            #endregion

            #region BottomMarginBand
            reportBottomMargin.Name = "BottomMargin";
            reportBottomMargin.HeightF = 20;
            reportBottomMargin.TextAlignment = DevExpress.XtraPrinting.TextAlignment.TopLeft;
            #endregion

            #region ReportHeader
            reportHeader.Controls.Add(labelHeader);
            reportHeader.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            reportHeader.HeightF = 10;
            reportHeader.Name = "ReportHeader";
            #endregion

            this.Bands.AddRange(new Band[] { reportDetail, reportTopMargin, reportBottomMargin, reportHeader });
			this.EndInit();
		}

		private string EmbedImages(string html)
		{
			try
			{
				// Each img tag match yields an imgurl capture. Every capture is handled in its own
				// try block, so one failing image does not stop the others.
				MatchCollection matchCollection = parseImg.Matches(html);
				int matchCount = matchCollection.Count;

				for (int i = 0; i < matchCollection.Count; i++)
				{
					for (int j = 0; j < matchCollection[i].Groups["imgurl"].Captures.Count; j++)
					{
						try
						{
							string substitutionAnchor = matchCollection[i].Groups["imgurl"].Captures[j].Value;
							string imageUrl = substitutionAnchor;

							// Relative sources are made absolute against the site. An image whose
							// scheme or server differs from the site's is left untouched.
							imageUrl = SPUtility.GetFullUrl(kbWeb.Site, imageUrl);
							if (Uri.Compare(new Uri(imageUrl), new Uri(kbWeb.Site.Url), UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
								continue;

							string base64Image = EncodeImageInBase64(imageUrl);
							// Replace swaps every occurrence of the source string, so an image
							// referenced twice is inlined at both places.
							html = html.Replace(substitutionAnchor, base64Image);
						}
						catch (Exception ex)
						{
							HKBLog.WriteException(ex, "Failed to embed image during article export");
						}
					}
				}
			}
			catch (Exception ex)
			{
				HKBLog.WriteException(ex, "Failed to embed images during article export");
			}
			return html;
		}

		private string EncodeImageInBase64(string imageUrl)
		{
			using (WebClient webClient = new WebClient())
			{
				// The download runs under the current security context's default network
				// credentials.
				webClient.Credentials = CredentialCache.DefaultNetworkCredentials;
				byte[] data = webClient.DownloadData(imageUrl);
				return MakeImageSrcData(data);
			}
		}

		private string MakeImageSrcData(byte[] data)
		{
			// The data URI always declares image/png, whatever format the bytes are in.
			return "data:image/png;base64," + Convert.ToBase64String(data, Base64FormattingOptions.None);
		}

		/// <summary>
		/// Captures the src value of an img tag, quoted or unquoted, up to the first quote, space
		/// or closing angle bracket. A space or quote must follow the value for the tag to match.
		/// </summary>
		private static Regex parseImg = new Regex(
			  @"<img[^>]*?src\s*=\s*[""']?(?<imgurl>[^'"" >]+?)[ '""][^>]*?>",
			  RegexOptions.Compiled
			| RegexOptions.Multiline
			| RegexOptions.IgnoreCase
			);

    }
}
