namespace HarePoint.KnowledgeBase.Search.Query
{
    /// <summary>
    /// A token of an HKB query string: a word (or "quoted phrase"), an operator (AND, OR, NOT), or a "property=value"
    /// term (Operator Equal).
    /// </summary>
    public class Token
    {
        public Token(string value, int start, int end, LogicalOperator? logicalOperator, string property)
        {
            Value = value;
            Start = start;
            End = end;
            Operator = logicalOperator;
            Property = property;
        }

        /// <summary>The word, phrase or value.</summary>
        public string Value { get; private set; }

        /// <summary>The position of the token in the query string.</summary>
        public int Start { get; private set; }

        /// <summary>The position after the token, where the next one is looked for.</summary>
        public int End { get; private set; }

        /// <summary>And, Or or Not for an operator, Equal for a property term, null for a word.</summary>
        public LogicalOperator? Operator { get; private set; }

        /// <summary>The property of a property term.</summary>
        public string Property { get; private set; }
    }
}
