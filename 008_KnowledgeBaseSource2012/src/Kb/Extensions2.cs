/*
 * Extension helpers for three things: a substring test that takes a StringComparison, typed reads
 * and writes of farm-level property bag values, and boolean flags stored as text in a web's
 * property bag. Each setter saves at once by calling Update. Each getter returns default(T) or
 * false when the key is absent or the stored value cannot be cast or parsed.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace HarePoint.KnowledgeBase
{
    internal static class Extensions2
    {
        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            return source.IndexOf(toCheck, comp) >= 0;
        }

        public static void SetProperty<T>(this SPFarm farm, string propertyName, T propertyValue)
        {
            farm.Properties[propertyName] = propertyValue;
            farm.Update();
        }

        public static T GetProperty<T>(this SPFarm farm, string propertyName)
        {
            T result = default(T);
            if (farm.Properties.ContainsKey(propertyName))
            {
                try
                {
                    // A stored value of another type makes the cast throw, and the catch turns
                    // that into default(T). A stored null gives default(T) only when T is a
                    // reference or nullable type.
                    result = (T)farm.Properties[propertyName];
                }
                catch
                {
                    result = default(T);
                }
            }
            return result;
        }

        public static void SetBoolProperty(this SPWeb spWeb, string propertyName, bool propertyValue)
        {
            bool allowUnsafeUpdates = spWeb.AllowUnsafeUpdates;
            // Unsafe updates are turned on only for this write, and the caller's setting is put
            // back afterwards.
            spWeb.AllowUnsafeUpdates = true;
            spWeb.Properties[propertyName] = propertyValue.ToString();
            spWeb.Properties.Update();
            spWeb.AllowUnsafeUpdates = allowUnsafeUpdates;
        }

        public static bool GetBoolProperty(this SPWeb spWeb, string propertyName)
        {
            bool value = false;
            // A value that is present but not "True" or "False" (case-insensitive) fails TryParse
            // and reads as false.
            if (spWeb.Properties.ContainsKey(propertyName) && !bool.TryParse(spWeb.Properties[propertyName], out value))
                value = false;
            return value;
        }
    }
}
