using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using FenmeBex.WorkflowManagement.Taxonomy;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using HtmlAgilityPack;
using Newtonsoft.Json;

namespace HarePoint.WorkflowManagement.Taxonomy
{
    /// <summary>
    /// The term store service of SharePoint 2010 servers (picked by <see cref="TaxonomyService.Create"/> for version 14),
    /// which have no taxonomy client object model: it reads the term store through the site's internal JSON taxonomy
    /// service (/_vti_bin/TaxonomyInternalService.json) and writes it through the Term Store Management Tool's
    /// postbacks (/_layouts/termstoremanager.aspx, the form data of <see cref="TaxonomyPosterArguments"/>).
    /// </summary>
    internal class TaxonomyServiceJson : TaxonomyService
    {
        /// <summary>The Term Store Management Tool's item types ($selectedTaxItemType).</summary>
        private const int StoreType = 1, GroupType = 2, TermSetType = 3, TermType = 4;

        private readonly WebClient _webClient;
        private readonly Users.UsersResolver _usersResolver;

        /// <summary>The items as the service last returned them, by id (their custom sort order and properties).</summary>
        private readonly Dictionary<Guid, ResponseContent> _contents = new Dictionary<Guid, ResponseContent>();

        private int? _lcid;

        internal TaxonomyServiceJson(ClientContextEx context)
            : base(context)
        {
            _webClient = new WebClientEx(context.GetCookieContainer());
            if (context.Credentials != null)
                _webClient.Credentials = context.Credentials;
            _usersResolver = new Users.UsersResolver(context);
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

        public override TermStore[] GetTermStores(Action<int> updateProgress)
        {
            var stores = Call("GetTermStores", new { }).Select(c => new TermStore(this, c)).ToArray();
            if (updateProgress != null)
                updateProgress(100);
            return stores;
        }

        public override TermGroup[] GetGroups(TermStore termStore)
        {
            return Call("GetGroups", new { sspId = termStore.Id }).Select(c => new TermGroup(this, c, termStore)).ToArray();
        }

        public override TermSet[] GetTermSets(TermGroup termGroup)
        {
            return Call("GetTermSets", new { sspId = termGroup.TermStore.Id, groupId = termGroup.Id }).Select(c => new TermSet(this, c, termGroup)).ToArray();
        }

        public override Term[] GetTerms(TermSet termSet)
        {
            return Call("GetChildTermsInTermSet", new { sspId = termSet.TermStore.Id, termSetId = termSet.Id }).Select(c => new Term(this, c, termSet, null)).ToArray();
        }

        public override Term[] GetTerms(Term term)
        {
            return Call("GetChildTermsInTerm", new { sspId = term.TermStore.Id, termId = term.Id }).Select(c => new Term(this, c, term.TermSet, term)).ToArray();
        }

        public override TermGroup CreateTermGroup(TermStore targetStore, TermGroup group)
        {
            var id = IsKeepTermIds ? group.Id : Guid.NewGuid();
            Post(targetStore.Id, GroupType, id, "New:" + targetStore.Id, args =>
            {
                args.GroupName = group.Title;
                args.GroupDescription = group.Description ?? string.Empty;
            });
            return GetGroups(targetStore).First(g => g.Id == id);
        }

        public override TermSet CreateTermSet(TermGroup targetGroup, TermSet termSet)
        {
            var id = IsKeepTermIds ? termSet.Id : Guid.NewGuid();
            Post(targetGroup.TermStore.Id, TermSetType, id, "New:" + targetGroup.Id, args =>
            {
                args.TermSetName = termSet.Title;
                args.TermSetDescription = termSet.Description ?? string.Empty;
                args.TermSetContact = termSet.ContactEmail ?? string.Empty;
                args.Owner = string.Join(";", AccountNames(new[] { termSet.Owner }));
                args.Stakeholders = string.Join(";", AccountNames(termSet.Stakeholders));
                args.IsSubmissionPolicyOpen = termSet.IsSubmissionOpen;
                args.IsTermSetAvailableForTagging = termSet.IsAvailableForTagging;
                args.WorkingLanguage = Lcid;
                args.OtherSubmitData = JsonConvert.SerializeObject(new ResponseContent { CustomProperties = termSet.CustomProperties });
            });
            return GetTermSets(targetGroup).First(s => s.Id == id);
        }

        public override Term CreateTerm(TermSet targetTermSet, Term term)
        {
            return CreateTerm(targetTermSet, null, term);
        }

        public override Term CreateTerm(Term targetTerm, Term term)
        {
            return CreateTerm(targetTerm.TermSet, targetTerm, term);
        }

        /// <summary>
        /// Creates the term under the parent term (or in the term set) with its default label and description, its
        /// other labels and descriptions in the target store's languages, custom properties and flags.
        /// </summary>
        private Term CreateTerm(TermSet targetTermSet, Term targetParent, Term term)
        {
            var id = IsKeepTermIds ? term.Id : Guid.NewGuid();
            var sourceLanguage = term.TermSet.TermStore.DefaultLanguage;
            var labels = (term.Labels ?? new TermLabels[0])
                .Where(l => targetTermSet.TermStore.Languages.Contains(l.Lcid))
                .Select(l => new TermLabels
                {
                    Lcid = l.Lcid,
                    Description = l.Lcid == sourceLanguage ? null : l.Description,
                    Labels = (l.Labels ?? new string[0]).Skip(l.Lcid == sourceLanguage ? 1 : 0).ToArray()
                })
                .ToArray();
            Post(targetTermSet.TermStore.Id, TermType, id, "New:" + (targetParent != null ? targetParent.Id : targetTermSet.Id), args =>
            {
                args.TermSetGuid = targetTermSet.Id;
                args.TermDefaultLabel = term.Title;
                args.TermDescription = term.Description ?? string.Empty;
                args.IsTermAvailableForTagging = term.IsAvailableForTagging;
                args.WorkingLanguage = Lcid;
                args.OtherSubmitData = JsonConvert.SerializeObject(new ResponseContent { Labels = labels, CustomProperties = term.CustomProperties, IsDeprecated = term.IsDeprecated });
            });
            var siblings = targetParent != null ? GetTerms(targetParent) : GetTerms(targetTermSet);
            return siblings.First(t => t.Id == id);
        }

        public override void UpdateTermStore(TermStore store)
        {
            Post(store.Id, StoreType, null, "Languages", args =>
            {
                args.SetItemGuidToDefaultStoreId();
                args.LangList = new[] { store.DefaultLanguage }.Concat(store.Languages.Where(l => l != store.DefaultLanguage)).ToArray();
                args.TermStoreAdministrators = string.Join(";", store.Administrators ?? new string[0]);
            });
        }

        public override void DeleteItem(TermItem item)
        {
            var type = item is Term ? TermType : item is TermSet ? TermSetType : GroupType;
            Post(item.TermStore.Id, type, item.Id, "Delete", null);
        }

        public override Guid[] GetCustomSortOrder(TermSet termSet)
        {
            return SortOrder(termSet.Id);
        }

        public override Guid[] GetCustomSortOrder(Term term)
        {
            return SortOrder(term.Id);
        }

        public override void UpdateSortOrder(TermSet source, TermSet target)
        {
            UpdateSortOrder(source.CustomSortOrder, source.Children, target, TermSetType);
        }

        public override void UpdateSortOrder(Term source, Term target)
        {
            UpdateSortOrder(source.CustomSortOrder, source.Children, target, TermType);
        }

        public override CustomPropertyCollection GetCustomProperties(TermSet termSet)
        {
            return CustomProperties(termSet.Id);
        }

        public override CustomPropertyCollection GetCustomProperties(Term term)
        {
            return CustomProperties(term.Id);
        }

        /// <summary>Puts the target's children in the order of the source's children of the same titles.</summary>
        private void UpdateSortOrder(Guid[] order, Term[] sourceChildren, TermItem target, int type)
        {
            if (order.Length == 0)
                return;

            target.InvalidateChildren();
            // The target's children as the service has them now: a term read when it was made knows of none.
            var targetChildren = target is Term ? GetTerms((Term)target) : GetTerms((TermSet)target);
            var targetOrder = order
                .Select(g => sourceChildren.FirstOrDefault(c => c.Id == g))
                .Where(c => c != null)
                .Select(c => targetChildren.FirstOrDefault(t => t.Title == c.Title))
                .Where(t => t != null)
                .Select(t => t.Id);
            Post(target.TermStore.Id, type, target.Id, "Sort", args =>
            {
                if (target is Term)
                    args.TermSetGuid = ((Term)target).TermSet.Id;
                args.IsDefaultSortOrder = false;
                args.CustomSortData = string.Join(":", targetOrder);
            });
        }

        private Guid[] SortOrder(Guid id)
        {
            ResponseContent content;
            return _contents.TryGetValue(id, out content) && !string.IsNullOrEmpty(content.CustomSortOrder)
                ? content.CustomSortOrder.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries).Select(g => new Guid(g)).ToArray()
                : new Guid[0];
        }

