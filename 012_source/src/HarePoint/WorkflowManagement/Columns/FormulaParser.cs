/*
 * Rewrites a spreadsheet-style formula so that column internal names appear as bracketed column
 * titles. The constructor builds an internal-name-to-title map from the columns. On first read of
 * FormulaDisplayNames, the formula is parsed with XLParser, matching name tokens are replaced, and
 * all tokens are joined back into one string, which is then cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using XLParser;
using Irony.Parsing;

namespace HarePoint.WorkflowManagement.Columns
{
    class FormulaParser
    {
        /// <summary>
        /// Maps internal name to title; Dictionary.Add throws on a duplicate internal name, and
        /// lookups are case-sensitive.
        /// </summary>
        protected readonly Dictionary<string, string> _columnNames = new Dictionary<string, string>();

        protected readonly string _formula;
        /// <summary>
        /// Stays null until FormulaDisplayNames is first read, then holds the cached result.
        /// </summary>
        protected string _formulaDisplayNames;

        public FormulaParser(ColumnItemCollection columns, string formula)
        {
            if (columns == null)
                throw new ArgumentNullException("columns");

            if (string.IsNullOrWhiteSpace(formula))
                throw new ArgumentNullException("formula");

            foreach (ColumnItem c in columns)
            {
                _columnNames.Add(c.InternalName, c.Title);
            }

            _formula = formula;
        }

        public string Formula { get { return _formula; } }

        public string FormulaDisplayNames
        {
            get
            {
                if (_formulaDisplayNames == null)
                    SetFormulaDisplayNames();

                return _formulaDisplayNames;
            } 
        }

        /// <summary>
        /// First pass: a NameToken whose text is a known internal name, such as Price with title
        /// Unit Price, gets the Value "[Unit Price]"; unknown names are left alone.
        /// </summary>
        protected void SetFormulaDisplayNames()
        {
            var tree = ParseToTree();

            foreach (Token t in tree.Tokens)
            {
                string tokenVal = t.ValueString;
                string tokenType = t.Terminal != null ? t.Terminal.Name : String.Empty;

                var newColName = String.Empty;

                if (tokenType != null)
                {
                    if (tokenType.Equals("NameToken"))
                    {
                        if (_columnNames.TryGetValue(tokenVal, out newColName))
                        {
                            t.Value = "[" + newColName + "]";
                        }
                    }
                }
            }

            StringBuilder sb = new StringBuilder();
            // Second pass joins the tokens in order, skipping the EOF terminal.
            foreach (Token t in tree.Tokens)
            {
                if (t.Terminal != null && t.Terminal.Name != "EOF")
                {
                    string tokenVal = string.Empty;
                    switch (t.Terminal.Name)
                    {
                        case "TextToken":
                            // Text tokens emit their source Text instead of ValueString.
                            tokenVal = t.Text;
                            break;
                        default:
                            tokenVal = t.ValueString;
                            break;
                    }

                    sb.Append(tokenVal);
                }
            }

            _formulaDisplayNames = sb.ToString();
        }

        protected ParseTree ParseToTree()
        {
            return ExcelFormulaParser.ParseToTree(_formula);
        }

    }
}
