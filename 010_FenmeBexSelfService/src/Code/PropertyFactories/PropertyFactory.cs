/*
 * Builds Property objects from property descriptions and from saved SharePoint list items, using a
 * separate factory for each StorageType. A static registry maps each storage type to one of the
 * nested factories for Active Directory, SharePoint and the User Profile Service. CreateProperty
 * looks up the factory for the storage. Its CreatePropertyHelper picks a virtual Create...Property
 * method from the editor type, and subclasses override those methods to add storage-specific
 * settings. The common fields are then applied and the result is frozen. SerializeProperty writes
 * a property's settings to a list item, TryCreateProperty reads them back with a reader chosen by
 * the saved version, and the same registry supplies each storage's built-in property list and
 * photo property.
 */
namespace HarePoint.SelfService.PropertyFactories
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using HarePoint.Extensions;
    using HarePoint.SelfService;
    using HarePoint.SelfService.PropertyStorages;
    using HarePoint.SelfService.PropertyTypes;

    /// <summary>
    /// Base class of the storage factories and holder of the static entry points. The virtual
    /// helpers build a bare property of each kind and read kind-specific settings from otherParams.
    /// Subclasses override them to add settings taken from the storage, or return null to refuse a
    /// kind.
    /// </summary>
    abstract class PropertyFactory
    {
        /// <summary>
        /// Registry of one factory per storage type. AddFactory is the only writer and is called
        /// only from the static constructor, so the registry holds at most the three storage types
        /// registered there.
        /// </summary>
        private static Dictionary<StorageType, PropertyFactory> _factories = new Dictionary<StorageType, PropertyFactory>();

        /// <summary>
        /// Static field initializers run before this body, so the dictionary already exists when
        /// each nested Initialize adds to it. The User Profile Service factory registers itself
        /// only when its assemblies load, so that storage type can be absent from the registry.
        /// </summary>
        static PropertyFactory()
        {
            ActiveDirectoryPropertyFactory.Initialize();
            SharePointPropertyFactory.Initialize();
            UserProfileServicePropertyFactory.Initialize();
        }

        /// <summary>
        /// An unregistered storage type gets a new NullFactory instead of an exception. For that
        /// type, CreateProperty then returns null, GetCommonProperties returns an empty collection
        /// and GetPhotoProperty returns null.
        /// </summary>
        static PropertyFactory GetFactory(StorageType type)
        {
            if (!_factories.ContainsKey(type))
            {
                // some default implementation
                return new NullFactory();
            }
            return _factories[type];
        }

        /// <summary>
        /// Uses the indexer rather than Add, so registering the same storage type twice replaces
        /// the earlier factory instead of throwing.
        /// </summary>
        protected static void AddFactory(StorageType type, PropertyFactory factory)
        {
            _factories[type] = factory;
        }

        /// <summary>
        /// На основе описания свойства создает конкретный класс свойства.
        /// Устанавливает только базовые параметры, такие как имя свойства, имя его в хранилище, редактор свойства и хранилище.
        /// </summary>        
        /// <param name="description">Объект, представляющий описание свойства.</param>
        /// <returns> Новый экземпляр класса Property или одного из его наследников.</returns>
        public static Property CreateProperty(PropertyDescription description)
        {
            // The display name and user description are left empty, the syntax also serves as the
            // editor type, and no additional property or extra parameters are passed. Only the
            // storage, name, syntax and the two flags from the description reach the new property.
            Property result = CreateProperty("", "", description.Storage, description.Name, description.Syntax, description.Syntax, null, description.IsRequired, description.IsReadOnly, null);          
            return result;
        }

        /// <summary>
        /// The construction path that every reader in this class ends in. The storage picks the
        /// factory, the editor type picks the concrete class, and otherParams supplies
        /// kind-specific settings such as choices, lookup IDs, term set IDs, regex and row count.
        /// Returns null when the storage has no factory or the factory has no class for the editor
        /// type.
        /// </summary>
        public static Property CreateProperty(string displayName, string description, StorageType storage, string propertyName, PropertySyntax syntax, PropertySyntax editorType, string additionalProperty, bool isRequired, bool isReadonly, Dictionary<string, object> otherParams)
        {
            // Replacing null with an empty dictionary lets every helper call ContainsKey and the
            // indexer without its own null check.
            if (otherParams == null)
            {
                otherParams = new Dictionary<string, object>();
            }

            var factory = GetFactory(storage);

            // Virtual dispatch: a storage factory may override both this switch and the individual
            // Create...Property methods it calls.
            Property result = factory.CreatePropertyHelper(propertyName, editorType, otherParams);

            // Null comes from NullFactory, from the switch's default branch, or from a factory
            // that refuses a kind, such as the SharePoint factory for DN. Callers must therefore
            // be ready for a null property.
            if (result == null)
            {
                // For unknown property type
                return null;
            }

            // The base helpers never set PropertyName, so the name passed in is normally used. A
            // helper that does set a name keeps its own.
            if (result.PropertyName == null)
            {
                result.PropertyName = propertyName;
            }

            // The caller's editor type is applied only when the helper left EditorType at Unknown.
            if (result.EditorType == PropertySyntax.Unknown)
            {
                result.EditorType = editorType;
            }

            // The values from here to AdditionalProperty are assigned unconditionally and
            // overwrite anything the helper set on them.
            result.Storage = storage;                                    
            result.DisplayName = displayName; 
            result.UserDescription = description;
            result.Syntax = syntax;
            result.AdditionalProperty = additionalProperty;
            // OR-assignment lets a flag only turn on. The SharePoint factory may already have set
            // it from the user information list field, and a false argument cannot clear it.
            // Example: the field is required and isRequired is false, so the result stays
            // required.
            result.IsRequired |= isRequired;
            result.IsReadOnly |= isReadonly;

            // Both keys must be present. The list item readers always add them, sometimes with
            // null values, and a non-string value also becomes null through the as casts below.
            if (result is IRegexValidable &&
                otherParams.ContainsKey("Regex") &&
                otherParams.ContainsKey("RegexErrorMessage"))
            {
                var r = (IRegexValidable)result;
                r.Regex = otherParams["Regex"] as string;
                r.RegexErrorMessage = otherParams["RegexErrorMessage"] as string;
            }

            // The type test skips a row count stored as anything other than a boxed int, so the
            // resizable property keeps its own value.
            if (result is IResizable &&
                otherParams.ContainsKey("NumberOfRows") &&
                otherParams["NumberOfRows"] is int)
            {
                ((IResizable)result).NumberOfRows = (int)otherParams["NumberOfRows"];
            }

            // Freeze is called last, after every setter above. The built-in property lists and
            // photo properties follow the same order: all fields are set first, then Freeze is
            // called.
            result.Freeze();
            return result;
        }

        /// <summary>
        /// Maps each editor type to its virtual creation method, and an editor type not listed,
        /// such as Unknown, yields null. propertyName is passed through so storage factories can
        /// look up the matching list field or profile property.
        /// </summary>
        protected virtual Property CreatePropertyHelper(string propertyName, PropertySyntax editorType, Dictionary<string, object> otherParams)
        {
            switch (editorType)
            {
                case PropertySyntax.Boolean:
                    return CreateBooleanProperty(propertyName, otherParams);
                case PropertySyntax.Choice:
                    return CreateChoiceProperty(propertyName, otherParams);
                case PropertySyntax.Country:
                    return CreateCountryProperty(propertyName, otherParams);
                case PropertySyntax.Date:
                    return CreateDateProperty(propertyName, otherParams);
                case PropertySyntax.DateNoYear:
                    return CreateDateNoYearProperty(propertyName, otherParams);
                case PropertySyntax.DateTime:
                    return CreateDateTimeProperty(propertyName, otherParams);
                case PropertySyntax.DN:
                    return CreateDNProperty(propertyName, otherParams);
                case PropertySyntax.Integer:
                    return CreateIntegerProperty(propertyName, otherParams);
                case PropertySyntax.Lookup:
                    return CreateLookupProperty(propertyName, otherParams);
                case PropertySyntax.MultiChoice:
                    return CreateMultiChoiceProperty(propertyName, otherParams);
                case PropertySyntax.Number:
                    return CreateNumberProperty(propertyName, otherParams);
                case PropertySyntax.Photo:
                    return CreatePhotoProperty(propertyName, otherParams);
                case PropertySyntax.RichText:
                    return CreateRichTextProperty(propertyName, otherParams);
                case PropertySyntax.Taxonomic:
                    return CreateTaxonomicProperty(propertyName, otherParams);
                case PropertySyntax.Text:
                    return CreateTextProperty(propertyName, otherParams);
                case PropertySyntax.Time:
                    return CreateTimeProperty(propertyName, otherParams);
                case PropertySyntax.Url:
                    return CreateUrlProperty(propertyName, otherParams);
                case PropertySyntax.User:
                    return CreateUserProperty(propertyName, otherParams);
                default:
                    return null;
            }
        }

        /// <summary>
        /// The simple kinds here ignore both arguments. They exist as override points, and the
        /// storage factories below fill in settings for some of them.
        /// </summary>
        protected virtual BooleanProperty CreateBooleanProperty(string propertyName, Dictionary<string, object> otherParams)
        {
            return new BooleanProperty();
        }

        protected virtual IntegerProperty CreateIntegerProperty(string propertyName, Dictionary<string, object> otherParams)
        {
            return new IntegerProperty();
        }

        protected virtual NumberProperty CreateNumberProperty(string propertyName, Dictionary<string, object> otherParams)
        {
            return new NumberProperty();
        }

        protected virtual DateProperty CreateDateProperty(string propertyName, Dictionary<string, object> otherParams)
        {
            return new DateProperty();
        }

        protected virtual DateNoYearProperty CreateDateNoYearProperty(string propertyName, Dictionary<string, object> otherParams)
        {
            return new DateNoYearProperty();
        }

        protected virtual DateTimeProperty CreateDateTimeProperty(string propertyName, Dictionary<string, object> otherParams)
        {
            return new DateTimeProperty();
        }

        protected virtual DNProperty CreateDNProperty(string propertyName, Dictionary<string, object> otherParams)
        {
            return new DNProperty();
        }

        protected virtual TaxonomicProperty CreateTaxonomicProperty(string propertyName, Dictionary<string, object> otherParams)
        {
            // Each ID is copied only when the value is a boxed Guid. The User Profile Service
            // factory later fills any ID still equal to Guid.Empty from the profile's term set.
            TaxonomicProperty result = new TaxonomicProperty();
            // A key that is present but holds a string or another type is ignored rather than
            // converted.
            if (otherParams.ContainsKey("TermStoreId") && otherParams["TermStoreId"] is Guid)
            {
                result.TermStoreId = (Guid)otherParams["TermStoreId"];
            }
            if (otherParams.ContainsKey("GroupId") && otherParams["GroupId"] is Guid)
            {
                result.GroupId = (Guid)otherParams["GroupId"];
            }
            if (otherParams.ContainsKey("TermSetId") && otherParams["TermSetId"] is Guid)
            {
                result.TermSetId = (Guid)otherParams["TermSetId"];
            }
            if (otherParams.ContainsKey("AllowFillIn") && otherParams["AllowFillIn"] is bool)
            {
                result.AllowFillIn = (bool)otherParams["AllowFillIn"];
            }
            return result;
        }

        protected virtual TextProperty CreateTextProperty(string propertyName, Dictionary<string, object> otherParams)
        {
            return new TextProperty();
        }

        protected virtual RichTextProperty CreateRichTextProperty(string propertyName, Dictionary<string, object> otherParams)
        {
            return new RichTextProperty();
        }

        protected virtual ChoiceProperty CreateChoiceProperty(string propertyName, Dictionary<string, object> otherParams)
        {
            // The as cast turns a value that is not an IEnumerable<string> into null Choices. The
            // list item readers always pass a string array, which qualifies.
            var prop = new ChoiceProperty();
            if (otherParams.ContainsKey("PredefinedValues"))
            {
                prop.Choices = otherParams["PredefinedValues"] as IEnumerable<string>;
            }

            // AllowFillIn is taken only from a boxed bool, and the readers always supply one.
            if (otherParams.ContainsKey("AllowFillIn") && otherParams["AllowFillIn"] is bool)
            {
                prop.AllowFillIn = (bool)otherParams["AllowFillIn"];
            }

            return prop;
        }

        protected virtual MultiChoiceProperty CreateMultiChoiceProperty(string propertyName, Dictionary<string, object> otherParams)
        {
            // Follows the same rules as CreateChoiceProperty for PredefinedValues and AllowFillIn.
            var prop = new MultiChoiceProperty();
            if (otherParams.ContainsKey("PredefinedValues"))
            {
                prop.Choices = otherParams["PredefinedValues"] as IEnumerable<string>;
            }

            if (otherParams.ContainsKey("AllowFillIn") && otherParams["AllowFillIn"] is bool)
            {
                prop.AllowFillIn = (bool)otherParams["AllowFillIn"];
            }

            return prop;
        }

        protected virtual LookupProperty CreateLookupProperty(string propertyName, Dictionary<string, object> otherParams)
        {
            // Unlike the choice kinds, the lookup ignores PredefinedValues. Its choices are read
            // from the source list each time the property is created.
            var prop = new LookupProperty();
            if (otherParams.ContainsKey("AllowFillIn") && otherParams["AllowFillIn"] is bool)
            {
                prop.AllowFillIn = (bool)otherParams["AllowFillIn"];
            }

            // The three IDs name the web, list and field that supply the choices. Of the list item
            // readers, only the newest one provides them.
            if (otherParams.ContainsKey("WebId") && otherParams["WebId"] is Guid)
            {
                prop.WebId = (Guid)otherParams["WebId"];
            }

            if (otherParams.ContainsKey("ListId") && otherParams["ListId"] is Guid)
            {
                prop.ListId = (Guid)otherParams["ListId"];
            }

            if (otherParams.ContainsKey("FieldId") && otherParams["FieldId"] is Guid)
            {
                prop.FieldId = (Guid)otherParams["FieldId"];
            }

            try
            {
                // RunWithElevatedPrivileges runs the delegate under the application pool account.
                // SharePoint objects get that identity only when opened inside the delegate, so
                // the site is reopened by ID instead of reusing SPContext.Current.Site. The using
                // blocks dispose the site and web it opens.
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    using (var clonedSite = new SPSite(SPContext.Current.Site.ID))
                    {
                        using (var clonedWeb = clonedSite.AllWebs[prop.WebId])
                        {
                            var list = clonedWeb.Lists[prop.ListId];
                            var lookupField = list.Fields[prop.FieldId];
                            // ViewFields limits the query to the lookup column, named by its
                            // internal name inside a FieldRef element.
                            SPQuery query = new SPQuery()
                            {
                                ViewFields = string.Format("<FieldRef Name='{0}' />", lookupField.InternalName)
                            };
                            // Items whose value is null are dropped and the rest become strings,
                            // so a list with no values gives an empty choice list rather than
                            // null. ToList runs the query inside the delegate, while the site and
                            // web are still open.
                            prop.Choices = list.GetItems(query)
                                .Cast<SPListItem>()
                                .Select(item => new { item, value = item[prop.FieldId] })
                                .Where(a => a.value != null)
                                .Select(a => a.value.ToString())
                                .ToList();
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // A failure while reading the source list is only logged. The property is still
                // returned, with whatever Choices value it held before.
                using (var logger = Globals.CreateLogWriter())
                {
                    logger.WriteError(
                        string.Format("Can not retrieve list of choices for lookup property {0} from specified list.\nSite collection ID: {1}\nWeb ID: {2}\nList ID: {3}\nField ID: {4}", prop, SPContext.Current.Site.ID, prop.WebId, prop.ListId, prop.FieldId), ex);
                }
            }

            return prop;
        }

        protected virtual TimeProperty CreateTimeProperty(string propertyName, Dictionary<string, object> otherParams)
        {
            return new TimeProperty();
        }

        protected virtual UserProperty CreateUserProperty(string propertyName, Dictionary<string, object> otherParams)
        {
            return new UserProperty();
        }

        protected virtual UrlProperty CreateUrlProperty(string propertyName, Dictionary<string, object> otherParams)
        {
            return new UrlProperty();
        }

        protected virtual PhotoProperty CreatePhotoProperty(string propertyName, Dictionary<string, object> otherParams)
        {
            return new PhotoProperty();
        }

        protected virtual CountryProperty CreateCountryProperty(string propertyName, Dictionary<string, object> otherParams)
        {
            return new CountryProperty();
        }

        /// <summary>
        /// Writes a property's settings into the list item columns that the newest
        /// TryCreateProperty reader reads back. The storage is stored by its friendly name, and the
        /// readers turn it back with StorageConverter.ToStorageType.
        /// </summary>
        public static void SerializeProperty(Property property, SPListItem item)
        {
            item["Title"] = property.DisplayName;
            item["Description"] = property.UserDescription;
            item["ADPropertyName"] = property.PropertyName;
            item["Source"] = PropertyStorages.StorageConverter.ToFriendlyName(property.Storage);
            item["Syntax"] = property.Syntax;
            item["EditorType"] = property.EditorType;
            item["AdditionalProperty"] = property.AdditionalProperty;
            item["Required"] = property.IsRequired;
            item["ReadOnly"] = property.IsReadOnly;

            if (property is ChoiceProperty)
            {
                var choiceProperty = (ChoiceProperty)property;

                if (!(property is LookupProperty))
                {
                    // Choices are joined with ';', and the readers reverse this with Split(';').
                    // For example, the choices A and B are stored as "A;B" and read back as two
                    // values. Lookup properties skip this column because their choices are
                    // reloaded from the source list.
                    item["PredefinedValues"] = string.Join(";", choiceProperty.Choices.ToArray());
                }
                // The AllowFillInChoices column becomes the AllowFillIn entry of otherParams when
                // the item is read back.
                item["AllowFillInChoices"] = choiceProperty.AllowFillIn;
            }

            if (property is LookupProperty)
            {
                var lookupProperty = (LookupProperty)property;

                // Only the newest reader reads these three columns back, parsing each through
                // ToString into a new Guid.
                item["WebId"] = lookupProperty.WebId;
                item["ListId"] = lookupProperty.ListId;
                item["FieldId"] = lookupProperty.FieldId;
            }

            if (property is IRegexValidable)
            {
                var regexValidable = (IRegexValidable)property;
                item["Regex"] = regexValidable.Regex;
                item["RegexErrorMessage"] = regexValidable.RegexErrorMessage;
            }

            if (property is IResizable)
            {
                // Only IResizable properties get a NumberOfRows value. The readers add it to
                // otherParams only when the column is non-null.
                item["NumberOfRows"] = ((IResizable) property).NumberOfRows;
            }
        }

        public static Property TryCreateProperty(SPListItem item, Version version)
        {
            if (item == null)
            {
                return null;
            }

            if (version <= new Version(1, 3, 614, 950))
            {
                return TryCreateProperty_1_3_614_950(item);
            }

            if (version <= new Version(1, 3, 710, 1170))
            {
                return TryCreateProperty_1_3_710_1170(item);
            }

            return TryCreateProperty(item);
        }

        /// <summary>
        /// Reader for the oldest item layout. It has no EditorType or Required column, so the
        /// editor type starts from the syntax and required is passed as false. A bad column, such
        /// as a missing Syntax, a Syntax that is not an enum name, or a flag that is not a bool,
        /// throws, and the catch turns the whole item into null.
        /// </summary>
        private static Property TryCreateProperty_1_3_614_950(SPListItem item)
        {
            try
            {
                string title = item["Title"] as string;
                string description = item["Description"] as string;
                StorageType source = StorageConverter.ToStorageType(item["Source"] as string);
                string propertyName = item["ADPropertyName"] as string;
                PropertySyntax propertySyntax = (PropertySyntax)Enum.Parse(typeof(PropertySyntax), item["Syntax"] as string);
                PropertySyntax editorType = propertySyntax;
                string additionalProperty = item["AdditionalProperty"] as string;
                // In this layout the literal "None" in AdditionalProperty means there is no
                // additional property, so it becomes null.
                if (additionalProperty == "None")
                {
                    additionalProperty = null;
                }
                // A missing flag counts as false. A value that is present but not a bool fails the
                // unboxing and ends in the catch.
                bool readOnly = item["ReadOnly"] != null && (bool)item["ReadOnly"];

                // A set UsePredefinedValues flag switches the editor to a choice list while the
                // stored syntax stays as it is.
                if (item["UsePredefinedValues"] != null && (bool)item["UsePredefinedValues"])
                {
                    editorType = PropertySyntax.Choice;
                }

                Dictionary<string, object> otherParams = new Dictionary<string, object>();
                // A missing or non-string value gives an empty array, so choice properties always
                // get a non-null list from these readers.
                otherParams["PredefinedValues"] = item["PredefinedValues"] is string ? (item["PredefinedValues"] as string).Split(';') : new string[0];
                otherParams["AllowFillIn"] = item["AllowFillInChoices"] != null && (bool)item["AllowFillInChoices"];
                otherParams["Regex"] = item["Regex"] as string;
                otherParams["RegexErrorMessage"] = item["RegexErrorMessage"] as string;

                // The row count is added only when present. A value that is not a boxed int fails
                // the cast and the item reads as null.
                if (item["NumberOfRows"] != null)
                {
                    otherParams["NumberOfRows"] = (int)item["NumberOfRows"];
                }

                // Items in this layout for the Active Directory attribute co get Country as both
                // syntax and editor type, whatever their Syntax column holds. This matches the
                // built-in Active Directory list, where co is a CountryProperty.
                if (source == StorageType.ActiveDirectory &&
                    propertyName == "co")
                {
                    propertySyntax = editorType = PropertySyntax.Country;
                }
                
                return CreateProperty(title, description, source, propertyName, propertySyntax, editorType, additionalProperty, false, readOnly, otherParams);
            }
            catch
            {
                // Item is wrong
                return null;
            }
        }

        /// <summary>
        /// Reader for the middle layout. EditorType and Required have their own columns here, but
        /// the lookup IDs are not read, so a lookup property read this way has no web, list or
        /// field IDs in otherParams. Failures return null, as in the oldest reader.
        /// </summary>
        private static Property TryCreateProperty_1_3_710_1170(SPListItem item)
        {
            try
            {
                string title = item["Title"] as string;
                string description = item["Description"] as string;
                StorageType source = StorageConverter.ToStorageType(item["Source"] as string);
                string propertyName = item["ADPropertyName"] as string;
                PropertySyntax propertySyntax = (PropertySyntax)Enum.Parse(typeof(PropertySyntax), item["Syntax"] as string);
                // An EditorType column that is missing or not an enum name throws here, unlike the
                // oldest layout, which derives the editor type from the syntax.
                PropertySyntax editorType = (PropertySyntax)Enum.Parse(typeof(PropertySyntax), item["EditorType"] as string);
                string additionalProperty = item["AdditionalProperty"] as string;
                bool required = item["Required"] != null && (bool)item["Required"];
                bool readOnly = item["ReadOnly"] != null && (bool)item["ReadOnly"];

                Dictionary<string, object> otherParams = new Dictionary<string, object>();
                otherParams["PredefinedValues"] = item["PredefinedValues"] is string ? (item["PredefinedValues"] as string).Split(';') : new string[0];
                otherParams["AllowFillIn"] = item["AllowFillInChoices"] != null && (bool)item["AllowFillInChoices"];
                otherParams["Regex"] = item["Regex"] as string;
                otherParams["RegexErrorMessage"] = item["RegexErrorMessage"] as string;

                if (item["NumberOfRows"] != null)
                {
                    otherParams["NumberOfRows"] = (int)item["NumberOfRows"];
                }                

                return CreateProperty(title, description, source, propertyName, propertySyntax, editorType, additionalProperty, required, readOnly, otherParams);
            }
            catch
            {
                // Item is wrong
                return null;
            }
        }

        /// <summary>
        /// Reader for the layout that SerializeProperty writes. It reads everything the middle
        /// reader reads, plus the lookup web, list and field IDs.
        /// </summary>
        private static Property TryCreateProperty(SPListItem item)
        {
            try
            {
                string title = item["Title"] as string;
                string description = item["Description"] as string;
                StorageType source = StorageConverter.ToStorageType(item["Source"] as string);
                string propertyName = item["ADPropertyName"] as string;
                PropertySyntax propertySyntax = (PropertySyntax)Enum.Parse(typeof(PropertySyntax), item["Syntax"] as string);
                PropertySyntax editorType = (PropertySyntax)Enum.Parse(typeof(PropertySyntax), item["EditorType"] as string);
                string additionalProperty = item["AdditionalProperty"] as string;
                bool required = item["Required"] != null && (bool)item["Required"];
                bool readOnly = item["ReadOnly"] != null && (bool)item["ReadOnly"];

                Dictionary<string, object> otherParams = new Dictionary<string, object>();
                otherParams["PredefinedValues"] = item["PredefinedValues"] is string ? (item["PredefinedValues"] as string).Split(';') : new string[0];
                otherParams["AllowFillIn"] = item["AllowFillInChoices"] != null && (bool)item["AllowFillInChoices"];

                // Lookup properties
                if (item["WebId"] != null)
                {
                    // Going through ToString accepts the column whether it holds a Guid or its
                    // text. A malformed value throws, and the item reads as null.
                    otherParams["WebId"] = new Guid(item["WebId"].ToString());
                }

                if (item["ListId"] != null)
                {
                    otherParams["ListId"] = new Guid(item["ListId"].ToString());
                }

                if (item["FieldId"] != null)
                {
                    otherParams["FieldId"] = new Guid(item["FieldId"].ToString());
                }

                otherParams["Regex"] = item["Regex"] as string;
                otherParams["RegexErrorMessage"] = item["RegexErrorMessage"] as string;

                if (item["NumberOfRows"] != null)
                {
                    otherParams["NumberOfRows"] = (int)item["NumberOfRows"];
                }

                return CreateProperty(title, description, source, propertyName, propertySyntax, editorType, additionalProperty, required, readOnly, otherParams);
            }
            catch
            {
                // Item is wrong
                return null;
            }
        }

        /// <summary>
        /// Возвращает список дескрипторов свойств, с которыми может работать библиотека без установки расширений.
        /// </summary>
        public static IEnumerable<PropertyDescription> GetCommonPropertyDescriptions(StorageType storage)
        {
            // The overloads without a language pass 0 down to the factories, which hand it to
            // Globals.GetLocalizedString.
            return GetCommonPropertyDescriptions(storage, 0);
        }

        public static IEnumerable<PropertyDescription> GetCommonPropertyDescriptions(StorageType storage, uint language)
        {
            // The built-in collection is built at once, while GetDescription runs for each element
            // every time the result is enumerated.
            return from p in GetCommonProperties(storage, language)
                   select p.GetDescription();
        }

        /// <summary>
        /// Вовзращает список свойств(представлены экземплярами наследников класса Property), с которыми может работать библиотека без установки  расширений.
        /// </summary>
        public static Dictionary<StorageType, PropertyCollection> GetCommonProperties()
        {
            return GetCommonProperties(0u);
        }

        public static Dictionary<StorageType, PropertyCollection> GetCommonProperties(uint language)
        {
            var result = new Dictionary<StorageType, PropertyCollection>();
            // Only registered storage types are visited. A storage without a factory, such as the
            // User Profile Service when its assemblies failed to load, is absent from the result
            // rather than mapped to an empty collection.
            foreach (var key in _factories.Keys)
            {
                // The key comes from the registry itself, so GetFactory always finds a registered
                // factory here.
                result[key] = GetFactory(key).GetCommonPropertiesHelper(language);
            }
            return result;
        }

        public static PropertyCollection GetCommonProperties(StorageType storage)
        {
            return GetCommonProperties(storage, 0);
        }

        public static PropertyCollection GetCommonProperties(StorageType storage, uint language)
        {
            // A storage without a factory gets the empty collection that NullFactory inherits from
            // the base helper.
            return GetFactory(storage).GetCommonPropertiesHelper(language);
        }

        /// <summary>
        /// Base default of no built-in properties. NullFactory inherits it, and the storage
        /// factories override it.
        /// </summary>
        protected virtual PropertyCollection GetCommonPropertiesHelper(uint language)
        {
            return new PropertyCollection();
        }

        public static IEnumerable<PhotoProperty> GetPhotoProperties()
        {
            // Returns one entry per registered factory. The query is deferred, so each enumeration
            // calls the helpers again and creates new photo properties. Every factory registered
            // here overrides GetPhotoPropertyHelper, so none of the entries is the base null.
            return from factory in _factories.Values
                   select factory.GetPhotoPropertyHelper();
        }

        public static PhotoProperty GetPhotoProperty(StorageType storage)
        {
            return GetFactory(storage).GetPhotoPropertyHelper();
        }

        /// <summary>
        /// The base returns null, and NullFactory inherits this, so GetPhotoProperty returns null
        /// for a storage without a factory.
        /// </summary>
        protected virtual PhotoProperty GetPhotoPropertyHelper()
        {
            return null;
        }

        #region Helper classess
        /// <summary>
        /// Factory for Active Directory attributes. It keeps the base creation of every kind except
        /// that URL properties get WithDescription turned off, and it supplies the built-in
        /// attribute list and the thumbnailPhoto photo property. The private constructor leaves
        /// Initialize as the only way to create it.
        /// </summary>
        sealed class ActiveDirectoryPropertyFactory : PropertyFactory
        {
            public static void Initialize()
            {
                AddFactory(StorageType.ActiveDirectory, new ActiveDirectoryPropertyFactory());
            }

            private ActiveDirectoryPropertyFactory()
            {
            }

            protected override UrlProperty CreateUrlProperty(string propertyName, Dictionary<string, object> otherParams)
            {
                var res = base.CreateUrlProperty(propertyName, otherParams);
                res.WithDescription = false;
                return res;
            }

            /// <summary>
            /// Builds a new collection on every call, with display names localized for the given
            /// language. Each phone attribute names its other... counterpart in AdditionalProperty
            /// and uses the same phone regex and error message. The web page entry uses url as its
            /// additional property.
            /// </summary>
            protected override PropertyCollection GetCommonPropertiesHelper(uint language)
            {
                var properties = new PropertyCollection
                {
                    new CountryProperty { DisplayName = Globals.GetLocalizedString("DisplayNameCountryRegion", language), PropertyName = "co", Syntax = PropertySyntax.Country },
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameCompany", language), PropertyName = "company", Syntax = PropertySyntax.Text },
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameDepartment", language), PropertyName = "department", Syntax = PropertySyntax.Text },
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameDescription", language), PropertyName = "description", Syntax = PropertySyntax.Text },
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameDisplayName", language), PropertyName = "displayName", Syntax = PropertySyntax.Text },
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameFax", language), PropertyName = "facsimileTelephoneNumber",
                                       Syntax = PropertySyntax.Text, AdditionalProperty = "otherFacsimileTelephoneNumber",
                                       Regex = "^[0-9\\(\\)\\+ \\-]*$", RegexErrorMessage = Globals.GetLocalizedString("RegexErrorPhone", language)},
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameFirstName", language), PropertyName = "givenName", Syntax = PropertySyntax.Text },
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameHome", language), PropertyName = "homePhone",
                                       Syntax = PropertySyntax.Text, AdditionalProperty = "otherHomePhone",
                                       Regex = "^[0-9\\(\\)\\+ \\-]*$", RegexErrorMessage = Globals.GetLocalizedString("RegexErrorPhone", language)},
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameNotes", language), PropertyName = "info", Syntax = PropertySyntax.Text, NumberOfRows = 5},
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameInitials", language), PropertyName = "initials", Syntax = PropertySyntax.Text },
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameIPPhone", language), PropertyName = "ipPhone",
                                       Syntax = PropertySyntax.Text, AdditionalProperty = "otherIpPhone",
                                       Regex = "^[0-9\\(\\)\\+ \\-]*$", RegexErrorMessage = Globals.GetLocalizedString("RegexErrorPhone", language)},
                    new PhotoProperty { DisplayName = Globals.GetLocalizedString("DisplayNamePhoto", language), PropertyName = "thumbnailPhoto", Syntax = PropertySyntax.Photo, NumberOfRows = 4 },
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameCity", language), PropertyName = "l", Syntax = PropertySyntax.Text },
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameEmail", language), PropertyName = "mail", Syntax = PropertySyntax.Text,
                                       Regex = "^([a-zA-Z0-9_\\.\\-])+\\@(([a-zA-Z0-9\\-])+\\.)+([a-zA-Z0-9]{2,4})+$", RegexErrorMessage = Globals.GetLocalizedString("RegexErrorEmail", language) },
                    new DNProperty { DisplayName = Globals.GetLocalizedString("DisplayNameManager", language), PropertyName = "manager", Syntax = PropertySyntax.DN },
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameMobile", language), PropertyName = "mobile",
                                       Syntax = PropertySyntax.Text, AdditionalProperty = "otherMobile",
                                       Regex = "^[0-9\\(\\)\\+ \\-]*$", RegexErrorMessage = Globals.GetLocalizedString("RegexErrorPhone", language)},
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNamePager", language), PropertyName = "pager",
                                       Syntax = PropertySyntax.Text, AdditionalProperty = "otherPager",
                                       Regex = "^[0-9\\(\\)\\+ \\-]*$", RegexErrorMessage = Globals.GetLocalizedString("RegexErrorPhone", language)},
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameOffice", language), PropertyName = "physicalDeliveryOfficeName", Syntax = PropertySyntax.Text },
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameZipPostalCode", language), PropertyName = "postalCode", Syntax = PropertySyntax.Text },
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNamePOBox", language), PropertyName = "postOfficeBox", Syntax = PropertySyntax.Text },
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameLastName", language), PropertyName = "sn", Syntax = PropertySyntax.Text },
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameStateProvince", language), PropertyName = "st", Syntax = PropertySyntax.Text },
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameStreet", language), PropertyName = "streetAddress", Syntax = PropertySyntax.Text, NumberOfRows = 4},
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameTelephone", language), PropertyName = "telephoneNumber",
                                       Syntax = PropertySyntax.Text, AdditionalProperty = "otherTelephone",
                                       Regex = "^[0-9\\(\\)\\+ \\-]*$", RegexErrorMessage = Globals.GetLocalizedString("RegexErrorPhone", language)},
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameTitle", language), PropertyName = "title", Syntax = PropertySyntax.Text },
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameWebPage", language), PropertyName = "wWWHomePage",
                                       Syntax = PropertySyntax.Text, AdditionalProperty = "url",
                                       Regex = "^(https?|ftp)://[^\\s/$.?#].[^\\s]*$", RegexErrorMessage = Globals.GetLocalizedString("RegexErrorURL", language)},                    
                };

                // Storage is set here rather than in each initializer, and each property is then
                // frozen. The returned collection therefore holds only frozen Active Directory
                // properties.
                foreach (var property in properties)
                {
                    property.Storage = StorageType.ActiveDirectory;
                    property.Freeze();
                }

                return properties;
            }

            protected override PhotoProperty GetPhotoPropertyHelper()
            {
                // Uses the GetLocalizedString overload without a language argument, unlike the
                // list above. The attribute, syntax and row count match the list's photo entry.
                var result = new PhotoProperty
                {
                    DisplayName = Globals.GetLocalizedString("DisplayNamePhoto"),
                    PropertyName = "thumbnailPhoto",
                    Storage = StorageType.ActiveDirectory,
                    Syntax = PropertySyntax.Photo,
                    NumberOfRows = 4
                };
                result.Freeze();
                return result;
            }
        }

        /// <summary>
        /// Fallback returned by GetFactory for storage types without a registered factory. It
        /// creates nothing, and through the base class it also has no built-in properties and no
        /// photo property.
        /// </summary>
        class NullFactory : PropertyFactory
        {
            protected override Property CreatePropertyHelper(string propertyName, PropertySyntax editorType, Dictionary<string, object> otherParams)
            {
                return null;
            }
        }

        /// <summary>
        /// Factory for fields of the site's user information list. It lets the base create each
        /// kind, copies settings from the field with the same internal name, and refuses DN
        /// properties.
        /// </summary>
        sealed class SharePointPropertyFactory : PropertyFactory
        {
            public static void Initialize()
            {
                AddFactory(StorageType.SharePoint, new SharePointPropertyFactory());
            }

            private SharePointPropertyFactory()
            {
            }

            /// <summary>
            /// Looks up the field by internal name in the current web's user information list. A
            /// missing field, a missing SPContext or any other error gives null, so callers simply
            /// skip the field-based settings.
            /// </summary>
            private static SPField GetField(string propertyName)
            {
                try
                {
                    var web = SPContext.Current.Web;
                    SPFieldCollection siteUserInfoListfields = web.SiteUserInfoList.Fields;
                    // The field is checked for first, so an unknown name returns null without
                    // depending on the catch.
                    if (siteUserInfoListfields.ContainsField(propertyName))
                    {
                        return siteUserInfoListfields.GetFieldByInternalName(propertyName);
                    }
                    else
                    {
                        return null;
                    }
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Runs the base switch, which calls this class's overrides, then ORs in the field's
            /// read-only and required flags. Together with the OR in CreateProperty, a flag set by
            /// either the field or the caller stays set.
            /// </summary>
            protected override Property CreatePropertyHelper(string propertyName, PropertySyntax editorType, Dictionary<string, object> otherParams)
            {
                var prop = base.CreatePropertyHelper(propertyName, editorType, otherParams);

                var field = GetField(propertyName);
                if (field != null && prop != null)
                {
                    prop.IsReadOnly |= field.ReadOnlyField;
                    prop.IsRequired |= field.Required;
                }

                return prop;
            }

            protected override ChoiceProperty CreateChoiceProperty(string propertyName, Dictionary<string, object> otherParams)
            {
                // The cast accepts both single and multi-choice fields, since SPFieldChoice
                // derives from SPFieldMultiChoice. When the field is found, its fill-in flag and
                // choices replace the values taken from otherParams.
                var prop = base.CreateChoiceProperty(propertyName, otherParams);

                var field = GetField(propertyName) as SPFieldMultiChoice;
                if (field != null)
                {
                    prop.AllowFillIn = field.FillInChoice;
                    // The query is deferred, so the choices are read from the field object each
                    // time they are enumerated.
                    prop.Choices = from string choice in field.Choices
                                   select choice;
                }

                return prop;
            }

            /// <summary>
            /// DN is not offered for this storage, and the null makes CreateProperty return null.
            /// </summary>
            protected override DNProperty CreateDNProperty(string propertyName, Dictionary<string, object> otherParams)
            {
                return null;
            }

            protected override MultiChoiceProperty CreateMultiChoiceProperty(string propertyName, Dictionary<string, object> otherParams)
            {
                var prop = base.CreateMultiChoiceProperty(propertyName, otherParams);

                var field = GetField(propertyName) as SPFieldMultiChoice;
                if (field != null)
                {
                    prop.AllowFillIn = field.FillInChoice;
                    prop.Choices = from string choice in field.Choices
                                   select choice;
                }

                return prop;
            }

            protected override DateProperty CreateDateProperty(string propertyName, Dictionary<string, object> otherParams)
            {
                var prop = base.CreateDateProperty(propertyName, otherParams);

                // Only the calendar type is taken from a date-time field, and DateTimeProperty
                // below does the same.
                var field = GetField(propertyName) as SPFieldDateTime;
                if (field != null)
                {
                    prop.CalendarType = field.CalendarType;
                }

                return prop;
            }

            protected override DateTimeProperty CreateDateTimeProperty(string propertyName, Dictionary<string, object> otherParams)
            {
                var prop = base.CreateDateTimeProperty(propertyName, otherParams);

                var field = GetField(propertyName) as SPFieldDateTime;
                if (field != null)
                {
                    prop.CalendarType = field.CalendarType;
                }

                return prop;
            }

            protected override IntegerProperty CreateIntegerProperty(string propertyName, Dictionary<string, object> otherParams)
            {
                var prop = base.CreateIntegerProperty(propertyName, otherParams);

                // The field keeps its limits as doubles, so each limit is clamped into the int
                // range before the cast. For example, a minimum of -1e12 becomes int.MinValue, a
                // maximum of 5e9 becomes int.MaxValue, and 42.7 truncates to 42.
                var field = GetField(propertyName) as SPFieldNumber;
                if (field != null)
                {
                    // IntegerProperty should contain max value of int
                    prop.Minimum = field.MinimumValue < int.MinValue ? int.MinValue :
                                   field.MinimumValue > int.MaxValue ? int.MaxValue :
                                   (int)field.MinimumValue;
                    prop.Maximum = field.MaximumValue < int.MinValue ? int.MinValue :
                                   field.MaximumValue > int.MaxValue ? int.MaxValue :
                                   (int)field.MaximumValue;
                }
                return prop;
            }

            protected override NumberProperty CreateNumberProperty(string propertyName, Dictionary<string, object> otherParams)
            {
                var prop = base.CreateNumberProperty(propertyName, otherParams);

                var field = GetField(propertyName) as SPFieldNumber;
                if (field != null)
                {
                    // Number properties take the double limits unchanged, with no clamping.
                    prop.Minimum = field.MinimumValue;
                    prop.Maximum = field.MaximumValue;
                }

                return prop;
            }

            protected override RichTextProperty CreateRichTextProperty(string propertyName, Dictionary<string, object> otherParams)
            {
                var prop = base.CreateRichTextProperty(propertyName, otherParams);

                // Copies the hyperlink, rich-text and rich-text mode settings from a multi-line
                // text field.
                var field = GetField(propertyName) as SPFieldMultiLineText;
                if (field != null)
                {
                    prop.AllowHyperlink = field.AllowHyperlink;
                    prop.RichText = field.RichText;
                    prop.RichTextMode = field.RichTextMode;
                }

                return prop;
            }

            protected override UserProperty CreateUserProperty(string propertyName, Dictionary<string, object> otherParams)
            {
                var prop = base.CreateUserProperty(propertyName, otherParams);

                var field = GetField(propertyName) as SPFieldUser;
                if (field != null)
                {
                    // AllowADGroups and AllowSPGroups use the same test, so both are true only in
                    // PeopleAndGroups mode.
                    prop.AllowMultiSelection = field.AllowMultipleValues;
                    prop.AllowADGroups = field.SelectionMode == SPFieldUserSelectionMode.PeopleAndGroups;
                    prop.AllowSPGroups = field.SelectionMode == SPFieldUserSelectionMode.PeopleAndGroups;
                    // A SelectionGroup of 0 is treated as no group. Otherwise the group is looked
                    // up among the current web's site groups, and a lookup that finds nothing
                    // leaves SelectionGroup null.
                    var group = field.SelectionGroup == 0 ? null : SPContext.Current.Web.SiteGroups.TryGetByID(field.SelectionGroup);
                    prop.SelectionGroup = group == null ? null : group.Name;
                }

                return prop;
            }

            /// <summary>
            /// Built-in list of user information list fields by internal name, localized for the
            /// given language. The list is rebuilt, tagged with SharePoint storage and frozen on
            /// every call.
            /// </summary>
            protected override PropertyCollection GetCommonPropertiesHelper(uint language)
            {
                var properties = new PropertyCollection 
                {
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameDepartment", language), PropertyName = "Department", Syntax = PropertySyntax.Text },
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameEmail", language), PropertyName = "EMail", Syntax = PropertySyntax.Text, 
                                       Regex = "^([a-zA-Z0-9_\\.\\-])+\\@(([a-zA-Z0-9\\-])+\\.)+([a-zA-Z0-9]{2,4})+$", RegexErrorMessage = Globals.GetLocalizedString("RegexErrorEmail", language)},
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameJobTitle", language), PropertyName = "JobTitle", Syntax = PropertySyntax.Text },
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameMobile", language), PropertyName = "MobilePhone", Syntax = PropertySyntax.Text,
                                       Regex = "^[0-9\\(\\)\\+ \\-]*$", RegexErrorMessage = Globals.GetLocalizedString("RegexErrorPhone", language)},
                    new RichTextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameAboutMe", language), NumberOfRows = 4, PropertyName = "Notes", Syntax = PropertySyntax.RichText },
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameSIPAddress", language), PropertyName = "SipAddress", Syntax = PropertySyntax.Text },
                    new TextProperty { DisplayName = Globals.GetLocalizedString("DisplayNameDisplayName", language), PropertyName = "Title", Syntax = PropertySyntax.Text },
                };

                foreach (var property in properties)
                {
                    property.Storage = StorageType.SharePoint;
                    property.Freeze();
                }

                return properties;
            }

            protected override PhotoProperty GetPhotoPropertyHelper()
            {
                // The photo comes from the Picture field of the user information list.
                var result = new PhotoProperty
                {
                    DisplayName = Globals.GetLocalizedString("DisplayNamePhoto"),
                    PropertyName = "Picture",
                    Storage = StorageType.SharePoint,
                    Syntax = PropertySyntax.Photo,
                    NumberOfRows = 4
                };
                result.Freeze();
                return result;
            }
        }

        /// <summary>
        /// Factory for the User Profile Service, which uses the profile API only through
        /// reflection. It fills taxonomic properties from the profile's term set, turns off URL
        /// descriptions and lets user properties allow users.
        /// </summary>
        sealed class UserProfileServicePropertyFactory : PropertyFactory
        {
            /// <summary>
            /// The UserProfiles assembly loaded in Initialize, from which GetCoreProperty resolves
            /// ProfileSubtypeManager.
            /// </summary>
            private System.Reflection.Assembly userProfilesAsm;

            public static void Initialize()
            {
                // All three assemblies must load before the factory is registered. Any failure is
                // swallowed and leaves this storage type unregistered, so it falls back to
                // NullFactory. Only the UserProfiles assembly is kept.
                try
                {
                    System.Reflection.Assembly.Load("Microsoft.Office.Server, Version=14.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c");
                    System.Reflection.Assembly userProfilesAsm = System.Reflection.Assembly.Load("Microsoft.Office.Server.UserProfiles, Version=14.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c");
                    System.Reflection.Assembly.Load("Microsoft.SharePoint.Portal, Version=14.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c");
                    AddFactory(StorageType.UserProfileService, new UserProfileServicePropertyFactory(userProfilesAsm));
                }
                catch
                {
                }
            }

            private UserProfileServicePropertyFactory(System.Reflection.Assembly userProfilesAsm)
            {
                this.userProfilesAsm = userProfilesAsm;
            }

            /// <summary>
            /// Walks the profile API by reflection: the static ProfileSubtypeManager.Get(), its
            /// UserProfile subtype, that subtype's Properties, the property with the given name,
            /// and finally its CoreProperty. A missing type, member or null anywhere along the
            /// chain lands in the catch and returns null.
            /// </summary>
            private object GetCoreProperty(string propertyName)
            {
                try
                {
                    var profileSubtypeManager = userProfilesAsm.GetType("Microsoft.Office.Server.UserProfiles.ProfileSubtypeManager");
                    object subTypeManager = profileSubtypeManager.GetMethod("Get", new Type[] { }).Invoke(null, null);
                    var getProfileSubtype = profileSubtypeManager.GetMethod("GetProfileSubtype", new[] { typeof(string) });
                    object profileSubtype = getProfileSubtype.Invoke(subTypeManager, new string[] { "UserProfile" });
                    object properties = profileSubtype.GetType().GetProperty("Properties").GetValue(profileSubtype, null);
                    object property = properties.GetType().GetMethod("GetPropertyByName").Invoke(properties, new string[] { propertyName });
                    return property.GetType().GetProperty("CoreProperty").GetValue(property, null);
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// IDs given in otherParams take precedence: each ID is taken from the core property's
            /// term set only while it is still Guid.Empty. IsMultivalued always comes from the core
            /// property. Without a core property, the base result is returned unchanged.
            /// </summary>
            protected override TaxonomicProperty CreateTaxonomicProperty(string propertyName, Dictionary<string, object> otherParams)
            {
                try
                {
                    var prop = base.CreateTaxonomicProperty(propertyName, otherParams);

                    var coreProp = GetCoreProperty(propertyName);
                    if (coreProp != null)
                    {
                        // A core property without a term set makes this call throw, and the catch
                        // below handles it.
                        var termSet = coreProp.GetType().GetProperty("TermSet").GetValue(coreProp, null);
                        var termSetType = termSet.GetType();
                        if (prop.TermStoreId == Guid.Empty)
                        {
                            var termStore = termSetType.GetProperty("TermStore").GetValue(termSet, null);
                            prop.TermStoreId = (Guid)termStore.GetType().GetProperty("Id").GetValue(termStore, null);
                        }
                        if (prop.GroupId == Guid.Empty)
                        {
                            var group = termSetType.GetProperty("Group").GetValue(termSet, null);
                            prop.GroupId = (Guid)group.GetType().GetProperty("Id").GetValue(group, null);
                        }
                        if (prop.TermSetId == Guid.Empty)
                        {
                            prop.TermSetId = (Guid)termSetType.GetProperty("Id").GetValue(termSet, null);
                        }
                        prop.IsMultivalued = (bool)coreProp.GetType().GetProperty("IsMultivalued").GetValue(coreProp, null);
                    }
                    return prop;
                }
                catch (Exception ex)
                {
                    // Unlike the other helpers, errors here are logged and rethrown, so
                    // CreateProperty fails with the exception. The TryCreateProperty readers catch
                    // it and return null.
                    using (var logger = Globals.CreateLogWriter())
                    {
                        logger.WriteError("Error when create taxonomic property", ex);
                    }
                    throw;
                }
            }

            /// <summary>
            /// As in the Active Directory factory, URL properties get WithDescription turned off.
            /// </summary>
            protected override UrlProperty CreateUrlProperty(string propertyName, Dictionary<string, object> otherParams)
            {
                var res = base.CreateUrlProperty(propertyName, otherParams);
                res.WithDescription = false;
                return res;
            }

            /// <summary>
            /// User properties from this storage always allow users, on top of the base creation.
            /// </summary>
            protected override UserProperty CreateUserProperty(string propertyName, Dictionary<string, object> otherParams)
            {
                var res = base.CreateUserProperty(propertyName, otherParams);
                res.AllowUsers = true;
                return res;
            }

            protected override PhotoProperty GetPhotoPropertyHelper()
            {
                // PictureUrl is the profile property used for the photo. The property is frozen
                // after its fields are set, like the other photo properties.
                var result = new PhotoProperty
                {
                    DisplayName = Globals.GetLocalizedString("DisplayNamePhoto"),
                    PropertyName = "PictureUrl",
                    Storage = StorageType.UserProfileService,
                    Syntax = PropertySyntax.Photo,
                    NumberOfRows = 4
                };
                result.Freeze();
                return result;
            }
        }
        #endregion
    }
}
