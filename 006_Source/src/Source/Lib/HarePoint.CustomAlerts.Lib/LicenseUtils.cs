using System;
using System.Collections.Generic;

namespace HarePoint.Licensing
{
    public static class LicenseUtils
    {
        /// <summary>
        /// This function returns three sets showing the overlapping and separate members of the sorted arrays A and B.
        /// It ignores (suppresses) duplicates in A or B.
        /// Both arrays sorted ascending (as produced by the Array.Sort function used within)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="a">Input array A</param>
        /// <param name="b">Input array B</param>
        /// <param name="common">T's common to both input arrays</param>
        /// <param name="justInA">T's found just in A</param>
        /// <param name="justInB">T's found just in B</param>
        public static void CompareSets<T>(T[] a, T[] b, out List<T> common, out List<T> justInA, out List<T> justInB) where T : IComparable<T>
        {
            Array.Sort(a);
            Array.Sort(b);
            common = new List<T>();
            justInA = new List<T>();
            justInB = new List<T>();

            int iA = 0;
            int iB = 0;
            while ((iA < a.Length) && (iB < b.Length))
            {
                while ((iA < a.Length - 1) && (a[iA].CompareTo(a[iA + 1]) == 0))
                {
                    //Got a duplicate in A skip over until we no longer do
                    iA++;
                }
                while ((iB < b.Length - 1) && (b[iB].CompareTo(b[iB + 1]) == 0))
                {
                    //Got a duplicate in B skip over until we no longer do
                    iB++;
                }
                switch (Math.Sign(a[iA].CompareTo(b[iB])))
                {
                    case -1:
                        justInA.Add(a[iA++]);
                        break;
                    case 0:
                        common.Add(a[iA]);
                        iA++;
                        iB++;
                        break;
                    case 1:
                        justInB.Add(b[iB++]);
                        break;
                }

            }
            // we've finished one or both sets
            // add the rest of the members from the unfinished set
            while (iA < a.Length)
                justInA.Add(a[iA++]);

            while (iB < b.Length)
                justInB.Add(b[iB++]);
        }
    }
}
