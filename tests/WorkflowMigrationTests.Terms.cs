using System;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// Part 012, managed metadata: term groups and term sets copied from the term store a site reaches to the one the
    /// target site reaches. The farm has one managed metadata service, so the source (the site) and the target (its
    /// Sales subsite) share its term store, as sites of one farm do in SharePoint.
    /// </summary>
    public partial class WorkflowMigrationTests
    {
        [Fact]
        public void ATermGroupIsCopiedUnderAFreeNameWithNewIdsAndItsTermSetsTermsLabelsPropertiesOrderAndFlags()
        {
            using (Site site = new Site())
            {
                Guid[] seeded = SeedTerms(site.Url);

                AssertProductsCopied(site.Example("terms", site.Url, "Products", site.Url + "sales/"), seeded);
            }
        }

        [Fact]
        public void OnAFarmPresentingSharePoint2010TheTermsAreCopiedThroughItsTaxonomyJsonServiceAndTermStoreManagementPage()
        {
            using (Site site = new Site())
            {
                Guid[] seeded = SeedTerms(site.Url);
                Environment.SetEnvironmentVariable("SHAREPOINT_VERSION", "14");
                try
                {
                    AssertProductsCopied(site.Example("terms", site.Url, "Products", site.Url + "sales/"), seeded);

                    // The term set of the same name there is deleted through the tool, and the copy takes its place.
                    string shown = site.Example("terms", site.Url, "Products/Sizes", site.Url + "sales/", "Products1", "Overwrite");
                    Assert.Contains("Copied: Products/Sizes as Products1/Sizes", shown);
                    Assert.Single(Regex.Matches(shown, "Term set: Products1/Sizes "));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("SHAREPOINT_VERSION", null);
                }
            }
        }

        /// <summary>The copy of SeedTerms' group as the terms job prints it: a free name, new ids, all that the source had.</summary>
        private static void AssertProductsCopied(string shown, Guid[] seeded)
        {
            Assert.Contains("Copied: Products as Products1", shown);
            Assert.Matches("Term group: Products1 \\([0-9a-f-]{36}; What we sell\\)", shown);
            Assert.Matches("Term set: Products1/Colors \\([0-9a-f-]{36}; owner CONTOSO\\\\alice; stakeholders CONTOSO\\\\bob; contact paint@contoso.local; open; Source=Catalog\\)", shown);
            Assert.Matches(
                "Term: Products1/Colors/Green \\([0-9a-f-]{36}; 1033: Green; deprecated\\)\\s+"
                + "Term: Products1/Colors/Blue \\([0-9a-f-]{36}; 1033: Blue; not for tagging\\)\\s+"
                + "Term: Products1/Colors/Red \\([0-9a-f-]{36}; 1033: Red, Crimson; 1031: Rot; description Like fire; Hex=#FF0000\\)\\s+"
                + "Term: Products1/Colors/Red/Light Red \\([0-9a-f-]{36}; 1033: Light Red\\)\\s+"
                + "Term: Products1/Colors/Red/Dark Red \\([0-9a-f-]{36}; 1033: Dark Red\\)", shown);
            Assert.Matches("Term set: Products1/Sizes \\([0-9a-f-]{36}; owner ; stakeholders ; contact ; closed\\)\\s+Term: Products1/Sizes/Small", shown);
            foreach (Guid id in seeded)
            {
                Assert.DoesNotContain(id.ToString(), shown);
            }
        }

        [Fact]
        public void ATermSetIsCopiedIntoTheTargetGroupAndOneOfTheSameNameThereIsRenamedCancelledOrOverwritten()
        {
            using (Site site = new Site())
            {
                SeedTerms(site.Url);
                Assert.Contains("Copied: Products as Archive", site.Example("terms", site.Url, "Products", site.Url + "sales/", "Archive"));

                Assert.Contains("Copied: Products/Sizes as Products/Sizes1", site.Example("terms", site.Url, "Products/Sizes", site.Url + "sales/"));
                Assert.Contains("Not copied: Products/Sizes: MigrationItemAlreadyExistsException: 'Sizes' already exists in 'Archive'.",
                    site.Example("terms", site.Url, "Products/Sizes", site.Url + "sales/", "Archive", "Cancel"));

                string before = Regex.Match(site.Example("terms", site.Url, "Archive", site.Url + "sales/", "Spare"), "Term set: Spare/Sizes \\(([0-9a-f-]{36})").Groups[1].Value;
                Assert.NotEmpty(before);
                string shown = site.Example("terms", site.Url, "Products/Sizes", site.Url + "sales/", "Spare", "Overwrite");
                Assert.Contains("Copied: Products/Sizes as Spare/Sizes", shown);
                Assert.Single(Regex.Matches(shown, "Term set: Spare/Sizes "));
                Assert.DoesNotContain(before, shown);
                Assert.Contains("Term: Spare/Sizes/Large", shown);
            }
        }

        [Fact]
        public void KeptIdsAreRefusedInTheSameTermStoreAndAMissingGroupOrTermSetIsReported()
        {
            using (Site site = new Site())
            {
                SeedTerms(site.Url);
                Assert.Contains("Not copied: Products: ServerException: There is already a group with the same id in the term store.",
                    site.Example("terms", site.Url, "Products", site.Url + "sales/", "Archive", "KeepIds"));
                Assert.Contains("Not copied: Products/Sizes: KeyNotFoundException: No term group named Nowhere in the target term store.",
                    site.Example("terms", site.Url, "Products/Sizes", site.Url + "sales/", "Nowhere"));
                Assert.Contains("KeyNotFoundException: No term set named Shapes in Products.", site.Example("terms", site.Url, "Products/Shapes", site.Url + "sales/"));
            }
        }

        /// <summary>
        /// Makes the group Products in the site's term store, through the client object model: the term set Colors
        /// (owner, a stakeholder and one that no one is, contact, custom property, open; terms Red with a German
        /// label, a synonym, a description, a custom property and child terms in the custom order Light Red, Dark Red,
        /// Blue not for tagging, Green deprecated, in the custom order Green, Blue, Red) and the term set Sizes (Small,
        /// Large). Returns the ids it gave.
        /// </summary>
        private static Guid[] SeedTerms(string url)
        {
            Guid[] ids = { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
            using (var context = new ClientContext(url))
            {
                TermStore store = TaxonomySession.GetTaxonomySession(context).GetDefaultSiteCollectionTermStore();
                store.AddLanguage(1031);
                TermGroup group = store.CreateGroup("Products", ids[0]);
                group.Description = "What we sell";
                TermSet colors = group.CreateTermSet("Colors", ids[1], 1033);
                colors.Contact = "paint@contoso.local";
                colors.Owner = "CONTOSO\\alice";
                colors.AddStakeholder("CONTOSO\\bob");
                colors.AddStakeholder("Nobody Known");
                colors.IsOpenForTermCreation = true;
                colors.SetCustomProperty("Source", "Catalog");
                Term red = colors.CreateTerm("Red", 1033, ids[2]);
                red.CreateLabel("Rot", 1031, true);
                red.CreateLabel("Crimson", 1033, false);
                red.SetDescription("Like fire", 1033);
                red.SetCustomProperty("Hex", "#FF0000");
                red.CreateTerm("Dark Red", 1033, ids[3]);
                red.CreateTerm("Light Red", 1033, ids[9]);
                red.CustomSortOrder = ids[9] + ":" + ids[3];
                colors.CreateTerm("Blue", 1033, ids[4]).IsAvailableForTagging = false;
                colors.CreateTerm("Green", 1033, ids[5]).Deprecate(true);
                colors.CustomSortOrder = ids[5] + ":" + ids[4] + ":" + ids[2];
                TermSet sizes = group.CreateTermSet("Sizes", ids[6], 1033);
                sizes.CreateTerm("Small", 1033, ids[7]);
                sizes.CreateTerm("Large", 1033, ids[8]);
                context.ExecuteQuery();
            }

            return ids;
        }
    }
}
