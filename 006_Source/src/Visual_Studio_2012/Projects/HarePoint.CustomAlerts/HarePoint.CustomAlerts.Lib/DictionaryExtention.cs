/*
 * Adds a Dictionary<string,string> extension that inserts a key only when it is absent. On a
 * duplicate key the stored value is kept and both values are logged instead of throwing.
 */
using System;
using System.Collections.Generic;
using HarePoint.Infrastructure.Global;

namespace HarePoint.CustomAlerts.Lib
{
    public static class DictionaryExtention
    {
        public static void SafeDictionaryAdd(this Dictionary<String, String> dictionary, String Key, String Value)
        {
            if (!dictionary.ContainsKey(Key))
            {
                dictionary.Add(Key, Value);
            }

            else
            {
                Globals.LogULS.WriteInformation(String.Format(
                    "Key already exists. Key: {0}. Value in dictionary: {1}. Value try to add: {2}", Key, dictionary[Key], Value));
            }
        }
    }
}
