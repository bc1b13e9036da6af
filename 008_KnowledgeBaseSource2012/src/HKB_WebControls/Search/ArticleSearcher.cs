using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using HarePoint.KnowledgeBase.Configuration;
using HarePoint.KnowledgeBase.Data;
using HarePoint.KnowledgeBase.Search.Query;
using HarePoint.KnowledgeBase.Utils;

namespace HarePoint.KnowledgeBase.Search
{
    /// <summary>
    /// Finds the articles a query string selects: terms in a row must all match (AND, the default), OR parts
    /// alternatives, NOT negates the next term. A word matches the title, summary, content or tags; tag=, title= and
    /// category= match that property. Newest first, at most ThrottleSize articles; unapproved ones as the lists show them.
    /// </summary>
    public class ArticleSearcher : ISearcher
    {
        private readonly HKBLocalConfig config;
        private readonly ITokenParser parser = new QueryTokenParser();

        public ArticleSearcher(HKBLocalConfig config)
        {
            this.config = config;
            ThrottleSize = 100;
        }

        public uint ThrottleSize { get; set; }

        /// <summary>The matching articles, an HKBArticleInfoCollection.</summary>
        public object SearchItems(SPWeb web, string query)
        {
            List<List<KeyValuePair<bool, Token>>> alternatives = Parse(query);
            HKBArticleInfoCollection found = new HKBArticleInfoCollection();
            SPQuery all = new SPQuery { Query = "<OrderBy><FieldRef Name='Created' Ascending='FALSE'/></OrderBy>" };
            foreach (HKBArticleInfo article in HKBArticleInfoCollection.LoadItemsFromListWithQuery(config, web, all))
            {
                if (found.Count < ThrottleSize && alternatives.Any(terms => terms.Count > 0 && terms.All(term => Matches(article, term.Value) != term.Key)))
                {
                    found.Add(article);
                }
            }

            return found;
        }

        /// <summary>The query's terms, split at OR; each term with whether it is negated.</summary>
        private List<List<KeyValuePair<bool, Token>>> Parse(string query)
        {
            List<List<KeyValuePair<bool, Token>>> alternatives = new List<List<KeyValuePair<bool, Token>>> { new List<KeyValuePair<bool, Token>>() };
            bool negate = false;
            for (Token token = parser.Parse(query ?? string.Empty, 0); token != null; token = parser.Parse(query, token.End))
            {
                if (token.Operator == LogicalOperator.Or)
                {
                    alternatives.Add(new List<KeyValuePair<bool, Token>>());
                }
                else if (token.Operator == LogicalOperator.Not)
                {
                    negate = !negate;
                }
                else if (token.Operator != LogicalOperator.And)
                {
                    alternatives[alternatives.Count - 1].Add(new KeyValuePair<bool, Token>(negate, token));
                    negate = false;
                }
            }

            return alternatives;
        }

        private static bool Matches(HKBArticleInfo article, Token term)
        {
            switch (term.Operator == LogicalOperator.Equal ? term.Property.ToLowerInvariant() : null)
            {
                case null:
                    return new[] { article.Title, HtmlUtils.RemoveHtmlTags(article.ArticleSummary), HtmlUtils.RemoveHtmlTags(article.ArticleContent), article.ArticleTagsString }
                        .Any(text => text != null && text.IndexOf(term.Value, StringComparison.OrdinalIgnoreCase) >= 0);
                case "tag":
                    return (article.ArticleTagsString ?? string.Empty).IndexOf(";" + term.Value + ";", StringComparison.OrdinalIgnoreCase) >= 0;
                case "title":
                    return article.Title.IndexOf(term.Value, StringComparison.OrdinalIgnoreCase) >= 0;
                case "category":
                    return string.Equals(article.ArticleCategory, term.Value, StringComparison.OrdinalIgnoreCase);
                default:
                    return false;
            }
        }
    }
}
