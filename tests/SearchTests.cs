/*
 * Tests the search-based queries, which take full URLs, against a tree seeded before each test:
 * Team Files with a.txt, Sub/report.docx and an empty Sub/Deep, plus Other/o.txt. They cover path
 * lists that span several result pages, results with sizes and extra properties, most-recent
 * ordering with a count cap and a text filter, folder trees built from search or from a list
 * query, and a content-type search over list items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Xunit;

namespace SharePointCrudLibrary.Tests
{
    public class SearchTests
    {
        readonly Host host = new Host();
        SharePointCrud Crud => host.Crud;
        readonly string docs;

        public SearchTests()
        {
            // A full URL, unlike host.Docs, because the search calls take absolute paths.
            docs = host.SiteUrl + "/Shared Documents";
            Assert.True(Crud.CreateFile(host.Docs + "/Team Files/a.txt", new byte[] { 1, 2 }));
            Assert.True(Crud.CreateFile(host.Docs + "/Team Files/Sub/report.docx", new byte[] { 1, 2, 3 }));
            Assert.True(Crud.CreateFolder(host.Docs + "/Team Files/Sub/Deep"));
            // Other/o.txt lies outside Team Files, so the folder-scoped searches can be seen to
            // leave it out.
            Assert.True(Crud.CreateFile(host.Docs + "/Other/o.txt", new byte[] { 1 }));
        }

        [Fact]
        public void FilePathsComeBackWholeAcrossPages()
        {
            // GetTempFileName creates an empty file, which is the source for all 501 uploads.
            var local = System.IO.Path.GetTempFileName();
            // 501 files, so the search results are expected to span several pages; the distinct
            // count below checks that no path comes back twice.
            var urls = Enumerable.Range(0, 501).Select(i => host.Docs + "/Many/f" + i + ".txt").ToArray();
            Assert.True(Crud.UploadFileFromFileArray(urls, Enumerable.Repeat(local, urls.Length).ToArray()));

            var paths = Crud.GetFilePathsWithSearch(docs + "/Many");
            Assert.Equal(501, paths.Count);
            Assert.Equal(501, paths.Distinct().Count());
            Assert.Equal(501, Crud.GetFolderFileCountWithSearch(docs + "/Many"));
            // Only files count: Team Files holds a.txt and Sub/report.docx, so the folders Sub and
            // Deep add nothing and Other is excluded.
            Assert.Equal(2, Crud.GetFolderFileCountWithSearch(docs + "/Team Files"));
        }

        [Fact]
        public void PathsWithSizesAndExtraProperties()
        {
            // The lowercase scope still matches Team Files/Sub, and the returned key uses the
            // stored casing; the value is the file size, 3 bytes.
            var pairs = Crud.GetFilePathsWithSearch(docs, docs + "/team files/sub", 0);
            var pair = Assert.Single(pairs);
            Assert.Equal(docs + "/Team Files/Sub/report.docx", pair.Key);
            Assert.Equal(3, pair.Value);

            Crud.CreateListField("Documents", "Client");
            Crud.UpdateFileColumns(host.Docs + "/Team Files/a.txt", new Dictionary<string, string> { { "Client", "Acme" } });
            // The refinement " Client:Acme" narrows the results to a.txt; Third holds the
            // requested properties as name-value pairs in request order, with Author as the
            // signed-in user.
            var triplets = Crud.GetFilePathsWithSearch(docs, docs, 0, " Client:Acme", new List<string> { "Client", "Author" });
            var triplet = Assert.Single(triplets);
            Assert.Equal(docs + "/Team Files/a.txt", triplet.First);
            Assert.Equal(2L, triplet.Second);
            Assert.Equal(new[] { "Client=Acme", "Author=" + Host.User },
                ((List<KeyValuePair<string, object>>)triplet.Third).Select(p => p.Key + "=" + p.Value));
        }

        [Fact]
        public void MostRecentFilesBelowAFolderWithSpaces()
        {
            // a.txt is dated a day ahead, so it ranks before report.docx.
            Assert.True(Crud.UpdateFileModifiedDate(host.Docs + "/Team Files/a.txt", DateTime.UtcNow.AddDays(1)));
            var recent = Crud.GetFilePathsWithSearchMostRecent(docs, docs + "/Team Files", 0, 5);
            Assert.Equal(new[] { docs + "/Team Files/a.txt", docs + "/Team Files/Sub/report.docx" }, recent.Select(r => r.Key));
            // The last argument caps the count, so 1 gives a single entry.
            Assert.Single(Crud.GetFilePathsWithSearchMostRecent(docs, docs + "/Team Files", 0, 1));
            // The text filter "port" keeps only report.docx, whose name contains it.
            var filtered = Crud.GetFilePathsWithSearchMostRecent(docs, docs + "/Team Files", 0, 5, "port");
            Assert.Equal(docs + "/Team Files/Sub/report.docx", Assert.Single(filtered).Key);
            Assert.Equal(3, filtered[0].Value.Size);
        }

        [Fact]
        public void FolderPathsWithSearchAndWithTheListQuery()
        {
            var searched = Crud.GetFolderPathsWithSearch(docs + "/Team Files");
            // Search returns the root Team Files first, then every folder below it in a flat list;
            // the root's SubFolders holds both Sub and Deep, not only its direct child.
            Assert.Equal(new[] { "Team Files", "Sub", "Deep" }, searched.Select(f => f.Name));
            Assert.Equal(new[] { "Sub", "Deep" }, searched[0].SubFolders.Select(f => f.Name));
            var listed = Crud.GetFolderPathsWithListQuery(docs + "/Team Files");
            // The list query leaves out the root and returns only the folders below it.
            Assert.Equal(new[] { "Sub", "Deep" }, listed.Select(f => f.Name));

            // searched[1] and listed[0] are both Sub, so the two approaches must agree on path,
            // children and relative paths.
            foreach (var sub in new[] { searched[1], listed[0] })
            {
                Assert.Equal(docs + "/Team Files/Sub", sub.Path);
                Assert.True(sub.HasSubFolders);
                Assert.Equal(new[] { docs + "/Team Files/Sub/Deep" }, sub.SubFolders.Select(f => f.Path));
                // RelativePath begins at the library segment, without the site path.
                Assert.Equal("/Shared Documents/Team Files/Sub", sub.RelativePath);
                Assert.Equal("/Shared Documents/Team Files", sub.ParentRelativePath);
            }
            Assert.False(listed[1].HasSubFolders);
            // A missing folder gives null.
            Assert.Null(Crud.GetFolderPathsWithListQuery(docs + "/None"));
        }

        [Fact]
        public void FolderWithSearch()
        {
            // Returns a Folder with its server-relative URL and only its direct files, here
            // report.docx.
            var folder = Crud.GetFolderWithSearch(docs + "/Team Files/Sub");
            Assert.Equal(host.Docs + "/Team Files/Sub", folder.ServerRelativeUrl);
            Assert.Equal(new[] { "report.docx" }, folder.Files.Select(f => f.Name));
            Assert.Null(Crud.GetFolderWithSearch(docs + "/Team Files/None"));
        }

        [Fact]
        public void AllItemsKeepIsContainer()
        {
            var items = Crud.GetAllItemsPathsWithSearch(docs + "/Team Files");
            // Files and folders come back in this order, each tagged with IsContainer; Sub's
            // children are sorted because their order is not asserted.
            Assert.Equal(new[] { "Team Files:True", "a.txt:False", "Sub:True", "Deep:True", "report.docx:False" }, items.Select(i => i.Name + ":" + i.IsContainer));
            Assert.Equal(new[] { "Deep", "report.docx" }, items[2].SubFolders.Select(i => i.Name).OrderBy(n => n));
        }

        [Fact]
        public void ClientsSearchRunsOverListItems()
        {
            Crud.CreateList(new ListCreationInformation { Title = "Jobs", TemplateType = (int)ListTemplateType.Tasks });
            Crud.CreateTask("Jobs", "One", DateTime.Today, DateTime.Today);
            Crud.CreateTask("Jobs", "Two", DateTime.Today, DateTime.Today);
            // Both tasks match the content type id that is passed in; the titles are sorted
            // because their order is not asserted.
            Assert.Equal(new[] { "One", "Two" }, Crud.GetClientsWithSearch("0x0108").Select(c => c.Title).OrderBy(t => t));
            Assert.Equal("Files successfully retrieved!", Crud.Message);
            // A SharePointCrud built from the URL alone and never authenticated returns null.
            Assert.Null(new SharePointCrud(host.SiteUrl).GetClientsWithSearch("0x0108"));
        }
    }
}
