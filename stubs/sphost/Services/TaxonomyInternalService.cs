// Stand-in for SharePoint 2010's managed metadata pages of every web: the internal JSON taxonomy service
// (/_vti_bin/TaxonomyInternalService.json/METHOD) and the Term Store Management Tool's postbacks
// (/_layouts/termstoremanager.aspx), over the farm's term store. Not the real product.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;

namespace SPHost
{
    /// <summary>
    /// The JSON taxonomy service: a POST of METHOD with a JSON object of its arguments answers {"d": ITEMS}, each item
    /// an object of Id, Title, Description and ChildrenCount, and its kind's properties. GetTermStores() answers the
    /// stores (DefaultLanguage, Languages "LCID;NAME|...", ManagerAccount), GetGroups(sspId) a store's groups,
    /// GetTermSets(sspId, groupId) a group's term sets (ContactEmail, Owner, Stakeholders "A;B", IsAvailableForTagging,
    /// IsSubmissionOpen, IsCustomSort, CustomSortOrder "ID:ID", CustomProperties), GetChildTermsInTermSet(sspId,
    /// termSetId) and GetChildTermsInTerm(sspId, termId) the terms (IsAvailableForTagging, IsDeprecated, IsCustomSort,
    /// CustomSortOrder, CustomProperties, Labels: per language its Lcid, Description and Labels, the default first).
    /// A failure answers 500 with {"Message": ...}, as ASP.NET's script services do.
    /// </summary>
    public class TaxonomyInternalService : IHttpHandler
    {
        /// <summary>The path of the service under a web; the method follows it.</summary>
        public const string Path = "/_vti_bin/TaxonomyInternalService.json";

        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            string path = context.Request.Path;
            int at = path.IndexOf(Path, StringComparison.OrdinalIgnoreCase);
            JavaScriptSerializer json = new JavaScriptSerializer();
            context.Response.ContentType = "application/json; charset=utf-8";
            try
            {
                Dictionary<string, object> arguments = json.Deserialize<Dictionary<string, object>>(new StreamReader(context.Request.InputStream).ReadToEnd()) ?? new Dictionary<string, object>();
                using (SPSite site = SoapService.OpenSite(context.Request, Path))
                {
                    object items = Invoke(new TaxonomySession(site), path.Substring(at + Path.Length).Trim('/'), arguments);
                    context.Response.Write(json.Serialize(new Dictionary<string, object> { { "d", items } }));
                }
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                context.Response.Write(json.Serialize(new Dictionary<string, object> { { "Message", ex.Message }, { "ExceptionType", ex.GetType().FullName } }));
            }
        }

        private static IEnumerable<Dictionary<string, object>> Invoke(TaxonomySession session, string method, Dictionary<string, object> arguments)
        {
            if (method == "GetTermStores")
            {
                return session.TermStores.Select(Item);
            }

            TermStore store = TermStoreManagerPage.Store(session, (string)arguments["sspId"]);
            switch (method)
            {
                case "GetGroups":
                    return store.Groups.Select(Item);
                case "GetTermSets":
                    return store.GetGroup(new Guid((string)arguments["groupId"])).TermSets.Select(Item);
                case "GetChildTermsInTermSet":
                    return store.GetTermSet(new Guid((string)arguments["termSetId"])).Terms.Select(Item);
                case "GetChildTermsInTerm":
                    return store.GetTerm(new Guid((string)arguments["termId"])).Terms.Select(Item);
                default:
                    throw new ArgumentException("Unknown web method " + method + ".");
            }
        }

        private static Dictionary<string, object> Item(TermStore store)
        {
            return new Dictionary<string, object>
            {
                { "Id", store.Id }, { "Title", store.Name }, { "Description", string.Empty }, { "ChildrenCount", store.Groups.Count },
                { "DefaultLanguage", store.DefaultLanguage }, { "ManagerAccount", string.Empty },
                { "Languages", string.Join("|", store.Languages.Select(l => l + ";" + CultureInfo.GetCultureInfo(l).DisplayName)) },
            };
        }

        private static Dictionary<string, object> Item(Group group)
        {
            return new Dictionary<string, object> { { "Id", group.Id }, { "Title", group.Name }, { "Description", group.Description }, { "ChildrenCount", group.TermSets.Count } };
        }

        private static Dictionary<string, object> Item(TermSet set)
        {
            Dictionary<string, object> item = Item(set, set.Name, set.Description);
            item["ContactEmail"] = set.Contact;
            item["Stakeholders"] = string.Join(";", set.Stakeholders);
            item["IsSubmissionOpen"] = set.IsOpenForTermCreation;
            return item;
        }

