using System;
using HarePoint.KnowledgeBase.Configuration;
using HarePoint.KnowledgeBase.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using HarePoint.KnowledgeBase.RSS;
using System.Xml;
using System.ServiceModel.Syndication;
using HarePoint.KnowledgeBase.Extensions;
using System.Web;

namespace HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase
{
    public partial class rss : LayoutsPageBase
    {
        
        HKBLocalConfig localConfig;
        SPWeb web;
		
		protected void Page_Load(object sender, EventArgs e)
		{
            // получение текущего сайта
            web = SPContext.Current.Web;
            
			// генерация RSS для выбранного атрибута видимости
            bool generateRv2 = Request.QueryString["Type"] == "RSS"; // если запрос на RSS
            bool generateAtom10 = !generateRv2; // если запрос ни на что не указывает - создать ATOM
			
			// подготовка контейнерного объекта для RSS
            XmlWriter writer = XmlWriter.Create(Response.OutputStream);


            // объект генерации RSS
            RssGenerator rss = new RssGenerator(
                LocalConfig.Properties.GetValue<string>("RssFeedTitle"),
                LocalConfig.Properties.GetValue<string>("RssFeedDescription"),
                LocalConfig.Properties.GetValue<string>("RssFeedComments"),
                web.Locale.ToString(),
                GetFullyQualifiedURL(""));


            // сгенерить объект фида
            SyndicationFeed feed = rss.GetFeed(web, null);


			// тип генерации - ATOM
			if (generateAtom10)
			{
				// внесение изменений в кодировку HTTP-ответа
			    Response.ContentType = "application/xml";
			    // создание объекта для записи ATOM
				Atom10FeedFormatter atom = new Atom10FeedFormatter(feed);
				// ватомизация фида RSS из переменных выше и помещение результата в контейнерный объект
				atom.WriteTo(writer);
			}
			// тип генерации - RSS
            else if (generateRv2)
            {
				// внесение изменений в кодировку HTTP-ответа
                Response.ContentType = "application/xml";

				// создание объекта для записи RSS
                Rss20FeedFormatter rss20 = new Rss20FeedFormatter(feed);
				// ватомизация фида RSS из переменных выше и помещение результата в контейнерный объект
                rss20.WriteTo(writer);
			}
 
			// закрыть поток записи
			writer.Close();

		}

        #region HKB Configuration


        /// <summary>
        /// Локальная конфигурация HKB для набора сайтов с назначенной коллекции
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
                                localConfig = HKBLocalConfig.GetConfig(web.Site.ID, web.ID);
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

        #endregion
		
    	public static Uri GetFullyQualifiedURL(string s)
		{
		    Uri relativeRoot = HttpContext.Current.Request.Url;
            Uri u = new Uri(relativeRoot, s);
 
			return u;
		}
	}
}
