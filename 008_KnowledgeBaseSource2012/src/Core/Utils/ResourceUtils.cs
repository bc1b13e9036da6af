using System.Globalization;
using System.Resources;

namespace HarePoint.KnowledgeBase.Utils
{
	/// <summary>
	/// The Knowledge Base's localized strings (Resources/HarePointKnowledgeBase.resx).
	/// </summary>
	public static class ResourceUtils
	{
		private static readonly ResourceManager resources = new ResourceManager("HarePoint.KnowledgeBase.Resources.HarePointKnowledgeBase", typeof(ResourceUtils).Assembly);

		/// <summary>
		/// Returns the string of the key in the current UI culture.
		/// </summary>
		public static string GetLocalizedString(string key)
		{
			return resources.GetString(key, CultureInfo.CurrentUICulture);
		}
	}
}
