/*
 * Turns a SharePoint field read through the client object model into a serializable column
 * description, and later recreates that column on a target site or list. Reading happens in
 * ParseField, which copies the field's properties and then pulls the lookup target, schema
 * version, term set and date format out of the field's SchemaXml. Writing happens in UploadOnly,
 * which edits a copy of that XML for the target site before adding it. Upload does the same inside
 * one Execute call on the target context. Calculated-field formulas are cached in one field, so
 * GenerateNewFormulaDisplayNames must run before upload for its rewritten formula to be used.
 * ColumnItemCollection looks columns up by internal name, title or static name.
 */
using HarePoint.WorkflowManagement.CsomHelpers;
using HarePoint.WorkflowManagement.Lists;
using HarePoint.WorkflowManagement.Taxonomy;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Ionic.Zip;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;

namespace HarePoint.WorkflowManagement.Columns
{
    /// <summary>
    /// Only members marked DataMember are persisted, so the cached formula and IsTaxonomy are
    /// rebuilt after deserialization.
    /// </summary>
    [DataContract(Namespace = "")]
    [DebuggerDisplay("Title = {Title}")]
    public class ColumnItem : MigrationItem, IDependable<ColumnItem>
    {
        /// <summary>
        /// Marker kept in LookupList when the lookup points at its own list, so upload can skip
        /// renaming and remapping it.
        /// </summary>
        public static readonly string LookupListSelf = "!{SELF}";

        /// <summary>
        /// Used for list columns: ListId is set before ParseField so a self lookup can resolve
        /// display-column titles against the owning list, and so UploadOnly later demands a target
        /// list.
        /// </summary>
        public ColumnItem(ClientContextEx context, Field field, ListAndFieldCached lists, TermStore[] stores, Guid listId)
        {
            ListId = listId;
            TermSet = new NameIdPair();
            ParseField(context, field, lists, stores);
        }

        /// <summary>
        /// Used for site columns: ListId stays null, so UploadOnly adds the field to the web's
        /// Fields collection.
        /// </summary>
        public ColumnItem(ClientContextEx context, Field field, ListAndFieldCached lists, TermStore[] stores = null)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            if (field == null)
                throw new ArgumentNullException("field");
            TermSet = new NameIdPair();
            ParseField(context, field, lists, stores);
        }

        /// <summary>
        /// The Id property is getter-only, so the backing field is what gets serialized, under the
        /// name Id.
        /// </summary>
        [DataMember(Name = "Id")]
        private Guid _id;
        public override Guid Id { get { return _id; } }
        [DataMember]
        public String Title { get; private set; }
        [DataMember]
        public String StaticName { get; private set; }
        [DataMember]
        public String Description { get; private set; }
        [DataMember]
        public int FieldTypeKind { get; private set; }
        [DataMember]
        public String FieldTypeString { get; private set; }
        [DataMember]
        public String DefaultValue { get; private set; }
        [DataMember]
        public String InternalName { get; private set; }
        [DataMember]
        public Boolean Hidden { get; private set; }
        [DataMember]
        public Boolean ReadOnlyField { get; private set; }
        [DataMember]
        public Boolean Sortable { get; private set; }
        [DataMember]
        public Boolean Filterable { get; private set; }
        [DataMember]
        public String Scope { get; private set; }
        [DataMember]
        public String ValidationFormula { get; private set; }
        [DataMember]
        public String ValidationMessage { get; private set; }
        [DataMember]
        public Boolean EnforceUniqueValues { get; private set; }
        [DataMember]
        public Guid? ListId { get; private set; }
        [DataMember]
        public String SchemaXml { get; private set; }
        [DataMember]
        public String LookupList { get; private set; }
        /// <summary>
        /// Persisted as LookupListDisplayColumn; holds the ShowField attribute from the schema.
        /// </summary>
        [DataMember(Name = "LookupListDisplayColumn")]
        public String LookupListDisplayColumnInternalName { get; private set; }
        [DataMember]
        public String LookupListDisplayColumnTitle { get; private set; }
        /// <summary>
        /// Never null after construction or deserialization; it counts as a term set only once an
        /// id has been parsed.
        /// </summary>
        [DataMember]
        public NameIdPair TermSet { get; private set; }
        /// <summary>
        /// Taken from the TextField property in the taxonomy customization block.
        /// </summary>
        [DataMember]
        public Guid TextFieldId { get; private set; }
        [DataMember]
        public Boolean IsDateOnly { get; private set; }
        [DataMember]
        public Boolean IsRequired { get; private set; }
        [DataMember]
        public Boolean IsBase { get; private set; }

