using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using HarePoint.KnowledgeBase.Extensions;
using HarePoint.KnowledgeBase.Diagnostics;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using System.Web;

namespace HarePoint.KnowledgeBase.Http
{
    /// <summary>
    /// Специализированный http-модуль для подсчета запросов статей
    /// </summary>
    public class HKBHttpModule : IHttpModule
    {

        #region Статические части (конфигурация)

        const string ModificationName = "HarePointKnowledgeBaseHttpModule";
        const string ModificationPath = "configuration/system.webServer/modules";
        const string ModificationOwner = "HarePointKnowledgeBase";

        /// <summary>
        /// Создание конфигурационной записи о модуле
        /// </summary>
        /// <returns>Конфигурационная запись</returns>
        private static SPWebConfigModification CreateModification()
        {
            string typeName = typeof(HKBHttpModule).AssemblyQualifiedName;

                return
                new SPWebConfigModification
                {
                    Name = string.Format(@"add[@name=""{0}""][@type=""{1}""]", ModificationName, typeName),
                    Owner = ModificationOwner,
                    Path = ModificationPath,
                    Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                    Value = string.Format(@"<add name=""{0}"" type=""{1}"" />", ModificationName, typeName),
                };
        }

        /// <summary>
        /// Внести в конфигацию файла web.config запись об объекте в череда Http-модулей
        /// </summary>
        /// <param name="webConfigModifications">Конфигация web.config</param>
        public static void Deploy(Collection<SPWebConfigModification> webConfigModifications)
        {
            SPWebConfigModification modification = CreateModification();

            // удаление существующих записей
            while (webConfigModifications.Remove(modification)) { }

            // если записи нет, добавление записи
            if (webConfigModifications.IndexOf(modification) < 0)
            {
                webConfigModifications.Add(modification);
            }
        }

        /// <summary>
        /// Удаление записи в файле конфигурации об объекте в череда Http-модулей
        /// </summary>
        /// <param name="webConfigModifications">Конфигация web.config</param>
        public static void Retract(Collection<SPWebConfigModification> webConfigModifications)
        {
            try
            {
                SPWebConfigModification modification = CreateModification();

                // удаление существующих записей
                while (webConfigModifications.Remove(modification)) { }
            }
            catch (Exception ex)
            {
                HKBLog.WriteException(ex);
            }
        }
        
        #endregion
        


        #region Содержание Http-модуля

        /// <summary>
        /// Поток очереди событий просмотра статей
        /// </summary>
        Thread threadQueueWorker;
        /// <summary>
        /// Очередь событий просмотра статей
        /// </summary>
        Queue<ViewStatInfo> queueStats;


        /// <summary>
        /// Флаг выполнения потока очереди. 
        /// Изменяется из основного потока и проверяется из побочного.
        /// </summary>
        volatile bool threadQueueWorkerRunning;

        
        #region Определения интерфейса IHttpModule

        /// <summary>
        /// Освобождение занятых ресурсов
        /// </summary>
        public void Dispose()
        {
            StopQueueThread();
        }

        /// <summary>
        /// Инициализация модуля
        /// </summary>
        /// <param name="context">Внешний контекст приложения</param>
        public void Init(HttpApplication context)
        {
            // запуск потока очереди
            StartQueueThread();

            context.PreRequestHandlerExecute += new EventHandler(context_PreRequestHandlerExecute);
            context.PostRequestHandlerExecute += new EventHandler(context_PostRequestHandlerExecute);
        }

