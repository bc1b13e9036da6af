/*
 * Keeps UserData per Guid either in a page's StateBag or in a process-wide static dictionary,
 * chosen by the StorageType given at construction. For Client, Set serializes the data to JSON and
 * encrypts it with CryptoKey, and Get reverses both steps, so the same key must be used on both
 * sides. Any other StorageType uses the shared Tokens dictionary under TokensLock. Get returns
 * null when the id is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using HarePoint.MFA.Utils;
using HarePoint.MFA.Settings;
using Newtonsoft.Json;
using System.Web;

namespace HarePoint.MFA.Model
{
    public class DataStorage
    {
        private StorageType StorageType { get; set; }

        private Page Page { get; set; }

        private StateBag Bag { get; set; }

        private string CryptoKey { get; set; }

        public DataStorage(Page page, StateBag bag, StorageType storageType, string cryptoKey)
        {
            this.StorageType = storageType;
            this.Page = page;
            this.Bag = bag;
            this.CryptoKey = cryptoKey;
        }

        public UserData Get(Guid id)
        {
            UserData data = null;
            switch (StorageType)
            {
                case StorageType.Client:
                    // The key is the Guid in "N" format, 32 hex digits with no hyphens, which
                    // matches what Set writes.
                    if (Bag.Keys.Cast<string>().Contains(id.ToString("N")))
                    {
                        data = JsonConvert.DeserializeObject<UserData>(RijndaelCrypto.DescryptString(Bag[id.ToString("N")] as string, CryptoKey));
                    }
                    break;
                // Every StorageType other than Client lands here.
                default:
                    lock (TokensLock)
                    {
                        if (Tokens.ContainsKey(id))
                            return Tokens[id];
                    }
                    break;
            }
            return data;
        }

        public void Set(Guid id, UserData userData)
        {
            switch (StorageType)
            {
                case StorageType.Client:
                    var json = JsonConvert.SerializeObject(userData);
                    Bag[id.ToString("N")] = RijndaelCrypto.EncryptString(json, CryptoKey);
                    break;

                default:
                    lock (TokensLock)
                    {
                        // Setting an id that is already stored replaces its data instead of
                        // throwing.
                        if (!Tokens.ContainsKey(id))
                        {
                            Tokens.Add(id, userData);
                        }
                        else
                        {
                            Tokens[id] = userData;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Being static, it is shared by every instance in the process, unlike the per-page
        /// StateBag.
        /// </summary>
        public static IDictionary<Guid, UserData> Tokens = new Dictionary<Guid, UserData>();

        private static readonly object TokensLock = new object();
    }
}
