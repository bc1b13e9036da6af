namespace HarePoint.KnowledgeBase
{
    /// <summary>
    /// The common used markups.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The HKB web URL query param, typically filled by an HKB page
        /// for directing unhandled request on 404 exception URL.
        /// </summary>
        public const string HkbWebUrlParam = "HkbWebUrl";

        /// <summary>
        /// The HKB WebPart mode action query param.
        /// </summary>
        public const string HkbWebPartMode = "HkbClientMode";

        /// <summary>
        /// The HKB article ID query param, whose value is the HKB article item ID.
        /// </summary>
        public const string ArticleIdParam = "HkbArticleID";

        /// <summary>
        /// The HKB article ID query param, whose value is the HKB article item ID to copy. 
        /// </summary>
        public const string ArticleCopyIdParam = "HkbArticleCopyID";

        /// <summary>
        /// The HKB article ID query param, whose value is the HKB article new item template item src param. 
        /// </summary>
        public const string ArticleNewSrcIdParam = "HkbArticleNewSrcIdParam";

        /// <summary>
        /// The HKB article template ID query param, whose value is the HKB article template item ID.
        /// </summary>
        public const string ArticleTemplateIdParam = "HkbArticleTemplateID";

        /// <summary>
        /// The HKB article template id template ID query param, whose value is the HKB article template item ID to copy. 
        /// </summary>
        public const string ArticleTemplateCopyIdParam = "HkbArticleTemplateCopyID";

        /// <summary>
        /// The HKB article template ID query param, whose value is the HKB article template new item template item src param. 
        /// </summary>
        public const string ArticleTemplateNewSrcIdParam = "HkbArticleTemplateNewSrcIdParam";

        /// <summary>
        /// The HKB category ID query param, whose value is the HKB article item ID.
        /// </summary>
        public const string CategoryIdParam = "HkbCategoryID";

        /// <summary>
        /// The HKB Tag query param.
        /// </summary>
        public const string TagParam = "HkbTag";

        /// <summary>
        /// The value to delete a category.
        /// </summary>
        public const string OperationDeleteCategory = "HkbDeleteCategory";
        /// <summary>
        /// The value to delete an article.
        /// </summary>
        public const string OperationDeleteArticle = "HkbDeleteArticle";
        /// <summary>
        /// The value to approve an article.
        /// </summary>
        public const string OperationApproveArticle = "HkbApproveArticle";
        /// <summary>
        /// The value to reject an article.
        /// </summary>
        public const string OperationRejectArticle = "HkbRejectArticle";

        /// <summary>
        /// The value to delete an article.
        /// </summary>
        public const string OperationDeleteArticleTemplate = "HkbDeleteArticleTemplate";
    }
}
