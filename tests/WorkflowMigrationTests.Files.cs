using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>Part 012: a library's files saved to a local folder, and local files uploaded into a library.</summary>
    public partial class WorkflowMigrationTests
    {
        [Fact]
        public void ALibrarysFilesAreSavedWithNoneTheMajorOrAllEarlierVersionsNamedByTheRenamingRule()
        {
            using (Site site = new Site())
            {
                site.Host.Execute("list", "add", "Docs", "Document Library");
                site.Host.Run(DraftedDocs);
                string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

                string none = site.Example("save", "Docs", Path.Combine(root, "none"), "None");
                Assert.Equal(new[] { "Saved: a.txt (6 bytes)", "Saved: sub/b.txt (3 bytes)" }, Lines(none));

                string major = site.Example("save", "Docs", Path.Combine(root, "major"), "Major");
                Assert.Equal(new[] { "Saved: a.txt (6 bytes)", "Saved: a.v1.0.txt (6 bytes)", "Saved: sub/b.txt (3 bytes)" }, Lines(major));
                Assert.Equal("second", File.ReadAllText(Path.Combine(root, "major", "a.v1.0.txt")));

                string all = site.Example("save", "Docs", Path.Combine(root, "all"), "MajorAndMinor");
                Assert.Equal(new[] { "Saved: a.txt (6 bytes)", "Saved: a.v0.1.txt (5 bytes)", "Saved: a.v1.0.txt (6 bytes)", "Saved: sub/b.txt (3 bytes)" }, Lines(all));
                Assert.Equal("first", File.ReadAllText(Path.Combine(root, "all", "a.v0.1.txt")));
                Assert.Equal("fourth", File.ReadAllText(Path.Combine(root, "all", "a.txt")));
            }
        }

        [Fact]
        public void AnExistingLocalFileIsKeptOverwrittenOrRenamedAndAFileThatCannotBeWrittenIsReported()
        {
            using (Site site = new Site())
            {
                site.Host.Execute("list", "add", "Docs", "Document Library");
                site.Host.Run(DraftedDocs);
                string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                foreach (string action in new[] { "Cancel", "Overwrite", "Rename" })
                {
                    Directory.CreateDirectory(Path.Combine(root, action));
                    File.WriteAllText(Path.Combine(root, action, "a.txt"), "local");
                    site.Example("save", "Docs", Path.Combine(root, action), "None", action);
                }

                Assert.Equal("local", File.ReadAllText(Path.Combine(root, "Cancel", "a.txt")));
                Assert.Equal("fourth", File.ReadAllText(Path.Combine(root, "Overwrite", "a.txt")));
                Assert.Equal("local", File.ReadAllText(Path.Combine(root, "Rename", "a.txt")));
                Assert.Equal("fourth", File.ReadAllText(Path.Combine(root, "Rename", "a1.txt")));

                // A folder in the way of a file: that file is reported, the others are saved.
                Directory.CreateDirectory(Path.Combine(root, "blocked", "a.txt"));
                string blocked = site.Example("save", "Docs", Path.Combine(root, "blocked"), "None", "Overwrite");
                Assert.Contains("Not saved: a.txt: UnauthorizedAccessException: ", blocked);
                Assert.Contains("Saved: sub/b.txt (3 bytes)", blocked);
            }
        }

        [Fact]
        public void LocalFilesAndFoldersAreUploadedWithTheVersionFilesAsEarlierVersionsAndAnExistingFolderIsReported()
        {
            using (Site site = new Site())
            {
                site.Host.Execute("list", "add", "Docs", "Document Library");
                site.Host.Run(VersionedDocs);
                string local = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(local, "sub"));
                File.WriteAllText(Path.Combine(local, "report.v1.0.txt"), "v1");
                File.WriteAllText(Path.Combine(local, "report.v2.0.txt"), "v2");
                File.WriteAllText(Path.Combine(local, "report.txt"), "current");
                File.WriteAllText(Path.Combine(local, "notes.v1.0.txt"), "no original");
                File.WriteAllText(Path.Combine(local, "sub", "x.txt"), "x");

                string uploaded = site.Example("upload", "Docs", local);
                Assert.Equal(new[] { "File: /Docs/notes.v1.0.txt (1.0)", "File: /Docs/report.txt (3.0, 1.0, 2.0)", "Folder: /Docs/sub", "File: /Docs/sub/x.txt (1.0)" }, Lines(uploaded));
                Assert.Equal(new[] { "v1", "v2", "current" }, site.Host.Run(ReportVersions));

                string again = site.Example("upload", "Docs", local);
                Assert.Contains("Message: The following items could not be copied:" + Environment.NewLine + "/Docs/sub", again);
                Assert.Contains("Folder: /Docs/sub", again);
            }
        }

        /// <summary>The lines printed.</summary>
        private static string[] Lines(string shown)
        {
            return shown.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Docs keeping major and minor versions: a.txt saved as 0.1 ("first") and 0.2 ("second"), published as 1.0,
        /// then saved as 1.1 ("fourth"); sub/b.txt as 0.1.
        /// </summary>
        private static bool DraftedDocs()
        {
            using (var site = new Microsoft.SharePoint.SPSite("http://localhost/"))
            using (Microsoft.SharePoint.SPWeb web = site.OpenWeb())
            {
                Microsoft.SharePoint.SPList docs = web.Lists["Docs"];
                docs.EnableVersioning = true;
                docs.EnableMinorVersions = true;
                docs.Update();
                Microsoft.SharePoint.SPFile a = docs.RootFolder.Files.Add("a.txt", Encoding.UTF8.GetBytes("first"), true);
                a.SaveBinary(Encoding.UTF8.GetBytes("second"));
                a.Publish(string.Empty);
                a.SaveBinary(Encoding.UTF8.GetBytes("fourth"));
                docs.RootFolder.SubFolders.Add("sub").Files.Add("b.txt", Encoding.UTF8.GetBytes("bee"), true);
            }

            Microsoft.SharePoint.Administration.SPFarm.Local.Update();
            return true;
        }

        /// <summary>Docs keeping major versions.</summary>
        private static bool VersionedDocs()
        {
            using (var site = new Microsoft.SharePoint.SPSite("http://localhost/"))
            using (Microsoft.SharePoint.SPWeb web = site.OpenWeb())
            {
                Microsoft.SharePoint.SPList docs = web.Lists["Docs"];
                docs.EnableVersioning = true;
                docs.Update();
            }

            Microsoft.SharePoint.Administration.SPFarm.Local.Update();
            return true;
        }

        /// <summary>The contents of Docs/report.txt's earlier versions, oldest first, then its current one.</summary>
        private static string[] ReportVersions()
        {
            using (var site = new Microsoft.SharePoint.SPSite("http://localhost/"))
            using (Microsoft.SharePoint.SPWeb web = site.OpenWeb())
            {
                Microsoft.SharePoint.SPFile report = web.GetFile("Docs/report.txt");
                return Enumerable.Range(0, report.Versions.Count).Select(i => Encoding.UTF8.GetString(report.Versions[i].OpenBinary()))
                    .Concat(new[] { Encoding.UTF8.GetString(report.OpenBinary()) }).ToArray();
            }
        }
    }
}
