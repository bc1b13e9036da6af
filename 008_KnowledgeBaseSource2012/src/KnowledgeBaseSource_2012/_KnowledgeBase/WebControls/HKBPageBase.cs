using DevExpress.Web.ASPxClasses;
using HarePoint.KnowledgeBase.Configuration;
using HarePoint.KnowledgeBase.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System;
using System.Web.UI;
using HarePoint.KnowledgeBase.DevExpressUtils;

namespace HarePoint.KnowledgeBase.WebControls
{
    /// <summary>
    /// Базовый класс для страниц HKB
    /// </summary>
    public class HKBPageBase : LayoutsPageBase
    {
        SPWeb kbWeb;
        HKBLocalConfig localConfig;
		DevExpressThemeApplier themeApplier;

        /// <summary>
        /// Базовый веб-сайт HKB (либо получение из настроек)
        /// </summary>
        public SPWeb KbWeb
        {
            get
            {
                // если с сайтом не определен, определить из контекста
                if (kbWeb == null) kbWeb = SPContext.Current.Web;

                // возврат сайта
                return kbWeb;
            }
            set
            {
                kbWeb = value;
            }
        }

        /// <summary>
        /// Конфигурационный контейнер
        /// </summary>
        public HKBLocalConfig LocalConfig
        {
            get
            {
                // если локальная конфигурация еще не загружена
                if (localConfig == null)
                {
                    try
                    {
                        // загрузка локальной конфигурации от имени системы
                        SPSecurity.RunWithElevatedPrivileges(() => 
                        {
                            localConfig = HKBLocalConfig.GetConfig(KbWeb.Site.ID, KbWeb.ID);
                        });
                    }
                    catch (Exception ex)
                    {
                        HKBLog.WriteException(ex, "Unable to load HKB local config");
                    }
                }

                // возвращение объекта локальной конфигурации 
                return localConfig;
            }
        }
		
		DevExpressThemeApplier ThemeApplier
		{
            get
			{
				if (themeApplier == null)
					themeApplier = new DevExpressThemeApplier(this, "Office2010Silver", null);
				return themeApplier;
			}
		}

        protected override void OnPreRender(EventArgs e)
		{
            ThemeApplier.ApplyTheme();
			base.OnPreRender(e);
		}
		
        protected override void OnLoad(EventArgs e)
		{
            ASPxWebControl.SetIECompatibilityMode(ASPxIECompatibilityMode.Edge, this);
			base.OnLoad(e);
		}
    }
}
