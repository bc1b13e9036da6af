namespace HarePoint.KnowledgeBase.Search.Query
{
    /// <summary>
    /// The logical operator for the HKB query string.
    /// </summary>
    public enum LogicalOperator
    {
        /// <summary>
        /// The and operator.
        /// </summary>
        And,

        /// <summary>
        /// The or operator.
        /// </summary>
        Or,

        /// <summary>
        /// The not operator.
        /// </summary>
        Not,

        /// <summary>
        /// The equal (eq) operator for "property=value".
        /// </summary>
        Equal,
    }
}
