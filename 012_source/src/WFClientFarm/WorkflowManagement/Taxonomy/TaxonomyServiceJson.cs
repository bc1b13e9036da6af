using System;
using System.Runtime.Serialization;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowManagement.Taxonomy
{
    /// <summary>
    /// The term store service of SharePoint 2010 servers (picked by <see cref="TaxonomyService.Create"/> for version 14),
    /// which read and wrote the term store through the site's internal JSON taxonomy service.
    /// Only the site language is read here; the term store operations are not available in this build.
    /// </summary>
    internal class TaxonomyServiceJson : TaxonomyService
    {
        private int? _lcid;

        internal TaxonomyServiceJson(ClientContextEx context)
            : base(context)
        {
        }

        public override int Lcid
        {
            get
            {
                if (!_lcid.HasValue)
                {
                    var web = Context.Web;
                    Context.Execute(() => Context.Load(web, w => w.Language));
                    _lcid = (int)web.Language;
                }

                return _lcid.Value;
            }
        }

        public override TermGroup[] GetGroups(TermStore termStore)
        {
            throw NotAvailable();
        }

        public override Term[] GetTerms(TermSet termSet)
        {
            throw NotAvailable();
        }

        public override Term[] GetTerms(Term term)
        {
            throw NotAvailable();
        }

        public override TermSet[] GetTermSets(TermGroup termGroup)
        {
            throw NotAvailable();
        }

        public override TermStore[] GetTermStores(Action<int> updateProgress)
        {
            throw NotAvailable();
        }

        public override TermGroup CreateTermGroup(TermStore targetStore, TermGroup group)
        {
            throw NotAvailable();
        }

        public override TermSet CreateTermSet(TermGroup targetGroup, TermSet termSet)
        {
            throw NotAvailable();
        }

        public override Term CreateTerm(TermSet targetTermSet, Term term)
        {
            throw NotAvailable();
        }

        public override Term CreateTerm(Term targetTerm, Term term)
        {
            throw NotAvailable();
        }

        public override void UpdateTermStore(TermStore store)
        {
            throw NotAvailable();
        }

        public override void DeleteItem(TermItem item)
        {
            throw NotAvailable();
        }

        public override Guid[] GetCustomSortOrder(TermSet termSet)
        {
            throw NotAvailable();
        }

        public override Guid[] GetCustomSortOrder(Term term)
        {
            throw NotAvailable();
        }

        public override void UpdateSortOrder(TermSet source, TermSet target)
        {
            throw NotAvailable();
        }

        public override void UpdateSortOrder(Term source, Term target)
        {
            throw NotAvailable();
        }

        public override CustomPropertyCollection GetCustomProperties(TermSet termSet)
        {
            throw NotAvailable();
        }

        public override CustomPropertyCollection GetCustomProperties(Term term)
        {
            throw NotAvailable();
        }

        private NotSupportedException NotAvailable()
        {
            return new NotSupportedException(
                "The SharePoint 2010 term store service is not available; managed metadata can be migrated from and to SharePoint 2013 and later ("
                + Context.Url + ").");
        }

        /// <summary>
        /// One item (term store, group, term set or term) as the JSON taxonomy service returned it.
        /// </summary>
        [DataContract(Namespace = "")]
        internal class ResponseContent
        {
            [DataMember]
            public Guid Id { get; set; }

            [DataMember]
            public string Title { get; set; }

            [DataMember]
            public string Description { get; set; }

            [DataMember]
            public int ChildrenCount { get; set; }

            [DataMember]
            public string ContactEmail { get; set; }

            [DataMember]
            public int DefaultLanguage { get; set; }

            [DataMember]
            public bool IsAvailableForTagging { get; set; }

            [DataMember]
            public bool IsCustomSort { get; set; }

            [DataMember]
            public bool IsSubmissionOpen { get; set; }

            /// <summary>Languages as "lcid;name|lcid;name".</summary>
            [DataMember]
            public string Languages { get; set; }

            /// <summary>Term store administrators separated by semicolons.</summary>
            [DataMember]
            public string ManagerAccount { get; set; }

            [DataMember]
            public string Owner { get; set; }

            /// <summary>Stakeholders separated by semicolons.</summary>
            [DataMember]
            public string Stakeholders { get; set; }
        }
    }
}
