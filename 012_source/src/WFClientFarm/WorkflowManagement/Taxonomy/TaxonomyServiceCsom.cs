/*
 * Copies and reads SharePoint managed-metadata taxonomy through the CSOM client API, using a
 * cloned client context and a TaxonomySession built from it. Each create method picks the new
 * object's id, either the source id when IsKeepTermIds is set or a fresh Guid. It then queues the
 * create call and property changes and calls context.Execute before wrapping the result in this
 * program's Term, TermSet, TermGroup or TermStore types. Read methods load the needed CSOM data
 * through context.Execute and wrap what comes back. Custom sort orders travel as colon-joined Guid
 * strings and are matched from source to target by title. User lookups for owners and stakeholders
 * are serialized on _syncRoot.
 */
using HarePoint.WorkflowManagement.Taxonomy;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;

namespace HarePoint.WorkflowManagement.Taxonomy
{
    [DebuggerDisplay("Url = {clientContext.Url}")]
    internal class TaxonomyServiceCsom : TaxonomyService
    {

        protected readonly TaxonomySession _taxonomySession;
        protected readonly HarePoint.WorkflowMigrator.Common.ClaimsAuth.ClientContextEx context;
        protected readonly Users.UsersResolver _usersResolver;
        protected readonly object _syncRoot = new object();

        internal TaxonomyServiceCsom(HarePoint.WorkflowMigrator.Common.ClaimsAuth.ClientContextEx context)
            : base(context)
        {
            // The caller's context is locked only while it is cloned, so other code locking the
            // same object is not using it mid-clone. After this, the instance works on its own
            // copy.
            lock (context)
            {
                this.context = context.Clone();
            }
            _taxonomySession = TaxonomySession.GetTaxonomySession(this.context);
            // The resolver is handed the constructor argument itself, not the clone stored in the
            // field.
            _usersResolver = new Users.UsersResolver(context);
        }

        public override int Lcid
        {
            get
            {
                // The web's language becomes the LCID that every term and term set is created in,
                // so titles land under that language.
                return (int)context.Web.Language;
            }
        }

        public override Term CreateTerm(TermSet targetTermSet, Term term)
        {
            Guid id;
            // When IsKeepTermIds is set, the target reuses the source Guid; otherwise each copy
            // gets a new id, and later title-based matching (see UpdateSortOrder) links source to
            // target.
            if (IsKeepTermIds)
            {
                id = term.Id;
            }
            else
            {
                id = Guid.NewGuid();
            }
            var sptTerm = targetTermSet._termSet.CreateTerm(term.Title, Lcid, id);
            // Copies descriptions, labels, deprecation, tagging flag and custom properties, then
            // calls Execute, so the term exists before it is wrapped.
            UpdateTermProperties(term, sptTerm, targetTermSet.TermStore);
            // A null parent marks a term created directly under the term set.
            return new Term(this, sptTerm, targetTermSet, null);
        }

        public override Term CreateTerm(Term targetTerm, Term term)
        {
            Guid id;
            if (IsKeepTermIds)
            {
                id = term.Id;
            }
            else
            {
                id = Guid.NewGuid();
            }
            var sptTerm = targetTerm._term.CreateTerm(term.Title, Lcid, id);
            UpdateTermProperties(term, sptTerm, targetTerm.TermSet.TermStore);
            // The parent Term is passed so the wrapper knows it is a child term, sharing the
            // parent's term set.
            return new Term(this, sptTerm, targetTerm.TermSet, targetTerm);
        }

        public override TermGroup CreateTermGroup(TermStore targetStore, TermGroup group)
        {
            Guid id;
            if (IsKeepTermIds)
            {
                id = group.Id;
            }
            else
            {
                id = Guid.NewGuid();
            }
            // Picks the CSOM store with the same id as the target wrapper; First throws if no
            // loaded store matches.
            var sptStore = _taxonomySession.TermStores.ToArray().Where(s => s.Id == targetStore.Id).First();
            var termGroup = sptStore.CreateGroup(group.Title, id);
            termGroup.Description = group.Description;
            // Execute runs with an empty delegate after the group is created and its description
            // set, so the returned wrapper refers to a group already submitted.
            context.Execute(() =>
            {
            });
            return new TermGroup(this, termGroup, targetStore);
        }

