namespace HarePoint.KnowledgeBase.Deployment
{
    /// <summary>
    /// The wellknown hkb lists.
    /// </summary>
    public static class HKBWellknownLists
    {
        /// <summary>
        /// The HKB Article list.
        /// </summary>
        public const string Article = "Lists/HKBArticle";
        /// <summary>
        /// The HKB Article tepmplate list.
        /// </summary>
        public const string ArticleTemplate = "Lists/HKBArticleTemplate";
        /// <summary>
        /// The Hkb Attachment library.
        /// </summary>
        public const string Attachment = "HKBAttachment";
        /// <summary>
        /// The HKB Category list.
        /// </summary>
        public const string Category = "Lists/HKBCategory";
        /// <summary>
        /// The HKB Comment list.
        /// </summary>
        public const string Comment = "Lists/HKBComment";
        /// <summary>
        /// The HKB Statistics list.
        /// </summary>
        public const string Statistics = "Lists/HKBStatistics";
        /// <summary>
        /// The HKB Tag list.
        /// </summary>
        public const string Tag = "Lists/HKBTag";
        /// <summary>
        /// The HKB Type list.
        /// </summary>
        public const string Type = "Lists/HKBType";
    }

    /// <summary>
    /// The wellknown hkb fields.
    /// </summary>
    public static class HKBWellknownFields
    {
        /// <summary>
        /// The HKB Attachment library columns.
        /// </summary>
        public static class LibraryAttachment
        {
            /// <summary>
            /// The Title internal field name.
            /// </summary>
            public const string AttachmentTitle = "Title";

            /// <summary>
            /// The Friendly Name internal field name.
            /// </summary>
            public const string AttachmentFriendlyName = "FriendlyName";

            /// <summary>
            /// The Created internal field name.
            /// </summary>
            public const string AttachmentCreated = "Created";

            /// <summary>
            /// The Attached Article ID internal field name.
            /// </summary>
            public const string AttachmentArticleId = "ArticleId";
        }

        /// <summary>
        /// The columns in the Article list in HKB.
        /// </summary>
        public static class ListArticle
        {
            /// <summary>
            /// The Author internal field name.
            /// </summary>
            public const string ArticleAuthor = "Author";

            /// <summary>
            /// The Created internal field name.
            /// </summary>
            public const string ArticleCreated = "Created";

            /// <summary>
            /// The Modified internal field name.
            /// </summary>
            public const string ArticleModified = "Modified";

            /// <summary>
            /// The Title internal field name.
            /// </summary>
            public const string ArticleTitle = "Title";

            /// <summary>
            /// The Summary internal field name.
            /// </summary>
            public const string ArticleSummary = "ArticleSummary";

            /// <summary>
            /// The Content internal field name.
            /// </summary>
            public const string ArticleContent = "ArticleContent";

            /// <summary>
            /// The Category internal field name.
            /// </summary>
            public const string ArticleCategory = "ArticleCategory";

            /// <summary>
            /// The Tags internal field name.
            /// </summary>
            public const string ArticleTags = "ArticleTags";

            /// <summary>
            /// The tags as string which is required for external consumers of the API.
            /// </summary>
            public const string ArticleTagsString = "ArticleTagsString";
        }

        /// <summary>
        /// The columns in the ArticleTemplate list in HKB.
        /// </summary>
        public static class ListArticleTemplate
        {
            /// <summary>
            /// The Author internal field name.
            /// </summary>
            public const string ArticleTemplateAuthor = "Author";

            /// <summary>
            /// The Created internal field name.
            /// </summary>
            public const string ArticleTemplateCreated = "Created";

            /// <summary>
            /// The Modified internal field name.
            /// </summary>
            public const string ArticleTemplateModified = "Modified";

            /// <summary>
            /// The Title internal field name.
            /// </summary>
            public const string ArticleTemplateTitle = "Title";

            /// <summary>
            /// The Summary internal field name.
            /// </summary>
            public const string ArticleTemplateSummary = "ArticleSummary";

            /// <summary>
            /// The Content internal field name.
            /// </summary>
            public const string ArticleTemplateContent = "ArticleContent";

            /// <summary>
            /// The Category internal field name.
            /// </summary>
            public const string ArticleTemplateCategory = "ArticleCategory";

            /// <summary>
            /// The Tags internal field name.
            /// </summary>
            public const string ArticleTemplateTags = "ArticleTags";

            /// <summary>
            /// The tags as string which is required for external consumers of the API.
            /// </summary>
            public const string ArticleTemplateTagsString = "ArticleTagsString";
        }

        /// <summary>
        /// The columns in the Category list in HKB.
        /// </summary>
        public static class ListCategory
        {
            /// <summary>
            /// The Title internal field name.
            /// </summary>
            public const string CategoryTitle = "Title";

            /// <summary>
            /// The Description internal field name.
            /// </summary>
            public const string CategoryDescription = "Description";
        }

        /// <summary>
        /// The columns in the Comment list in HKB.
        /// </summary>
        public static class ListComment
        {
            /// <summary>
            /// The Created internal field name.
            /// </summary>
            public const string CommentCreated = "Created";

            /// <summary>
            /// The Title internal field name.
            /// </summary>
            public const string CommentTitle = "Title";

            /// <summary>
            /// The Binding Article ID internal field name.
            /// </summary>
            public const string CommentArticleId = "ArticleId";

            /// <summary>
            /// The Author of the comment internal field name.
            /// </summary>
            public const string CommentAuthor = "Author";
        }

        /// <summary>
        /// The columns in the Statistics list in HKB.
        /// </summary>
        public static class ListStatistics
        {
            /// <summary>
            /// The Title internal field name.
            /// </summary>
            public const string StatTitle = "Title";

            /// <summary>
            /// The Article ID internal field name.
            /// </summary>
            public const string StatArticleId = "ArticleId";

            /// <summary>
            /// The view count internal field name.
            /// </summary>
            public const string StatViewCount = "ViewCount";

            /// <summary>
            /// The total rating internal field name.
            /// </summary>
            public const string StatTotalRating = "TotalRating";

            /// <summary>
            /// The number of total rating internal field name.
            /// </summary>
            public const string StatRatingCount = "NumberOfRating";

            /// <summary>
            /// The average rating internal field name.
            /// </summary>
            public const string StatAverageRating = "AverageRating";
        }

        /// <summary>
        /// The columns in the Tag list in HKB.
        /// </summary>
        public static class ListTags
        {
            /// <summary>
            /// The Title internal field name.
            /// </summary>
            public const string TagTitle = "Title";
        }
    }
}
