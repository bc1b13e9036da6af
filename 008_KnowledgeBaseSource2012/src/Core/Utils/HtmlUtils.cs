using System.Text.RegularExpressions;
using System.Web;

namespace HarePoint.KnowledgeBase.Utils
{
	public static class HtmlUtils
	{
		/// <summary>
		/// Returns the text of the HTML: tags removed, entities decoded.
		/// </summary>
		public static string RemoveHtmlTags(string html)
		{
			if (string.IsNullOrEmpty(html))
			{
				return string.Empty;
			}

			return HttpUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", string.Empty));
		}
	}
}
