using System;

namespace HarePoint.KnowledgeBase.Data
{
    /// <summary>
    /// A file of the HKBAttachment library attached to an article.
    /// </summary>
    [Serializable]
    public class HKBAttachmentInfo
    {
        public Guid UniqueId { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public string FriendlyName { get; set; }
    }
}
