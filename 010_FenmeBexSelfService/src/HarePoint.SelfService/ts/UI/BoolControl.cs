#region Using

using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using HarePoint.SelfService;

#endregion

namespace HarePoint.Web.UI
{
    /// <summary>
    /// A yes/no editor: a drop-down of Yes and No, headed by "Not set" where the value may be empty (Nullable).
    /// </summary>
    public sealed class BoolControl : WebControl, INamingContainer
    {
        #region Private fields

        private const string NotSetValue = "";
        private const string YesValue = "True";
        private const string NoValue = "False";

        private bool _nullable = true;
        private DropDownList _list;

        #endregion

        #region Public properties

        /// <summary>Whether the value may be empty (not set).</summary>
        public bool Nullable
        {
            get { return _nullable; }
            set
            {
                _nullable = value;
                ChildControlsCreated = false;
            }
        }

        /// <summary>The value chosen; null for "Not set" (false where the value may not be empty).</summary>
        public bool? Value
        {
            get
            {
                EnsureChildControls();
                switch (_list.SelectedValue)
                {
                    case YesValue:
                        return true;
                    case NoValue:
                        return false;
                    default:
                        return _nullable ? (bool?)null : false;
                }
            }
            set
            {
                EnsureChildControls();
                _list.ClearSelection();
                var item = _list.Items.FindByValue(value.HasValue ? (value.Value ? YesValue : NoValue) : (_nullable ? NotSetValue : NoValue));
                if (item != null)
                    item.Selected = true;
            }
        }

        #endregion

        protected override void OnLoad(EventArgs e)
        {
            EnsureChildControls();
            base.OnLoad(e);
        }

        protected override void CreateChildControls()
        {
            Controls.Clear();
            _list = new DropDownList { ID = "list", CssClass = "ms-input" };
            if (_nullable)
                _list.Items.Add(new ListItem(Globals.GetLocalizedString("BoolControlNotSet"), NotSetValue));
            _list.Items.Add(new ListItem(Globals.GetLocalizedString("BoolControlYes"), YesValue));
            _list.Items.Add(new ListItem(Globals.GetLocalizedString("BoolControlNo"), NoValue));
            if (!_nullable)
                _list.Items.FindByValue(NoValue).Selected = true;
            Controls.Add(_list);
            base.CreateChildControls();
        }

        protected override void OnPreRender(EventArgs e)
        {
            EnsureChildControls();
            if (!IsEnabled)
                _list.Attributes["disabled"] = "disabled";
            base.OnPreRender(e);
        }
    }
}
