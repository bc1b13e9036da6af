using System;
using Microsoft.SharePoint;
using HarePoint.KnowledgeBase.Extensions;

namespace HarePoint.KnowledgeBase.WebControls
{
	/// <summary>
	/// The base class for the HarePoint Knowledge Base's web controls that show articles.
	/// </summary>
	public abstract class ArticlesListControlBase : HKBControlBase
	{
		private SPList articlesList;

		/// <summary>
		/// Gets the SharePoint List of articles.
		/// If lits cannot be found a new exception is thrown.
		/// </summary>
		public SPList ArticlesList
		{
			get
			{
				if (articlesList == null)
				{
					this.articlesList = SPWebExtensions.TryGetList(this.KbWeb, "Lists/HKBArticle");
					if (articlesList == null)
					{
						throw new InvalidOperationException(String.Format("Unable to find list {0}.", "Lists/HKBArticle"));
					}
				}

				return this.articlesList;
			}
		}
	}
}
