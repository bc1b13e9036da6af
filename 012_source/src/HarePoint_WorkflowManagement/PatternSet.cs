/*
 * Keeps a set of patterns keyed by mask and tests paths against them. An empty set accepts every
 * path; otherwise a path passes if any pattern matches. ToString gives a short summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace HarePoint.WorkflowManagement
{
    [Serializable]
   public class PatternSet :
      Set<string, Pattern>,
      ICloneable
   {
      /// <summary>
      /// Adding a second pattern with the same mask throws, since the mask is the key.
      /// </summary>
      public void Add(string mask, bool as_regex)
      {
         Add(new Pattern(mask, as_regex));
      }
      public object Clone()
      {
         // Each pattern is rebuilt from its mask and flag, so the clone gets new regex objects.
         var clone = new PatternSet();
         foreach (var p in this)
            clone.Add(p.Mask, p.AsRegex);
         return clone;
      }
      public bool Satisfied(string path)
      {
         if (Count < 1)
            return true;
         foreach (var p in this)
         {
            if (p.Regex.IsMatch(path))
               return true;
         }
         return false;
      }
      public override string ToString()
      {
         const int MAX_COUNTS = 5;
         const string SEPARATOR = "; ";
         // Evaluates to 5 × (6 + 2) − 2 = 38 characters.
         int max_chars_len = MAX_COUNTS * ("*.eeee".Length + SEPARATOR.Length) - SEPARATOR.Length;
         var result = new StringBuilder(MAX_COUNTS * "*.eeee".Length + "...".Length);
         int n = 0;
         var complete = false;
         foreach (var m in Items)
         {
             // At most six masks are appended; the seventh iteration sets complete and stops.
             complete = n > MAX_COUNTS;
             if (complete) break;
            result.Append(m.Mask);
            result.Append(SEPARATOR);
            ++n;
         }
         if (SEPARATOR.Length < result.Length)
            result.Remove(result.Length - SEPARATOR.Length, SEPARATOR.Length);
         if (max_chars_len < result.Length)
         {
            // Trims from the front, keeping the last 38 characters.
            result.Remove(0, result.Length - max_chars_len);
            complete = true;
         }
         if (complete)
            result.Append("...");
         return result.ToString();
      }
   }
}
