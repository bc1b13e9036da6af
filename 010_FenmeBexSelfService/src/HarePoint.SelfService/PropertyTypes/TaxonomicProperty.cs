/*
 * Stores a profile property whose value comes from a SharePoint managed metadata term set, and
 * drives the taxonomy tagging control entirely through reflection. The reflection works over an
 * assembly that the static constructor loads once. CreateEditor builds and configures the control
 * from the term store, group and term set ids. FillEditor resolves the stored text values to terms
 * and writes them into the control as label|id pairs, and GetValueFromEditor reads the control
 * text back and keeps only the labels. All three catch any exception and log it, so a failure
 * shows up as a null editor, a partly filled editor or a null value rather than as a thrown error.
 */
using System;
using System.Linq;
using System.Web.UI;
using HarePoint.Diagnostics;
using HarePoint.Extensions;
using HarePoint.Monad;
using HarePoint.SelfService.PropertyStorages;
using HarePoint.SelfService.PropertyValueTypes;
using Microsoft.SharePoint;

namespace HarePoint.SelfService.PropertyTypes
{
    internal class TaxonomicProperty : Property
    {

        /// <summary>
        /// Shared by every instance and by every reflective call below. Only the static constructor
        /// assigns it.
        /// </summary>
        private static System.Reflection.Assembly taxonomicAsm;

        public Guid TermStoreId
        {
            get { return termStoreId; }
            set
            {
                // Each of the five configuration setters calls ThrowIfFrozen before it stores the
                // new value, so they all follow the base class's freeze rule.
                ThrowIfFrozen();
                termStoreId = value;
            }
        }

        public Guid GroupId
        {
            get { return groupId; }
            set
            {
                ThrowIfFrozen();
                groupId = value;
            }
        }

        public Guid TermSetId
        {
            get { return termSetId; }
            set
            {
                ThrowIfFrozen();
                termSetId = value;
            }
        }

        public bool AllowFillIn
        {
            get { return allowFillIn; }
            set
            {
                ThrowIfFrozen();
                allowFillIn = value;
            }
        }

        public bool IsMultivalued
        {
            get { return isMultivalued; }
            set
            {
                ThrowIfFrozen();
                isMultivalued = value;
            }
        }

        /// <summary>
        /// These stay Guid.Empty until configured. CreateEditor passes them to the control, and
        /// FillEditor uses them as keys in its term store lookup.
        /// </summary>
        private Guid termStoreId = Guid.Empty;
        private Guid groupId = Guid.Empty;
        private Guid termSetId = Guid.Empty;
        /// <summary>
        /// Fill-in is on by default. FillEditor may also turn it on whatever this value is, when
        /// the term set accepts new terms.
        /// </summary>
        private bool allowFillIn = true;
        private bool isMultivalued;

        /// <summary>
        /// Assembly.Load throws if the taxonomy assembly cannot be found. Because it is thrown from
        /// a static constructor, that surfaces as a TypeInitializationException on the first use of
        /// the class.
        /// </summary>
        static TaxonomicProperty()
        {
            taxonomicAsm = System.Reflection.Assembly.Load("Microsoft.SharePoint.Taxonomy, Version=14.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c");
        }

        public TaxonomicProperty()
        {
            // Only marks the property with the taxonomic syntax. Every other setting keeps its
            // field default.
            Syntax = PropertySyntax.Taxonomic;
        }

        public override Control CreateEditor()
        {
            try
            {
                // The control type is resolved by name at run time, so the code needs no
                // compile-time reference to the taxonomy assembly. SSPList and TermSetList receive
                // the ids as strings, while GroupId receives the Guid itself.
                var type = taxonomicAsm.GetType("Microsoft.SharePoint.Taxonomy.TaxonomyWebTaggingControl");
                var control = (System.Web.UI.WebControls.WebControl)Activator.CreateInstance(type);
                type.GetProperty("SSPList").SetValue(control, TermStoreId.ToString(), null);
                type.GetProperty("GroupId").SetValue(control, GroupId, null);
                type.GetProperty("TermSetList").SetValue(control, TermSetId.ToString(), null);
                type.GetProperty("AllowFillIn").SetValue(control, AllowFillIn, null);
                type.GetProperty("IsMulti").SetValue(control, IsMultivalued, null);
                type.GetProperty("WidthCss").SetValue(control, "selfservice-taxonomy-width", null);
                // A read-only property gets a disabled control, not a missing one.
                control.Enabled = !IsReadOnly;
                return control;
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing type or property name, is logged and returned as
                // a null editor, so callers must allow for null.
                using (var log = Globals.CreateLogWriter())
                {
                    log.WriteError("Error when create control", ex);
                }

                return null;
            }
        }