        public override TermSet CreateTermSet(TermGroup targetGroup, TermSet termSet)
        {
            Guid id;
            if (IsKeepTermIds)
            {
                id = termSet.Id;
            }
            else
            {
                id = Guid.NewGuid();
            }
            var set = targetGroup._termGroup.CreateTermSet(termSet.Title, id, (int)Lcid);
            set.Description = termSet.Description;
            set.Contact = termSet.ContactEmail;
            if (termSet.Stakeholders != null)
            {
                foreach (var s in termSet.Stakeholders)
                {
                    // Resolver calls are serialized per instance; a stakeholder name that does not
                    // resolve is skipped without error.
                    lock (_syncRoot)
                    {
                        Users.UsersResolver.UserId uid;
                        if (_usersResolver.TryGetUserId(s, out uid))
                        {
                            set.AddStakeholder(uid.AccountName);
                        }
                    }
                }
            }
            foreach (var prop in termSet.CustomProperties)
            {
                set.SetCustomProperty(prop.Key, prop.Value);
            }
            // An empty or unresolvable owner leaves the Owner property untouched on the new term
            // set.
            if (!string.IsNullOrEmpty(termSet.Owner))
            {
                lock (_syncRoot)
                {
                    Users.UsersResolver.UserId uid;
                    if (_usersResolver.TryGetUserId(termSet.Owner, out uid))
                    {
                        set.Owner = uid.AccountName;
                    }
                }
            }
            set.IsOpenForTermCreation = termSet.IsSubmissionOpen;
            set.IsAvailableForTagging = termSet.IsAvailableForTagging;
            context.Execute(() =>
           {
           });
            return new TermSet(this, set, targetGroup);
        }

        public override TermGroup[] GetGroups(TermStore termStore)
        {
            // Reloads every store with no progress callback and returns the children of the one
            // whose id matches; First throws if none does.
            return GetTermStores(null).Where(store => store.Id == termStore.Id).First().Children;
        }


        public override Term[] GetTerms(TermSet termSet)
        {
            return GetTerms(termSet, null, termSet._termSet);
        }

        public override Term[] GetTerms(Term term)
        {
            return GetTerms(term.TermSet, term, term._term);
        }

        public override TermSet[] GetTermSets(TermGroup termGroup)
        {
            var group = termGroup._termGroup;
            context.Execute(() =>
            {
            });
            // TermSets is read only after Execute, then each CSOM set is wrapped with termGroup as
            // its parent.
            return group.TermSets.ToArray().Select(s => new TermSet(this, s, termGroup)).ToArray();
        }

        public override TermStore[] GetTermStores(Action<int> updateProgress)
        {
            context.Execute(() =>
           {
           });
            // Count is read after Execute so it reflects the loaded stores.
            var count = _taxonomySession.TermStores.Count;
            int cur = 0;
            List<TermStore> stores = new List<TermStore>();
            foreach (Microsoft.SharePoint.Client.Taxonomy.TermStore store in _taxonomySession.TermStores)
            {
                stores.Add(new TermStore(this, store));
                if (updateProgress != null)
                {
                    // Progress uses integer math: with 3 stores the callback receives 33, 66, then
                    // 100. With 0 stores the loop body never runs, so no division by zero happens.
                    updateProgress((int)(100 * ++cur / count));
                }
            }
            if (updateProgress != null)
            {
                // A final 100 is always reported when a callback is given, even when there are no
                // stores.
                updateProgress(100);
            }
            return stores.ToArray();
        }

