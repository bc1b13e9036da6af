/*
 * Splits two arrays into values found in both, only in the first and only in the second, by
 * sorting both and merging them in one pass.
 */
using System;
using System.Collections.Generic;

namespace HarePoint.WorkflowMonitor.LicensingWFM
{
    public static class LicenseUtils
    {
        public static void CompareSets<T>(T[] a, T[] b, out List<T> common, out List<T> justInA, out List<T> justInB) where T : IComparable<T>
        {
            // Sorting is in place, so the caller's arrays come back reordered; the merge below
            // depends on both being ascending.
            Array.Sort(a);
            Array.Sort(b);

            common = new List<T>();
            justInA = new List<T>();
            justInB = new List<T>();

            var i = 0;
            var j = 0;

            // Example: a {1,2,2,4} and b {2,3} give common {2}, justInA {1,4} and justInB {3}.
            while (i < a.Length && j < b.Length)
            {
                // Duplicate: skip
                while (i < a.Length - 1 && a[i].CompareTo(a[i + 1]) == 0)
                {
                    i++;
                }

                // Duplicate: skip
                while (j < b.Length - 1 && b[j].CompareTo(b[j + 1]) == 0)
                {
                    j++;
                }

                switch (Math.Sign(a[i].CompareTo(b[j])))
                {
                    case -1:
                        justInA.Add(a[i++]);
                        break;
                    case 0:
                        // Common item
                        common.Add(a[i]);
                        i++;
                        j++;
                        break;
                    case 1:
                        justInB.Add(b[j++]);
                        break;
                }
            }

            // Rest of a
            while (i < a.Length)
            {
                justInA.Add(a[i++]);
            }
            
            // Rest of b
            while (j < b.Length)
            {
                justInB.Add(b[j++]);
            }
        }
    }
}
