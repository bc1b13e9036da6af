/*
 * Extension helpers for strings, colors and collections: inserting text before matching
 * characters, hex RGB formatting, suffix matching against several candidates, and a stack-based
 * walk over nested collections.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Drawing;

namespace HarePoint.UserCatalog
{
    public static class Extensions
    {
        public static string SeparateWords(this string s)
        {
            return InsertBefore(s, char.IsUpper, " ", 1);
        }

        /// <summary>
        /// The first from characters are copied unchanged, and each later character matching pred
        /// gets pat before it, so SeparateWords("FirstName") gives "First Name" with no leading
        /// space.
        /// </summary>
        public static string InsertBefore(this string s, Predicate<char> pred, string pat, int from)
        {
            StringBuilder sb = new StringBuilder(s.Substring(0, Math.Min(from, s.Length)));
            for (int n = s.Length, i = from; i < n; i++)
            {
                if (pred(s[i]))
                    sb.Append(pat);
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        public static string ToHexRgbString(this KnownColor knownColor)
        {
            Color c = Color.FromKnownColor(knownColor);
            // Alpha is dropped: R 255, G 0, B 128 gives "#FF0080".
            return string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
        }

        public static string ToHexRgbString(this Color Color)
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}", Color.R, Color.G, Color.B);
        }

        public static bool EndWith(this string value, IEnumerable<string> values)
        {
            // False when values is empty.
            return values.Any(value.EndsWith);
        }

        public static IEnumerable<T> GetItems<T>(this IEnumerable collection, Func<T, IEnumerable> selector)
        {
            var stack = new Stack<IEnumerable<T>>();
            stack.Push(collection.OfType<T>());

            while (stack.Count > 0)
            {
                // Every item of one sequence is yielded before any of their children, and the
                // children pushed last are walked first.
                IEnumerable<T> items = stack.Pop();

                foreach (T item in items)
                {
                    yield return item;

                    IEnumerable<T> children = selector(item).OfType<T>();
                    stack.Push(children);
                }
            }
        }
    }
}
