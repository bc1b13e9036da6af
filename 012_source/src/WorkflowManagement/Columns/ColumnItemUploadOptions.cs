/*
 * Carries the target-side settings that ColumnItem.UploadOnly reads: the list that receives list
 * columns, the cached target lists and fields, the list rename mapping and the target term stores.
 */
using HarePoint.WorkflowManagement.Lists;
using HarePoint.WorkflowManagement.Taxonomy;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;
using System;

namespace HarePoint.WorkflowManagement.Columns
{
    public class ColumnItemUploadOptions : UploadOptions
    {
        public ColumnItemUploadOptions(ClientContextEx targetClientContext, LogFile logFile)
            : base(targetClientContext, logFile)
        {
            // The mapping starts empty, so lookups keep their source list titles until entries are
            // added; IsCopyValidationFormula defaults to true.
            ListRenameMapping = new ListRenameMappingDictionary();

            IsCopyValidationFormula = true;
        }

        public Guid? TargetListId { get; set; }
        public ListAndFieldCached TargetSiteListNames { get; set; }
        public ListRenameMappingDictionary ListRenameMapping { get; set; }
        public ColumnItemCollection AllColumns { get; set; }
        public TermStore[] TermStores { get; set; }
        public Boolean IsCopyValidationFormula { get; set; }
    }
}
