/*
 * Abstract base for controls that need the knowledge base's categories list; it looks that list up
 * in KbWeb on first use, caches it for the control's lifetime, and its page lifecycle overrides
 * only pass through to the base class.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Security.Permissions;
using System.ComponentModel.Design.Serialization;
using DevExpress.Data;
using DevExpress.Data.Linq;
using DevExpress.Data.Linq.Helpers;
using DevExpress.Data.Utils;
using DevExpress.Web;
using DevExpress.Web.Data;
using DevExpress.Web.ASPxEditors;
using DevExpress.Web.ASPxGridView;
using HarePoint.KnowledgeBase.Diagnostics;
using HarePoint.KnowledgeBase.Extensions;
using HarePoint.KnowledgeBase.Utils;

using HarePointGlobals=HarePoint.KnowledgeBase.Globals;

namespace HarePoint.KnowledgeBase.WebControls
{
	public abstract class CategoriesListControlBase : HKBControlBase
	{
		/// <summary>
		/// Holds the resolved list; it stays null until CategoriesList is first read successfully.
		/// </summary>
		private SPList categoriesList;

		/// <summary>
		/// Gets the SharePoint List of categories.
		/// If lits cannot be found a new exception is thrown.
		/// </summary>
		public SPList CategoriesList
		{
			get
			{
				// The lookup runs only while nothing is cached, so later reads reuse the same
				// list.
				if (categoriesList == null)
				{
					// Define a list of the categories.
					this.categoriesList = SPWebExtensions.TryGetList(this.KbWeb, "Lists/HKBCategory");
					if (categoriesList == null)
					{
						// Nothing is cached on failure, so the next read repeats the lookup.
						throw new InvalidOperationException(String.Format("Unable to find list {0}.", "Lists/HKBCategory"));
					}
				}

				return this.categoriesList;
			}
		}



		/// <summary>
		/// These lifecycle overrides add no behaviour, so derived controls get the base behaviour
		/// unchanged.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
		}

		protected override void CreateChildControls()
		{
			base.CreateChildControls();
		}
	}
}
