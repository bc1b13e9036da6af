/*
 * Serves a SharePoint layouts page that creates, edits or shows one item of a list describing a
 * self-service user property. Page_Init reads the Mode, List and ID query values, loads the target
 * item and collects the titles and property descriptions of every other item, so those count as
 * already used. On the first request Page_Load builds the storage drop-down and one property
 * drop-down per storage, fills the controls from the current property, hides rows that do not
 * apply and registers a startup script with data for the client side. The lists tree view loads
 * webs, lists and fields on demand by node depth. CmdSaveClick writes the control values back to
 * the item and redirects to the list's default view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using HarePoint.Diagnostics;
using HarePoint.Extensions;
using HarePoint.Script.Serialization;
using HarePoint.SelfService.PropertyFactories;
using HarePoint.SelfService.PropertyStorages;
using HarePoint.SelfService.PropertyTypes;
using HarePoint.Web.UI;

namespace HarePoint.SelfService.Layouts
{
    /// <summary>
    /// Code-behind for the property editor page; the state filled by Page_Init (mode, item, used
    /// names and properties) is what Page_Load and CmdSaveClick work from.
    /// </summary>
    [JetBrains.Annotations.UsedImplicitly]
    public class PropertyEditor : LayoutsPageBase
    {
        /// <summary>
        /// One serializer shared by all requests; it produces the JSON literals and quoted keys
        /// embedded in the startup script.
        /// </summary>
        protected static readonly JavaScriptSerializer JsSerializer = new JavaScriptSerializer();
        protected SPList propertySPList;

        /// <summary>
        /// Parsed from the Mode query value; Invalid makes Page_Load do nothing, and Page_Init
        /// falls back to it on any loading error.
        /// </summary>
        private SPControlMode controlMode;
        /// <summary>
        /// Set in Edit and Display modes; null in New mode until CmdSaveClick adds a fresh item.
        /// </summary>
        private SPListItem propertyItem;
        private SPListItemCollection propertyItems;

        /// <summary>
        /// Titles of all other items, passed to the client script as usedDisplayNames.
        /// </summary>
        private string[] usedDisplayNames;
        /// <summary>
        /// Descriptions of properties already configured by other items; removed from every choice
        /// list so a property is offered only once.
        /// </summary>
        private PropertyDescription[] usedProperties;

        protected TextBox txtDisplayName;
        protected TextBox txtDescription;
        protected DropDownList listStorage;
        protected Panel pnlPropertyLists;
        protected HtmlTableRow rowReadOnly;
        protected CheckBox chkReadOnly;
        protected HtmlTableRow rowEditorType;
        protected DropDownList listEditorType;
        protected HtmlTableRow rowRequired;
        protected CheckBox chkRequired;
        protected HtmlTableRow rowAdditionalProperty;
        protected CheckBox chkUseAdditionalProperty;
        protected Label lblUseAdditionalProperty;
        protected HtmlTableRow rowPredefinedValues;
        protected HtmlTableRow childRowExplicitPredefinedValues;
        protected Label lblPredefinedValues;
        protected TextBox txtPredefinedValues;
        protected HtmlTableRow childRowListOfPredefinedValues;
        protected TreeView treeViewLists;
        protected HiddenField hiddenTreeViewListsSelectedNodeValuePath;
        protected HtmlTableRow childRowAllowFillIn;
        protected CheckBox chkAllowFillInChoices;
        protected Label lblAllowFillInChoices;
        protected HtmlTableRow rowRegularExpression;
        protected Label lblRegex;
        protected TextBox txtRegex;
        protected Label lblRegexErrorMessage;
        protected TextBox txtRegexErrorMessage;
        protected DropDownList lstPredefinedRegexes;
        protected HtmlTableRow rowNumberOfRows;
        protected TextBox txtNumberOfRows;
        protected Button cmdSave;
        protected HtmlInputButton cmdCancel;
        /// <summary>
        /// Holds the chosen property as "Name(Syntax)", the same text as the items of the
        /// per-storage drop-downs.
        /// </summary>
        protected HiddenField hiddenSelectedProperty;

        #region Event handlers
        /// <summary>
        /// Copies every editor field into the list item; in New mode the item is created first, and
        /// in Display mode the save button is hidden, so only New and Edit reach here.
        /// </summary>
        protected void CmdSaveClick(object sender, EventArgs e)
        {
            try
            {
                if (controlMode == SPControlMode.New)
                {
                    propertyItem = propertyItems.Add();
                }
                var typeInfo = hiddenSelectedProperty.Value;
                // Splitting "mail(String)" on both parentheses gives "mail", "String" and a
                // trailing empty string, so index 0 is the property name and index 1 the syntax; a
                // value without parentheses has no index 1 and throws.
                var typeInfoArray = typeInfo.Split('(', ')');
                var adPropertyName = typeInfoArray[0];
                
                propertyItem["Title"] = txtDisplayName.Text;
                propertyItem["Description"] = txtDescription.Text;
                // Source takes the friendly display text, while the storage type below is parsed
                // back from the value, which holds the enum name.
                propertyItem["Source"] = listStorage.SelectedItem.Text;
                propertyItem["ADPropertyName"] = adPropertyName;
                propertyItem["ReadOnly"] = chkReadOnly.Checked;
                propertyItem["Required"] = chkRequired.Checked;
                // When the box is cleared the field is set to null, removing any additional
                // property saved earlier.
                propertyItem["AdditionalProperty"] = chkUseAdditionalProperty.Checked ? 
                    PropertyStorageManager.GetAdditionalPropertyName(
                        (StorageType)Enum.Parse(typeof(StorageType), listStorage.SelectedValue), 
                        adPropertyName) : null;
                propertyItem["Syntax"] = typeInfoArray[1];
                propertyItem["EditorType"] = listEditorType.SelectedValue;
                propertyItem["PredefinedValues"] = txtPredefinedValues.Text;

                // The hidden value has the form "webId/listId/fieldId"; an empty value splits into
                // a single empty string, so the lookup ids are then left as they were.
                var lookupIds = hiddenTreeViewListsSelectedNodeValuePath.Value.Split('/');
                if (lookupIds.Length == 3)
                {
                    propertyItem["WebId"] = new Guid(lookupIds[0]);
                    propertyItem["ListId"] = new Guid(lookupIds[1]);
                    propertyItem["FieldId"] = new Guid(lookupIds[2]);
                }

                propertyItem["AllowFillInChoices"] = chkAllowFillInChoices.Checked;

                propertyItem["Regex"] = txtRegex.Text;
                propertyItem["RegexErrorMessage"] = txtRegexErrorMessage.Text;

                // An empty box saves 1; any other text is parsed with the current culture, and
                // non-numeric text throws, which the catch logs and rethrows.
                propertyItem["NumberOfRows"] = string.IsNullOrEmpty(txtNumberOfRows.Text) ? 1 : int.Parse(txtNumberOfRows.Text, CultureInfo.CurrentCulture);

                propertyItem.Update();

                // Passing false does not end the response, so no ThreadAbortException reaches the
                // catch below.
                Response.Redirect(propertySPList.DefaultViewUrl, false);
            }
            catch (Exception ex)
            {
                using (var logWriter = Globals.CreateLogWriter())
                {
                     logWriter.WriteError(
                        String.Format(CultureInfo.InvariantCulture, "Property editor saving error in mode: {0}", controlMode),
                        ex);
                }

                // Rethrows with the original stack after the error is logged.
                throw;
            }
        }

        /// <summary>
        /// Runs before view state is restored, so every postback also has the mode, list, item and
        /// used-value arrays ready for the save handler.
        /// </summary>
        protected void Page_Init(object sender, EventArgs e)
        {
            try
            {
                // A missing or unknown Mode makes Enum.Parse throw; the catch then sets the mode
                // to Invalid.
                controlMode = (SPControlMode)Enum.Parse(typeof(SPControlMode), Request["Mode"]);

                if (controlMode == SPControlMode.Invalid)
                {
                    return; 
                }

                propertySPList = SPContext.Current.Web.Lists[new Guid(Request["List"])];

                propertyItems = propertySPList.Items;
                // The ID query value is required only in Edit and Display modes; a missing or
                // non-numeric ID throws and the page falls back to Invalid.
                propertyItem = controlMode == SPControlMode.Edit || controlMode == SPControlMode.Display
                    ? propertyItems.GetItemById(int.Parse(Request["ID"], CultureInfo.InvariantCulture))
                    : null;

                //{ usedProperties && usedDisplayNames constructing

                var items = from SPListItem item in propertyItems
                    where propertyItem == null || item.ID != propertyItem.ID
                    select new {item, description = PropertyDescription.TryGetFromListItem(item)};

                // The edited item itself is skipped in the query above, so its own property stays
                // selectable while editing; items with no readable description are dropped.
                usedProperties =
                    (from a in items
                            where a.description != null
                            select a.description)
                        .ToArray();

                // Also skips the edited item, so the client check for duplicate titles does not
                // reject the item's own title.
                usedDisplayNames = (from SPListItem item in propertyItems
                    where propertyItem == null || item.ID != propertyItem.ID
                    select item["Title"] as string).ToArray();

                //} usedProperties && usedDisplayNames constructing
            }
            catch (Exception ex)
            {
                using (var logWriter = Globals.CreateLogWriter())
                {
                    logWriter.WriteError(
                        String.Format(CultureInfo.InvariantCulture, "Property editor loading error in mode: {0}", controlMode),
                        ex);
                }

                // Page_Load checks this value and leaves the page empty.
                controlMode = SPControlMode.Invalid;
            }
        }

        /// <summary>
        /// Fills the controls only on the first request; postbacks rely on view state and the
        /// hidden fields for the values read by CmdSaveClick.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (controlMode == SPControlMode.Invalid || IsPostBack)
            {
                return; 
            }

            try
            {
                var availableProperties = PropertyStorageManager.GetAvailableProperties();
                // When no storage offers any property there is nothing to pick, so the form is
                // disabled and left empty.
                if (availableProperties.Values.All(properties => !properties.Any()))
                {
                    DisableControls();
                    return;
                }

                AddValuesForJavaScript(availableProperties);

                // In New mode, or when the item cannot be read, takes the first unused description
                // from the lowest storage type that still has one; if storage A has no unused
                // properties and B does, B's first one is used, and if none is left anywhere First
                // throws and the catch logs it.
                var curProperty = PropertyFactory.TryCreateProperty(propertyItem, Constants.Version) 
                    ?? PropertyFactory.CreateProperty(availableProperties.Keys.OrderBy(type => type)
                        .Select(type => availableProperties[type].Except(usedProperties))
                        .First(properties => properties.Any()).First());

                // Same "Name(Syntax)" format that CmdSaveClick splits and that
                // FillStorageProperties uses to preselect the drop-down item.
                hiddenSelectedProperty.Value = String.Format(CultureInfo.InvariantCulture, "{0}({1})", curProperty.PropertyName, curProperty.Syntax);
                
                txtDisplayName.Text = curProperty.DisplayName;
                txtDescription.Text = curProperty.UserDescription;

                FillStorages(availableProperties, curProperty.Storage);
                foreach (var storageType in availableProperties.Keys)
                {
                    FillStorageProperties(storageType, availableProperties[storageType], curProperty);
                }

                var rowsToHide = new List<HtmlTableRow>();

                if (curProperty.IsReadOnly)
                {
                    chkReadOnly.Checked = true;
                    // A read-only property needs no editor settings, so every row after the
                    // read-only check is hidden.
                    rowsToHide.AddRange(new [] {rowEditorType, rowRequired, rowAdditionalProperty, rowPredefinedValues, rowRegularExpression, rowNumberOfRows});
                }

                // The editor type list holds every PropertySyntax name, and the current editor
                // type is selected by its enum name.
                listEditorType.Items.AddRange(Enum.GetNames(typeof (PropertySyntax)).Select(syntax => new ListItem(syntax)).ToArray());
                listEditorType.SelectedValue = curProperty.EditorType.ToString();

                chkRequired.Checked = curProperty.IsRequired;

                // The additional property row appears only when the storage defines one for this
                // property name; its label shows that name.
                if (PropertyStorageManager.GetAdditionalPropertyName(curProperty.Storage, curProperty.PropertyName) == null)
                {
                    rowsToHide.Add(rowAdditionalProperty);
                }
                else
                {
                    lblUseAdditionalProperty.Text =
                        PropertyStorageManager.GetAdditionalPropertyName(curProperty.Storage, curProperty.PropertyName);
                }
                chkUseAdditionalProperty.Checked = curProperty.AdditionalProperty != null;

                // Predefined values show only for a choice-based property whose syntax is not
                // plain Choice: lookups use the list tree and others the semicolon-separated text
                // box.
                if (curProperty.Syntax != PropertySyntax.Choice && curProperty is ChoiceProperty)
                {
                    var choiceProperty = (ChoiceProperty)curProperty;
                    if (curProperty is LookupProperty)
                    {
                        rowsToHide.Add(childRowExplicitPredefinedValues);
                    }
                    else
                    {
                        txtPredefinedValues.Text = String.Join(";", choiceProperty.Choices.ToArray());
                        rowsToHide.Add(childRowListOfPredefinedValues);
                    }
                    chkAllowFillInChoices.Checked = choiceProperty.AllowFillIn;
                }
                else
                {
                    rowsToHide.Add(rowPredefinedValues);
                }

                InitializeLookupTreeView(curProperty as LookupProperty);

                // Regex settings apply to validable properties, except that choice properties need
                // fill-in allowed, since fixed choices cannot fail a pattern.
                if (curProperty is IRegexValidable && (!(curProperty is ChoiceProperty) || chkAllowFillInChoices.Checked))
                {
                    var regexValidableProperty = (IRegexValidable)curProperty;
                    txtRegex.Text = regexValidableProperty.Regex;
                    txtRegexErrorMessage.Text = regexValidableProperty.RegexErrorMessage;
                }
                else
                {
                    rowsToHide.Add(rowRegularExpression);
                }

                if (curProperty is IResizable)
                {
                    txtNumberOfRows.Text = ((IResizable) curProperty).NumberOfRows.ToString(CultureInfo.CurrentCulture);
                }
                else
                {
                    rowsToHide.Add(rowNumberOfRows);
                }

                if (controlMode == SPControlMode.Display)
                {
                    DisableControls();
                }

                // Hidden through an inline display style rather than Visible, so the rows are
                // still rendered in the markup.
                rowsToHide.ForEach(wc => { wc.Style.Add("display", "none"); });
            }
            catch (Exception ex)
            {
                using (var logWriter = Globals.CreateLogWriter())
                {
                    logWriter.WriteError(
                        String.Format(CultureInfo.InvariantCulture, "Property editor loading error in mode: {0}", controlMode),
                        ex);
                }
            }
        }

        /// <summary>
        /// Fills a node when the user expands it: the root (depth 0) gets webs, a web (1) gets
        /// lists and a list (2) gets fields; deeper nodes get nothing.
        /// </summary>
        protected void TreeViewListsNodePopulate(object sender, TreeNodeEventArgs e)
        {
            // ReSharper disable once SwitchStatementMissingSomeCases
            switch (e.Node.Depth)
            {
                case 0:
                    PopulateWebs(e.Node);
                    break;
                case 1:
                    PopulateLists(e.Node);
                    break;
                case 2:
                    PopulateFields(e.Node);
                    break;
            }
        }

        /// <summary>
        /// Populate fields.
        /// </summary>
        /// <param name="node">The node.</param>
        private static void PopulateFields(TreeNode node)
        {
            // For a value path "root/webId/listId" the first Substring drops the root segment and
            // the second keeps text up to the next slash, giving webId; the node's own value is
            // the list id.
            var webIdValue = node.ValuePath.Substring(node.ValuePath.IndexOf('/') + 1);
            webIdValue = webIdValue.Substring(0, webIdValue.IndexOf('/'));
            // The web opened from AllWebs is disposed by the using block once its fields have been
            // read.
            using (var web = SPContext.Current.Site.AllWebs[new Guid(webIdValue)])
            {
                // Fields are sorted by "Title(InternalName)"; each node's value is the field id
                // and its link fragment is "#webId/listId/fieldId".
                foreach (var nodeDescription in web.Lists[new Guid(node.Value)].Fields.Cast<SPField>()
                    .Select(field => new { field, nodeName = String.Format(CultureInfo.CurrentCulture, "{0}({1})", field.Title, field.InternalName) })
                    .OrderBy(a => a.nodeName)
                    .Select(a => new TreeNode(a.nodeName, a.field.Id.ToString())
                    {
                        Expanded = true,
                        NavigateUrl = String.Format("#{0}/{1}", node.ValuePath.Substring(node.ValuePath.IndexOf('/') + 1), a.field.Id),
                        SelectAction = TreeNodeSelectAction.Select
                    }))
                {
                    node.ChildNodes.Add(nodeDescription);
                }
            }
        }

        /// <summary>
        /// Populate lists.
        /// </summary>
        /// <param name="node">The node.</param>
        private static void PopulateLists(TreeNode node)
        {
            // The node value is the web id set by PopulateWebs; list nodes are sorted by title and
            // load their fields on demand.
            using (var web = SPContext.Current.Site.AllWebs[new Guid(node.Value)])
            {
                foreach (var list in web.Lists.Cast<SPList>().OrderBy(list => list.Title))
                {
                    node.ChildNodes.Add(new TreeNode(list.Title, list.ID.ToString())
                    {
                        Expanded = false,
                        ImageUrl = list.ImageUrl,
                        SelectAction = TreeNodeSelectAction.Expand,
                        PopulateOnDemand = true
                    });
                }
            }
        }

        /// <summary>
        /// Populate webs.
        /// </summary>
        /// <param name="node">The node.</param>
        private static void PopulateWebs(TreeNode node)
        {
            // Each web from AllWebs is disposed as soon as its node is added; an empty web name is
            // shown as "/".
            foreach (var web in SPContext.Current.Site.AllWebs.Cast<SPWeb>().OrderBy(web => web.Name))
            {
                node.ChildNodes.Add(new TreeNode(String.IsNullOrEmpty(web.Name) ? "/" : web.Name, web.ID.ToString())
                {
                    Expanded = false,
                    SelectAction = TreeNodeSelectAction.Expand,
                    PopulateOnDemand = true
                });
                web.Dispose();
            }
        }
        #endregion

        #region Helper methods

        /// <summary>
        /// Registers a script that sets client globals: used titles, a map from Active Directory
        /// common property names to their additional property names, a map from each storage name
        /// to its read-only property names, and the mode. Setting dataReady and calling
        /// refreshInterface when guiReady is already set makes the client refresh whichever side
        /// finishes loading last.
        /// </summary>
        private void AddValuesForJavaScript(Dictionary<StorageType, IEnumerable<PropertyDescription>> availableProperties)
        {
            // Doubled braces are String.Format escapes, producing object literals such as {
            // "department":"x" }; keys and values go through the serializer so they come out as
            // quoted JSON strings.
            Page.ClientScript.EnsureStartupScriptIsRegistered(GetType(), "init",
                        String.Format(CultureInfo.InvariantCulture, @"usedDisplayNames = {0};
                      additionalProperties = {{ {1} }};
                      readonlyProperties = {{ {2} }};
                      dataReady = true;
                      var controlMode = '{3}';
                      if (guiReady)
                          refreshInterface();", 

                          JsSerializer.Serialize(usedDisplayNames),

                          String.Join(",", PropertyFactory.GetCommonProperties(StorageType.ActiveDirectory)
                            .Where(property => property.AdditionalProperty != null)
                            .Select(property => String.Format(CultureInfo.InvariantCulture, "{0}:{1}", JsSerializer.Serialize(property.PropertyName), JsSerializer.Serialize(property.AdditionalProperty)))
                            .ToArray()),

                          String.Join(",", availableProperties.Keys.Select(storage =>
                              String.Format(CultureInfo.InvariantCulture,"{0}:{1}",
                                  JsSerializer.Serialize(storage.ToString()), 
                                  JsSerializer.Serialize(availableProperties[storage].Where(property => property.IsReadOnly)
                                      .Select(property => property.Name)))).ToArray()),

                          controlMode),
                        true);
        }

        /// <summary>
        /// The chained assignment sets every listed property to false; the save button is hidden
        /// rather than disabled, while the cancel button stays usable.
        /// </summary>
        private void DisableControls()
        {
            txtDisplayName.Enabled = txtDescription.Enabled = listStorage.Enabled = pnlPropertyLists.Enabled = listEditorType.Enabled = chkReadOnly.Enabled
                    = chkUseAdditionalProperty.Enabled = lblUseAdditionalProperty.Enabled = chkRequired.Enabled = lblPredefinedValues.Enabled = txtPredefinedValues.Enabled
                    = treeViewLists.Enabled = chkAllowFillInChoices.Enabled = txtRegex.Enabled = txtRegexErrorMessage.Enabled = lstPredefinedRegexes.Enabled
                    = txtNumberOfRows.Enabled = cmdSave.Visible = false;
        }

        /// <summary>
        /// Builds one grouped drop-down for a storage: unused common properties first, then the
        /// remaining unused available ones under an advanced group. Every list is added to the
        /// panel, and only the current storage's list stays visible.
        /// </summary>
        private void FillStorageProperties(StorageType storageType, IEnumerable<PropertyDescription> availableProperties, Property curProperty)
        {
            var propertyList = new DropDownListWithGroups
            {
                CssClass = String.Format(CultureInfo.InvariantCulture, "property-list list-{0}", storageType)
            };
            var commonProperties = PropertyFactory.GetCommonPropertyDescriptions(storageType).ToArray();
            var commonPropertiesList = commonProperties.Except(usedProperties)
                .Select(
                    description =>
                        new ListItem(String.Format(CultureInfo.InvariantCulture, "{0}({1})", description.Name, description.Syntax)))
                .ToArray();

            var commonAttrGroupName = Globals.GetLocalizedString("PropertyEditorCommonAttributes");

            foreach (var item in commonPropertiesList)
            {
                item.SetOptionGroup(commonAttrGroupName);
            }

            propertyList.Items.AddRange(commonPropertiesList);

            // Except removes the common and used descriptions and also collapses duplicates,
            // relying on how PropertyDescription defines equality.
            var advancedProperties =
                availableProperties.Except(commonProperties)
                    .Except(usedProperties)
                    .Select(
                        description =>
                            new ListItem(String.Format(CultureInfo.InvariantCulture, "{0}({1})", description.Name, description.Syntax)))
                    .ToArray();
            
            var advAttrGroupName = Globals.GetLocalizedString("PropertyEditorAdvancedAttributes");
              
            foreach (var item in advancedProperties)
            {
                item.SetOptionGroup(advAttrGroupName);
            }

            propertyList.Items.AddRange(advancedProperties);

            // An empty list gets one disabled message item naming the storage.
            if (propertyList.Items.Count == 0)
            {
                propertyList.Items.Add(string.Format(CultureInfo.CurrentCulture, Globals.GetLocalizedString("PropertyEditorThereIsNoUnusedPropertiesMessage"), storageType.ToFriendlyName()));
                propertyList.Enabled = false;
            }

            if (curProperty.Storage == storageType)
            {
                // Used properties were filtered out, but the edited item's own property was kept
                // out of usedProperties in Page_Init, so it is still present to be selected.
                propertyList.SelectedValue = String.Format(CultureInfo.InvariantCulture, "{0}({1})", curProperty.PropertyName,
                    curProperty.Syntax);
            }
            else
            {
                propertyList.Style.Add("display", "none");
            }

            pnlPropertyLists.Controls.Add(propertyList);
        }

        /// <summary>
        /// Storages are ordered by enum value; the text is the friendly name saved as Source and
        /// the value is the enum name that CmdSaveClick parses back.
        /// </summary>
        private void FillStorages(IDictionary<StorageType, IEnumerable<PropertyDescription>> availableProperties, StorageType selectedStorage)
        {
            listStorage.Items.AddRange(availableProperties.Keys.OrderBy(storageType => storageType)
                .Select(storageType => new ListItem
                {
                    Text = storageType.ToFriendlyName(),
                    Value = storageType.ToString(),
                    Selected = selectedStorage == storageType
                }).ToArray());
        }

        /// <summary>
        /// Sets the root node text and the images for the first two tree levels; for a lookup
        /// property it also expands the stored web, list and field path and records the field's
        /// path in the hidden field.
        /// </summary>
        private void InitializeLookupTreeView(LookupProperty property)
        {
            treeViewLists.Nodes[0].Text = SPContext.Current.Site.Url;
            treeViewLists.LevelStyles.Add(new TreeNodeStyle
            {
                ImageUrl = Globals.CombineUrls(SPContext.Current.Site.Url, "_layouts", "images/HarePointSelfService/SiteCollection16x16.png")
            });
            treeViewLists.LevelStyles.Add(new TreeNodeStyle
            {
                ImageUrl = Globals.CombineUrls(SPContext.Current.Site.Url, "_layouts", "images/HarePointSelfService/Site16x16.png")
            });
            // Non-lookup properties keep the tree in on-demand mode with nothing preselected.
            if ((Property)property == null)
            {
                return;
            }

            try
            {
                // Population is done eagerly here and PopulateOnDemand is cleared, so expanding
                // these nodes later does not add the same children a second time.
                treeViewLists.Nodes[0].PopulateOnDemand = false;
                PopulateWebs(treeViewLists.Nodes[0]);
                treeViewLists.Nodes[0].Expanded = true;

                // FindNode matches the stored ids by their default Guid strings, the same form the
                // Populate methods use as node values.
                var webNode = treeViewLists.FindNode(treeViewLists.Nodes[0].ValuePath + "/" + property.WebId);
                webNode.PopulateOnDemand = false;
                PopulateLists(webNode);
                webNode.Expanded = true;

                var listNode = treeViewLists.FindNode(webNode.ValuePath + "/" + property.ListId);
                listNode.PopulateOnDemand = false;
                PopulateFields(listNode);
                listNode.Expanded = true;

                var fieldNode = treeViewLists.FindNode(listNode.ValuePath + "/" + property.FieldId);
                if (controlMode == SPControlMode.Display)
                {
                    fieldNode.Selected = true;
                }

                // Dropping the root segment leaves "webId/listId/fieldId", the three-part value
                // that CmdSaveClick splits into Guids.
                hiddenTreeViewListsSelectedNodeValuePath.Value = fieldNode.ValuePath.Substring(fieldNode.ValuePath.IndexOf('/') + 1);
            }
            catch (Exception ex)
            {
                using (var logWriter = Globals.CreateLogWriter())
                {
                    logWriter.WriteError(
                        String.Format(
                            "Can not initialize tree view control for property {0} with WebId = {1}, ListId = {2} and FieldId = {3}"
                            , property, property.WebId, property.ListId, property.FieldId),
                            ex);
                }

                // If the web, list or field can no longer be found, FindNode returns null and the
                // next access throws; clearing the value makes a save leave the lookup ids
                // unchanged.
                hiddenTreeViewListsSelectedNodeValuePath.Value = String.Empty;
            }
        }

        #endregion
    }
}