        private static Dictionary<string, object> Item(Term term)
        {
            Dictionary<string, object> item = Item(term, term.Name, term.GetDescription(term.TermStore.DefaultLanguage));
            item["IsDeprecated"] = term.IsDeprecated;
            item["Labels"] = term.Labels.GroupBy(l => l.Language).Select(g => new Dictionary<string, object>
            {
                { "Lcid", g.Key }, { "Description", term.GetDescription(g.Key) }, { "Labels", g.OrderByDescending(l => l.IsDefaultForLanguage).Select(l => l.Value).ToArray() },
            }).ToArray();
            return item;
        }

        /// <summary>What term sets and terms share.</summary>
        private static Dictionary<string, object> Item(TermSetItem termSetItem, string title, string description)
        {
            return new Dictionary<string, object>
            {
                { "Id", termSetItem.Id }, { "Title", title }, { "Description", description }, { "ChildrenCount", termSetItem.Terms.Count },
                { "Owner", termSetItem.Owner }, { "IsAvailableForTagging", termSetItem.IsAvailableForTagging },
                { "IsCustomSort", !string.IsNullOrEmpty(termSetItem.CustomSortOrder) }, { "CustomSortOrder", termSetItem.CustomSortOrder },
                { "CustomProperties", termSetItem.CustomProperties.ToDictionary(p => p.Key, p => p.Value) },
            };
        }
    }

    /// <summary>
    /// The Term Store Management Tool (termstoremanager.aspx): a GET answers its form, whose fields (the store, the
    /// selected item's type and id, its term set, the working language, the properties pane of a store, group, term
    /// set and term, the custom sort and other submit data) the tool's postbacks send back. A POST runs the command
    /// of __EVENTARGUMENT on the selected item ($selectedTaxItemGuid) of the type ($selectedTaxItemType: 1 store,
    /// 2 group, 3 term set, 4 term): "New:PARENTID" creates it under that store, group, term set or term from the
    /// properties pane (a term's other labels, descriptions, custom properties and deprecation, a term set's custom
    /// properties, in the JSON of $otherSubmitData), "Delete" deletes it (a group with its term sets), "Sort" sets a
    /// term set's or term's custom sort order ($customSortData), "Languages" sets the store's languages
    /// ($otherSubmitData "DEFAULT|OTHER;OTHER;"). A failure answers 500 with its message.
    /// </summary>
    public class TermStoreManagerPage : IHttpHandler
    {
        public const string Path = "/_layouts/termstoremanager.aspx";

        private const string Prefix = "ctl00$PlaceHolderMain$";

        private static readonly string[] Fields =
        {
            "sharedAppId", "sharedAppSelector", "selectedTaxItemType", "selectedTaxItemGuid", "selectedTermSetGuid", "workingLanguage",
            "otherSubmitData", "customSortData", "adminPicker$hiddenSpanData", "groupName", "groupDescription", "groupMgrPicker$hiddenSpanData",
            "contributorPicker$hiddenSpanData", "termsetName", "termsetDescription", "termsetContact", "ownerPicker$hiddenSpanData",
            "stakeholderPicker$hiddenSpanData", "SortOrder", "TermSetPolicy", "termsetAvailableForTaggingCheckBox", "termAvailableForTaggingCheckBox",
            "keywordAvailableForTaggingCheckBox", "termDescription", "termDefaultLabel",
        };

        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            if (context.Request.HttpMethod != "POST")
            {
                context.Response.Write("<html><head><title>Term Store Management Tool</title></head><body><form method=\"post\" action=\"termstoremanager.aspx\">"
                    + "<input type=\"hidden\" name=\"__EVENTTARGET\" value=\"\" /><input type=\"hidden\" name=\"__EVENTARGUMENT\" value=\"\" />"
                    + string.Concat(Fields.Select(f => "<input type=\"hidden\" name=\"" + Prefix + f + "\" value=\"\" />")) + "</form></body></html>");
                return;
            }

            try
            {
                using (SPSite site = SoapService.OpenSite(context.Request, Path))
                {
                    Run(new TaxonomySession(site), name => context.Request.Form[Prefix + name] ?? string.Empty, context.Request.Form["__EVENTARGUMENT"] ?? string.Empty);
                }

                context.Response.Write("<html><body>The changes were saved.</body></html>");
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                context.Response.Write(HttpUtility.HtmlEncode(ex.Message));
            }
        }

        private static void Run(TaxonomySession session, Func<string, string> field, string command)
        {
            TermStore store = Store(session, field("sharedAppId"));
            int type = int.Parse(field("selectedTaxItemType"), CultureInfo.InvariantCulture);
            if (command.StartsWith("New:", StringComparison.Ordinal))
            {
                Dictionary<string, object> other = field("otherSubmitData").Length > 0
                    ? new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(field("otherSubmitData"))
                    : new Dictionary<string, object>();
                Guid id = new Guid(field("selectedTaxItemGuid"));
                Guid parent = new Guid(command.Substring("New:".Length));
                int lcid = field("workingLanguage").Length > 0 ? int.Parse(field("workingLanguage"), CultureInfo.InvariantCulture) : store.WorkingLanguage;
                if (type == 2)
                {
                    store.CreateGroup(field("groupName"), id).Description = field("groupDescription");
                }
                else if (type == 3)
                {
                    TermSet set = store.GetGroup(parent).CreateTermSet(field("termsetName"), id, lcid);
                    set.Description = field("termsetDescription");
                    set.Contact = field("termsetContact");
                    set.Owner = field("ownerPicker$hiddenSpanData");
                    foreach (string stakeholder in field("stakeholderPicker$hiddenSpanData").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        set.AddStakeholder(stakeholder);
                    }

                    set.IsOpenForTermCreation = field("TermSetPolicy") == "termsetPolicyOpen";
                    set.IsAvailableForTagging = field("termsetAvailableForTaggingCheckBox") == "on";
                    SetCustomProperties(set, other);
                }
                else
                {
                    TermSetItem under = (TermSetItem)store.GetTermSet(parent) ?? store.GetTerm(parent);
                    Term term = under.CreateTerm(field("termDefaultLabel"), lcid, id);
                    if (field("termDescription").Length > 0)
                    {
                        term.SetDescription(field("termDescription"), lcid);
                    }

                    term.IsAvailableForTagging = field("termAvailableForTaggingCheckBox") == "on";
                    term.Deprecate(other.ContainsKey("IsDeprecated") && (bool)other["IsDeprecated"]);
                    foreach (Dictionary<string, object> language in other.ContainsKey("Labels") && other["Labels"] != null ? ((System.Collections.ArrayList)other["Labels"]).Cast<Dictionary<string, object>>() : Enumerable.Empty<Dictionary<string, object>>())
                    {
                        int languageLcid = (int)language["Lcid"];
                        if (!string.IsNullOrEmpty((string)language["Description"]))
                        {
                            term.SetDescription((string)language["Description"], languageLcid);
                        }

                        string[] labels = ((System.Collections.ArrayList)language["Labels"]).Cast<string>().ToArray();
                        for (int k = 0; k < labels.Length; k++)
                        {
                            term.CreateLabel(labels[k], languageLcid, k == 0 && languageLcid != lcid);
                        }
                    }

                    SetCustomProperties(term, other);
                }

                return;
            }

            Guid selected = type == 1 ? store.Id : new Guid(field("selectedTaxItemGuid"));
            TermSetItem item = type == 3 ? store.GetTermSet(selected) : type == 4 ? (TermSetItem)store.GetTerm(selected) : null;
            switch (command)
            {
                case "Delete":
                    if (item != null)
                    {
                        item.Delete();
                    }
                    else
                    {
                        store.GetGroup(selected).Delete();
                    }

                    break;
                case "Sort":
                    item.CustomSortOrder = field("customSortData");
                    break;
                case "Languages":
                    string[] languages = field("otherSubmitData").Split('|');
                    List<int> wanted = new[] { languages[0] }.Concat(languages[1].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)).Select(l => int.Parse(l, CultureInfo.InvariantCulture)).ToList();
                    wanted.ForEach(store.AddLanguage);
                    store.DefaultLanguage = wanted[0];
                    store.Languages.Where(l => !wanted.Contains(l)).ToList().ForEach(store.DeleteLanguage);
                    break;
                default:
                    throw new ArgumentException("Unknown command " + command + ".");
            }
        }

        private static void SetCustomProperties(TermSetItem item, Dictionary<string, object> other)
        {
            if (other.ContainsKey("CustomProperties") && other["CustomProperties"] != null)
            {
                foreach (KeyValuePair<string, object> property in (Dictionary<string, object>)other["CustomProperties"])
                {
                    item.SetCustomProperty(property.Key, (string)property.Value);
                }
            }
        }

        /// <summary>The store of the id (a GUID in any format).</summary>
        internal static TermStore Store(TaxonomySession session, string id)
        {
            Guid storeId = new Guid(id);
            return session.TermStores.First(s => s.Id == storeId);
        }
    }
}