        private CustomPropertyCollection CustomProperties(Guid id)
        {
            ResponseContent content;
            return _contents.TryGetValue(id, out content) && content.CustomProperties != null
                ? new CustomPropertyCollection(content.CustomProperties)
                : new CustomPropertyCollection();
        }

        /// <summary>The account names of the users the target site knows among those named (others are left out).</summary>
        private IEnumerable<string> AccountNames(IEnumerable<string> names)
        {
            foreach (var name in (names ?? new string[0]).Where(n => !string.IsNullOrEmpty(n)))
            {
                Users.UsersResolver.UserId uid;
                if (_usersResolver.TryGetUserId(name, out uid))
                    yield return uid.AccountName;
            }
        }

        /// <summary>Calls a method of the site's JSON taxonomy service and returns the items of its result.</summary>
        private ResponseContent[] Call(string command, object arguments)
        {
            var url = Context.Url.TrimEnd('/') + "/_vti_bin/TaxonomyInternalService.json/" + command;
            string json;
            try
            {
                _webClient.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                json = _webClient.UploadString(url, JsonConvert.SerializeObject(arguments));
            }
            catch (WebException e) when (e.Response != null)
            {
                using (var reader = new StreamReader(e.Response.GetResponseStream()))
                    throw new TaxonomyJsonException(e.Message, command, reader.ReadToEnd());
            }
            finally
            {
                _webClient.Headers.Remove(HttpRequestHeader.ContentType);
            }

            var result = JsonConvert.DeserializeObject<Dictionary<string, ResponseContent[]>>(json);
            ResponseContent[] items;
            if (result == null || !result.TryGetValue("d", out items) || items == null)
                throw new TaxonomyJsonException("The service returned no result.", command, json);

            foreach (var item in items)
                _contents[item.Id] = item;
            return items;
        }

