namespace HarePoint.SharePoint.HelpDesk.Utils
{
    /// <summary>
    /// URLs of HelpDesk's own lists, relative to the HelpDesk web.
    /// </summary>
    public static class MLBuiltInLists
    {
        public const string Requests = "Lists/HHDRequests";
        public const string RequestComments = "Lists/HHDRequestComments";
        public const string SLASettings = "HHDSLASettings";
    }

    /// <summary>
    /// Internal names of HelpDesk's own fields.
    /// </summary>
    public static class MLBuiltInFields
    {
        public const string RequestCommentBody = "RequestCommentBody";
        public const string SignatureOwner = "SignatureOwner";
    }
}
