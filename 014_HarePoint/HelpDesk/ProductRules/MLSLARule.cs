using System;

namespace HarePoint.SharePoint.HelpDesk.ProductRules
{
    /// <summary>
    /// A service level rule: the times within which requests it applies to must be answered and resolved.
    /// </summary>
    [Serializable]
    public class MLSLARule
    {
        public string Title { get; set; }

        public DateTime ResolutionEscalation { get; set; }
    }
}