        /// <summary>
        /// Only the major part of the SchemaVersion attribute; it stays 0 when the attribute is
        /// absent or does not parse.
        /// </summary>
        [DataMember]
        public int SchemaVersionMajor { get; private set; }


        /// <summary>
        /// True only when a term set id was found in the schema; a name alone does not count.
        /// </summary>
        public bool IsTaxonomy
        {
            get
            {
                if (TermSet != null && TermSet.HasId)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }


        /// <summary>
        /// Copies the field's scalar properties first, because the three schema helpers read
        /// SchemaXml and FieldTypeKind from this object rather than from the field.
        /// </summary>
        private void ParseField(ClientContextEx context, Field field, ListAndFieldCached lists, TermStore[] stores)
        {
            if (context == null) { throw new ArgumentNullException("context"); }
            if (field == null) { throw new ArgumentNullException("field"); }

            // Loads the whole field in one round trip when either of the two schema properties has
            // not been fetched yet.
            if (!field.IsPropertyAvailable("SchemaXml") || !field.IsPropertyAvailable("TypeAsString"))
            {
                context.Execute(() => context.Load(field));
            }
            Title = field.Title;
            StaticName = field.StaticName;
            _id = field.Id;
            Description = field.Description;
            FieldTypeKind = (int)field.FieldTypeKind;
            FieldTypeString = field.TypeAsString;
            DefaultValue = field.DefaultValue;
            InternalName = field.InternalName;
            Hidden = field.Hidden;
            ReadOnlyField = field.ReadOnlyField;
            Sortable = field.Sortable;
            Filterable = field.Filterable;
            ValidationFormula = field.ValidationFormula;
            ValidationMessage = field.ValidationMessage;
            EnforceUniqueValues = field.EnforceUniqueValues;
            Scope = field.Scope;
            SchemaXml = field.SchemaXml;
            IsRequired = field.Required;
            IsBase = field.FromBaseType;

            // A lookup field reporting FieldType.Invalid is treated as Lookup, so that
            // FindLookupListName still parses it.
            if (FieldTypeKind == (int)FieldType.Invalid && field is FieldLookup)
            {
                FieldTypeKind = (int)FieldType.Lookup;
            }

            // One document is shared by all helpers; each loads SchemaXml only if FirstChild is
            // still null, so the XML is parsed at most once.
            XmlDocument doc = new XmlDocument();
            FindLookupListName(lists, doc);
            FindSchemaVersion(doc);
            FindTaxnonomySettings(field, stores, doc);

            // Checks the client field's type rather than the stored FieldTypeKind, and loads the
            // schema only when no earlier helper did.
            if (field.FieldTypeKind == FieldType.DateTime)
            {
                if (doc.FirstChild == null)
                {
                    doc.LoadXml(SchemaXml);
                }
                IsDateOnly = doc.FirstChild.GetAttribute("Format") == "DateOnly";
            }
        }

        /// <summary>
        /// Parses term set settings only for fields the IsTaxonomy extension recognises, filling
        /// TermSet and TextFieldId.
        /// </summary>
        private void FindTaxnonomySettings(Field field, TermStore[] stores, XmlDocument doc)
        {
            if (field.IsTaxonomy())
            {
                if (doc.FirstChild == null)
                {
                    doc.LoadXml(SchemaXml);
                }
                ParseTaxonomySettings(doc, stores);
            }
        }

        /// <summary>
        /// Stores the lookup target as a list title where it can be resolved, so that upload can
        /// find the list on another site by name.
        /// </summary>
        private void FindLookupListName(ListAndFieldCached lists, XmlDocument doc)
        {
            if (this.FieldTypeKind == (int)FieldType.Lookup && !string.IsNullOrEmpty(SchemaXml))
            {
                if (doc.FirstChild == null)
                {
                    doc.LoadXml(SchemaXml);
                }
                LookupList = doc.FirstChild.GetAttribute("List");

                // Self becomes the marker; the listed names are cleared so the rest of the method
                // and upload treat the column as having no lookup list.
                switch (LookupList)
                {
                    case "Self":
                        LookupList = LookupListSelf;
                        break;
                    case "Lists":
                    case "WebParts":
                    case "ComMd":
                    case "Webs":
                    case "Workflow":
                    case "WFTemp":
                    case "Solutions":
                    case "Docs":
                    case "UserInfo":
                    case "AppPrincipals":
                        LookupList = string.Empty;
                        break;
                }

                // Anything else is kept as is, for example a GUID string or a title.
                if (!(string.IsNullOrEmpty(LookupList)))
                {
                    Guid GuidId;

                    // A GUID that the cache knows is replaced by that list's title. An unknown
                    // GUID is left as a GUID string, which upload will then look up as a title.
                    if (Guid.TryParse(LookupList, out GuidId))
                    {
                        if (lists != null && lists.ContainsList(GuidId))
                        {
                            LookupList = lists.GetListById(GuidId).Title;
                        }
                    }
                    // For a self lookup, the owning list's id is used as the source of
                    // display-column fields.
                    if (string.Equals(LookupList, LookupListSelf))
                    {
                        if (ListId.HasValue)
                        {
                            GuidId = ListId.Value;
                        }
                    }

                    // The display-column title is also kept, so upload can match by title when
                    // internal names differ on the target.
                    LookupListDisplayColumnInternalName = doc.FirstChild.GetAttribute("ShowField");
                    if (lists != null && lists.ContainsList(GuidId) && !string.IsNullOrWhiteSpace(LookupListDisplayColumnInternalName))
                    {
                        // Compares internal names ignoring case; SingleOrDefault throws if two
                        // fields of that list match.
                        SharePointColumnBasic thisField = lists.GetFieldsByListId(GuidId).SingleOrDefault(f => string.Equals(f.InternalName, LookupListDisplayColumnInternalName, StringComparison.OrdinalIgnoreCase));
                        if (thisField != null)
                        {
                            LookupListDisplayColumnTitle = thisField.Title;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For example, SchemaVersion "3" gives 3 and "1.2" gives 1.
        /// </summary>
        private void FindSchemaVersion(XmlDocument doc)
        {
            if (!string.IsNullOrEmpty(SchemaXml))
            {
                if (doc.FirstChild == null)
                {
                    doc.LoadXml(SchemaXml);
                }
                var version = doc.FirstChild.GetAttribute("SchemaVersion");
                Version schemaVersion;
                if (version != null && Version.TryParse(version, out schemaVersion))
                {
                    SchemaVersionMajor = schemaVersion.Major;
                }
            }
        }


        /// <summary>
        /// Wraps UploadOnly in the target context's Execute, so the added field and its loaded
        /// Title, InternalName and Id are sent in one batch.
        /// </summary>
        public Field Upload(ColumnItemUploadOptions options)
        {
            if (options == null)
                throw new ArgumentNullException("options");

            Field field = null;

            options.TargetSiteContext.Execute(() =>
            {
                field = UploadOnly(options);
            });

            return field;
        }

        /// <summary>
        /// Builds the XML for the target, adds the field and queues a load of it. The caller must
        /// execute the context before the returned field's properties can be read.
        /// </summary>
        public Field UploadOnly(ColumnItemUploadOptions options)
        {
            // A column read from a list can only be recreated on a list.
            if (ListId.HasValue)
            {
                if (!options.TargetListId.HasValue)
                {
                    throw new InvalidOperationException("List field cannot be added as a site column.");
                }
            }

            // Works on a rewritten copy of the schema; SchemaXml itself is left untouched.
            string schemaXml = StringUtils.RepaceTitleWithInternalName(SchemaXml);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(schemaXml);

            if (doc.FirstChild.GetAttribute("SourceID") != null) { doc.FirstChild.SetAttribute("SourceID", null); }
            if (doc.FirstChild.GetAttribute("Version") != null) { doc.FirstChild.SetAttribute("Version", null); }
            if (doc.FirstChild.GetAttribute("WebId") != null) { doc.FirstChild.SetAttribute("WebId", options.TargetSiteContext.Web.Id.ToString("D")); }

            // On servers with major version 15 or later, radio-button choice fields are written
            // with the Dropdown format.
            if (options.TargetSiteContext.ServerVersion.Major >= 15 && doc.FirstChild.GetAttribute("Type") == "Choice"
                            && doc.FirstChild.GetAttribute("Format") == "RadioButtons")
            {
                doc.FirstChild.SetAttribute("Format", "Dropdown");
            }

            // Uses GetFormula, so a formula rewritten by GenerateNewFormulaDisplayNames replaces
            // the original text here.
            if (FieldTypeKind == (int)FieldType.Calculated)
            {
                XmlNode formulaNode = doc.SelectSingleNode("/Field/Formula");
                if (formulaNode != null)
                {
                    formulaNode.InnerText = GetFormula();
                    options.WriteLogFull("  {0}, calculated field formula has been replaced with: {1}", Title, formulaNode.InnerText);
                }
                else
                {
                    options.WriteLogError("  {0}, couldn't get field formula", Title);
                }
            }

            // Points the term set ids at the target stores, then points the List attribute at the
            // target's TaxonomyHiddenList, braced GUID form.
            if (IsTaxonomy)
            {
                UpdateTaxonomySettings(doc, options);
                if (doc.FirstChild.GetAttribute("List") != null)
                {
                    SharePointListBasic hiddenList;

                    // A missing hidden list is only logged, and the upload carries on.
                    if (options.TargetSiteListNames.TryGetListByTitle("TaxonomyHiddenList", out hiddenList))
                    {
                        doc.FirstChild.SetAttribute("List", hiddenList.Id.ToString("B"));
                    }
                    else
                    {
                        options.WriteLogError("Error migrating column '{0}', the TaxonomyHiddenList could not be found.", Title);
                    }
                }
                // For taxonomy columns the WebId set earlier is overwritten in braced form.
                if (doc.FirstChild.GetAttribute("WebId") != null) { doc.FirstChild.SetAttribute("WebId", options.TargetSiteContext.Web.Id.ToString("B")); }
            }
            // Rewrites the List attribute to the target list's uppercase braced id, and ShowField
            // to the matching column there. Self lookups and a null TargetSiteListNames leave the
            // schema as it was.
            if (FieldTypeKind == (int)FieldType.Lookup)
            {
                if (!(string.IsNullOrEmpty(LookupList)))
                {
                    if (LookupList != ColumnItem.LookupListSelf && options.TargetSiteListNames != null)
                    {
                        string listName = LookupList;
                        // The rename map is shared with other callers, so reads are locked. An
                        // unmapped title keeps its own name.
                        lock (options.ListRenameMapping)
                        {
                            if (!(options.ListRenameMapping.TryGetValue(LookupList, out listName)))
                            {
                                listName = LookupList;
                            }
                        }
                        ListAndFieldCached lists = options.TargetSiteListNames;
                        SharePointListBasic list;
                        if (lists.TryGetListByTitle(listName, out list))
                        {
                            doc.FirstChild.SetAttribute("List", list.Id.ToString("B").ToUpper());

                            var fields = lists.GetFieldsByListId(list.Id);
                            // Matches the display column first by exact internal name, then by
                            // exact title. If neither matches, ShowField stays as it was.
                            var field = fields.SingleOrDefault(f => f.InternalName.Equals(LookupListDisplayColumnInternalName));
                            if (field == null && !string.IsNullOrWhiteSpace(LookupListDisplayColumnTitle))
                            {
                                field = fields.SingleOrDefault(f => f.Title.Equals(LookupListDisplayColumnTitle));
                            }
                            if (field != null)
                            {
                                doc.FirstChild.SetAttribute("ShowField", field.InternalName);
                            }
                        }
                        else
                        {
                            // A lookup whose target list is missing on the target site stops this
                            // column's upload.
                            throw new NoLookupListException(this);
                        }
                    }
                }
            }

            Field f1 = null;
            // List columns go into the target list and its default content type; site columns are
            // added to no content type. Both then get the source title restored.
            if (ListId.HasValue)
            {
                schemaXml = doc.OuterXml;
                f1 = options.TargetSiteContext.Web.Lists.GetById(options.TargetListId.Value).Fields.AddFieldAsXml(schemaXml, false, AddFieldOptions.AddToDefaultContentType);
                f1.Title = this.Title;
                f1.Update();
            }
            else
            {
                schemaXml = doc.OuterXml;
                f1 = options.TargetSiteContext.Web.Fields.AddFieldAsXml(schemaXml, false, AddFieldOptions.AddToNoContentType);
                f1.Title = this.Title;
                f1.Update();
            }

            options.WriteLogFull("Added field: {0} ({1}, {2})",
                Title,
                InternalName,
                FieldTypeString);
            // Only these three properties are requested, and they are filled when the context
            // executes.
            options.TargetSiteContext.Load(f1, f => f.Title, f => f.InternalName, f => f.Id);
            return f1;
        }

        /// <summary>
        /// Columns are not written to storage through this path; calling it always throws.
        /// </summary>
        public override void Serialize(IStorage zip, string folder, SaveOptions options)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Scans the customization properties for GUID values. TermSetId becomes the term set id
        /// and TextField becomes TextFieldId. The name is looked up in the first store that has the
        /// set.
        /// </summary>
        protected void ParseTaxonomySettings(XmlDocument doc, TermStore[] stores)
        {
            NameIdPair pair = new NameIdPair();
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            var nodes = doc.SelectNodes("Field/Customization/ArrayOfProperty/Property", nsmgr);
            foreach (XmlNode n in nodes)
            {
                string name = n.GetNodeText("Name");
                string value = n.GetNodeText("Value");
                Guid id;
                if (!string.IsNullOrEmpty(value) && Guid.TryParse(value, out id))
                {
                    switch (name)
                    {
                        case "TermSetId":
                            pair.Id = id;
                            break;
                        case "TextField":
                            TextFieldId = id;
                            break;
                    }
                }
            }
            // With no stores the pair keeps an id but no name, so upload can match only by id.
            if (stores != null && pair.Id != Guid.Empty)
            {
                foreach (var store in stores)
                {
                    var ts = store.GetTermSet(pair.Id);
                    if (ts != null)
                    {
                        pair.Name = ts.Title;
                        break;
                    }
                }
            }
            // Without a parsed id, the TermSet set by the constructor stays in place.
            if (pair.Id != Guid.Empty)
            {
                TermSet = pair;
            }
        }

        /// <summary>
        /// Finds the term set in the target stores and rewrites the schema's TermSetId and SspId to
        /// the target's ids. It removes the GroupId value.
        /// </summary>
        protected void UpdateTaxonomySettings(XmlDocument doc, ColumnItemUploadOptions options)
        {
            if (TermSet == null || options.TermStores == null) { return; }
            TermStore termStore = null;
            TermSet termSet = null;
            // Tries the id first, then falls back to a search by name when the id is not found in
            // any target store.
            if (TermSet.HasId)
            {
                foreach (var store in options.TermStores)
                {
                    termSet = store.GetTermSet(TermSet.Id);
                    if (termSet != null)
                    {
                        termStore = store;
                        break;
                    }
                }
            }
            if (TermSet.HasName)
            {
                if (termSet == null || termStore == null)
                {
                    foreach (var store in options.TermStores)
                    {
                        termSet = store.GetTermSet(null, TermSet.Name);
                        if (termSet != null)
                        {
                            termStore = store;
                            break;
                        }
                    }
                }
            }
            // Throws when neither id nor name finds a term set, naming the name if there is one
            // and the id otherwise.
            if (termSet == null || termStore == null) { throw new Exception(string.Format(Resource.StrErrorNoTermset, TermSet.HasName ? TermSet.Name : TermSet.Id.ToString())); }

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            var nodes = doc.SelectNodes("Field/Customization/ArrayOfProperty/Property", nsmgr);
            foreach (XmlNode n in nodes)
            {
                string name = n.GetNodeText("Name");
                switch (name)
                {
                    case "TermSetId":
                        n.SetNodeText("Value", termSet.Id.ToString("D"));
                        break;
                    case "SspId":
                        n.SetNodeText("Value", termStore.Id.ToString("D"));
                        break;
                    // The Value node is removed rather than remapped, leaving the Property without
                    // a value.
                    case "GroupId":
                        var groupNode = n.SelectSingleNode("Value");
                        if (groupNode != null)
                        {
                            n.RemoveChild(groupNode);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Cached formula; null means it has not been read yet. It is not serialized.
        /// </summary>
        private string _formula = null;
        /// <summary>
        /// Throws for non-calculated fields. On first call it reads /Field/Formula from SchemaXml,
        /// giving an empty string if that node is missing, and then keeps returning the cached
        /// text.
        /// </summary>
        public string GetFormula()
        {
            if (FieldTypeKind != (int)FieldType.Calculated)
            {
                throw new InvalidOperationException("You cannot get formula from a non calculated field.");
            }
            if (_formula != null) { return _formula; }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(SchemaXml);
            var node = doc.SelectSingleNode("/Field/Formula");
            _formula = node != null ? node.InnerText : string.Empty;
            return _formula;
        }

        /// <summary>
        /// Rewrites the cached formula through FormulaParser against the given columns; UploadOnly
        /// later writes this cached text.
        /// </summary>
        public void GenerateNewFormulaDisplayNames(ColumnItemCollection columns)
        {
            if (FieldTypeKind == (int)FieldType.Calculated && !string.IsNullOrWhiteSpace(GetFormula()))
            {
                var formulaParser = new FormulaParser(columns, GetFormula());
                _formula = formulaParser.FormulaDisplayNames;
            }
        }

        /// <summary>
        /// Restores the non-null TermSet when serialized data lacks it.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (TermSet == null)
            {
                TermSet = new NameIdPair();
            }
        }


        /// <summary>
        /// Hashing and equality both use only Id, so two items for the same field id are equal even
        /// if other data differs.
        /// </summary>
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        /// <summary>
        /// Returns false for null, compares ids for another ColumnItem, and throws for any other
        /// type.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) {
                return false;
            }
            if (obj is ColumnItem) {
                return Id.Equals((obj as ColumnItem).Id);
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// For example, a calculated formula "=[Price]*2" depends on a column titled Price. Because
        /// this is a substring test on the title, a column titled Pri also matches.
        /// </summary>
        public bool IsDependOn(ColumnItem rhs)
        {
            if (FieldTypeKind != (int)FieldType.Calculated)
            {
                return false;
            }
            var formula = GetFormula();
            if (formula == null) { return false; }
            return formula.Contains(rhs.Title);

        }
    }

    /// <summary>
    /// A plain list of columns with case-insensitive lookups.
    /// </summary>
    [DebuggerDisplay("Count = {Count}")]
    public class ColumnItemCollection : List<ColumnItem>
    {
        /// <summary>
        /// Tries internal name, then title, then static name, stopping at the first that finds a
        /// column. Each step throws if more than one column matches.
        /// </summary>
        public ColumnItem GetByName(string columnName)
        {
            var item = this.SingleOrDefault(c => c.InternalName.Equals(columnName, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                item = this.SingleOrDefault(c => c.Title.Equals(columnName, StringComparison.OrdinalIgnoreCase));
            }
            if (item == null)
            {
                item = this.SingleOrDefault(c => c.StaticName.Equals(columnName, StringComparison.OrdinalIgnoreCase));
            }
            return item;
        }

        public ColumnItem GetByInternalName(string internalName)
        {
            return this.SingleOrDefault(c => c.InternalName.Equals(internalName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True when any column has a parsed term set id.
        /// </summary>
        public bool HasTaxonomyColumns
        {
            get
            {
                return this.Any(c => c.IsTaxonomy);
            }
        }
    }
}
