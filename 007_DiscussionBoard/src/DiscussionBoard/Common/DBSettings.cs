namespace HarePoint.DiscussionBoard
{
    /// <summary>
    /// Settings of a board view, handed to the board's client script as JSON (see ScriptGenerator).
    /// </summary>
    public class DBSettings
    {
        public bool CanEdit { get; set; }

        public bool CutLongText { get; set; }

        public bool OrderDiscussionsAsc { get; set; }

        public bool OrderReplysAsc { get; set; }

        /// <summary>
        /// Milliseconds between the updates of the view.
        /// </summary>
        public int TimeAutoUpdate { get; set; }

        public int CountStartDisc { get; set; }

        public int CountStartReply { get; set; }

        public int CountLoadDisc { get; set; }

        public int CountLoadReply { get; set; }

        /// <summary>
        /// Domains whose links the messages may show.
        /// </summary>
        public string[] WhiteDomainList { get; set; }

        public bool widthRestriction { get; set; }

        public bool showLyncStatus { get; set; }

        public bool showUserAvatar { get; set; }

        public bool showUserLink { get; set; }

        public bool ratingEnabled { get; set; }

        public string ratingType { get; set; }

        /// <summary>
        /// Levels of replies shown.
        /// </summary>
        public virtual int maxDeep { get; set; }

        public virtual bool InitChildsOnDemand { get; set; }
    }

    /// <summary>
    /// Settings of the tree view.
    /// </summary>
    public class TreeSettings : DBSettings
    {
        public bool showRoot { get; set; }

        public bool withoutMiniPostPanel { get; set; }

        public bool autoShowNew { get; set; }
    }

    /// <summary>
    /// Settings of the view of all boards (table or blocks), and of the entry point chooser.
    /// </summary>
    public class ManageSettings : DBSettings
    {
        public bool ChooseEntryPoint { get; set; }

        public bool OrderDBAsc { get; set; }

        public int CountStartDB { get; set; }

        public int CountLoadDB { get; set; }
    }
}
