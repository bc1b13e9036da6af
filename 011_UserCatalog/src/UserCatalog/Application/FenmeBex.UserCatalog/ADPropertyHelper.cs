/*
 * Reads one Active Directory attribute of an entry as display text, running the read under
 * HostingEnvironment.Impersonate(). The helper wraps either a DirectoryEntry or a SearchResult
 * plus credentials, and the string indexer does all the work. It joins multiple values with "; ",
 * turns large-integer COM values into dates, Base64-encodes thumbnailPhoto, and replaces
 * distinguished names with the displayName or cn of the entries they point to. Failures come back
 * as error text instead of exceptions.
 */
using System;
using System.DirectoryServices;
using System.Web.Hosting;

namespace HarePoint.UserCatalog
{
    internal class ADPropertyHelper
    {
        /// <summary>
        /// Set only by the first constructor; when null, the indexer reads through _sr instead.
        /// </summary>
        private DirectoryEntry _de;
        /// <summary>
        /// Holds the entry last resolved from a distinguished name and is overwritten for each DN
        /// value.
        /// </summary>
        private DirectoryEntry _pde;
        private SearchResult _sr;
        private Credentials _userAD;

        public ADPropertyHelper(DirectoryEntry DirectoryEntry, Credentials UserAD)
        {
            _de = DirectoryEntry;
            _userAD = UserAD;
        }
        public ADPropertyHelper(SearchResult SearchResult, Credentials UserAD)
        {
            _sr = SearchResult;
            _userAD = UserAD;
        }

        public string this[string PropertyName]
        {
            get
            {
                // Progress code put into the generic error message: 1 once the collection is
                // fetched, 150 in large-integer handling, 160 after photo encoding, and raised per
                // lookup during DN resolution.
                int CodeBlock = 0; 
                try
                {
                    using (HostingEnvironment.Impersonate())
                    {
                        PropertyValueCollection propertyValue=null;

                        if (_de == null)
                        {
                            propertyValue = _sr.GetDirectoryEntry().Properties[PropertyName];
                            CodeBlock++;
                        }
                        else
                        {
                            propertyValue = _de.Properties[PropertyName];
                            CodeBlock++;
                        }

                        if (propertyValue != null)
                        {
                            if (propertyValue.Count > 0)
                            {
                                string val = "";
                                // Two values "a" and "b" yield "a; b".
                                for (int i = 0; i < propertyValue.Count; i++)
                                {
                                    if (i == 0)
                                    {
                                        val = propertyValue[i].ToString();
                                    }
                                    else if (i > 0)
                                    {
                                        val += string.Format("; {0}", propertyValue[i].ToString());
                                    }
                                }

                                // A COM object's ToString gives its type name, so this matches
                                // only a single-valued attribute held as a COM object, which is
                                // then cast to IADsLargeInteger.
                                if (val == "System.__ComObject")
                                {
                                    var p = (IADsLargeInteger)propertyValue[0];
                                    CodeBlock = 150;
                                    long highpart = p.HighPart;
                                    // The uint cast keeps the low half unsigned: HighPart 1 and
                                    // LowPart -1 give 4294967296 + 4294967295 = 8589934591.
                                    long lowpart = (uint)p.LowPart;
                                    long adjustprop = highpart * (long)Math.Pow(2, 32) + lowpart;

                                    DateTime dt = DateTime.MaxValue;
                                    DateTime d = DateTime.MinValue;
                                    // Only values inside the DateTime tick range are converted as
                                    // file times; otherwise the text stays "System.__ComObject"
                                    // unless the accountExpires case applies.
                                    if (dt.Ticks >= adjustprop && d.Ticks <= adjustprop)
                                    {
                                        DateTime ft = DateTime.FromFileTime(adjustprop);
                                        val = ft.ToString();
                                    }
                                    else if (PropertyName == "accountExpires")
                                    {
                                        long adexpires = System.Int64.MaxValue;
                                        long valueexpires = highpart * (long)Math.Pow(2, 32) + lowpart;
                                        // Int64.MaxValue lies above DateTime.MaxValue.Ticks, so
                                        // this value always fails the range check above and is
                                        // shown as "Never".
                                        if (adexpires == valueexpires)
                                        {
                                            val = "Never";
                                        }
                                    }
                                }
                                if (PropertyName == "thumbnailPhoto")
                                {
                                    val = Convert.ToBase64String(propertyValue.Value as byte[]);
                                    CodeBlock = 160;
                                }
                                // Text containing both CN= and DC= is taken as distinguished
                                // names; each value is looked up and its name substituted, keeping
                                // the "; " separated order.
                                if ((val.IndexOf("CN=", StringComparison.InvariantCultureIgnoreCase) > -1) && (val.IndexOf("DC=", StringComparison.InvariantCultureIgnoreCase) > -1))
                                {
                                    PropertyValueCollection dnValues = propertyValue;
                                    string names = "";
                                    for (int j = 0; j < dnValues.Count; j++)
                                    {
                                        string name = dnValues[j].ToString();
                                        try
                                        {
                                            _pde = Helpers.GetDirectoryEntryByDN(name,_userAD);
                                        }
                                        catch (Exception dnex)
                                        {
                                            // Rewrapped so the first catch below reports the
                                            // lookup message rather than the progress code.
                                            throw new UserCatalogException(dnex.Message);
                                        }
                                        propertyValue = _pde.Properties["displayName"];
                                        CodeBlock++;
                                        if (propertyValue.Count > 0)
                                        {
                                            CodeBlock++;
                                            name = propertyValue.Value.ToString();
                                        }
                                        // cn is read only when displayName has an empty value; if
                                        // displayName has no value, the DN text is kept.
                                        if (string.IsNullOrEmpty(name))
                                        {
                                            propertyValue = _pde.Properties["cn"];
                                            CodeBlock++;
                                            if(propertyValue.Count>0)
                                            {
                                                CodeBlock++;
                                                name = propertyValue.Value.ToString();
                                            }
                                        }
                                        names += (j == 0) ? name : string.Format("; {0}", name);
                                    }
                                    val = names;
                                }
                                return val;
                            }
                            else
                            {
                                return "";
                            }
                        }
                    }
                }
                catch(UserCatalogException ee)
                {
                    return string.Format("Error while loading property. Can not get DE. {0}", ee.Message);
                }
                catch (Exception)
                {
                    // Any other failure, such as a failed cast, is returned as text with
                    // CodeBlock.
                    return string.Format("Error while loading property. ErrorCode:{0}", CodeBlock);
                }
                // Reached when the property collection is null.
                return "";
            }
        }
    }
}