        /// <summary>
        /// Posts the Term Store Management Tool's form as its command (New:PARENTID, Delete, Sort, Languages) on the
        /// item of the type and id: the page's own fields, with those the action fills.
        /// </summary>
        private void Post(Guid storeId, int type, Guid? itemId, string command, Action<TaxonomyPosterArguments> fill)
        {
            var url = Context.Url.TrimEnd('/') + "/_layouts/termstoremanager.aspx";
            var page = new HtmlDocument();
            page.LoadHtml(_webClient.DownloadString(url));
            var args = new TaxonomyPosterArguments();
            foreach (var input in page.DocumentNode.Descendants("input"))
                args.AddSafe(input.GetAttributeValue("name", string.Empty), HtmlEntity.DeEntitize(input.GetAttributeValue("value", string.Empty)));

            args.TermStoreId = storeId;
            args.ItemType = type;
            if (itemId.HasValue)
                args.ItemGuid = itemId.Value;
            args.Set("__EVENTARGUMENT", command);
            if (fill != null)
                fill(args);
            try
            {
                _webClient.UploadValues(url, "POST", args.ToNameValue());
            }
            catch (WebException e) when (e.Response != null)
            {
                using (var reader = new StreamReader(e.Response.GetResponseStream()))
                {
                    var answer = HtmlEntity.DeEntitize(reader.ReadToEnd());
                    throw new TaxonomyJsonException(answer, command, answer);
                }
            }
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

            [DataMember]
            public bool IsDeprecated { get; set; }

            /// <summary>A term's labels and descriptions per language.</summary>
            [DataMember]
            public TermLabels[] Labels { get; set; }

            /// <summary>The ids of the children in their custom order, separated by colons.</summary>
            [DataMember]
            public string CustomSortOrder { get; set; }

            [DataMember]
            public Dictionary<string, string> CustomProperties { get; set; }
        }
    }
}
