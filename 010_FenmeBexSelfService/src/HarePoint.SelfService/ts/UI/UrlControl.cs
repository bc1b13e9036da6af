#region Using

using System;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using HarePoint.SelfService;

#endregion

namespace HarePoint.Web.UI
{
    /// <summary>
    /// A hyperlink editor, as SharePoint's URL field: the web address (checked by the validations), a link that opens
    /// it to test it, and, where it is asked for, the description.
    /// </summary>
    public sealed class UrlControl : WebControl, INamingContainer, IValidated
    {
        #region Private fields

        private readonly bool _withDescription;
        private readonly BaseValidation[] _validations;
        private string _cssClass;
        private string _validationGroup;
        private TextBox _url;
        private TextBox _description;
        private HyperLink _test;
        private BaseValidator[] _validators;

        #endregion

        #region Public properties

        /// <summary>The web address typed; empty for none.</summary>
        public string Url
        {
            get
            {
                EnsureChildControls();
                return _url.Text.Trim();
            }
            set
            {
                EnsureChildControls();
                _url.Text = value ?? string.Empty;
            }
        }

        /// <summary>The description typed; empty where it is not asked for.</summary>
        public string Description
        {
            get
            {
                EnsureChildControls();
                return _description == null ? string.Empty : _description.Text.Trim();
            }
            set
            {
                EnsureChildControls();
                if (_description != null)
                    _description.Text = value ?? string.Empty;
            }
        }

        /// <summary>The CSS class of the text boxes (not of the control's own element).</summary>
        public override string CssClass
        {
            get { return _cssClass ?? string.Empty; }
            set
            {
                _cssClass = value;
                if (ChildControlsCreated)
                {
                    _url.CssClass = value;
                    if (_description != null)
                        _description.CssClass = value;
                }
            }
        }

        public string ValidationGroup
        {
            get { return _validationGroup; }
            set
            {
                _validationGroup = value;
                if (ChildControlsCreated)
                    foreach (var validator in _validators)
                        validator.ValidationGroup = value;
            }
        }

        #endregion

        #region Constructor

        public UrlControl(bool withDescription, params BaseValidation[] validations)
            : base(HtmlTextWriterTag.Div)
        {
            _withDescription = withDescription;
            _validations = (validations ?? new BaseValidation[0]).Where(validation => validation != null).ToArray();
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

            Controls.Add(new LiteralControl(string.Format(CultureInfo.InvariantCulture, "<div>{0} (", HttpUtility.HtmlEncode(Globals.GetLocalizedString("UrlControlURLRequest")))));
            _test = new HyperLink { ID = "test", NavigateUrl = "#", Text = HttpUtility.HtmlEncode(Globals.GetLocalizedString("UrlControlTestRequest")) };
            Controls.Add(_test);
            Controls.Add(new LiteralControl(")</div>"));

            _url = new TextBox { ID = "url", CssClass = CssClass, Width = Width };
            Controls.Add(_url);

            _validators = _validations.Select(validation => validation.CreateValidator()).ToArray();
            foreach (var validator in _validators)
            {
                validator.ControlToValidate = _url.ID;
                validator.ValidationGroup = _validationGroup;
                validator.Enabled = Enabled;
                validator.Display = ValidatorDisplay.Dynamic;
                validator.CssClass = "ms-formvalidation";
                Controls.Add(validator);
            }

            if (_withDescription)
            {
                Controls.Add(new LiteralControl(string.Format(CultureInfo.InvariantCulture, "<div>{0}</div>", HttpUtility.HtmlEncode(Globals.GetLocalizedString("UrlControlDescriptionRequest")))));
                _description = new TextBox { ID = "description", CssClass = CssClass, Width = Width };
                Controls.Add(_description);
            }

            base.CreateChildControls();
        }

        protected override void OnPreRender(EventArgs e)
        {
            EnsureChildControls();
            _test.Attributes["onclick"] = string.Format(CultureInfo.InvariantCulture, "var url = document.getElementById('{0}').value; if (url) {{ window.open(url, '_blank'); }} return false;", _url.ClientID);
            base.OnPreRender(e);
        }
    }
}