        void context_PreRequestHandlerExecute(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Получить адрес сайта, значение которого пришло динамически
        /// </summary>
        /// <param name="httpRequest">Запрос на HTTP-обработку</param>
        /// <returns>Адрес</returns>
        private string GetWebUrl(HttpRequest httpRequest)
        {
            try
            {
                // если строковоя переменная не определена вернуть пустую строку
                string urlStrBase64 = httpRequest["HkbWebUrl"];
                if (string.IsNullOrEmpty(urlStrBase64)) return string.Empty;

                // раскодирование переданного в кодировке Base64 адреса
                string urlStr = Encoding.Default.GetString(Convert.FromBase64String(urlStrBase64));

                return urlStr;
            }
            catch
            {
                return string.Empty;
            }
        }

        void context_PostRequestHandlerExecute(object sender, EventArgs e)
        {
                // получение полного контекста http
                HttpContext curContext = HttpContext.Current;
                // получение всех значений, пришедших к приложению
                HttpRequest curRequest = curContext.Request;
                // получение запрашиваемого пути на сервере
                string path = curRequest.Path;

                // если запрашиваемая страница - штатная страницы просмотра статьи
                if (path.Contains("Article.aspx") || curRequest["HkbClientMode"] != null)
                {
                    // получение идентификатора статьи
                    int itemId;
                    
                    //если идентификатор статьи получен
                    if (int.TryParse(curRequest["HkbArticleID"], out itemId))
                    {
                        // получение динамического адреса рабочего сайта (т.к. ссылка на HTTP-модуль может менятся от сайта к сайту)
                        string webUrl = GetWebUrl(curRequest);


                        // если получен объект пользователя и получен его идентификатор доступа
                        if (curContext.User != null && curContext.User.Identity != null)
                        {
                            // запись просмотра в очередь статистики с указанием имени пользователя и признака анонимности
                            AddItemToQueueThread(new ViewStatInfo(webUrl, itemId, curContext.User.Identity.Name, !curContext.User.Identity.IsAuthenticated, curContext));
                        }
                        // если объект пользователя не получен
                        else
                        {
                            // запись просмотра в очередь статистики без имени пользователя
                            AddItemToQueueThread(new ViewStatInfo(webUrl, itemId, string.Empty, false, curContext));
                        }
                    }

                }
        }

        #endregion


        #region Организация потока очереди

        /// <summary>
        /// Запустить в отдельном потоке обработчик 
        /// </summary>
        private void StartQueueThread()
        {
            // создать очередь событий просмотра
            queueStats = new Queue<ViewStatInfo>();
            // выставить состояние потока
            threadQueueWorkerRunning = true;
            // запустить отдельный поток и перегнать ссылку на данный объект: thread(this)
            threadQueueWorker = new Thread(QueueThreadWorker);
            threadQueueWorker.Start(this);
        }

        /// <summary>
        /// Остановить выполнение побочного потока
        /// </summary>
        private void StopQueueThread()
        {
            // изменение состояния потока в данном Http-модуле
            threadQueueWorkerRunning = false;

            // если не получилось дождаться завершения потока после истечения ожидания
            if (threadQueueWorker != null && !threadQueueWorker.Join(2000))
            {
                // принудительно прерывание работы потока
                threadQueueWorker.Abort();
            }
        }


        /// <summary>
        /// Функция побочного потока
        /// </summary>
        /// <param name="arg">Объект Http-модуля</param>
        private void QueueThreadWorker(object arg)
        {
            while (threadQueueWorkerRunning)
            {
                bool lockTaken = false;
                List<ViewStatInfo> batch = new List<ViewStatInfo>();

                try
                {
                    // захватить очередь
                    Monitor.Enter(queueStats, ref lockTaken);

                    // в цикле определенное общее число элементов
                    for (int i = 0; i < 1000; i++)
                    {
                        // если элементов нет, выйти из цикла
                        if (queueStats.Count == 0) break;

                        // достать объект события из очереди
                        batch.Add(queueStats.Dequeue());
                    }
                }
                finally
                {
                    // освобождение очереди
                    if (lockTaken) Monitor.Exit(queueStats);
                }

                // обработать события просмотра
                foreach (ViewStatInfo item in batch) ProcessItemSync(item);

                // приостановка процессора
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Добавить объект в очередь просмотра
        /// </summary>
        /// <param name="item">Объект события просмотра</param>
        private void AddItemToQueueThread(ViewStatInfo item)
        {
            // если очередь не создана
            if (queueStats == null) return;
            
                bool lockTaken = false;

                try
                {
                    // захватить очередь
                    Monitor.Enter(queueStats, ref lockTaken);
                    
                    // добавить событие в очередь
                    queueStats.Enqueue(item);
                }
                finally
                {
                    // освжобождение доступа к очереди
                    if (lockTaken) Monitor.Exit(queueStats);
                }
        }


        /// <summary>
        /// Обработать элемент очереди синхронно
        /// </summary>
        /// <param name="item">Элемент очереди</param>
        private void ProcessItemSync(ViewStatInfo item)
        {
            // синхронный вызов обработки события просмотра
            ProcessItemSyncImpl(item, false);
        }

        /// <summary>
        /// Синхронная обработка элемента в очереди
        /// </summary>
        /// <param name="item">Элемент очереди</param>
        /// <param name="needUnsafeUpdates">Нужен ли небезопасный режим обновления элементов SharePoint</param>
        private void ProcessItemSyncImpl(ViewStatInfo item, bool needUnsafeUpdates)
        {
            if (item == null) return;


            // получить контекст просмотра, сохраненный во время запроса
            SPContext context = item.Context;

            // если контекст не найден попробовать получить его через SPContext.Current
            if (context == null) context = SPContext.Current;

            // если не получилось получить контекст, то выйти
            if (context == null) return;

            // контейнер рабочего сайта
            SPSite site = null;
            // рабочий сайт
            SPWeb web = null;

            try
            {
                // попытка определения списка HKB
                SPList list = null;
                // получение адреса рабочего сайта
                string webUrl = item.WebUrl;


                // если получен динамический адрес для проявления HTTP-модуля
                if (!string.IsNullOrEmpty(webUrl))
                {
                    // сгенерировать рабочий сайт из адреса через контейнер
                    site = new SPSite(webUrl);
                    web = site.OpenWeb();

                    // получить список статистики из рабочего сайта
                    list = SPWebExtensions.TryGetList(web, "Lists/HKBStatistics");
                }
                else
                {
                    // получить рабочий сайт из контекста
                    web = context.Web;

                    // получить список статистики из рабочего сайта
                    list = SPWebExtensions.TryGetList(web, "Lists/HKBStatistics");
                }



                // сохранение существующего состояния небезопасного режима обновления
                bool AllowUnsafeUpdatesDefault = false;

                // если необходимо выставить небезопасный режим
                if (needUnsafeUpdates)
                {
                    // временное сохранение состояния небезопасного режима обновления
                    AllowUnsafeUpdatesDefault = web.AllowUnsafeUpdates;

                    // установка небезопасного режима обновления (необходимо для сохранения измененных сведений о событиях безопасности элемента)
                    web.AllowUnsafeUpdates = true;
                }



                // запрос для получения элемента статистики
                SPQuery query = new SPQuery();

                // строка запроса CAML
                string queryStr = string.Format(
                    "<Where><Eq><FieldRef Name='{0}' LookupId='TRUE'/><Value Type='Lookup'>{1}</Value></Eq></Where>",
                    "ArticleId", item.ItemId);

                // установка запроса
                query.Query = queryStr;


                // получить коллекцию элементов статистики
                SPListItemCollection items = list.GetItems(query);

                // текущий элемент, объявленный для статистики
                SPListItem curItem = null;

                // количество просмотров по умолчанию
                int viewcount = 0;

                // если не было найдено ни одного совпадения аудита для данной статьи
                if (items.Count == 0)
                {
                    // добавить конструкцию для аудита - элемент статистики
                    curItem = list.AddItem();
                    // установить заголовок
                    curItem["Title"] = item.ItemId.ToString();
                    // установить идентификатор статьи
                    curItem["ArticleId"] = item.ItemId;

                    // начальное число просмотров = 0
                    viewcount = 0;
                }
                // если статья найдена
                else
                {
                    // получить элемент статьи из коллекции статистики
                    curItem = items[0];
                    // получить текущее число просмотров статьи
                    viewcount = (int)(double)curItem["ViewCount"];

                    // инкремент числа просмотров
                    viewcount++;
                }
                // установка значения количества просмотров
                curItem["ViewCount"] = viewcount;



                // сохранение изменений в элементе
                curItem.Update();



                // восстановление небезопасного режима, если он был изменен
                if (needUnsafeUpdates) web.AllowUnsafeUpdates = AllowUnsafeUpdatesDefault;
            }
            catch (Exception ex)
            {
                HKBLog.WriteException(ex, "Unable to add view stats info");
            }
            finally
            {
                // если получены новые объекты 
                if (site != null)
                {
                    // уничтожить объекты доступа
                    if (web != null) web.Dispose();
                    site.Dispose();
                }
            }
        }

        #endregion

        /// <summary>
        /// Описание объекта статистики просмотра статьи
        /// </summary>
        class ViewStatInfo
        {
            public int ItemId { get; private set; }

            public string UserName { get; private set; }

            public bool Anonymous { get; private set; }
            
            public SPContext Context { get; private set; }


            /// <summary>
            /// Адрес веб-сайта
            /// </summary>
            public string WebUrl { get; private set; }

            /// <summary>
            /// Новый объект статистики просмотра
            /// </summary>
            /// <param name="webUrl">Адрес веб-сайта</param>
            /// <param name="itemId">Идентификатор элемента списка статей</param>
            /// <param name="userName">Имя пользователя (просмотревшего статью)</param>
            /// <param name="anonymous">Анонимность просмотра</param>
            /// <param name="httpContext">Контекст HTTP</param>
            public ViewStatInfo(string webUrl, int itemId, string userName, bool anonymous, HttpContext httpContext)
            {
                WebUrl = webUrl;
                ItemId = itemId;
                UserName = userName;
                Anonymous = anonymous;
                Context = SPContext.GetContext(httpContext);
                if (string.IsNullOrEmpty(WebUrl) && Context != null && Context.Web != null) WebUrl = Context.Web.Url;
            }
        }
        #endregion
    }
}