        internal override void FillEditor(Control editor, User user)
        {
            try
            {
                // Walks from the session through TermStores[TermStoreId], Groups[GroupId] and
                // TermSets[TermSetId], using the Guid indexer found by reflection at each level. A
                // lookup that fails or returns null ends in an exception that the catch below
                // logs, leaving the editor unfilled.
                var sessionObject = Activator.CreateInstance(taxonomicAsm.GetType("Microsoft.SharePoint.Taxonomy.TaxonomySession"), SPContext.Current.Site);
                var termStoresObject = sessionObject.GetType().GetProperty("TermStores").GetValue(sessionObject, null);
                var termStoreProperty = termStoresObject.GetType().GetProperty("Item", new[] { typeof(Guid) });
                var termStoreObject = termStoreProperty.GetValue(termStoresObject, new object[] { TermStoreId });
                var groupsObject = termStoreObject.GetType().GetProperty("Groups").GetValue(termStoreObject, null);
                var groupProperty = groupsObject.GetType().GetProperty("Item", new[] { typeof(Guid) });
                var groupObject = groupProperty.GetValue(groupsObject, new object[] { GroupId });
                var termSetsObject = groupObject.GetType().GetProperty("TermSets").GetValue(groupObject, null);
                var termSetProperty = termSetsObject.GetType().GetProperty("Item", new[] { typeof(Guid) });
                var termSetObject = termSetProperty.GetValue(termSetsObject, new object[] { TermSetId });

                // Allow autofill term
                if ((bool)termSetObject.GetType().GetProperty("IsOpenForTermCreation").GetValue(termSetObject, null))
                {
                    // This overrides the AllowFillIn value set in CreateEditor: an open term set
                    // always lets users add new terms.
                    editor.GetType().GetProperty("AllowFillIn").SetValue(editor, true, null);
                    editor.GetType().GetProperty("IsAddTerms").SetValue(editor, true, null);
                }

                // Terms
                var terms = termSetObject.GetType().GetMethod("GetAllTerms").Invoke(termSetObject, null);
                // Selects the indexer that takes a string, so terms are looked up by label in the
                // set's full term collection.
                var termProperty = terms.GetType().GetProperty("Item", new[] { typeof(string) });

                // Value
                var mvalue = Maybe<IPropertyValue>.ToMaybe(PropertyStorageManager.GetPropertyValue(user, this))
                                                  .Apply(value => value.DoCastToMultiValuedPropertyValue(v => v.DoCastToTextPropertyValue()))
                                                  .Apply(values => values.Select(v => v.Text));

                // Terms for value
                var mterms = mvalue.Apply(tags => tags.Select(tag => Maybe<string>.ToMaybe(tag)
                                                                                  .TryApply(_ => termProperty.GetValue(terms, new object[] { tag }))
                                                                                  .ResultOrDefault
                                         ));

                // The stored value is read as a multivalued text value, and each text is treated
                // as a term label to look up through the string indexer. Labels and looked-up
                // terms are paired by position and written as label|id joined by "; ". A label
                // with no term becomes null and is dropped by the empty-string filter. Example:
                // stored Red and Blue, with only Red found with id G, gives "Red|G". With no
                // stored value, Text receives the chain's default.
                editor.GetType().GetProperty("Text").SetValue(editor, mvalue.Apply(tags => string.Join("; ", tags.Zip(mterms.ResultOrDefault, (tag, term) => Maybe<string>.ToMaybe(tag)
                                                                                                                                                      .Apply(_ => term)
                                                                                                                                                      .Apply(safeTerm => safeTerm.GetType().GetProperty("Id"))
                                                                                                                                                      .Apply(idProperty => idProperty.GetValue(term, null))
                                                                                                                                                      .Apply(id => string.Format("{0}|{1}", tag, id))
                                                                                                                                                      .ResultOrDefault
                                                                                                                            )
                                                                                                            .Where(str => !string.IsNullOrEmpty(str))
                                                                                                            .ToArray()
                                                                                                )).ResultOrDefault, null);
            }
            catch (Exception ex)
            {
                // Errors are only logged. The editor keeps whatever CreateEditor and the fill-in
                // step above had already set.
                using (var log = Globals.CreateLogWriter())
                {
                    log.WriteError("Error when fill editor", ex);
                }
            }
        }

        internal override IPropertyValue GetValueFromEditor(Control editor, User user)
        {
            try
            {
                // Reverses the format FillEditor writes: the Text is split on ';', each piece is
                // trimmed and cut at its first '|', and only the labels are kept. Example: "Red|G;
                // Blue" gives Red and Blue. Term ids are discarded, and an empty Text still splits
                // into one empty label.
                return Maybe<object>.ToMaybe(editor.GetType().GetProperty("Text").GetValue(editor, null))
                                    .Cast<string>()
                                    .Apply(str => str.Split(';').Select(s => s.Trim()))
                                    .Apply(ss => ss.Select(s => s.IndexOf('|') == -1 ? s : s.Substring(0, s.IndexOf('|'))))
                                    .Apply(ss => ss.Select(s => new TextPropertyValue(s)))
                                    .Apply(vs => new MultiValuedPropertyValue<TextPropertyValue>(vs, v => v.DoCastToTextPropertyValue()))
                                    .ResultOrDefault;
            }
            catch (Exception ex)
            {
                // A failure is logged and returned as null rather than rethrown.
                using (var log = Globals.CreateLogWriter())
                {
                    log.WriteError("Error when get value from editor", ex);
                }

                return null;
            }
        }
    }
}