        protected void UpdateTermProperties(Term sourceTerm, Microsoft.SharePoint.Client.Taxonomy.Term targetTerm, TermStore targetStore)
        {
            if (!string.IsNullOrWhiteSpace(sourceTerm.Description))
            {
                // The plain description is written under the source store's default language, not
                // under Lcid.
                targetTerm.SetDescription(sourceTerm.Description, sourceTerm.TermSet.TermStore.DefaultLanguage);
            }
            if (sourceTerm.IsDeprecated)
            {
                targetTerm.Deprecate(true);
            }
            targetTerm.IsAvailableForTagging = sourceTerm.IsAvailableForTagging;
            if (sourceTerm.Labels != null)
            {
                foreach (var language in sourceTerm.Labels)
                {
                    // Labels in languages the target store does not have are dropped.
                    if (targetStore.Languages.Contains(language.Lcid))
                    {
                        var isDefaultLabel = language.Lcid == sourceTerm.TermSet.TermStore.DefaultLanguage;
                        // The default-language description was already set above, so it is not
                        // written a second time here.
                        if (!string.IsNullOrWhiteSpace(language.Description) && !isDefaultLabel)
                        {
                            targetTerm.SetDescription(language.Description, language.Lcid);
                        }
                        if (language.Labels != null)
                        {
                            for (var k = 0; k < language.Labels.Length; k++)
                            {
                                // For the source default language the first label is skipped.
                                // Every other label is created, with k == 0 making a language's
                                // first label its default. Example: labels ["A","B"] in the
                                // default language create only "B" as non-default; in another
                                // language, "A" becomes default and "B" does not.
                                if (k == 0 && isDefaultLabel)
                                {
                                    continue;
                                }
                                targetTerm.CreateLabel(language.Labels[k], language.Lcid, k == 0);
                            }
                        }

                    }
                }
            }
            foreach (var prop in sourceTerm.CustomProperties)
            {
                targetTerm.SetCustomProperty(prop.Key, prop.Value);
            }
            context.Execute(() =>
            {
            });
        }

        private Term[] GetTerms(TermSet termSet, Term parentTerm, TermSetItem item)
        {
            // Terms are loaded with their default properties plus Labels, so the wrapped terms
            // carry label data without another round trip.
            var coll = item.Terms;
            context.Execute(() =>
                {
                    // The load is queued inside Execute; coll is enumerated only after it returns.
                    context.Load(coll, c => c.IncludeWithDefaultProperties(t => t.Labels));
                });
            return coll.ToArray().Select(t => new Term(this, t, termSet, parentTerm)).ToArray();
        }

        public override void UpdateTermStore(TermStore store)
        {
            var targetStore = store._termStore;
            // Every source language is added before DefaultLanguage is set, so the new default is
            // already one of the store's languages when it is assigned.
            foreach (var lcid in store.Languages)
            {
                targetStore.AddLanguage(lcid);
            }
            targetStore.DefaultLanguage = store.DefaultLanguage;
            // Extra languages are removed only after the default changes, so the old default can
            // be deleted. The loop walks a copied array while deletions are queued.
            foreach (var lcid in targetStore.Languages.ToArray())
            {
                if (!store.Languages.Contains(lcid))
                {
                    targetStore.DeleteLanguage(lcid);
                }
            }
            // CommitAll is queued before Execute so the language changes are committed in the same
            // call.
            targetStore.CommitAll();
            context.Execute(() =>
            {
            });
        }

        public override void DeleteItem(TermItem item)
        {

            // The type checks run in order Term, TermSet, TermGroup, and the first match wins. An
            // item of any other type queues nothing.
            context.Execute(() =>
              {
                  var t = item as Term;
                  if (t != null)
                  {
                      t._term.DeleteObject();
                      return;
                  }
                  var s = item as TermSet;
                  if (s != null)
                  {
                      s._termSet.DeleteObject();
                      return;
                  }
                  var g = item as TermGroup;
                  if (g != null)
                  {
                      // A group's child term sets are each deleted before the group itself.
                      if (g.HasChildren)
                      {
                          foreach (var child in g.Children)
                          {
                              child._termSet.DeleteObject();
                          }
                      }
                      g._termGroup.DeleteObject();
                  }
              });
        }

