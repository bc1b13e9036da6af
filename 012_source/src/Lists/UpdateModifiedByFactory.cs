/*
 * Chooses how Modified and Modified By are written back to list items, based on the server library
 * version, and implements the overwrite-version strategy. Create returns
 * UpdateModifiedByThroughOverwrite for version 16.0.5903 and later. It returns
 * UpdateModifiedByThroughValidate for any other version with major 15 or higher, and
 * DummyUpdateModifiedBy below that.
 */
using System;
using HarePoint.WorkflowManagement.Lists.Services;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;

namespace HarePoint.WorkflowManagement.Lists
{
    static class UpdateModifiedByFactory
    {
        public static IUpdateModifiedBy Create(ClientContextEx context, Guid listId)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // Only major, minor and build are kept, so the revision cannot affect the checks; for
            // example, 16.0.5903.1200 becomes 16.0.5903 and takes the first branch.
            var serverVersion = new Version(context.ServerLibraryVersion.Major, context.ServerLibraryVersion.Minor,
                context.ServerLibraryVersion.Build);

            if (serverVersion >= new Version(16, 0, 5903))
            {
                return new UpdateModifiedByThroughOverwrite(context, listId);
            }

            // Reached only below 16.0.5903, for example 15.0.4420 or 16.0.4327.
            if (serverVersion.Major >= 15)
            {
                return new UpdateModifiedByThroughValidate(context, listId);
            }

            return new DummyUpdateModifiedBy();
        }
    }

    class UpdateModifiedByThroughOverwrite : IUpdateModifiedBy
    {
        private readonly ClientContextEx context;

        private readonly Guid listId;

        public UpdateModifiedByThroughOverwrite(ClientContextEx context, Guid listId)
        {
            this.context = context ?? throw new ArgumentNullException(nameof(context));
            this.listId = listId;
        }

        /// <summary>
        /// Loads the item in one round trip, then sets both fields and saves in a second. A failure
        /// while saving is logged and swallowed, but a failure while loading propagates to the
        /// caller.
        /// </summary>
        public void UpdateModifiedBy(int listItemId, DateTime modified, FieldUserValue modifiedBy)
        {
            if (modifiedBy == null)
            {
                throw new ArgumentNullException(nameof(modifiedBy));
            }

            Microsoft.SharePoint.Client.ListItem listItem = null;

            this.context.Execute(
                () =>
                {
                    listItem = this.context.Web.Lists.GetById(this.listId).GetItemById(listItemId);
                    this.context.Load(listItem);
                });

            try
            {
                this.context.Execute(
                    () =>
                    {
                        listItem[KnownItemField.Modified] = modified;
                        listItem[KnownItemField.ModifiedBy] = modifiedBy;
                        // Saves the item without creating a new version, so the Modified and
                        // Modified By values set above are kept as given.
                        listItem.UpdateOverwriteVersion();
                    });
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Could not update modified by field.");
            }
        }

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
