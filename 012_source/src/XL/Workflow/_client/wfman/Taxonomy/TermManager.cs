using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowManagement.Taxonomy
{
    /// <summary>
    /// Entry point to a site's managed metadata.
    /// </summary>
    public static class TermManager
    {
        /// <summary>Reads the term stores available to the site.</summary>
        public static TermStore[] GetTermStores(ClientContextEx context)
        {
            return TaxonomyService.Create(context).GetTermStores(null);
        }
    }
}
