using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Administration;

namespace HarePoint.UserCatalog
{
  internal class UserPropertiesEventReceiver : SPItemEventReceiver
  {
    public override void ItemAdding(SPItemEventProperties properties)
    {
      this.EventFiringEnabled = false;
      if (properties.AfterProperties["PropertyType"].ToString() == "Active Directory")
        properties.AfterProperties["PropertyInternalID"] = (object) ("AD:" + properties.AfterProperties["PropertyDispalyName"]);
      else
        properties.AfterProperties["PropertyInternalID"] = (object) ("SP:" + properties.AfterProperties["PropertyDispalyName"]);
      properties.AfterProperties["AdditionalProperty"] = (object) "None";
      properties.AfterProperties["Title"] = properties.AfterProperties["PropertyDispalyName"];
      this.EventFiringEnabled = true;
      base.ItemAdding(properties);
    }

    public override void ItemAdded(SPItemEventProperties properties)
    {
      base.ItemAdded(properties);
    }

    public override void ItemUpdating(SPItemEventProperties properties)
    {
      base.ItemUpdating(properties);
    }

    public override void ItemDeleted(SPItemEventProperties properties)
    {
      base.ItemDeleted(properties);
    }

    public override void ItemUpdated(SPItemEventProperties properties)
    {
      base.ItemUpdated(properties);
    }
  }
}
