/*
 * Pattern pairs a text mask with the Regex compiled from it and a flag telling whether the mask is
 * already a regular expression or a wildcard mask. The constructor passes the mask to CreateRegex,
 * which either compiles it directly or first translates the wildcards through MaskToRegex; both
 * paths use the same ignore-case, compiled, single-line, culture-invariant options. Mask, Regex
 * and AsRegex read V0, V1 and V2. XML serialization stores only the mask and the flag, and ReadXml
 * rebuilds the regex from them.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace HarePoint.WorkflowManagement
{
    [Serializable]
    public class Pattern : MyTuple<string, Regex, bool>, IIndexable<string>, IXmlSerializable
    {
        public const RegexOptions RxOptions = RegexOptions.IgnoreCase
                                            | RegexOptions.Compiled
                                            | RegexOptions.Singleline
                                            | RegexOptions.CultureInvariant;

        public delegate Regex MakeRegexDelegate(string mask, RegexOptions rx_opt);
        public static Regex NewRegex(string mask, RegexOptions rx_opt)
            => new Regex(mask, rx_opt);
        public static Regex MaskToRegex(string mask, RegexOptions rx_opt)
        {

			// Escapes any '.' or '^' not already preceded by a backslash, so these match
			// literally.
			string result = Regex.Replace(mask, @"(?<!\\)([\.\^])", @"\$1", RegexOptions.Singleline);
            // Turns a negated set such as [!abc] into [^abc]. This runs after the '^' escaping
            // above, so the inserted '^' stays a negation, and before the '!' escaping below,
            // which would otherwise stop it matching.
            result = Regex.Replace(result, @"\[\!([^\]]+?)\]", @"[^$1]", RegexOptions.Singleline);
            // '?' stands for exactly one character.
            result = Regex.Replace(result, @"(?<!\\)\?", @".{1}", RegexOptions.Singleline);
			// '*' becomes a lazy run of any characters; the anchors added at the end still force
			// the whole input to match.
			result = Regex.Replace(result, @"(?<!\\)\*", @".*?", RegexOptions.Singleline);
			// '#' stands for exactly one decimal digit.
			result = Regex.Replace(result, @"(?<!\\)\#", @"[0123456789]{1}", RegexOptions.Singleline);
			// Escapes the remaining listed regex symbols so they match literally. For example,
			// "a*.txt" ends as ^a.*?\.txt$.
			result = Regex.Replace(result, @"(?<!\\)([\!\$\+\-\(\)\,\|\&\'\=])", @"\$1", RegexOptions.Singleline);
            // Anchors the pattern so the entire input must match, not just a substring.
            return new Regex($"^{result}$", rx_opt);
        }
        public static Regex CreateRegex(string mask, bool as_regex)
        {
            if (!as_regex)
                return MaskToRegex(mask,
                                   RegexOptions.IgnoreCase
                                 | RegexOptions.Compiled
                                 | RegexOptions.Singleline
                                 | RegexOptions.CultureInvariant);
            return NewRegex(mask,
                            RegexOptions.IgnoreCase
                          | RegexOptions.Compiled
                          | RegexOptions.Singleline
                          | RegexOptions.CultureInvariant);
        }

        public Pattern() : base() { }
        public Pattern(string mask, bool as_regex)
           : base(mask, CreateRegex(mask, as_regex), as_regex) { }
        [XmlIgnore]
        public string Mask
        {
            get { return V0; }
        }
        [XmlIgnore]
        public Regex Regex
        {
            get
            {
                // Rebuilds the regex from V0 and V2 when its pattern text is empty.
                if (string.IsNullOrEmpty(V1.ToString()))
                    V1 = CreateRegex(V0, AsRegex);
                return V1;
            }
        }
        [XmlIgnore]
        public bool AsRegex
        {
            get { return V2; }
        }
        #region IIndexable<string> Members
        public string GetIdx() { return Mask; }
        #endregion
        #region IXmlSerializable Members
        public XmlSchema GetSchema() { return null; }
        /// <summary>
        /// Reads the wrapper start, then V0, skips the empty V1, and reads V2 only if present. A
        /// missing V2 means false, matching WriteXml, which omits it when false.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            reader.Read();
            var v0 = reader.ReadElementString("V0");
            reader.ReadElementString("V1");
            var v2 = false;
            if (reader.NodeType == XmlNodeType.Element)
                v2 = reader.ReadElementContentAsBoolean();
            reader.ReadEndElement();
            V0 = v0;
            V2 = v2;
            V1 = CreateRegex(V0, v2);
        }
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("V0", V0);
            // The regex itself is not stored; an empty V1 keeps the element order that ReadXml
            // expects.
            writer.WriteElementString("V1", string.Empty);
            if (true == V2)
                writer.WriteElementString("V2", XmlConvert.ToString(true));
        }
        #endregion
    }
}
