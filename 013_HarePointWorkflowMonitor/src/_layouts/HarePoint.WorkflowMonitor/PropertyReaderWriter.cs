/*
 * Keeps in-process progress records keyed by Guid in one static dictionary shared by all callers
 * and guarded by a single lock. A caller creates a record with Create, updates it with SetValue,
 * requests a halt with SetStop or polls it with GetStop, and reads a display string with GetValue
 * in the form percent;text. Three nested record types decide how that string is built: a plain
 * counter, a current-of-total ratio, and a found-and-processed pair.
 */
using System;
using System.Collections.Generic;

namespace HarePoint.WorkflowMonitor
{
    public static class PropertyReaderWriter
    {
        private static object locking = new object();

        private static Dictionary<Guid, Value> dic = new Dictionary<Guid, Value>();

        /// <summary>
        /// Dictionary.Add throws if the id already exists, including ids added earlier by SetStop
        /// or GetStop. TypeValue.Value matches no case, so nothing is added for it.
        /// </summary>
        public static void Create(Guid id, TypeValue type, int count)
        {
            lock (locking)
            {
                switch (type)
                {
                    case TypeValue.ValueWithPercantage:
                        dic.Add(id, new ValueWithPercantage(count));
                        break;

                    case TypeValue.ValueWithCount:
                        dic.Add(id, new ValueWithCount(count));
                        break;
                }
            }
        }

        public static void Create(Guid id)
        {
            lock (locking)
            {
                dic.Add(id, new Value());
            }
        }

        /// <summary>
        /// An unknown id yields the text of a fresh Value rather than failing.
        /// </summary>
        public static string GetValue(Guid id)
        {
            lock (locking)
            {
                if (dic.ContainsKey(id))
                {
                    return dic[id].ToString();
                }
                else
                {
                    return new Value().ToString();
                }
            }
        }

        /// <summary>
        /// Ignored for unknown or stopped ids. The entry must be a ValueWithCount; otherwise the
        /// cast throws before Current is set.
        /// </summary>
        public static void SetValue(Guid id, int current, int countCurrent)
        {
            lock (locking)
            {
                if (dic.ContainsKey(id) && !dic[id].Stop)
                {
                    ((ValueWithCount)dic[id]).CountCurrent = countCurrent;
                    dic[id].Current = current;
                }
            }
        }

        public static void SetValue(Guid id, int current)
        {
            lock (locking)
            {
                if (dic.ContainsKey(id) && !dic[id].Stop)
                {
                    dic[id].Current = current;
                }
            }
        }

        /// <summary>
        /// Inserts a plain Value when the id is missing, so a stop can be requested before the
        /// record is created. Once Stop is set, both SetValue overloads leave the record unchanged.
        /// </summary>
        public static void SetStop(Guid id)
        {
            lock (locking)
            {
                if (!dic.ContainsKey(id))
                {
                    dic.Add(id, new Value());
                }

                dic[id].Stop = true;
            }
        }

        /// <summary>
        /// An unknown id also gets a plain Value inserted and returns false.
        /// </summary>
        public static bool GetStop(Guid id)
        {
            bool stop;

            lock (locking)
            {
                if (!dic.ContainsKey(id))
                {
                    dic.Add(id, new Value());
                }

                stop = dic[id].Stop;
            }

            return stop;
        }

        public enum TypeValue
        {
            Value,
            ValueWithPercantage,
            ValueWithCount
        }

        private class Value
        {
            public int Current { get; set; }

            public bool Stop { get; set; }

            public Value()
            {
            }

            public override string ToString()
            {
                if (Current == 0)
                {
                    return string.Format("0;Initialize. Wait...");
                }
                else
                {
                    return string.Format("0;{0} items processed", Current);
                }
            }
        }

        private class ValueWithPercantage : Value
        {
            public int Count { get; private set; }

            public virtual int Percantage
            {
                get
                {
                    // Example: Current 3 and Count 8 give 3/8*100 = 37.5, truncated to 37 and
                    // shown as 37;3/8.
                    if (Count == 0)
                    {
                        return 0;
                    }
                    else
                    {
                        return (int)(((double)Current / (double)Count) * 100);
                    }
                }
            }

            public ValueWithPercantage(int count)
                : base()
            {
                Count = count;
            }

            public override string ToString()
            {
                if (Count == 0)
                {
                    return string.Format("0;Initialize. Wait...");
                }
                else
                {
                    return string.Format("{0};{1}/{2}", Percantage, Current, Count);
                }
            }
        }

        private class ValueWithCount : ValueWithPercantage
        {
            /// <summary>
            /// The percentage follows CountCurrent rather than Current. Example: Current 12,
            /// CountCurrent 5 and Count 20 give 25;12 items finded. 5/20 items processed.
            /// </summary>
            public override int Percantage
            {
                get
                {
                    if (CountCurrent == 0)
                    {
                        return 0;
                    }
                    else
                    {
                        return (int)(((double)CountCurrent / (double)Count) * 100);
                    }
                }
            }

            public int CountCurrent { get; set; }

            public ValueWithCount(int count)
                : base(count)
            {
            }

            public override string ToString()
            {
                if (CountCurrent == 0)
                {
                    return string.Format("0;Initialize. Wait...");
                }
                else
                {
                    return string.Format("{0};{1} items finded. {2}/{3} items processed", Percantage, Current, CountCurrent, Count);
                }
            }
        }
    }
}
