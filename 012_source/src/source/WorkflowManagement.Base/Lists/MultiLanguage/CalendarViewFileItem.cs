/*
 * Gives calendar views their own data-contract type without adding behaviour: construction and
 * upload eligibility both defer to ViewFileItem.
 */
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;
using System.Runtime.Serialization;
using HarePoint.SharePoint.Common.Base;

namespace HarePoint.WorkflowManagement.Lists
{
    [DataContractAttribute(Namespace = "")]
    internal class CalendarViewFileItem : ViewFileItem
    {
        /// <summary>
        /// Private, so only code inside this class can create instances; every argument passes
        /// unchanged to the base constructor.
        /// </summary>
        private CalendarViewFileItem(View view, ClientContextEx context, string filename, string fileServerRelativeUrl) : base(view, context, filename, fileServerRelativeUrl)
        {

        }

        /// <summary>
        /// Returns the base value unchanged, so calendar views follow the same upload rule as other
        /// view files.
        /// </summary>
        public override bool CanBeUploaded
        {
            get { return base.CanBeUploaded; }
        }
    }
}