        public override Guid[] GetCustomSortOrder(TermSet termSet)
        {
            var ts = termSet._termSet;
            // Only CustomSortOrder is loaded; a null value means the term set has no custom order,
            // and an empty array is returned.
            context.Execute(() => context.Load(ts, t => t.CustomSortOrder));
            var sort = ts.CustomSortOrder;
            if (sort == null)
            {
                return new Guid[0];
            }
            // Empty entries are removed, so a leading, trailing or doubled colon is tolerated. A
            // segment that is not a valid Guid makes new Guid throw.
            return sort.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries).Select(g => new Guid(g)).ToArray();
        }

        public override Guid[] GetCustomSortOrder(Term term)
        {
            var tr = term._term;
            context.Execute(() => context.Load(tr, t => t.CustomSortOrder));
            var sort = tr.CustomSortOrder;
            if (sort == null)
            {
                return new Guid[0];
            }
            return sort.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries).Select(g => new Guid(g)).ToArray();
        }

        public override void UpdateSortOrder(TermSet source, TermSet target)
        {
            // A source with no custom order leaves the target's order unchanged.
            if (source.CustomSortOrder.Length == 0)
            {
                return;
            }
            // The target's cached children are cleared so the lookups below see terms created
            // since they were last read.
            target.InvalidateChildren();
            var order = new List<Guid>();
            foreach (var g in source.CustomSortOrder)
            {
                var sourceChild = source.Children.FirstOrDefault(c => c.Id == g);
                if (sourceChild != null)
                {
                    // Children are matched by Title because target ids may differ from source ids.
                    // Source ids with no source child or no title match are dropped. With
                    // duplicate titles, the first match wins. Example: source order [g2, g1] with
                    // g1 "Alpha" and g2 "Beta", and target children t1 "Alpha" and t2 "Beta",
                    // gives "t2:t1".
                    var targetChild = target.Children.FirstOrDefault(c => c.Title == sourceChild.Title);
                    if (targetChild != null)
                    {
                        order.Add(targetChild.Id);
                    }
                }
            }
            context.Execute(() =>
              {
                  // The mapped ids are written back in the same colon-joined form that
                  // GetCustomSortOrder parses.
                  target._termSet.CustomSortOrder = string.Join(":", order);
              });
        }

        public override void UpdateSortOrder(Term source, Term target)
        {
            if (source.CustomSortOrder.Length == 0)
            {
                return;
            }
            // Same title-based mapping as the term-set overload, applied to a term's child terms.
            target.InvalidateChildren();
            var order = new List<Guid>();
            foreach (var g in source.CustomSortOrder)
            {
                var sourceChild = source.Children.FirstOrDefault(c => c.Id == g);
                if (sourceChild != null)
                {
                    var targetChild = target.Children.FirstOrDefault(c => c.Title == sourceChild.Title);
                    if (targetChild != null)
                    {
                        order.Add(targetChild.Id);
                    }
                }
            }
            context.Execute(() =>
            {
                target._term.CustomSortOrder = string.Join(":", order);
            });
        }

        public override CustomPropertyCollection GetCustomProperties(TermSet termSet)
        {

            var ts = termSet._termSet;
            context.Execute(() => context.Load(ts, t => t.CustomProperties));
            // A null CustomProperties collection after loading is returned as an empty collection,
            // so callers can always enumerate the result.
            if (ts.CustomProperties == null)
            {
                return new CustomPropertyCollection();
            }
            return new CustomPropertyCollection(ts.CustomProperties);
        }

        public override CustomPropertyCollection GetCustomProperties(Term term)
        {
            var tr = term._term;
            // Only CustomProperties is loaded for the term before it is wrapped.
            context.Execute(() => context.Load(tr, t => t.CustomProperties));
            if (tr.CustomProperties == null)
            {
                return new CustomPropertyCollection();
            }
            return new CustomPropertyCollection(tr.CustomProperties);
        }
    }
}
