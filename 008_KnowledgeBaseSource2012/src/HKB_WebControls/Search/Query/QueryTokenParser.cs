using System;

namespace HarePoint.KnowledgeBase.Search.Query
{
    /// <summary>
    /// Reads the tokens of an HKB query string: words, "quoted phrases", the operators AND, OR and NOT (any case, also
    /// written &amp;&amp;, || and !), and property=value terms (the value may be quoted).
    /// </summary>
    public class QueryTokenParser : ITokenParser
    {
        /// <summary>The token at or after the position, or null where only white space is left.</summary>
        public Token Parse(string source, int start)
        {
            int position = start;
            while (position < source.Length && char.IsWhiteSpace(source[position]))
            {
                position++;
            }

            if (position >= source.Length)
            {
                return null;
            }

            int begin = position;
            if (source[position] == '"')
            {
                string phrase = ReadQuoted(source, ref position);
                return new Token(phrase, begin, position, null, null);
            }

            while (position < source.Length && !char.IsWhiteSpace(source[position]) && source[position] != '=' && source[position] != '"')
            {
                position++;
            }

            string word = source.Substring(begin, position - begin);
            if (position < source.Length && source[position] == '=' && word.Length > 0)
            {
                position++;
                string value;
                if (position < source.Length && source[position] == '"')
                {
                    value = ReadQuoted(source, ref position);
                }
                else
                {
                    int valueStart = position;
                    while (position < source.Length && !char.IsWhiteSpace(source[position]))
                    {
                        position++;
                    }

                    value = source.Substring(valueStart, position - valueStart);
                }

                return new Token(value, begin, position, LogicalOperator.Equal, word);
            }

            if (word.Length == 0)
            {
                // A lone "=" or a quote inside a word: taken as a word of its own.
                position++;
                word = source.Substring(begin, 1);
            }

            return new Token(word, begin, position, OperatorOf(word), null);
        }

        private static LogicalOperator? OperatorOf(string word)
        {
            switch (word.ToUpperInvariant())
            {
                case "AND":
                case "&&":
                    return LogicalOperator.And;
                case "OR":
                case "||":
                    return LogicalOperator.Or;
                case "NOT":
                case "!":
                    return LogicalOperator.Not;
                default:
                    return null;
            }
        }

        /// <summary>The text between the quote at the position and the next one (or the end), the position after it.</summary>
        private static string ReadQuoted(string source, ref int position)
        {
            int close = source.IndexOf('"', position + 1);
            string text = close < 0 ? source.Substring(position + 1) : source.Substring(position + 1, close - position - 1);
            position = close < 0 ? source.Length : close + 1;
            return text;
        }
    }
}
