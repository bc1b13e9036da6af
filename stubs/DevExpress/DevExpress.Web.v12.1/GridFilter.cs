// Stand-in for DevExpress's filter evaluation in the grid's data layer (DevExpress.Web.Data): not the real product. It
// reads the criteria text that DevExpress.Data.Filtering writes ("[Count] > 1 And [Count] <= 5", "[Created] >= #2012-05-01#",
// "[Name] = 'x'"): comparisons of a field with a literal, joined by And / Or (And binds first); no parentheses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DevExpress.Web.Data
{
    internal static class GridFilter
    {
        /// <summary>True when the row (its field values given by <paramref name="field"/>) meets the criteria; empty criteria match.</summary>
        public static bool Matches(string criteria, Func<string, object> field)
        {
            List<string> tokens = Tokenize(criteria ?? string.Empty);
            if (tokens.Count == 0)
            {
                return true;
            }

            bool any = false;
            bool all = true;
            for (int i = 0; i < tokens.Count; i += 4)
            {
                if (i + 2 >= tokens.Count || !tokens[i].StartsWith("[", StringComparison.Ordinal))
                {
                    return false;
                }

                string name = tokens[i].Substring(1, tokens[i].Length - 2);
                all &= Compare(field(name), tokens[i + 1], tokens[i + 2]);
                string join = i + 3 < tokens.Count ? tokens[i + 3] : "Or";
                if (string.Equals(join, "Or", StringComparison.OrdinalIgnoreCase))
                {
                    any |= all;
                    all = true;
                }
            }

            return any;
        }

        private static bool Compare(object value, string op, string literal)
        {
            if (value == null || value is DBNull || literal == "null")
            {
                bool bothNull = (value == null || value is DBNull) && literal == "null";
                return op == "=" ? bothNull : (op == "<>" || op == "!=") && !bothNull;
            }

            int result;
            try
            {
                result = Comparer<object>.Default.Compare(value, Parse(literal, value));
            }
            catch (Exception)
            {
                result = string.Compare(Convert.ToString(value, CultureInfo.InvariantCulture), literal.Trim('\'', '#'), StringComparison.OrdinalIgnoreCase);
            }

            switch (op)
            {
                case "=":
                    return result == 0;
                case "<>":
                case "!=":
                    return result != 0;
                case "<":
                    return result < 0;
                case "<=":
                    return result <= 0;
                case ">":
                    return result > 0;
                default:
                    return result >= 0;
            }
        }

        /// <summary>The literal as a value of the field value's type.</summary>
        private static object Parse(string literal, object like)
        {
            string text = literal.Length > 1 && (literal[0] == '#' || literal[0] == '{' || literal[0] == '\'')
                ? literal.Substring(1, literal.Length - 2).Replace("''", "'")
                : literal;
            if (like is DateTime)
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture);
            }

            if (like is TimeSpan)
            {
                return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            }

            if (like is Guid)
            {
                return new Guid(text);
            }

            if (like is string)
            {
                return text;
            }

            return Convert.ChangeType(text, like.GetType(), CultureInfo.InvariantCulture);
        }

        private static List<string> Tokenize(string text)
        {
            List<string> tokens = new List<string>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }

                int start = i;
                if (c == '[' || c == '#' || c == '{' || c == '\'')
                {
                    char close = c == '[' ? ']' : c == '{' ? '}' : c;
                    for (i++; i < text.Length; i++)
                    {
                        bool doubled = close == '\'' && text[i] == '\'' && i + 1 < text.Length && text[i + 1] == '\'';
                        if (doubled)
                        {
                            i++;
                        }
                        else if (text[i] == close)
                        {
                            break;
                        }
                    }

                    i = Math.Min(i + 1, text.Length);
                }
                else if ("<>=!".IndexOf(c) >= 0)
                {
                    i++;
                    while (i < text.Length && "<>=".IndexOf(text[i]) >= 0)
                    {
                        i++;
                    }
                }
                else
                {
                    while (i < text.Length && !char.IsWhiteSpace(text[i]) && "<>=![#{'".IndexOf(text[i]) < 0)
                    {
                        i++;
                    }
                }

                tokens.Add(text.Substring(start, i - start));
            }

            return tokens;
        }
    }
}
