/*
 * Builds the knowledge base's own SharePoint ribbon tab for the current page or client web part. A
 * caller constructs HKBRibbon with the web, the configuration and optionally the current item id.
 * It then calls Add for a page, AddInWebPart for the client web part, or HideRibbon to hide the
 * ribbon. Add and AddInWebPart map the page class or web part mode to a RibbonScope. For five of
 * those scopes, AddImpl injects the tab XML, wires a JavaScript handler to each button command and
 * trims every button the scope and the user's roles don't allow. The ribbon field links these
 * steps: only AddRibbonTab assigns it, and the trimming step works on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Xml;
using HarePoint.KnowledgeBase.Configuration;
using HarePoint.KnowledgeBase.Data;
using HarePoint.KnowledgeBase.Extensions;
using HarePoint.KnowledgeBase.Utils;
using HarePoint.KnowledgeBase.WebParts;
using HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase;
using System.Reflection;


namespace HarePoint.KnowledgeBase.Ribbon
{
    /// <summary>
    /// Each instance holds the state for building a ribbon. The item id, the web-part flag and the
    /// scope set by the last Add or AddInWebPart call are fields that AddImpl and AddTabEvents
    /// read, so an entry method must set them first.
    /// </summary>
    internal class HKBRibbon
    {
        /// <summary>
        /// Supplies UserRoles. UserRoles decides the admin flag in the constructor and the visible
        /// button set for each scope in AddImpl.
        /// </summary>
        HKBLocalConfig config;
        /// <summary>
        /// Passed to every UrlUtils call that builds a button's target URL. Also used to look up
        /// the articles list when deciding on the approve and reject commands.
        /// </summary>
        SPWeb web;
        /// <summary>
        /// Id of the category, article or template the page shows. It goes into the edit, delete,
        /// copy and create-from URLs and into the postback arguments. The two-argument constructor
        /// sets 0, which still passes the itemId &gt;= 0 checks in AddTabEvents, so the item
        /// commands are built then too.
        /// </summary>
        int itemId;
        /// <summary>
        /// Assigned only in AddRibbonTab. AddImpl trims buttons only after it is set. HideRibbon
        /// fetches its own local ribbon and never reads this field.
        /// </summary>
        SPRibbon ribbon;

        /// <summary>
        /// When true, most command handlers navigate the whole window instead of opening a modal
        /// dialog, and the flag is passed on to every UrlUtils call. Only AddInWebPart sets it to
        /// true; the constructor sets it to false.
        /// </summary>
        bool inWebPart;

        /// <summary>
        /// Ribbon XML for the single tab, registered under Ribbon.Tabs._children. Each button Id
        /// must also appear in AddImpl's commandIds, or it can never be trimmed. Each Command must
        /// match an SPRibbonCommand id built in AddTabEvents, or the button gets no handler. Each
        /// TemplateAlias must be one of the ControlRef aliases in contextualTabTemplate. Image URLs
        /// are built by concatenating Globals.NewHivePrefix into the _layouts path.
        /// </summary>
        string mainTab = @"
<Tab
    Id=""HarePoint.KnowledgeBase.Ribbon.TabMain""
    Title=""Knowledge Base""
    Description=""Knowledge Base""
    Sequence=""1105"">
    <Scaling
        Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.Scaling"">
        <MaxSize
            Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.MaxSize""
            GroupId=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles""
            Size=""OneLargeTwoMedium""/>
        <Scale
            Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.Scaling.CustomTabScaling""
            GroupId=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles""
            Size=""OneLargeTwoMedium"" />
        <MaxSize
            Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.MaxSize""
            GroupId=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories""
            Size=""OneLargeTwoMedium""/>
        <Scale
            Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.Scaling.CustomTabScaling""
            GroupId=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories""
            Size=""OneLargeTwoMedium"" />
        <MaxSize
            Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.MaxSize""
            GroupId=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates""
            Size=""OneLargeTwoMedium""/>
        <Scale
            Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.Scaling.CustomTabScaling""
            GroupId=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates""
            Size=""OneLargeTwoMedium"" />
    </Scaling>
    <Groups Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.Groups"">
        <Group
            Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories""
            Description=""Categories""
            Title=""Categories""
            Sequence=""52""
            VisibilityContext=""Categories""
            Template=""Ribbon.Templates.HarePoint.KnowledgeBase.Group"">
            <Controls
                Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.Controls"">
                <Button
                    Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnAllCategories""
                    Sequence=""30""
                    Description=""Browse All Categories""
                    Command=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnAllCategories.Click""
                    Image32by32=""/_layouts" + Globals.NewHivePrefix + @"/images/HarePoint/KnowledgeBase/AllCategories32x32.png""
                    LabelText=""Browse All Categories""
                    TemplateAlias=""cust1""/>
                <Button
                    Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnNewCategory""
                    Sequence=""31""
                    Description=""Create New Category""
                    Command=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnNewCategory.Click""
                    Image32by32=""/_layouts" + Globals.NewHivePrefix + @"/images/HarePoint/KnowledgeBase/NewCategory32x32.png""
                    LabelText=""New Category""
                    TemplateAlias=""cust2""/>
                <Button
                    Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnEditCategory""
                    Sequence=""32""
                    Image32by32=""/_layouts" + Globals.NewHivePrefix + @"/images/HarePoint/KnowledgeBase/EditCategory32x32.png""
                    Description=""Edit Category""
                    Command=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnEditCategory.Click""
                    LabelText=""Edit Category""
                    TemplateAlias=""cust3""/>
                <Button
                    Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnDeleteCategory""
                    Sequence=""33""
                    Image32by32=""/_layouts" + Globals.NewHivePrefix + "/images/HarePoint/KnowledgeBase/Delete32x32.png" + @"""
                    Description=""Delete Category""
                    Command=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnDeleteCategory.Click""
                    LabelText=""Delete Category""
                    TemplateAlias=""cust4""/>               
            </Controls>
        </Group>       
        <Group
            Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles""
            Description=""Articles""
            Title=""Articles""
            Sequence=""53""
            VisibilityContext=""Articles""
            Template=""Ribbon.Templates.HarePoint.KnowledgeBase.Group"">
            <Controls
                Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.Controls"">
                <Button
                    Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnNewArticle""
                    Sequence=""15""
                    Description=""Create New Article""
                    Command=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnNewArticle.Click""
                    Image32by32=""/_layouts" + Globals.NewHivePrefix + @"/images/HarePoint/KnowledgeBase/NewArticle32x32.png""
                    LabelText=""New Article""
                    TemplateAlias=""cust1""/>
                <Button
                    Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnEditArticle""
                    Sequence=""16""
                    Image32by32=""/_layouts" + Globals.NewHivePrefix + @"/images/HarePoint/KnowledgeBase/EditArticle32x32.png""
                    Description=""Edit Article""
                    Command=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnEditArticle.Click""
                    LabelText=""Edit Article""
                    TemplateAlias=""cust2""/>
                <Button
                    Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnDeleteArticle""
                    Sequence=""17""
                    Image32by32=""/_layouts" + Globals.NewHivePrefix + "/images/HarePoint/KnowledgeBase/Delete32x32.png" + @"""
                    Description=""Delete Article""
                    Command=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnDeleteArticle.Click""
                    LabelText=""Delete Article""
                    TemplateAlias=""cust3""/>
                <Button
                    Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnCopyArticle""
                    Sequence=""18""
                    Image32by32=""/_layouts" + Globals.NewHivePrefix + @"/images/HarePoint/KnowledgeBase/CopyArticle32x32.png""
                    Description=""Copy Article""
                    Command=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnCopyArticle.Click""
                    LabelText=""Copy Article""
                    TemplateAlias=""cust4""/>
                <Button
                    Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnSearchArticle""
                    Sequence=""19""
                    Image32by32=""/_layouts" + Globals.NewHivePrefix + @"/images/HarePoint/KnowledgeBase/SearchArticle32x32.png""
                    Description=""Search Article""
                    Command=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnSearchArticle.Click""
                    LabelText=""Search Article""
                    TemplateAlias=""cust5""/>     
                <Button
                    Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnArticleVersionHistory""
                    Sequence=""20""
                    Image32by32=""/_layouts" + Globals.NewHivePrefix + @"/images/HarePoint/KnowledgeBase/VersionHistory32x32.png""
                    Description=""Version History""
                    Command=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnArticleVersionHistory.Click""
                    LabelText=""Version History""
                    TemplateAlias=""cust6""/>  
                <Button
                    Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnApproveArticle""
                    Sequence=""21""
                    Image32by32=""/_layouts" + Globals.NewHivePrefix + @"/images/HarePoint/KnowledgeBase/Approve32x32.png""
                    Description=""Approve Article""
                    Command=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnApproveArticle.Click""
                    LabelText=""Approve Article""
                    TemplateAlias=""cust7""/>                
                <Button
                    Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnRejectArticle""
                    Sequence=""22""
                    Image32by32=""/_layouts" + Globals.NewHivePrefix + @"/images/HarePoint/KnowledgeBase/Reject32x32.png""
                    Description=""Reject Article""
                    Command=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnRejectArticle.Click""
                    LabelText=""Reject Article""
                    TemplateAlias=""cust8""/>                
            </Controls>
        </Group>                 
        <Group
            Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates""
            Description=""Article Templates""
            Title=""Templates""
            Sequence=""54""
            VisibilityContext=""ArticleTemplates""
            Template=""Ribbon.Templates.HarePoint.KnowledgeBase.Group"">
            <Controls
                Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.Controls"">
                <Button
                    Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnAllArticleTemplates""
                    Sequence=""15""
                    Image32by32=""/_layouts" + Globals.NewHivePrefix + @"/images/HarePoint/KnowledgeBase/AllArticleTemplates32x32.png""
                    Description=""Browse All Templates""
                    Command=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnAllArticleTemplates.Click""
                    LabelText=""Browse All Templates""
                    TemplateAlias=""cust1""/> 
                <Button
                    Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnNewArticleTemplate""
                    Sequence=""16""
                    Description=""Create New Template""
                    Command=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnNewArticleTemplate.Click""
                    Image32by32=""/_layouts" + Globals.NewHivePrefix + @"/images/HarePoint/KnowledgeBase/NewArticleTemplate32x32.png""
                    LabelText=""New Template""
                    TemplateAlias=""cust2""/>
                <Button
                    Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnEditArticleTemplate""
                    Sequence=""17""
                    Image32by32=""/_layouts" + Globals.NewHivePrefix + @"/images/HarePoint/KnowledgeBase/EditArticleTemplate32x32.png""
                    Description=""Edit Template""
                    Command=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnEditArticleTemplate.Click""
                    LabelText=""Edit Template""
                    TemplateAlias=""cust3""/>
                <Button
                    Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnDeleteArticleTemplate""
                    Sequence=""18""
                    Image32by32=""/_layouts" + Globals.NewHivePrefix + "/images/HarePoint/KnowledgeBase/Delete32x32.png" + @"""
                    Description=""Delete Template""
                    Command=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnDeleteArticleTemplate.Click""
                    LabelText=""Delete Template""
                    TemplateAlias=""cust4""/>
                <Button
                    Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnCopyArticleTemplate""
                    Sequence=""19""
                    Image32by32=""/_layouts" + Globals.NewHivePrefix + @"/images/HarePoint/KnowledgeBase/CopyArticleTemplate32x32.png""
                    Description=""Copy Template""
                    Command=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnCopyArticleTemplate.Click""
                    LabelText=""Copy Template""
                    TemplateAlias=""cust5""/> 
                <Button
                    Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnCreateArticleFromTemplate""
                    Sequence=""20""
                    Image32by32=""/_layouts" + Globals.NewHivePrefix + @"/images/HarePoint/KnowledgeBase/NewArticle32x32.png""
                    Description=""New Article from Template""
                    Command=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnCreateArticleFromTemplate.Click""
                    LabelText=""New Article from Template""
                    TemplateAlias=""cust6""/> 
                <Button
                    Id=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnCreateTemplateFromArticle""
                    Sequence=""21""
                    Image32by32=""/_layouts" + Globals.NewHivePrefix + @"/images/HarePoint/KnowledgeBase/NewArticleTemplate32x32.png""
                    Description=""Save Article as Template""
                    Command=""HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnCreateTemplateFromArticle.Click""
                    LabelText=""Save Article as Template""
                    TemplateAlias=""cust7""/>                               
            </Controls>
        </Group>       
    </Groups>
</Tab>";

        /// <summary>
        /// Group template that every group names in its Template attribute. Its Layout Title,
        /// OneLargeTwoMedium, is the Size used by the MaxSize and Scale entries in mainTab, so
        /// renaming one means renaming the other. Its single row places aliases cust1 to cust9 as
        /// large buttons; the Articles group uses eight of them.
        /// </summary>
        string contextualTabTemplate = @"

<GroupTemplate Id=""Ribbon.Templates.HarePoint.KnowledgeBase.Group"">
    <Layout
        Title=""OneLargeTwoMedium"" LayoutTitle=""OneLargeTwoMedium"">
        <Section Alignment=""Top"" Type=""OneRow"">
            <Row>
                <ControlRef DisplayMode=""Large"" TemplateAlias=""cust1"" />
                <ControlRef DisplayMode=""Large"" TemplateAlias=""cust2"" />
                <ControlRef DisplayMode=""Large"" TemplateAlias=""cust3"" />
                <ControlRef DisplayMode=""Large"" TemplateAlias=""cust4"" />
                <ControlRef DisplayMode=""Large"" TemplateAlias=""cust5"" />
                <ControlRef DisplayMode=""Large"" TemplateAlias=""cust6"" />
                <ControlRef DisplayMode=""Large"" TemplateAlias=""cust7"" />
                <ControlRef DisplayMode=""Large"" TemplateAlias=""cust8"" />
                <ControlRef DisplayMode=""Large"" TemplateAlias=""cust9"" />
            </Row>
        </Section>
    </Layout>
</GroupTemplate>
";

        /// <summary>
        /// JavaScript placed in front of each modal command's handler text. openPopup opens an 800
        /// by 600 dialog, and openPopupWithSize takes explicit dimensions. On an OK result, the
        /// callback reloads the page if the dialog returned nothing. Otherwise it navigates to the
        /// returned value when that converts to a non-empty string. For example, OK with
        /// returnValue undefined triggers SP.UI.ModalDialog.RefreshPage; any non-OK result does
        /// nothing.
        /// </summary>
        string commandOpenModal = @"
function openPopupCallback(dialogResult, returnValue) 
{
    if (dialogResult == SP.UI.DialogResult.OK)
    {
        if (returnValue == undefined)
        {
            SP.UI.ModalDialog.RefreshPage(SP.UI.DialogResult.OK);
        }
        else
        {
            var redirectUrl = String(returnValue);
            if (redirectUrl.length > 0)
                document.location.href = returnValue;
        }            
    }
    else
    {   
        //SP.UI.Notify.addNotification(""You cancelled the operation"", false);
    }
}

function openPopupWithSize(targetUrl, targetTitle, popupWidth, popupHeight) 
{
    var options = {
        x : 50,
        y : 50,
        autoSize : false,
        url: targetUrl,
        title: targetTitle,
        allowMaximize: true,
        showClose: true,
        width: popupWidth,
        height: popupHeight,
        dialogReturnValueCallback: openPopupCallback
    }

    SP.UI.ModalDialog.showModalDialog(options);

}

function openPopup(targetUrl, targetTitle) 
{
    openPopupWithSize(targetUrl, targetTitle, 800, 600);
}

";

        /// <summary>
        /// JavaScript placed in front of each postback command's handler text. The confirming
        /// variant sends the postback only when the browser's confirm dialog returns true, and
        /// shows a notification first when the notification text is non-empty. The other variant
        /// posts back at once. __doPostBack sends the operation name as the event target and the
        /// item id as the event argument. The two delete commands pass all four arguments.
        /// </summary>
        string commandPostBack = @"
function sendPostBackWithConfirmation(message, operation, arguments) 
{
    sendPostBackWithConfirmation(message, operation, arguments, '');
}

function sendPostBackWithConfirmation(message, operation, arguments, operationNotification) 
{
    if (confirm(message)) 
    {
        if (operationNotification.length > 0) 
        {
            SP.UI.Notify.addNotification(operationNotification, true);
        }
        __doPostBack(operation, arguments);     
    }
}

function sendPostBackWithotConfirmation(operation, arguments) 
{
    __doPostBack(operation, arguments);            
}

";

        /// <summary>
        /// Which knowledge base view the ribbon is built for. Add can produce every value. AddImpl
        /// adds the tab only for Categories, Articles, Article, ArticleTemplates and
        /// ArticleTemplate; for the rest it adds nothing.
        /// </summary>
        enum RibbonScope
        {
            /// <summary>
            /// Kept when no page class or web part mode matches. AddInWebPart returns early on it,
            /// while Add passes it to AddImpl, which then does nothing.
            /// </summary>
            Unknown = 0,
            Categories = 1,
            Articles = 2,
            Article = 3,
            ArticleNew = 4,
            ArticleEdit = 5,
            ArticlesSearch = 6,
            Settings = 7,
            ArticleTemplates = 8,
            ArticleTemplate = 9,
            ArticleTemplateNew = 10,
            ArticleTemplateEdit = 11
        }

        /// <summary>
        /// Set by Add or AddInWebPart and read again inside AddTabEvents to decide on the
        /// moderation commands. It must therefore be assigned before AddImpl runs.
        /// </summary>
        RibbonScope ribbonScope;

        /// <summary>
        /// Computed once in the constructor. It selects the larger Article button set in AddImpl
        /// and gates the approve and reject commands in AddTabEvents.
        /// </summary>
        bool isCurrentUserAdmin;

        /// <summary>
        /// For pages that show no single item; item id 0 is used.
        /// </summary>
        public HKBRibbon(SPWeb web, HKBLocalConfig config)
            : this(web, config, 0)
        {            
        }

        public HKBRibbon(SPWeb web, HKBLocalConfig config, int itemId)
        {
            this.web = web;
            this.config = config;
            this.itemId = itemId;
            this.inWebPart = false;
            // The role check runs once, here, and its cached result serves every later Add call on
            // this instance.
            this.isCurrentUserAdmin = config.UserRoles.IsCurrentUserInRole(HKBUserRoles.UserRole.Administrator);
        }

        /// <summary>
        /// Hides the entire ribbon of the given page. It does nothing for a null page.
        /// </summary>
        public void HideRibbon(Page page)
        {
            if (page == null)
                return;

            SPRibbon ribbon = SPRibbon.GetCurrent(page);
            ribbon.Visible = false;
        }

        /// <summary>
        /// Maps the concrete page class to a scope with a chain of type tests, then builds the
        /// ribbon for it. The tests run in order and the first match wins, so a page class deriving
        /// from more than one of these types gets the earliest listed scope.
        /// </summary>
        public void Add(Page page)
        {
            if (page == null)
                return;

            // Reset first, so a repeated call on the same instance does not keep the previous
            // page's scope.
            ribbonScope = RibbonScope.Unknown;

            if (page is Categories)
            {
                ribbonScope = RibbonScope.Categories;
            }
            else if (page is Articles)
            {
                ribbonScope = RibbonScope.Articles;
            }
            else if (page is Article)
            {
                ribbonScope = RibbonScope.Article;
            }
            else if (page is ArticleNew)
            {
                ribbonScope = RibbonScope.ArticleNew;
            }
            else if (page is ArticleEdit)
            {
                ribbonScope = RibbonScope.ArticleEdit;
            }
            else if (page is ArticlesSearch)
            {
                ribbonScope = RibbonScope.ArticlesSearch;
            }
            else if (page is Settings)
            {
                ribbonScope = RibbonScope.Settings;
            }
            else if (page is ArticleTemplates)
            {
                ribbonScope = RibbonScope.ArticleTemplates;
            }
            else if (page is ArticleTemplate)
            {
                ribbonScope = RibbonScope.ArticleTemplate;
            }
            else if (page is ArticleTemplateNew)
            {
                ribbonScope = RibbonScope.ArticleTemplateNew;
            }
            else if (page is ArticleTemplateEdit)
            {
                ribbonScope = RibbonScope.ArticleTemplateEdit;
            }
            
            // Also reached when the scope is Unknown or a scope without a tab; AddImpl adds
            // nothing in those cases.
            AddImpl(page, ribbonScope);
        }

        /// <summary>
        /// Counterpart of Add for the client web part. It chooses the scope from the web part's
        /// display mode and switches the handlers to full-window navigation.
        /// </summary>
        public void AddInWebPart(HarePointKnowledgeBaseClientWebPart webPart)
        {
            // Set before the null check, so the flag is already true even if the method then
            // returns for a null web part.
            this.inWebPart = true;

            if (webPart == null)
                return;

            ribbonScope = RibbonScope.Unknown;

            if (webPart.WebPartMode == HarePointKnowledgeBaseClientWebPart.HKBClientWebPartMode.ArticleDetails)
            {
                ribbonScope = RibbonScope.Article;
            }
            else if (webPart.WebPartMode == HarePointKnowledgeBaseClientWebPart.HKBClientWebPartMode.ArticlesList)
            {
                ribbonScope = RibbonScope.Articles;
            }
            else if (webPart.WebPartMode == HarePointKnowledgeBaseClientWebPart.HKBClientWebPartMode.CategoriesTree)
            {
                ribbonScope = RibbonScope.Categories;
            }
            else if (webPart.WebPartMode == HarePointKnowledgeBaseClientWebPart.HKBClientWebPartMode.ArticleTemplatesList)
            {
                ribbonScope = RibbonScope.ArticleTemplates;
            }
            else if (webPart.WebPartMode == HarePointKnowledgeBaseClientWebPart.HKBClientWebPartMode.ArticleTemplateDetails)
            {
                ribbonScope = RibbonScope.ArticleTemplate;
            }

            // Any mode not matched above gets no ribbon changes at all.
            if (ribbonScope == RibbonScope.Unknown)
                return;

            // The tab is added to the page that hosts the web part, since the ribbon belongs to
            // the page.
            AddImpl(webPart.Page, ribbonScope);
        }
        
        /// <summary>
        /// Adds the tab and its commands for the five browsing scopes, then trims the buttons this
        /// scope and the user's rights don't allow. Trimming works by elimination: every button id
        /// starts on the hide list, and the ids that should stay are removed from it.
        /// </summary>
        private void AddImpl(Page page, RibbonScope scope)
        {
            if (page == null)
                return;

            // The tab is registered first, because AddRibbonTab assigns the ribbon field that the
            // trimming below depends on. The commands are wired next, before any button is
            // trimmed.
            if (scope == RibbonScope.Categories || scope == RibbonScope.Articles || scope == RibbonScope.Article || scope == RibbonScope.ArticleTemplates || scope == RibbonScope.ArticleTemplate)
            {
                AddRibbonTab(page);
                AddTabEvents(page);
            }

            // Only AddRibbonTab assigns ribbon, so on an instance where no tab has been added, the
            // method stops here without trimming.
            if (ribbon == null)
                return;

            List<string> idsToHide = new List<string>();

            // All 19 button ids of the tab: four category, eight article and seven template
            // buttons. Every Id in mainTab must be listed here; a button left out is never trimmed
            // and stays visible in every scope.
            var commandIds = new[]{
                "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnAllCategories",
                "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnNewCategory",
                "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnEditCategory",
                "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnDeleteCategory",
                "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnNewArticle",
                "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnEditArticle",
                "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnDeleteArticle",
                "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnCopyArticle",
                "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnSearchArticle",
                "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnApproveArticle",
                "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnRejectArticle",
                "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnArticleVersionHistory",
                "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnAllArticleTemplates",
                "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnNewArticleTemplate",
                "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnEditArticleTemplate",
                "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnDeleteArticleTemplate",
                "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnCopyArticleTemplate",
                "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnCreateArticleFromTemplate",
                "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnCreateTemplateFromArticle"
            };

            idsToHide.AddRange(commandIds);
            
            // Each of the five tab scopes below assigns an array in every branch. The array lists
            // the buttons that remain visible.
            string[] idsToShow = null;
            
            // Example: a user without category edit rights on the categories page keeps only
            // Search Article. The other 18 ids stay on the hide list and are trimmed.
            if (scope == RibbonScope.Categories)
            {
                if (config.UserRoles.CanCurrentUserEditCategories())
                {
                    // Category editors can also start a new category or article and jump to the
                    // template list from here.
                    idsToShow = new[]{
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnNewCategory",
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnNewArticle",
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnSearchArticle",
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnAllArticleTemplates"
                    };
                }
                else
                {
                    idsToShow = new[]{
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnSearchArticle"
                    };
                }
            }
            else if (scope == RibbonScope.Articles)
            {
                // Article editors on the list also see the category edit and delete buttons, plus
                // new article and new template.
                if (config.UserRoles.CanCurrentUserEditArticles())
                {
                    idsToShow = new[]{
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnAllCategories",
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnEditCategory",
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnDeleteCategory",
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnNewArticle",
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnSearchArticle",
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnAllArticleTemplates",
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnNewArticleTemplate",
                    };
                }
                else
                {
                    // Readers can only go back to all categories or search.
                    idsToShow = new[]{
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnAllCategories",
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnSearchArticle"
                    };
                }
            }
            else if (scope == RibbonScope.Article)
            {
                // On a single article, editors get edit, delete, copy, version history and
                // save-as-template. Readers get only navigation and search.
                if (config.UserRoles.CanCurrentUserEditArticles())
                {
                    // Admins get the editor set plus Approve and Reject. Those two buttons have
                    // handlers only when AddTabEvents built them for the article's moderation
                    // status.
                    if(isCurrentUserAdmin)
                    {
                        idsToShow = new[]{
                            "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnAllCategories",
                            "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnEditArticle",
                            "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnDeleteArticle",
                            "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnSearchArticle",
                            "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnCopyArticle",
                            "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnApproveArticle",
                            "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnRejectArticle",
                            "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnArticleVersionHistory",
                            "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnCreateTemplateFromArticle"
                        };
                    }
                    else
                    {
                        idsToShow = new[]{
                            "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnAllCategories",
                            "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnEditArticle",
                            "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnDeleteArticle",
                            "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnSearchArticle",
                            "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnCopyArticle",
                            "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnArticleVersionHistory",
                            "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnCreateTemplateFromArticle"
                        };
                    }
                }
                else
                {
                    idsToShow = new[]{
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnAllCategories",
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnSearchArticle"
                    };
                }
            }
            else if (scope == RibbonScope.ArticleTemplates)
            {
                // The template list offers New Template only to users who may edit templates;
                // everyone keeps All Categories.
                if (config.UserRoles.CanCurrentUserEditArticleTemplates())
                {
                    idsToShow = new[]{
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnAllCategories",
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnNewArticleTemplate"
                    };
                }
                else
                {
                    idsToShow = new[]{
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnAllCategories"
                    };
                }

            }
            else if (scope == RibbonScope.ArticleTemplate)
            {
                // On a single template, editors can edit, delete, copy it or create an article
                // from it. Readers only navigate.
                if (config.UserRoles.CanCurrentUserEditArticleTemplates())
                {
                    idsToShow = new[]{
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnAllCategories",
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnAllArticleTemplates",
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnEditArticleTemplate",
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnDeleteArticleTemplate",
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnCopyArticleTemplate",
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnCreateArticleFromTemplate"
                    };
                }
                else
                {
                    idsToShow = new[]{
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnAllCategories",
                        "HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnAllArticleTemplates",
                    };
                }
                
            }            

            // List.Remove drops the first match only, which is enough because commandIds holds no
            // duplicates. Ids absent from the hide list are ignored.
            foreach (string id in idsToShow)
            {
                idsToHide.Remove(id);
            }            

            // Always true at this point, given the earlier return.
            if (ribbon != null)
            {
                foreach (string id in idsToHide)
                {
                    // TrimById removes the control with this id from the page's ribbon.
                    ribbon.TrimById(id);
                }
            }            
        }

        /// <summary>
        /// Registers the tab and its group template with the page's ribbon, makes the tab available
        /// and opens the page on it.
        /// </summary>
        private void AddRibbonTab(Page page)
        {
            // Stored in the field so AddImpl can trim the buttons after the commands are wired.
            ribbon = SPRibbon.GetCurrent(page);

            // One XmlDocument is reused; the second LoadXml replaces the first content. Only
            // doc.FirstChild is registered, so each XML string must hold a single root element,
            // Tab or GroupTemplate.
            XmlDocument doc = new XmlDocument();

            doc.LoadXml(mainTab);
            // Ribbon.Tabs._children is the SharePoint ribbon location that takes additional tabs.
            ribbon.RegisterDataExtension(doc.FirstChild, "Ribbon.Tabs._children");
            doc.LoadXml(contextualTabTemplate);
            // Ribbon.Templates._children is where group templates go; the groups in mainTab refer
            // to this template by Id.
            ribbon.RegisterDataExtension(doc.FirstChild, "Ribbon.Templates._children");
        
            // The ribbon is expanded and shown, so the tab is visible as soon as the page loads.
            ribbon.Minimized = false;
            ribbon.CommandUIVisible = true;

            // The tab is made available only if it isn't already.
            if (!ribbon.IsTabAvailable("HarePoint.KnowledgeBase.Ribbon.TabMain"))
                ribbon.MakeTabAvailable("HarePoint.KnowledgeBase.Ribbon.TabMain");

            // Selects the knowledge base tab on load instead of the page's default tab.
            ribbon.InitialTabId = "HarePoint.KnowledgeBase.Ribbon.TabMain";
        }


        /// <summary>
        /// Builds one SPRibbonCommand per button Command in mainTab. Each pairs the command id with
        /// the JavaScript to run on click and the enabled expression "true". The list is then
        /// registered through SPRibbonScriptManager along with the page component script. Commands
        /// that aren't built leave their buttons without a handler. For example, Approve is never
        /// wired for a non-admin.
        /// </summary>
        private void AddTabEvents(Page page)
        {
            List<IRibbonCommand> ribbonCommands = new List<IRibbonCommand>();


            #region Categories menu ribbonCommands

            // All Categories
            String urlAllCategories = UrlUtils.CreateCategoriesUrl(null, web, inWebPart);
            // All Categories navigates the current window, both on a page and in the web part.
            ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnAllCategories.Click", string.Format("document.location.href = '{0}';",
                urlAllCategories), "true"));

            // New Category
            String urlNewCategory = UrlUtils.CreateCategoryNewUrl(null, web, inWebPart);
            // On a page, the form opens in an 800 by 600 modal, and an OK result reloads or
            // redirects. In the web part, the browser navigates to the form instead.
            if (!inWebPart)
            {
                ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnNewCategory.Click",
                    commandOpenModal + @" " +
                    string.Format("openPopup('{0}', 'New Category');",
                    urlNewCategory), "true"));
            }
            else
            {
                // In the web part the handler text contains only the navigation, without the
                // commandOpenModal functions.
                ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnNewCategory.Click",
                    string.Format("document.location.href = '{0}';",
                    urlNewCategory), "true"));
            }
            
            // True for the 0 set by the two-argument constructor; only a negative item id skips
            // the edit and delete commands.
            if (itemId >= 0) // Category Edit Menu
            {
                // Edit Category
                String urlEditCategory = UrlUtils.CreateCategoryEditUrl(null, web, itemId, inWebPart);
                // Same split as New Category: modal on a page, full navigation in the web part.
                if (!inWebPart)
                {
                    ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnEditCategory.Click",
                        commandOpenModal + @" " +
                        string.Format("openPopup('{0}', 'Edit Category');",
                        urlEditCategory), "true"));
                }
                else
                {
                    ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnEditCategory.Click",
                        string.Format("document.location.href = '{0}';",
                        urlEditCategory), "true"));
                }

                // Delete Category
                String urlDeleteCategory = UrlUtils.CreateCategoryDeleteUrl(null, web, itemId, inWebPart);
                // Category delete goes through a URL and a dialog rather than a postback, unlike
                // article and template delete below.
                if (!inWebPart)
                {
                    ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnDeleteCategory.Click",
                        commandOpenModal + @" " +
                        string.Format("openPopup('{0}', 'Delete Category');",
                        urlDeleteCategory), "true"));
                }
                else
                {
                    ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupCategories.BtnDeleteCategory.Click",
                        string.Format("document.location.href = '{0}';",
                        urlDeleteCategory), "true"));
                }
            }

            #endregion Categories menu ribbonCommands

            #region Articles menu ribbonCommands

            // New Article
            String urlNewArticle = UrlUtils.CreateArticleNewUrl((Page)null, web, inWebPart);
            // Article forms open in a 1024 by 768 dialog rather than the 800 by 600 default of
            // openPopup.
            if (!inWebPart)
            {
                ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnNewArticle.Click",
                    commandOpenModal + @" " +
                    string.Format("openPopupWithSize('{0}', 'New Article', 1024, 768);",
                    urlNewArticle), "true"));
            }
            else
            {
                ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnNewArticle.Click",
                    string.Format("document.location.href = '{0}';",
                    urlNewArticle), "true"));
            }

            // The same itemId feeds the category, article and template commands. On any page all
            // three item sets are built from one id, and AddImpl's trimming decides which buttons
            // show.
            if (itemId >= 0) // Article Edit Menu
            {
                // Edit Article
                String urlEditArticle = UrlUtils.CreateArticleEditUrl(null, web, itemId, inWebPart);
                // Editing an article uses the same larger dialog size as creating one.
                if (!inWebPart)
                {
                    ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnEditArticle.Click",
                        commandOpenModal + @" " +
                        string.Format("openPopupWithSize('{0}', 'Edit Article', 1024, 768);",
                        urlEditArticle), "true"));
                }
                else
                {
                    ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnEditArticle.Click",
                        string.Format("document.location.href = '{0}';",
                        urlEditArticle), "true"));
                }

                // Delete Article
                ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnDeleteArticle.Click",
                    commandPostBack + @" " +
                    string.Format("sendPostBackWithConfirmation('Are you sure want to delete this article?', '{0}', '{1}', 'Article has been deleted');",
                    "HkbDeleteArticle", itemId),
                    "true"));

                // Copy Article
                String urlCopyArticle = UrlUtils.CreateArticleCopyUrl(null, web, itemId, inWebPart);
                // Copy uses the default popup size on a page and full navigation in the web part.
                if (!inWebPart)
                {
                    ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnCopyArticle.Click",
                        commandOpenModal + @" " +
                        string.Format("openPopup('{0}', 'Copy Article');",
                        urlCopyArticle), "true"));
                }
                else
                {
                    ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnCopyArticle.Click",
                        string.Format("document.location.href = '{0}';",
                        urlCopyArticle), "true"));
                }

                // Article Version History
                String urlVersionHistoryArticle = UrlUtils.CreateArticleViewHistoryUrl(null, web, itemId, inWebPart);
                // Version history is wired only when UrlUtils returns a URL. It always uses a
                // modal dialog, even in the web part.
                if (!string.IsNullOrEmpty(urlVersionHistoryArticle))
                {
                    ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnArticleVersionHistory.Click",
                        commandOpenModal + @" " +
                        string.Format("openPopup('{0}', 'Article Version History');",
                        urlVersionHistoryArticle), "true"));
                }

                // Reads the ribbonScope field, not AddImpl's scope parameter; both hold the same
                // value because Add and AddInWebPart pass the field in.
                if (ribbonScope == RibbonScope.Article && this.isCurrentUserAdmin)
                {
                    // If the list is not found, neither moderation command is built.
                    SPList articlesList = web.TryGetList("Lists/HKBArticle");
                    if (articlesList != null)
                    {
                        // A null status skips both commands below.
                        SPModerationStatusType? statusType = HKBArticleInfoCollection.GetModerationStatusForArticle(articlesList, itemId);
                        // Example: a pending article gets both Approve and Reject, an approved one
                        // only Reject and a denied one only Approve. Both post back without
                        // confirmation.
                        if (statusType.HasValue && (statusType.Value != SPModerationStatusType.Approved))
                        {
                            // Approve Article
                            ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnApproveArticle.Click",
                                commandPostBack + @" " +
                                string.Format("sendPostBackWithotConfirmation('{0}', '{1}');",
                                "HkbApproveArticle", itemId),
                                "true"));
                        }

                        if (statusType.HasValue && (statusType.Value != SPModerationStatusType.Denied))
                        {
                            // Reject Article
                            ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnRejectArticle.Click",
                                commandPostBack + @" " +
                                string.Format("sendPostBackWithotConfirmation('{0}', '{1}');",
                                "HkbRejectArticle", itemId),
                                "true"));
                        }
                    }
                }
            }

            // Search Article
            String urlSearchArticle = UrlUtils.CreateArticleSearchUrl(null, web, inWebPart);
            // Search always opens in a modal dialog, also inside the web part.
            ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticles.BtnSearchArticle.Click",
                commandOpenModal + @" " +
                string.Format("openPopup('{0}', 'Search Article');",
                urlSearchArticle), "true"));

            #endregion Articles menu ribbonCommands


            #region Templates menu ribbonCommands

            // All Templates
            String urlAllTemplates = UrlUtils.CreateArticleTemplatesUrl(null, web, inWebPart);
            // Like All Categories, this always navigates the current window.
            ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnAllArticleTemplates.Click", string.Format("document.location.href = '{0}';",
                urlAllTemplates), "true"));

            // New Template
            String urlNewTemplate = UrlUtils.CreateArticleTemplateNewUrl((Page)null, web, inWebPart);
            // Template forms use the larger 1024 by 768 dialog on a page.
            if (!inWebPart)
            {
                ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnNewArticleTemplate.Click",
                    commandOpenModal + @" " +
                    string.Format("openPopupWithSize('{0}', 'New Template', 1024, 768);",
                    urlNewTemplate), "true"));
            }
            else
            {
                ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnNewArticleTemplate.Click",
                    string.Format("document.location.href = '{0}';",
                    urlNewTemplate), "true"));
            }
            

            // Same itemId rule as the category and article item commands above.
            if (itemId >= 0) // Template Edit Menu
            {
                // Edit Template
                String urlEditTemplate = UrlUtils.CreateArticleTemplateEditUrl(null, web, itemId, inWebPart);
                // Edit Template matches New Template: large modal on a page, navigation in the web
                // part.
                if (!inWebPart)
                {
                    ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnEditArticleTemplate.Click",
                        commandOpenModal + @" " +
                        string.Format("openPopupWithSize('{0}', 'Edit Template', 1024, 768);",
                        urlEditTemplate), "true"));
                }
                else
                {
                    ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnEditArticleTemplate.Click",
                        string.Format("document.location.href = '{0}';",
                        urlEditTemplate), "true"));
                }

                // Delete Template
                ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnDeleteArticleTemplate.Click",
                    commandPostBack + @" " +
                    string.Format("sendPostBackWithConfirmation('Are you sure want to delete this template?', '{0}', '{1}', 'Template has been deleted');",
                    "HkbDeleteArticleTemplate", itemId),
                    "true"));

                //Copy Template
                String urlCopyTemplate = UrlUtils.CreateArticleTemplateCopyUrl(null, web, itemId, inWebPart);
                // Copy Template uses the default popup size.
                if (!inWebPart)
                {
                    ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnCopyArticleTemplate.Click",
                        commandOpenModal + @" " +
                        string.Format("openPopup('{0}', 'Copy Template');",
                        urlCopyTemplate), "true"));
                }
                else
                {
                    ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnCopyArticleTemplate.Click",
                        string.Format("document.location.href = '{0}';",
                        urlCopyTemplate), "true"));
                }

                // This CreateArticleTemplateNewUrl overload takes itemId, unlike the New Template
                // call above. It backs the Save Article as Template button, which AddImpl shows
                // only in Article scope.
                String urlCreateTemplate = UrlUtils.CreateArticleTemplateNewUrl((Page)null, web, itemId, inWebPart);
                if (!inWebPart)
                {
                    ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnCreateTemplateFromArticle.Click",
                        commandOpenModal + @" " +
                        string.Format("openPopup('{0}', 'New Template from Article');",
                        urlCreateTemplate), "true"));
                }
                else
                {
                    ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnCreateTemplateFromArticle.Click",
                        string.Format("document.location.href = '{0}';",
                        urlCreateTemplate), "true"));
                }

                // This CreateArticleNewUrl overload takes itemId and backs New Article from
                // Template, which AddImpl shows only in ArticleTemplate scope.
                String urlCreateArticle = UrlUtils.CreateArticleNewUrl((Page)null, web, itemId, inWebPart);
                if (!inWebPart)
                {
                    ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnCreateArticleFromTemplate.Click",
                        commandOpenModal + @" " +
                        string.Format("openPopup('{0}', 'New Article from Template');",
                        urlCreateArticle), "true"));
                }
                else
                {
                    ribbonCommands.Add(new SPRibbonCommand("HarePoint.KnowledgeBase.Ribbon.TabMain.GroupArticleTemplates.BtnCreateArticleFromTemplate.Click",
                        string.Format("document.location.href = '{0}';",
                        urlCreateArticle), "true"));
                }
            }
            #endregion Templates menu ribbonCommands
            
            // Emits the client-side registration for the page component and the command functions
            // below.
            SPRibbonScriptManager scriptManager = new SPRibbonScriptManager();

            // RegisterInitializeFunction is a non-public instance method, so it is invoked through reflection
            Type oSPRibbonScriptManager = typeof(SPRibbonScriptManager);
            MethodInfo method = oSPRibbonScriptManager.GetMethod("RegisterInitializeFunction", BindingFlags.NonPublic | BindingFlags.Instance);
            // Arguments in order: the page, the init function name, the script path, a boolean
            // flag and the expression that runs the initializer. The path is fixed to the
            // _layouts/15 folder rather than built with Globals.NewHivePrefix like the image URLs.
            object[] parameters = new object[5];
            parameters[0] = page;
            parameters[1] = "InitPageComponent";
            parameters[2] = "/_layouts/15/HarePoint/KnowledgeBase/PageComponent.js";
            parameters[3] = false;
            parameters[4] = "HarePoint.KnowledgeBase.PageComponent.initialize()";
            // Invoke passes the array as the method's argument list. A count or type mismatch with
            // the method's signature makes Invoke throw instead of registering the script.
            method.Invoke(scriptManager, parameters);
            

            // All three functions get the same command list, so each button's command id, handler
            // and enabled state come from one source.
            scriptManager.RegisterGetCommandsFunction(page, "getGlobalCommands", ribbonCommands);
            scriptManager.RegisterCommandEnabledFunction(page, "commandEnabled", ribbonCommands);
            scriptManager.RegisterHandleCommandFunction(page, "handleCommand", ribbonCommands);            
        }

    }

}
