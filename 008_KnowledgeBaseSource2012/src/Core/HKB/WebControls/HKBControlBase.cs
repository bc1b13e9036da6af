using System;
using System.Web.UI;
using Microsoft.SharePoint;
using Convert = System.Convert;

using HarePoint.KnowledgeBase.WebParts;
using HarePoint.KnowledgeBase.Configuration;
using HarePoint.KnowledgeBase.Diagnostics;
using HarePoint.KnowledgeBase.Extensions;
using HarePoint.KnowledgeBase.Utils;
using DevExpress.Data;

namespace HarePoint.KnowledgeBase.WebControls
{
	/// <summary>
	/// Base class for all HarePoint Knowledge Base web parts. Provides some basic web part functions for gettings and setting web part properties.
	/// </summary>
	public abstract class HKBControlBase : System.Web.UI.WebControls.CompositeControl, INamingContainer
	{
		private SPWeb kbWeb;
		private HKBLocalConfig localConfig;

		/// <summary>
		/// Gets or sets the SharePoint architecture's site containing web part.
		/// </summary>
		public SPWeb KbWeb
		{
			get
			{
				if (kbWeb == null)
				{
					// NOTE: Always possible to fall back with SPContext.Current.Web
					// because its a user-used page by default.
					this.kbWeb = SPContext.Current.Web;
				}

				return kbWeb;
			}

			set
			{
				kbWeb = value;
			}
		}

		/// <summary>
		/// Gets the local HKB configuration.
		/// </summary>
		public HKBLocalConfig LocalConfig
		{
			get
			{
				if (localConfig == null)
				{
					SPSecurity.CodeToRunElevated act = null;

					try
					{
						// In some deployments the SP site collection is accessed by the anonymous user
						// and LocalConfig is ASSIGNED as NULL due to the exception!
						// In scenario with the web part rendered twice: #1 by anonymous user and #2 with current user
						// it assigns NULL for the currently interacting user AFTER assigning the proper config!

						if (act == null)
						{
							act = new SPSecurity.CodeToRunElevated(
								delegate
								{
									this.localConfig = HKBLocalConfig.GetConfig(
										this.KbWeb.Site.ID,
										this.KbWeb.ID);
								});
						}

						SPSecurity.RunWithElevatedPrivileges(act);
					}
					catch (Exception ex)
					{
						HKBLog.WriteException(ex, "Unable to load HKB local config");
					}
				}

				return localConfig;
			}
		}

		/// <summary>
		/// Arguments of a <see cref="T:System.Web.UI.WebControls.ListControl"/> event registered through function.
		/// </summary>
		protected String OperationArgument
		{
			get
			{
				return this.Page.Request.Form["__EVENTARGUMENT"];
			}
		}

		/// <summary>
		/// Type of a <see cref="T:System.Web.UI.WebControls.ListControl"/> event registered through function.
		/// </summary>
		protected String OperationType
		{
			get
			{
				return this.Page.Request.Form["__EVENTTARGET"];
			}
		}

        /// <summary>
        /// Indicates, whether the page that hosts the control is run in the SharePoint web part.
        /// </summary>
        public Boolean InWebPart { get; set; }
	}
}
