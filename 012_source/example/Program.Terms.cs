using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarePoint.WorkflowManagement.Taxonomy;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowManagement.Example
{
    public static partial class Program
    {
        /// <summary>
        /// Copies a term group (GROUP) or one term set of it (GROUP/TERMSET) from the term store of the source site to
        /// the term store of the target site, as the wizard's managed metadata page does: a group into the store (as
        /// TARGETGROUP when given), a term set into the target group (TARGETGROUP, else the group of the source's
        /// name). The other words: what to do with one of the same name there (Cancel, Overwrite, Rename: the
        /// default) and KeepIds (the copies keep the source's ids instead of new ones). Prints what was copied and
        /// the copy as the target store holds it.
        /// </summary>
        private static void Terms(ClientContextEx context, string path, string targetUrl, string[] more)
        {
            var exists = MigrationItemAlreadyExists.Rename;
            bool keepIds = false;
            string targetGroupTitle = null;
            foreach (string word in more)
            {
                MigrationItemAlreadyExists action;
                if (word.Equals("KeepIds", StringComparison.OrdinalIgnoreCase))
                {
                    keepIds = true;
                }
                else if (Enum.TryParse(word, true, out action))
                {
                    exists = action;
                }
                else
                {
                    targetGroupTitle = word;
                }
            }

            string[] names = path.Split(new[] { '/' }, 2);
            TermStore store = TermManager.GetTermStores(context).First();
            TermGroup group = store.GetGroup(names[0]);
            if (group == null)
            {
                throw new KeyNotFoundException("No term group named " + names[0] + ".");
            }

            TermSet termSet = null;
            if (names.Length > 1)
            {
                termSet = group.Children.FirstOrDefault(s => s.Title.Equals(names[1], StringComparison.OrdinalIgnoreCase));
                if (termSet == null)
                {
                    throw new KeyNotFoundException("No term set named " + names[1] + " in " + group.Title + ".");
                }
            }

            using (var target = new ClientContextEx(targetUrl))
            {
                TaxonomyService service = TaxonomyService.Create(target);
                service.IsKeepTermIds = keepIds;
                TermStore targetStore = service.GetTermStores(null).First();
                var options = new TermItemUploadOptions(target, null) { AlreadyExistsAction = exists, IsDisposeClientContext = false };
                string copied;
                try
                {
                    if (termSet == null)
                    {
                        options.TargetTerm = targetStore;
                        options.NewTermTitle = targetGroupTitle;
                        group.Upload(options);
                        copied = options.NewTermTitle;
                    }
                    else
                    {
                        TermGroup targetGroup = targetStore.GetGroup(targetGroupTitle ?? group.Title);
                        if (targetGroup == null)
                        {
                            throw new KeyNotFoundException("No term group named " + (targetGroupTitle ?? group.Title) + " in the target term store.");
                        }

                        options.TargetTerm = targetGroup;
                        termSet.Upload(options);
                        copied = targetGroup.Title + "/" + options.NewTermTitle;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Not copied: {0}: {1}: {2}", path, e.GetType().Name, e.Message);
                    return;
                }

                Console.WriteLine("Copied: {0} as {1}", path, copied);
                string[] copiedNames = copied.Split(new[] { '/' }, 2);
                TermGroup copiedGroup = TermManager.GetTermStores(target).First().GetGroup(copiedNames[0]);
                Console.WriteLine("Term group: {0} ({1}; {2})", copiedGroup.Title, copiedGroup.Id, copiedGroup.Description);
                foreach (TermSet set in copiedGroup.Children.Where(s => copiedNames.Length == 1 || s.Title == copiedNames[1]))
                {
                    PrintTermSet(copiedGroup, set);
                }
            }
        }

        /// <summary>A term set and its terms, one line each, children after their parent in their custom order.</summary>
        private static void PrintTermSet(TermGroup group, TermSet set)
        {
            Console.WriteLine("Term set: {0}/{1} ({2}; owner {3}; stakeholders {4}; contact {5}; {6}{7}{8})", group.Title, set.Title, set.Id, set.Owner,
                string.Join(", ", set.Stakeholders ?? new string[0]), set.ContactEmail, set.IsSubmissionOpen ? "open" : "closed",
                set.IsAvailableForTagging ? string.Empty : "; not for tagging", Properties(set.CustomProperties));
            PrintTerms(group.Title + "/" + set.Title, set.Children, set.CustomSortOrder);
        }

        private static void PrintTerms(string parent, Term[] terms, Guid[] order)
        {
            foreach (Term term in terms.OrderBy(t => Array.IndexOf(order, t.Id) < 0 ? int.MaxValue : Array.IndexOf(order, t.Id)))
            {
                Console.WriteLine("Term: {0}/{1} ({2}; {3}{4}{5}{6}{7})", parent, term.Title, term.Id,
                    string.Join("; ", term.Labels.Select(l => l.Lcid + ": " + string.Join(", ", l.Labels))),
                    string.IsNullOrEmpty(term.Description) ? string.Empty : "; description " + term.Description,
                    term.IsDeprecated ? "; deprecated" : string.Empty, term.IsAvailableForTagging ? string.Empty : "; not for tagging",
                    Properties(term.CustomProperties));
                if (term.HasChildren)
                {
                    PrintTerms(parent + "/" + term.Title, term.Children, term.CustomSortOrder);
                }
            }
        }

        private static string Properties(CustomPropertyCollection properties)
        {
            return string.Concat(properties.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => "; " + p.Key + "=" + p.Value));
        }
    }
}
