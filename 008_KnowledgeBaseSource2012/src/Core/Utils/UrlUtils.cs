using System;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;

using HarePoint.KnowledgeBase.Extensions;
using HarePoint.KnowledgeBase.WebParts;

namespace HarePoint.KnowledgeBase.Utils
{
	public static class UrlUtils
	{
		public static Boolean SplitUrlToPathAndArgs(string url, out string path, out string args)
		{
			string[] parts = url.Split(new char[] { '?' }, StringSplitOptions.RemoveEmptyEntries);

			if (parts.Length == 2)
			{
				path = parts[0];
				args = parts[1];
			}
			else if (parts.Length == 1)
			{
				path = parts[0];
				args = String.Empty;
			}
			else
			{
				path = String.Empty;
				args = String.Empty;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Create URL of articles for given category.
		/// </summary>
		/// <param name="web">SPWeb where articles list is located. If <c>null</c> current SPWeb will be used.</param>
		/// <param name="categoryId">Id of category items should be retrieved for.</param>
		/// <param name="inWebPart">In web part mode?</param>
		/// <returns>URL.</returns>
		public static String CreateArticlesUrl(Page page, SPWeb web, String categoryId, Boolean inWebPart)
		{
			String result = String.Empty;

			String webUrl = GetWebUrl(web);

			Boolean inWebPartVal = GetInWebPartValue(page, inWebPart);

			if (inWebPartVal)
			{
				result = GetBaseUrlForWebPart(page);
				result += String.Format("{0}={1}&{2}={3}",
					"HkbClientMode",
					HarePointKnowledgeBaseClientWebPart.HKBClientWebPartMode.ArticlesList,
					"HkbCategoryID",
					categoryId);

				if (web != null)
				{
					result += GetWebUrl64Args(web);
				}
			}
			else
			{
				result = String.Format("{0}/_layouts{1}/HarePoint/KnowledgeBase/Articles.aspx?{2}={3}",
					webUrl,
					Globals.NewHivePrefix,
					"HkbCategoryID",
					categoryId);
			}

			return result;
		}

		/// <summary>
		/// Create URL of articles by tag.
		/// </summary>
		/// <param name="web">SPWeb where articles list is located. If <c>null</c> current SPWeb will be used.</param>
		/// <param name="tag">Tag.</param>
		/// <param name="inWebPart">In web part mode?</param>
		/// <returns>URL.</returns>
		public static String CreateArticlesUrlByTag(Page page, SPWeb web, String tag, Boolean inWebPart)
		{
			String result = String.Empty;

			String webUrl = GetWebUrl(web);

			Boolean inWebPartVal = GetInWebPartValue(page, inWebPart);

			// Use base64 encoding to correctly pass tags with special characters.
			String tagEncoded = HttpUtility.UrlEncode(Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(tag)));

			if (inWebPartVal)
			{
				result = GetBaseUrlForWebPart(page);
				result += String.Format("{0}={1}&{2}={3}",
					"HkbClientMode",
					HarePointKnowledgeBaseClientWebPart.HKBClientWebPartMode.ArticlesList,
					"HkbTag",
					tagEncoded);

				if (web != null)
				{
					result += GetWebUrl64Args(web);
				}
			}
			else
			{
				result = String.Format("{0}/_layouts{1}/HarePoint/KnowledgeBase/Articles.aspx?{2}={3}",
					webUrl,
					Globals.NewHivePrefix,
					"HkbTag",
					tagEncoded);
			}

			return result;
		}

		/// <summary>
		/// Create URL of articles for given category.
		/// </summary>
		/// <param name="web">SPWeb where articles list is located. Current SPWeb will be used if not specified.</param>
		/// <param name="categoryId">Id of category items should be retrieved for.</param>
		/// <param name="inWebPart">In web part mode?</param>
		/// <returns>URL.</returns>
		public static String CreateArticlesUrl(Page page, SPWeb web, Int32 categoryId, Boolean inWebPart)
		{
			return CreateArticlesUrl(page, web, categoryId.ToString(), inWebPart);
		}

		/// <summary>
		/// Creates URL of single article (details).
		/// </summary>
		/// <param name="web">SPWeb where articles list is located. Current SPWeb will be used if not specified.</param>
		/// <param name="articleId">Id of article.</param>
		/// <returns>URL.</returns>
		public static String CreateArticleUrl(Page page, SPWeb web, String articleId, Boolean? inWebPart)
		{
			String result = String.Empty;

			String webUrl = GetWebUrl(web);

			Boolean inWebPartVal = GetInWebPartValue(page, inWebPart);

			if (inWebPartVal)
			{
				result = GetBaseUrlForWebPart(page);
				result += String.Format("{0}={1}&{2}={3}",
					"HkbClientMode",
					HarePointKnowledgeBaseClientWebPart.HKBClientWebPartMode.ArticleDetails,
					"HkbArticleID",
					articleId);

				if (web != null)
				{
					result += GetWebUrl64Args(web);
				}
			}
			else
			{
				result = String.Format("{0}/_layouts{1}/HarePoint/KnowledgeBase/Article.aspx?{2}={3}",
					webUrl,
					Globals.NewHivePrefix,
					"HkbArticleID",
					articleId);
			}

			return result;
		}

		/// <summary>
		/// Creates URL of single article (details).
		/// </summary>
		/// <param name="web">SPWeb where articles list is located. Current SPWeb will be used if not specified.</param>
		/// <param name="articleId">Id of article.</param>
		/// <returns>URL.</returns>
		public static String CreateArticleUrl(Page page, SPWeb web, Int32 articleId, Boolean? inWebPart)
		{
			return CreateArticleUrl(page, web, articleId.ToString(), inWebPart);
		}

		/// <summary>
		/// Creates URL for articles search (full version).
		/// </summary>
		/// <param name="web">SPWeb where articles list is located. Current SPWeb will be used if not specified.</param>
		/// <returns>URL.</returns>
		public static String CreateArticleSearchUrl(Page page, SPWeb web, Boolean? inWebPart)
		{
			String result = String.Empty;

			String webUrl = GetWebUrl(web);

			Boolean inWebPartVal = GetInWebPartValue(page, inWebPart);

			if (inWebPartVal)
			{
				result = GetBaseUrlForWebPart(page);
				result += String.Format("{0}={1}", "HkbClientMode", HarePointKnowledgeBaseClientWebPart.HKBClientWebPartMode.ArticleSearch);

				if (web != null)
				{
					result += GetWebUrl64Args(web);
				}
			}
			else
			{
				result = String.Format("{0}/_layouts{1}/HarePoint/KnowledgeBase/ArticlesSearch.aspx", webUrl, Globals.NewHivePrefix);
			}

			return result;
		}

		/// <summary>
		/// Creates URL for article creation.
		/// </summary>
		/// <param name="web">SPWeb where articles list is located. Current SPWeb will be used if not specified.</param>
		/// <returns>URL.</returns>
		public static String CreateArticleNewUrl(Page page, SPWeb web, Boolean? inWebPart)
		{
			return CreateArticleNewUrl(page, web, -1, inWebPart);
		}

		/// <summary>
		/// Creates URL for article creation.
		/// </summary>
		/// <param name="web">SPWeb where articles list is located. Current SPWeb will be used if not specified.</param>
		/// <param name="sourceId">Source article ID to pass source article metadata.</param>
		/// <returns>URL.</returns>
		public static String CreateArticleNewUrl(Page page, SPWeb web, Int32 sourceId, Boolean? inWebPart)
		{
			String result = String.Empty;

			String webUrl = GetWebUrl(web);

			Boolean inWebPartVal = GetInWebPartValue(page, inWebPart);

			if (inWebPartVal)
			{
				result = GetBaseUrlForWebPart(page);
				result += String.Format("{0}={1}",
					"HkbClientMode",
					HarePointKnowledgeBaseClientWebPart.HKBClientWebPartMode.ArticleNew);

				if (sourceId >= 0)
				{
					result += String.Format("&{0}={1}",
						"HkbArticleNewSrcIdParam",
						sourceId);
				}

				if (web != null)
				{
					result += GetWebUrl64Args(web);
				}
			}
			else
			{
				result = String.Format("{0}/_layouts{1}/HarePoint/KnowledgeBase/ArticleNew.aspx",
					webUrl,
					Globals.NewHivePrefix);

				if (sourceId >= 0)
				{
					result += String.Format("?{0}={1}",
						"HkbArticleNewSrcIdParam",
						sourceId);
				}
			}

			return result;
		}

		/// <summary>
		/// Creates URL for article copy (article is used as template).
		/// </summary>
		/// <param name="web">SPWeb where articles list is located. Current SPWeb will be used if not specified.</param>
		/// <param name="articleId">Copy template article ID</param>
		/// <returns>URL.</returns>
		public static String CreateArticleCopyUrl(Page page, SPWeb web, Int32 articleId, Boolean? inWebPart)
		{
			String result = String.Empty;

			String webUrl = GetWebUrl(web);

			Boolean inWebPartVal = GetInWebPartValue(page, inWebPart);

			if (inWebPartVal)
			{
				result = GetBaseUrlForWebPart(page);
				result += String.Format("{0}={1}&{2}={3}",
					"HkbClientMode",
					HarePointKnowledgeBaseClientWebPart.HKBClientWebPartMode.ArticleNew,
					"HkbArticleCopyID",
					articleId);

				if (web != null)
				{
					result += GetWebUrl64Args(web);
				}
			}
			else
			{
				result = String.Format("{0}/_layouts{1}/HarePoint/KnowledgeBase/ArticleNew.aspx?{2}={3}",
					webUrl,
					Globals.NewHivePrefix,
					"HkbArticleCopyID",
					articleId);
			}

			return result;
		}

		/// <summary>
		/// Creates URL for article editing.
		/// </summary>
		/// <param name="web">SPWeb where articles list is located. Current SPWeb will be used if not specified.</param>
		/// <param name="articleId">ID of article to be edited.</param>
		/// <returns>URL.</returns>
		public static String CreateArticleEditUrl(Page page, SPWeb web, Int32 articleId, Boolean? inWebPart)
		{
			String result = String.Empty;

			String webUrl = GetWebUrl(web);

			Boolean inWebPartVal = GetInWebPartValue(page, inWebPart);

			if (inWebPartVal)
			{
				result = GetBaseUrlForWebPart(page);
				result += String.Format("{0}={1}&{2}={3}",
					"HkbClientMode",
					HarePointKnowledgeBaseClientWebPart.HKBClientWebPartMode.ArticleEdit,
					"HkbArticleID",
					articleId);

				if (web != null)
				{
					result += GetWebUrl64Args(web);
				}
			}
			else
			{
				result = String.Format("{0}/_layouts{1}/HarePoint/KnowledgeBase/ArticleEdit.aspx?{2}={3}",
					webUrl,
					Globals.NewHivePrefix,
					"HkbArticleID",
					articleId);
			}

			return result;
		}

		/// <summary>
		/// Creates URL for article version history.
		/// </summary>
		/// <param name="web">SPWeb where articles list is located. If <c>null</c> an empty string is returned.</param>
		/// <param name="articleId">ID of article.</param>
		/// <returns>URL.</returns>
		public static String CreateArticleViewHistoryUrl(Page page, SPWeb web, Int32 articleId, Boolean? inWebPart)
		{
			if (web == null)
			{
				return String.Empty;
			}

			SPList list = SPWebExtensions.TryGetList(web, "Lists/HKBArticle");

			if (list == null)
			{
				return String.Empty;
			}

			String versionHistoryUrl = String.Empty;

			try
			{
				SPListItem item = list.GetItemById(articleId);
				if (item == null)
				{
					return String.Empty;
				}

				Int32 id = item.ID;
				String listName = list.ID.ToString();
				String fileName = item.Url;
				String source = item.ParentList.DefaultView.Url;

				versionHistoryUrl = String.Format("{0}/_layouts{1}/Versions.aspx?list={{{2}}}&ID={3}&FileName={4}&Source={5}&IsDlg=2",
					web.Url,
					Globals.NewHivePrefix,
					listName,
					articleId,
					fileName,
					source);
			}
			catch
			{
			}

			return versionHistoryUrl;
		}

		/// <summary>
		/// Creates URL for categories list.
		/// </summary>
		/// <param name="web">SPWeb where categories of articles list are located. Current SPWeb will be used if not specified.</param>
		/// <returns>URL.</returns>
		public static String CreateCategoriesUrl(Page page, SPWeb web, Boolean inWebPart)
		{
			String result = String.Empty;

			String webUrl = GetWebUrl(web);

			Boolean inWebPartVal = GetInWebPartValue(page, inWebPart);

			if (inWebPartVal)
			{
				result = GetBaseUrlForWebPart(page);
				result += String.Format("{0}={1}",
					"HkbClientMode",
					HarePointKnowledgeBaseClientWebPart.HKBClientWebPartMode.CategoriesList);

				if (web != null)
				{
					result += GetWebUrl64Args(web);
				}
			}
			else
			{
				result = String.Format("{0}/_layouts{1}/HarePoint/KnowledgeBase/Categories.aspx",
					webUrl,
					Globals.NewHivePrefix);
			}

			return result;
		}

		/// <summary>
		/// Creates URL for category creation.
		/// </summary>
		/// <param name="web">SPWeb where categories list is located. Current SPWeb will be used if not specified.</param>
		/// <returns>URL.</returns>
		public static String CreateCategoryNewUrl(Page page, SPWeb web, Boolean? inWebPart)
		{
			String result = String.Empty;

			String webUrl = GetWebUrl(web);

			Boolean inWebPartVal = GetInWebPartValue(page, inWebPart);

			if (inWebPartVal)
			{
				result = GetBaseUrlForWebPart(page);
				result += String.Format("{0}={1}",
					"HkbClientMode",
					HarePointKnowledgeBaseClientWebPart.HKBClientWebPartMode.CategoryNew);

				if (web != null)
				{
					result += GetWebUrl64Args(web);
				}
			}
			else
			{
				result = String.Format("{0}/_layouts{1}/HarePoint/KnowledgeBase/CategoryNew.aspx",
					webUrl,
					Globals.NewHivePrefix);
			}

			return result;
		}

		/// <summary>
		/// Creates URL for category editing.
		/// </summary>
		/// <param name="web">SPWeb where categories list is located. Current SPWeb will be used if not specified.</param>
		/// <param name="categoryId">ID of category to be edited.</param>
		/// <returns>URL.</returns>
		public static String CreateCategoryEditUrl(Page page, SPWeb web, Int32 categoryId, Boolean? inWebPart)
		{
			String result = String.Empty;

			String webUrl = GetWebUrl(web);

			Boolean inWebPartVal = GetInWebPartValue(page, inWebPart);

			if (inWebPartVal)
			{
				result = GetBaseUrlForWebPart(page);
				result += String.Format("{0}={1}&{2}={3}",
					"HkbClientMode",
					HarePointKnowledgeBaseClientWebPart.HKBClientWebPartMode.CategoryEdit,
					"HkbCategoryID",
					categoryId);

				if (web != null)
				{
					result += GetWebUrl64Args(web);
				}
			}
			else
			{
				result = String.Format("{0}/_layouts{1}/HarePoint/KnowledgeBase/CategoryEdit.aspx?{2}={3}",
					webUrl,
					Globals.NewHivePrefix,
					"HkbCategoryID",
					categoryId);
			}

			return result;
		}

		/// <summary>
		/// Creates URL for category deleting.
		/// </summary>
		/// <param name="web">SPWeb where categories list is located. Current SPWeb will be used if not specified.</param>
		/// <param name="categoryId">ID of category to be deleted.</param>
		/// <returns>URL.</returns>
		public static String CreateCategoryDeleteUrl(Page page, SPWeb web, Int32 categoryId, Boolean? inWebPart)
		{
			String result = String.Empty;

			String webUrl = GetWebUrl(web);

			Boolean inWebPartVal = GetInWebPartValue(page, inWebPart);

			if (inWebPartVal)
			{
				result = GetBaseUrlForWebPart(page);
				result += String.Format("{0}={1}&{2}={3}",
					"HkbClientMode",
					HarePointKnowledgeBaseClientWebPart.HKBClientWebPartMode.CategoryDelete,
					"HkbCategoryID",
					categoryId);

				if (web != null)
				{
					result += GetWebUrl64Args(web);
				}
			}
			else
			{
				result = String.Format("{0}/_layouts{1}/HarePoint/KnowledgeBase/CategoryDelete.aspx?{2}={3}",
					webUrl,
					Globals.NewHivePrefix,
					"HkbCategoryID",
					categoryId);
			}

			return result;
		}

		/// <summary>
		/// Creates URL of articles templates.
		/// </summary>
		/// <param name="web">SPWeb where articles templates list is located. If <c>null</c> current SPWeb will be used.</param>
		/// <param name="inWebPart">In web part mode?</param>
		/// <returns>URL.</returns>
		public static String CreateArticleTemplatesUrl(Page page, SPWeb web, Boolean inWebPart)
		{
			String result = String.Empty;

			String webUrl = GetWebUrl(web);

			Boolean inWebPartVal = GetInWebPartValue(page, inWebPart);

			if (inWebPartVal)
			{
				result = GetBaseUrlForWebPart(page);
				result += String.Format("{0}={1}",
					"HkbClientMode",
					HarePointKnowledgeBaseClientWebPart.HKBClientWebPartMode.ArticleTemplatesList);

				if (web != null)
				{
					result += GetWebUrl64Args(web);
				}
			}
			else
			{
				result = String.Format("{0}/_layouts{1}/HarePoint/KnowledgeBase/ArticleTemplates.aspx",
					webUrl,
					Globals.NewHivePrefix);
			}

			return result;
		}

		/// <summary>
		/// Creates URL of single article template (details).
		/// </summary>
		/// <param name="web">SPWeb where articles templates list is located. Current SPWeb will be used if not specified.</param>
		/// <param name="articleTemplateId">ID of article to show.</param>
		/// <param name="inWebPart">In web part mode?</param>
		/// <returns>URL.</returns>
		public static String CreateArticleTemplateUrl(Page page, SPWeb web, Int32 articleTemplateId, Boolean? inWebPart)
		{
			String result = String.Empty;

			String webUrl = GetWebUrl(web);

			Boolean inWebPartVal = GetInWebPartValue(page, inWebPart);

			if (inWebPartVal)
			{
				result = GetBaseUrlForWebPart(page);
				result += String.Format("{0}={1}&{2}={3}",
					"HkbClientMode",
					HarePointKnowledgeBaseClientWebPart.HKBClientWebPartMode.ArticleTemplateDetails,
					"HkbArticleTemplateID",
					articleTemplateId);

				if (web != null)
				{
					result += GetWebUrl64Args(web);
				}
			}
			else
			{
				result = String.Format("{0}/_layouts{1}/HarePoint/KnowledgeBase/ArticleTemplate.aspx?{2}={3}",
					webUrl,
					Globals.NewHivePrefix,
					"HkbArticleTemplateID",
					articleTemplateId);
			}

			return result;
		}

		/// <summary>
		/// Creates URL for article template creation.
		/// </summary>
		/// <param name="web">SPWeb where articles templates list is located. Current SPWeb will be used if not specified.</param>
		/// <param name="inWebPart">In web part mode?</param>
		/// <returns>URL.</returns>
		public static String CreateArticleTemplateNewUrl(Page page, SPWeb web, Boolean? inWebPart)
		{
			return CreateArticleTemplateNewUrl(page, web, -1, inWebPart);
		}

		/// <summary>
		/// Creates URL for article template creation.
		/// </summary>
		/// <param name="web">SPWeb where articles templates list is located. Current SPWeb will be used if not specified.</param>
		/// <param name="sourceId">Source article template ID to pass source article template metadata.</param>
		/// <param name="inWebPart">In web part mode?</param>
		/// <returns>URL.</returns>
		public static String CreateArticleTemplateNewUrl(Page page, SPWeb web, Int32 sourceId, Boolean? inWebPart)
		{
			String result = String.Empty;

			String webUrl = GetWebUrl(web);

			Boolean inWebPartVal = GetInWebPartValue(page, inWebPart);

			if (inWebPartVal)
			{
				result = GetBaseUrlForWebPart(page);
				result += String.Format("{0}={1}",
					"HkbClientMode",
					HarePointKnowledgeBaseClientWebPart.HKBClientWebPartMode.ArticleTemplateNew);

				if (sourceId >= 0)
				{
					result += String.Format("&{0}={1}",
						"HkbArticleTemplateNewSrcIdParam",
						sourceId);
				}

				if (web != null)
				{
					result += GetWebUrl64Args(web);
				}
			}
			else
			{
				result = String.Format("{0}/_layouts{1}/HarePoint/KnowledgeBase/ArticleTemplateNew.aspx",
					webUrl,
					Globals.NewHivePrefix);

				if (sourceId >= 0)
				{
					result += String.Format("?{0}={1}",
						"HkbArticleTemplateNewSrcIdParam",
						sourceId);
				}
			}

			return result;
		}

		/// <summary>
		/// Creates URL for article template copy (article template is used as template).
		/// </summary>
		/// <param name="web">SPWeb where articles templates list is located. Current SPWeb will be used if not specified.</param>
		/// <param name="articleTemplateId">Copy template article template ID</param>
		/// <param name="inWebPart">In web part mode?</param>
		/// <returns>URL.</returns>
		public static String CreateArticleTemplateCopyUrl(Page page, SPWeb web, Int32 articleTemplateId, Boolean? inWebPart)
		{
			String result = String.Empty;

			String webUrl = GetWebUrl(web);

			Boolean inWebPartVal = GetInWebPartValue(page, inWebPart);

			if (inWebPartVal)
			{
				result = GetBaseUrlForWebPart(page);
				result += String.Format("{0}={1}&{2}={3}",
					"HkbClientMode",
					HarePointKnowledgeBaseClientWebPart.HKBClientWebPartMode.ArticleTemplateNew,
					"HkbArticleTemplateCopyID",
					articleTemplateId);

				if (web != null)
				{
					result += GetWebUrl64Args(web);
				}
			}
			else
			{
				result = String.Format("{0}/_layouts{1}/HarePoint/KnowledgeBase/ArticleTemplateNew.aspx?{2}={3}",
					webUrl,
					Globals.NewHivePrefix,
					"HkbArticleTemplateCopyID",
					articleTemplateId);
			}

			return result;
		}

		/// <summary>
		/// Creates URL for article template editing.
		/// </summary>
		/// <param name="web">SPWeb where articles list is located. Current SPWeb will be used if not specified.</param>
		/// <param name="articleTemplateId">ID of article template to be edited.</param>
		/// <param name="inWebPart">In web part mode?</param>
		/// <returns>URL.</returns>
		public static String CreateArticleTemplateEditUrl(Page page, SPWeb web, Int32 articleTemplateId, Boolean? inWebPart)
		{
			String result = String.Empty;

			String webUrl = GetWebUrl(web);

			Boolean inWebPartVal = GetInWebPartValue(page, inWebPart);

			if (inWebPartVal)
			{
				result = GetBaseUrlForWebPart(page);
				result += String.Format("{0}={1}&{2}={3}",
					"HkbClientMode",
					HarePointKnowledgeBaseClientWebPart.HKBClientWebPartMode.ArticleTemplateEdit,
					"HkbArticleTemplateID",
					articleTemplateId);

				if (web != null)
				{
					result += GetWebUrl64Args(web);
				}
			}
			else
			{
				result = String.Format("{0}/_layouts{1}/HarePoint/KnowledgeBase/ArticleTemplateEdit.aspx?{2}={3}",
					webUrl,
					Globals.NewHivePrefix,
					"HkbArticleTemplateID",
					articleTemplateId);
			}

			return result;
		}

		/// <summary>
		/// Creates URL for Attachment file
		/// </summary>
		/// <param name="web">SPWeb where articles list is located. Current SPWeb will be used if not specified.</param>
		/// <param name="attachmentName">Name of the file to get a URL for</param>
		/// <param name="inWebPart">In web part mode?</param>
		/// <returns>URL.</returns>
		public static String CreateAttachmentUrl(Page page, SPWeb web, String attachmentName, Boolean? inWebPart)
		{
			String result = String.Empty;

			String webUrl = GetWebUrl(web);

			result = String.Format("{0}/{1}/{2}",
				webUrl,
				"HKBAttachment",
				attachmentName);

			return result;
		}


		#region Private Methods
		private static String GetWebUrl(SPWeb web)
		{
			if ((web == null) &&
				(SPContext.Current != null))
			{
				web = SPContext.Current.Web;
			}

			String webUrl = web != null ? web.Url : String.Empty;

			return webUrl;
		}

		private static String GetWebUrl64Args(SPWeb web)
		{
			if (web == null)
			{
				return String.Empty;
			}

			String webUrl64Parameter = HttpUtility.UrlEncode(Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(web.Url)));
			String webUrl64Args = String.Format("&{0}={1}", "HkbWebUrl", webUrl64Parameter);

			return webUrl64Args;
		}

