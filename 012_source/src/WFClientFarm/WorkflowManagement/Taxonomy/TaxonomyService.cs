/*
 * Declares the abstract taxonomy API that reads and copies term stores, groups, term sets and
 * terms, along with an exception for failed JSON requests. The static Create factory picks the
 * concrete class from the server's major version: 14 gets the JSON-based service and any other
 * version gets the CSOM-based one. Both share the context passed in and the IsKeepTermIds switch,
 * which starts as false.
 */
using Newtonsoft.Json;
using System;
using System.Text;
using System.Web;

namespace HarePoint.WorkflowManagement.Taxonomy
{
    /// <summary>
    /// Thrown when a Taxonomy Service request fails, keeping the command that was sent and the raw
    /// response text for diagnosis.
    /// </summary>
    public class TaxonomyJsonException : Exception
    {
        public TaxonomyJsonException(string message, string command, string json)
            : base(message)
        {
            this.Command = command;
            this.Json = json;
        }

        public string Command { get; private set; }

        public string Json { get; private set; }

        /// <summary>
        /// The text puts the command and response first, then the standard exception text with
        /// message and stack trace.
        /// </summary>
        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            s.AppendFormat("Error executing request to the Taxonomy Service with command '{0}', response '{1}'", Command, Json);
            s.AppendLine();
            s.AppendLine(base.ToString());
            return s.ToString();
        }
    }

    public abstract class TaxonomyService
    {
        public abstract int Lcid { get; }

        public abstract TermGroup[] GetGroups(TermStore termStore);

        public abstract Term[] GetTerms(TermSet termSet);

        public abstract Term[] GetTerms(Term term);

        public abstract TermSet[] GetTermSets(TermGroup termGroup);
        /// <summary>
        /// The callback receives progress as a percentage, and callers may pass null to get no
        /// progress reports.
        /// </summary>
        public abstract TermStore[] GetTermStores(Action<int> updateProgress);

        public abstract TermGroup CreateTermGroup(TermStore targetStore, TermGroup group);

        public abstract TermSet CreateTermSet(TermGroup targetGroup, TermSet termSet);

        public abstract Term CreateTerm(TermSet targetTermSet, Term term);

        public abstract Term CreateTerm(Term targetTerm, Term term);

        public abstract void UpdateTermStore(TermStore store);

        public abstract void DeleteItem(TermItem item);

        public abstract Guid[] GetCustomSortOrder(TermSet termSet);

        public abstract Guid[] GetCustomSortOrder(Term term);

        public abstract void UpdateSortOrder(TermSet source, TermSet target);

        public abstract void UpdateSortOrder(Term source, Term target);

        public abstract CustomPropertyCollection GetCustomProperties(TermSet termSet);

        public abstract CustomPropertyCollection GetCustomProperties(Term term);

        /// <summary>
        /// Only major version 14 takes the JSON path, so every other version, older or newer, goes
        /// to the CSOM implementation.
        /// </summary>
        public static TaxonomyService Create(HarePoint.WorkflowMigrator.Common.ClaimsAuth.ClientContextEx context)
        {
            if (context.ServerVersion.Major == 14)
            {
                return new TaxonomyServiceJson(context);
            }
            else
            {
                return new TaxonomyServiceCsom(context);
            }
        }

        protected TaxonomyService(HarePoint.WorkflowMigrator.Common.ClaimsAuth.ClientContextEx context)
        {
            this.Context = context;
            IsKeepTermIds = false;
        }

        public HarePoint.WorkflowMigrator.Common.ClaimsAuth.ClientContextEx Context { get; private set; }
        /// <summary>
        /// When true, the Create methods reuse the source item's Id for the new item; otherwise
        /// each new item gets a fresh Guid.
        /// </summary>
        public bool IsKeepTermIds { get; set; }
    }
}
