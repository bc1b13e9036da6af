/*
 * Overwrites an existing list item's Modified By and Modified values through
 * ValidateUpdateListItem. In one round trip the constructor reads the title of the list's Modified
 * By field and keeps it, escaped, as the form field name. UpdateModifiedBy then loads the item in
 * one Execute and, in a second, submits the user id as a form value next to direct assignments to
 * the item's fields.
 */
using System;
using ClaimsAuth = HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using SP = Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.Lists.Services
{
    internal class UpdateModifiedByThroughValidate : IUpdateModifiedBy
    {
        private readonly ClaimsAuth::ClientContextEx context;
        private readonly Guid listId;
        /// <summary>
        /// This default holds only until the constructor replaces it with the escaped title read
        /// from the server.
        /// </summary>
        private readonly string modifiedByTitle = "Modified_x0020_By";

        public UpdateModifiedByThroughValidate(ClaimsAuth::ClientContextEx context, Guid listId)
        {
            this.context = context ?? throw new ArgumentNullException("context");
            this.listId = listId;

            SP::Field modifiedBy = null;
            this.context.Execute(
              () =>
              {
                  // The field is looked up by internal name or by title using
                  // KnownItemField.ModifiedBy.
                  modifiedBy = this.context.Web.Lists.GetById(listId).Fields.GetByInternalNameOrTitle(KnownItemField.ModifiedBy);
                  this.context.Load(modifiedBy, f => f.Title);
              });
            modifiedByTitle = HarePoint.WorkflowMigrator.Common.StringUtils.EscapeSharePointString(modifiedBy.Title);
        }

        public void UpdateModifiedBy(int listItemId, DateTime modified, SP::FieldUserValue modifiedBy)
        {
            if (modifiedBy == null)
            {
                throw new ArgumentNullException("modifiedBy");
            }

            SP::ListItem listItem = null;
            context.Execute(
              () =>
              {
                  // Each call loads the item again in its own Execute before the update batch
                  // runs.
                  listItem = context.Web.Lists.GetById(listId).GetItemById(listItemId);
                  context.Load(listItem);
              });

            SP::ListItemFormUpdateValue[] formValues = null;
            context.Execute(
              () =>
              {
                  formValues = new[]
                  {
                      new SP::ListItemFormUpdateValue
                      {
                          // The user is sent by lookup id as text, e.g. LookupId 12 becomes "12";
                          // the FieldUserValue's other properties are not used.
                          FieldName = modifiedByTitle,
                          FieldValue = modifiedBy.LookupId.ToString()
                      }
                  };
                  // The same id and the supplied date are also set as item values in the batch
                  // that calls ValidateUpdateListItem.
                  listItem[KnownItemField.ModifiedBy] = modifiedBy.LookupId;
                  listItem[KnownItemField.Modified] = modified;
                  listItem.ValidateUpdateListItem(formValues, true, "Test checkin", false, false);
              });
        }
    }
}