		private static Boolean GetInWebPartValue(Page page, Boolean? inWebPartArg)
		{
			Boolean result = false;

			if (inWebPartArg.HasValue)
			{
				result = inWebPartArg.Value;
			}
			else
			{
				HttpRequest request = null;
				if ((page != null) && (page.Request != null))
				{
					request = page.Request;
				}
				else if ((HttpContext.Current != null) && (HttpContext.Current.Request != null))
				{
					request = HttpContext.Current.Request;
				}

				if (request != null)
				{
					result = request.Url.ToString().Contains("HkbClientMode");
				}
			}

			return result;
		}

		private static String GetBaseUrlForWebPart(Page page)
		{
			String result = String.Empty;

			HttpRequest request = null;

			if ((page != null) && (page.Request != null))
			{
				request = page.Request;
			}
			else if ((HttpContext.Current != null) && (HttpContext.Current.Request != null))
			{
				request = HttpContext.Current.Request;
			}

			if (request != null)
			{
				result = request.Url.ToString();
				Int32 qsStartChar = result.IndexOf('?');
				if (qsStartChar >= 0)
				{
					result = result.Substring(0, qsStartChar);
				}
			}

			if (result.Contains("?"))
			{
				result += "&";
			}
			else
			{
				result += "?";
			}

			return result;
		}
		#endregion
	}
}
