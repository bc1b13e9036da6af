using System;
using System.Collections.Generic;
using System.ServiceModel.Syndication;
using Microsoft.SharePoint;
using HarePoint.KnowledgeBase.Data;
using HarePoint.KnowledgeBase.Extensions;
using HarePoint.KnowledgeBase.Utils;

namespace HarePoint.KnowledgeBase.RSS
{
    /// <summary>
    /// The Knowledge Base's feed: its approved articles, newest first, each linked to its page.
    /// </summary>
    public class RssGenerator
    {
        private readonly string title;
        private readonly string description;
        private readonly string comments;
        private readonly string language;
        private readonly Uri link;

        public RssGenerator(string title, string description, string comments, string language, Uri link)
        {
            this.title = title;
            this.description = description;
            this.comments = comments;
            this.language = language;
            this.link = link;
        }

        /// <summary>
        /// The feed of the web's articles the query selects (all of them, newest first, when it is null).
        /// </summary>
        public SyndicationFeed GetFeed(SPWeb web, SPQuery query)
        {
            SPList articles = web.TryGetList("Lists/HKBArticle");
            HKBCategoryInfoCollection categories = HKBCategoryInfoCollection.LoadFromList(web, false);
            List<SyndicationItem> items = new List<SyndicationItem>();
            foreach (SPListItem item in articles.GetItems(query ?? new SPQuery { Query = "<OrderBy><FieldRef Name='Created' Ascending='FALSE'/></OrderBy>" }))
            {
                if (item.ModerationInformation != null && item.ModerationInformation.Status != SPModerationStatusType.Approved)
                {
                    continue;
                }

                SyndicationItem feedItem = new SyndicationItem(
                    item.Title,
                    SyndicationContent.CreateHtmlContent(Convert.ToString(item["ArticleSummary"])),
                    new Uri(UrlUtils.CreateArticleUrl(null, web, item.ID, false)),
                    item.ID.ToString(),
                    (DateTime)item["Modified"]);
                feedItem.PublishDate = (DateTime)item["Created"];
                if (item["Author"] != null)
                {
                    feedItem.Authors.Add(new SyndicationPerson(null, new SPFieldLookupValue(item["Author"].ToString()).LookupValue, null));
                }

                if (item["ArticleCategory"] != null && categories.Contains(new SPFieldLookupValue(item["ArticleCategory"].ToString()).LookupId))
                {
                    feedItem.Categories.Add(new SyndicationCategory(categories[new SPFieldLookupValue(item["ArticleCategory"].ToString()).LookupId].Name));
                }

                items.Add(feedItem);
            }

            SyndicationFeed feed = new SyndicationFeed(title, description, link, link.ToString(), DateTimeOffset.Now, items);
            feed.Language = language;
            if (!string.IsNullOrEmpty(comments))
            {
                feed.ElementExtensions.Add("comments", string.Empty, comments);
            }

            return feed;
        }
    }
}
