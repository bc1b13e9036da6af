/*
 * Defines a SharePoint application page whose load handler is empty, so it adds no server-side
 * logic of its own.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Web;

namespace HarePoint.CentralAdministration.Layouts
{
    public class SoftwareManagement : LayoutsPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {
           
        }
    }
}
