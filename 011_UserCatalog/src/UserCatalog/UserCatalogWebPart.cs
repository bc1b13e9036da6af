using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.ComponentModel;
using System.Web.UI;
using System.Xml.Serialization;
using Microsoft.SharePoint.WebPartPages;

namespace HarePoint.UserCatalog.VisualWebPart
{
    [ToolboxItemAttribute(false)]
    public class UserCatalogWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        // Visual Studio might automatically update this path when you change the Visual Web Part project item.
        private const string _ascxPath = @"~/_CONTROLTEMPLATES/HarepointUserCatalog/UserCatalog.ascx";
        private string _ADIncludeContainers;
        [WebBrowsable(true), WebDisplayName("Include only users from the specified Active Directory containers."), Category("Filter Users"), WebDescription("Include only users from the specified Active Directory containers (e.g. domain.local/Department). If this setting is empty all users will be included"), Personalizable(PersonalizationScope.Shared)]
        public string ADIncludeContainers
        {
          get
          {
            return this._ADIncludeContainers;
          }
          set
          {
            this._ADIncludeContainers = value;
          }
        }
        private string _ADExludeContainers;
        [Personalizable(PersonalizationScope.Shared), Category("Filter Users"), WebBrowsable(true), WebDisplayName("Exclude users from the specified Active Directory containers.")]
        public string ADExludeContainers
        {
          get
          {
            return this._ADExludeContainers;
          }
          set
          {
            this._ADExludeContainers = value;
          }
        }
        private string _wight;
        [Personalizable(PersonalizationScope.User), WebBrowsable(false), DefaultValue("22%"), WebDisplayName("Set desired tree view width:"), Category("Tree View Appearance")]
        public string WidhtTreeview
        {
          get
          {
            return this._wight;
          }
          set
          {
            if (string.IsNullOrEmpty(value))
              this._wight = "22%";
            else
              this._wight = value;
          }
        }

        public override ToolPart[] GetToolParts()
        {
          ToolPart[] toolParts1 = base.GetToolParts();
          ToolPart[] toolPartArray = new ToolPart[toolParts1.Length + 1];
          for (int index = 0; index < toolParts1.Length; ++index)
            toolPartArray[index] = toolParts1[index];
          TreeViewWidthToolPart viewWidthToolPart = new TreeViewWidthToolPart();
          toolPartArray[toolParts1.Length] = (ToolPart) viewWidthToolPart;
          return toolPartArray;
        }

        /// <summary>
        /// Create all your controls here for rendering.
        /// Try to avoid using the RenderWebPart() method.
        /// </summary>
        protected override void CreateChildControls()
        {
          Control control = this.Page.LoadControl(UserCatalogWebPart._ascxPath);
          this.Controls.Add(control);
        }
    }
}
