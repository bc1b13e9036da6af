using System.Resources;

namespace HarePoint.KnowledgeBase.EmbeddedResources
{
    /// <summary>
    /// The resources the web install feature puts on the Knowledge Base's home page (EmbeddedResources.resx).
    /// </summary>
    internal static class EmbeddedResources
    {
        private static readonly ResourceManager resources = new ResourceManager("HarePoint.KnowledgeBase.EmbeddedResources.EmbeddedResources", typeof(EmbeddedResources).Assembly);

        /// <summary>
        /// The home page's welcome text, with [%weburl%] for the web's URL and [%NewHivePrefix%] for the hive folder.
        /// </summary>
        internal static string defaultpagecontentright
        {
            get { return resources.GetString("defaultpagecontentright"); }
        }
    }
}
