using Microsoft.SharePoint.Administration;

namespace HarePoint.KnowledgeBase.Configuration
{
    public enum HKBCommentPermissionsMode
    {
        /// <summary>
        /// Nobody can comment articles
        /// </summary>
        Nobody,
        /// <summary>
        /// Authenticated users can comment articles
        /// </summary>
        Authenticated,
        /// <summary>
        /// Everyone can comment articles
        /// </summary>
        Everyone,
    }
}
