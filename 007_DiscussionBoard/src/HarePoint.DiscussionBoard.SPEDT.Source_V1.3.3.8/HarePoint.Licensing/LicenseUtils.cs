/*
 * Compares two arrays as sets with a single merge walk over sorted input. While both arrays still
 * have entries, each run of equal values is reduced to its last element, so within that loop a
 * value is reported once. Once one array runs out, the rest of the other is copied as it is,
 * duplicates included.
 */
using System.Collections.Generic;

namespace HarePoint.Licensing
{
    public static class LicenseUtils
    {
        //  Input: two collections, sorted in place.
        //  Output: common, justInA and justInB sorted collections.
        //  common = a \cap b
        //  justInA = a \ b
        //  justInB = b \ a
        public static void CompareSets<T>(T[] a, T[] b, 
            out List<T> common, out List<T> justInA, out List<T> justInB) where T : System.IComparable<T>
        {
            System.Array.Sort(a);
            System.Array.Sort(b);

            common = new List<T>();
            justInA = new List<T>();
            justInB = new List<T>();

            int countA = 0;
            int countB = 0;

            while (countA < a.Length && countB < b.Length)
            {
                // Trim identical entries, if any
                while (countA < a.Length - 1 && a[countA].CompareTo(a[countA + 1]) == 0)
                    countA++;
                while (countB < b.Length - 1 && b[countB].CompareTo(b[countB + 1]) == 0)
                    countB++;
                // The smaller current value belongs only to its own array, so it is recorded there
                // and only that side advances; equal values go to common and both sides advance.
                // For example, a = [1,3] and b = [3,4] give justInA [1] and common [3], and b's
                // leftover [4] is added below.
                switch (a[countA].CompareTo(b[countB]))
                {
                    case -1:
                        justInA.Add(a[countA++]);
                        break;
                    case 0:
                        common.Add(a[countA]);
                        countA++;
                        countB++;
                        break;
                    case 1:
                        justInB.Add(b[countB++]);
                        break;
                }
            }
            // Whatever remains in one array after the other array is exhausted has no partner.
            while (countA < a.Length)
                justInA.Add(a[countA++]);
            while (countB < b.Length)
                justInB.Add(b[countB++]);
        }
    }
}
