using System;
using Microsoft.SharePoint;
using HarePoint.KnowledgeBase.Extensions;

namespace HarePoint.KnowledgeBase.WebControls
{
	/// <summary>
	/// The base class for the HarePoint Knowledge Base's web controls that show article templates.
	/// </summary>
	public abstract class ArticleTemplatesListControlBase : HKBControlBase
	{
		private SPList articleTemplatesList;

		/// <summary>
		/// Gets the SharePoint List of article templates.
		/// If lits cannot be found a new exception is thrown.
		/// </summary>
		public SPList ArticleTemplatesList
		{
			get
			{
				if (articleTemplatesList == null)
				{
					this.articleTemplatesList = SPWebExtensions.TryGetList(this.KbWeb, "Lists/HKBArticleTemplate");
					if (articleTemplatesList == null)
					{
						throw new InvalidOperationException(String.Format("Unable to find list {0}.", "Lists/HKBArticleTemplate"));
					}
				}

				return this.articleTemplatesList;
			}
		}
	}
}
