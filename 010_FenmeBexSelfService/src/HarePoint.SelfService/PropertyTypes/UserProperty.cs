/*
 * Stores a profile property that is edited with SharePoint's PeopleEditor picker. CreateEditor
 * turns the allow flags, row count and selection group into picker settings. FillEditor writes the
 * stored principals back as a comma-separated account list. GetValueFromEditor turns the picker's
 * resolved entities into site groups or users of the current web and wraps them as a user property
 * value. FillEditor and GetValueFromEditor both cast the editor to PeopleEditor, so they need the
 * control that CreateEditor returned.
 */
using HarePoint.Extensions;
using HarePoint.SelfService.PropertyStorages;
using HarePoint.SelfService.PropertyValueTypes;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using HarePoint.Monad;

namespace HarePoint.SelfService.PropertyTypes
{
    internal class UserProperty : Property, IResizable
    {
        public UserProperty()
        {
            EditorType = PropertySyntax.User;
        }
        
        public bool AllowUsers
        {
            get { return allowUsers; }
            set
            {
                // Like every setting here, assignment first passes through ThrowIfFrozen.
                ThrowIfFrozen();
                allowUsers = value;
            }
        }

        public bool AllowSPGroups
        {
            get { return allowSPGroups; }
            set
            {
                ThrowIfFrozen();
                allowSPGroups = value;
            }
        }

        public bool AllowADGroups
        {
            get { return allowADGroups; }
            set
            {
                ThrowIfFrozen();
                allowADGroups = value;
            }
        }

        public bool AllowMultiSelection
        {
            get { return allowMultiSelection; }
            set
            {
                ThrowIfFrozen();
                allowMultiSelection = value;
            }
        }

        public string SelectionGroup
        {
            get { return selectionGroup; }
            set
            {
                ThrowIfFrozen();
                selectionGroup = value;
            }
        }

        public int NumberOfRows
        {
            get { return numberOfRows; }
            set
            {
                ThrowIfFrozen();
                numberOfRows = value;
            }
        }

        /// <summary>
        /// By default only users can be selected; groups and multi-selection have to be switched
        /// on.
        /// </summary>
        private bool allowUsers = true;
        private bool allowSPGroups;
        private bool allowADGroups;
        private bool allowMultiSelection;
        private string selectionGroup;
        /// <summary>
        /// The row count defaults to one and is passed straight to the picker's Rows.
        /// </summary>
        private int numberOfRows = 1;

        public override Control CreateEditor()
        {
            // Builds the picker's SelectionSet from the enabled kinds in a fixed order. Example:
            // with users and SharePoint groups enabled, the set is "User,SPGroup". AD groups add
            // two tokens, SecGroup and DL. With every flag off the set is an empty string.
            var selectionSet = new List<string>();
            
            if (AllowUsers)
            {
                selectionSet.Add("User");
            }

            if (AllowADGroups)
            {
                selectionSet.Add("SecGroup,DL");
            }

            if (AllowSPGroups)
            {
                selectionSet.Add("SPGroup");
            }

            // A read-only property both disables the control and blocks typing, and a required one
            // forbids an empty selection. SelectionGroup is passed as the picker's
            // SharePointGroup.
            var editor = new PeopleEditor
                         {
                             AllowEmpty = !IsRequired,
                             AllowTypeIn = !IsReadOnly,
                             Enabled = !IsReadOnly,
                             MultiSelect = AllowMultiSelection,
                             SelectionSet = string.Join(",", selectionSet.ToArray()),
                             Rows = NumberOfRows,
                             SharePointGroup = SelectionGroup,
                             ValidatorEnabled = true,
                             Width = Unit.Percentage(100)
                         };

            return editor;
        }

        internal override void FillEditor(Control editor, User user)
        {
            var control = (PeopleEditor)editor;
            
            // The stored value is cast to a user value and its principal names are joined by
            // commas. With no stored value, the account list receives the chain's default.
            control.CommaSeparatedAccounts = Maybe<IPropertyValue>.ToMaybe(PropertyStorageManager.GetPropertyValue(user, this))
                                                                  .Apply(value => value.DoCastToUserPropertyValue())
                                                                  .Apply(value => value.Principals)
                                                                  .Apply(principals => principals.Select(principal => principal.Name).ToArray())
                                                                  .Apply(names => string.Join(",", names))
                                                                  .ResultOrDefault;
        }

        internal override IPropertyValue GetValueFromEditor(Control editor, User user)
        {
            var control = (PeopleEditor)editor;

            // An empty account string returns null rather than an empty user value.
            if (!string.IsNullOrEmpty(control.CommaSeparatedAccounts))
            {
                // Only resolved entities are converted. An entity whose PrincipalType entry equals
                // SharePointGroup, ignoring case, is looked up among the site groups by its
                // Description. Every other entity is ensured as a user of the current web from its
                // Key.
                return new UserPropertyValue(control.ResolvedEntities.Cast<PickerEntity>().Select(entity => new
                {
                    entity,
                    isGroup = entity.EntityData.Contains("PrincipalType") && string.Equals(entity.EntityData["PrincipalType"].ToString(), "SharePointGroup", StringComparison.OrdinalIgnoreCase)
                })
                                                                                      .Select(a => a.isGroup ? (SPPrincipal)SPContext.Current.Web.SiteGroups.TryGetByName(a.entity.Description)
                                                                                                             : SPContext.Current.Web.SafeEnsureUser(a.entity.Key)));
            }

            return null;
        }
    }
}
