// Stand-in for SharePoint's field controls: the base of the controls that render a field of the form's item
// (SPContext.Current.ListItem) for their mode, the drop-down of a choice field, the rendering templates that
// .ascx files of _controltemplates declare, and the settings control of a custom field type. Not the real product.
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// A field of the form's item: its value in the item, the value entered (Value), and the rendering template
    /// named by DefaultTemplateName, instantiated into TemplateContainer.
    /// </summary>
    public class BaseFieldControl : Control, INamingContainer
    {
        private SPField field;

        public string FieldName { get; set; }

        public SPControlMode ControlMode { get; set; }

        /// <summary>The field: one object for the control's life, so that a change of its settings holds while the control renders.</summary>
        public SPField Field
        {
            get { return field ?? (field = ListItem.Fields.GetFieldByInternalName(FieldName)); }
        }

        /// <summary>The form's item.</summary>
        public SPListItem ListItem
        {
            get { return SPContext.Current.ListItem; }
        }

        /// <summary>The field's value in the item; a value given is stored as the field's text for it (GetValidatedString).</summary>
        public object ItemFieldValue
        {
            get { return ListItem[FieldName]; }
            set { ListItem[FieldName] = Field.GetValidatedString(value); }
        }

        public object ListItemFieldValue
        {
            get { return ItemFieldValue; }
            set { ItemFieldValue = value; }
        }

        /// <summary>The value entered: here the item's.</summary>
        public virtual object Value
        {
            get { return ItemFieldValue; }
            set { ItemFieldValue = value; }
        }

        /// <summary>Holds the controls of the rendering template.</summary>
        protected Control TemplateContainer { get; private set; }

        /// <summary>The ID of the control's rendering template; null for none.</summary>
        protected virtual string DefaultTemplateName
        {
            get { return null; }
        }

        /// <summary>Checks the value entered; any value passes here.</summary>
        public virtual void Validate()
        {
        }

        /// <summary>Stores the value entered in the item.</summary>
        public virtual void UpdateFieldValueInItem()
        {
            ItemFieldValue = Value;
        }

        /// <summary>Makes the controls now (the list form's postback).</summary>
        internal void EnsureControls()
        {
            EnsureChildControls();
        }

        protected override void CreateChildControls()
        {
            Controls.Clear();
            TemplateContainer = new Control();
            ITemplate template = RenderingTemplate.Find(Page, DefaultTemplateName);
            if (template != null)
            {
                template.InstantiateIn(TemplateContainer);
            }

            Controls.Add(TemplateContainer);
        }
    }

    /// <summary>A choice field as a drop-down of its Choices; the value is the choice selected.</summary>
    public class DropDownChoiceField : BaseFieldControl
    {
        private DropDownList dropDown;

        public override object Value
        {
            get
            {
                EnsureChildControls();
                return dropDown.SelectedValue;
            }

            set
            {
                EnsureChildControls();
                Select(Convert.ToString(value));
            }
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            dropDown = new DropDownList { ID = "DropDownChoice" };
            dropDown.Items.AddRange(((SPFieldChoice)Field).Choices.Cast<string>().Select(c => new System.Web.UI.WebControls.ListItem(c)).ToArray());
            Select(Convert.ToString(ItemFieldValue));
            Controls.Add(dropDown);
        }

        private void Select(string value)
        {
            if (dropDown.Items.FindByValue(value) != null)
            {
                dropDown.SelectedValue = value;
            }
        }
    }

    /// <summary>A template of controls, named by its ID, that an .ascx file of the web root's _controltemplates declares.</summary>
    [ParseChildren(true)]
    [PersistChildren(false)]
    public class RenderingTemplate : Control
    {
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate Template { get; set; }

        /// <summary>
        /// The template with the ID in the .ascx files of _controltemplates (not its subfolders), as SharePoint finds
        /// them in CONTROLTEMPLATES; null where none has it.
        /// </summary>
        internal static ITemplate Find(Page page, string id)
        {
            if (id == null || page == null)
            {
                return null;
            }

            foreach (string file in Directory.GetFiles(Path.Combine(HttpRuntime.AppDomainAppPath, "_controltemplates"), "*.ascx").OrderBy(f => f, StringComparer.Ordinal))
            {
                Control templates = page.LoadControl("~/_controltemplates/" + Path.GetFileName(file));
                RenderingTemplate found = templates.Controls.OfType<RenderingTemplate>().FirstOrDefault(t => t.ID == id);
                if (found != null)
                {
                    return found.Template;
                }
            }

            return null;
        }
    }

    /// <summary>The settings control of a custom field type (its FieldEditorUserControl) on the field's settings page.</summary>
    public interface IFieldEditor
    {
        bool DisplayAsNewSection { get; }

        void InitializeWithField(SPField field);

        void OnSaveChange(SPField field, bool isNewField);
    }
}
