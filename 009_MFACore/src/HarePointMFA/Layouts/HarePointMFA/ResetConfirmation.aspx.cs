/*
 * Defines a layouts page whose Page_Load does nothing, so all its behaviour comes from the base
 * page class.
 */
using HarePoint.MFA.Settings;
using HarePoint.MFA.Utils;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System;

namespace HarePoint.MFA.Layouts.JALTEREN
{
    public class ResetConfirmation : LayoutsPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
