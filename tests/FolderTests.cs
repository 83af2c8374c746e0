/*
 * Exercises the folder operations of SharePointCrud: creating folders with missing parents, lookup
 * and listing, rename, batch creation, merge, delete and recycle, and paged folder queries. xUnit
 * builds a new class instance for each test, so each test gets its own Host with its own site, and
 * paths such as Docs + "/A" never collide between tests. Failures are checked with Host.Failed,
 * which reads the HasErrors flag and Message left by the Crud call just before it.
 */
using System.Linq;
using System.Text;
using Microsoft.SharePoint.Client;
using Xunit;

namespace SharePointCrudLibrary.Tests
{
    public class FolderTests
    {
        /// <summary>
        /// Constructed once per test; its constructor provisions a new site and signs in before any
        /// test body runs.
        /// </summary>
        readonly Host host = new Host();
        SharePointCrud Crud => host.Crud;

        /// <summary>
        /// File contents are UTF-8 so the read-back assertions can decode them with the same
        /// encoding.
        /// </summary>
        byte[] Text(string s) => Encoding.UTF8.GetBytes(s);

        [Fact]
        public void CreateFolderMakesMissingParentsAndGetFolderListsContent()
        {
            // Only the deepest path is requested here; the next line checks that the intermediate
            // parent B was created too.
            Assert.True(Crud.CreateFolder(host.Docs + "/A/B/C"));
            Assert.True(Crud.FolderExists(host.Docs + "/A/B"));
            Assert.True(Crud.CreateFile(host.Docs + "/A/f.txt", Text("f")));

            // The doubled slash before A is expected to be collapsed, because the next assertion
            // compares against Docs + "/A" with a single slash.
            var folder = Crud.GetFolder(host.Docs + "//A");
            Assert.Equal(host.Docs + "/A", folder.ServerRelativeUrl);
            Assert.Equal(host.Docs, folder.ParentFolder.ServerRelativeUrl);
            // Only direct children are listed: f.txt and B, but not C, which sits under B.
            Assert.Equal(new[] { "f.txt" }, folder.Files.Select(f => f.Name));
            Assert.Equal(new[] { "B" }, folder.Folders.Select(f => f.Name));
            Assert.Equal("A", folder.ListItemAllFields["FileLeafRef"]);

            // Lists made from the Tasks template sit under /Lists/<title> of the web's path rather
            // than beside the documents library, so the path is built from the site URL's
            // AbsolutePath instead of from Docs.
            var tasks = new System.Uri(host.SiteUrl).AbsolutePath + "/Lists/Jobs";
            Crud.CreateList(new ListCreationInformation { Title = "Jobs", TemplateType = (int)ListTemplateType.Tasks });
            // Folders inside a non-library list are also expected to be created with missing
            // parents; Crud.Message is the assertion text, so a failure shows the library's own
            // reason.
            Assert.True(Crud.CreateFolder(tasks + "/Quarter 1/January"), Crud.Message);
            Assert.True(Crud.FolderExists(tasks + "/Quarter 1/January"));
        }

        [Fact]
        public void MissingFolderIsReported()
        {
            Assert.False(Crud.FolderExists(host.Docs + "/none"));
            // Reads the error state left by the FolderExists call just above.
            Host.Failed(Crud, "File not found!");
            // A missing folder gives null from GetFolder and false from DeleteFolder; only the
            // delete's message is checked afterwards.
            Assert.Null(Crud.GetFolder(host.Docs + "/none"));
            Assert.False(Crud.DeleteFolder(host.Docs + "/none"));
            Host.Failed(Crud, "File not found!");
        }

        [Fact]
        public void RenameFolderMovesItsContent()
        {
            // Neither Old nor Sub exists yet, so CreateFile has to create both parent folders.
            Assert.True(Crud.CreateFile(host.Docs + "/Old/Sub/x.txt", Text("x")));
            Assert.NotNull(Crud.RenameFolder(host.Docs + "/Old", host.Docs + "/New"));
            Assert.False(Crud.FolderExists(host.Docs + "/Old"));
            // The nested file is read back under the new folder name, which shows that the content
            // moved with the folder.
            Assert.Equal("x", Encoding.UTF8.GetString(Crud.GetFileBytes(host.Docs + "/New/Sub/x.txt")));
        }

        [Fact]
        public void CreateFolderFromFolderArrayCreatesAllOrReportsFalse()
        {
            Assert.True(Crud.CreateFolderFromFolderArray(new[] { host.Docs + "/P/Q", host.Docs + "/R" }));
            Assert.True(Crud.FolderExists(host.Docs + "/P/Q"));
            Assert.True(Crud.FolderExists(host.Docs + "/R"));
            // The second path belongs to a different site; the whole batch reports false even
            // though S comes first, and S's state is not asserted.
            Assert.False(Crud.CreateFolderFromFolderArray(new[] { host.Docs + "/S", "/sites/elsewhere/X" }));
        }

        [Fact]
        public void MergeFoldersMovesFilesAndSubfoldersAndDeletesTheEmptiedSource()
        {
            Assert.True(Crud.CreateFile(host.Docs + "/Src/a.txt", Text("new a")));
            Assert.True(Crud.CreateFile(host.Docs + "/Src/Deep/Deeper/d.txt", Text("d")));
            // Dst/a.txt exists before the merge, so the first merge meets a name clash.
            Assert.True(Crud.CreateFile(host.Docs + "/Dst/a.txt", Text("old a")));

            // Without overwriteFiles the clashing file is skipped: Dst keeps "old a" and Src keeps
            // a.txt, while Deep, which has no clash, moves out of Src entirely.
            Assert.True(Crud.MergeFolders(host.Docs + "/Src", host.Docs + "/Dst"));
            Assert.Equal("old a", Encoding.UTF8.GetString(Crud.GetFileBytes(host.Docs + "/Dst/a.txt")));
            Assert.Equal("d", Encoding.UTF8.GetString(Crud.GetFileBytes(host.Docs + "/Dst/Deep/Deeper/d.txt")));
            Assert.True(Crud.FileExists(host.Docs + "/Src/a.txt"));
            Assert.False(Crud.FolderExists(host.Docs + "/Src/Deep"));

            // With overwriteFiles the remaining a.txt replaces the target's copy; Src is then
            // empty and is expected to be deleted.
            Assert.True(Crud.MergeFolders(host.Docs + "/Src", host.Docs + "/Dst", overwriteFiles: true));
            Assert.Equal("new a", Encoding.UTF8.GetString(Crud.GetFileBytes(host.Docs + "/Dst/a.txt")));
            Assert.False(Crud.FolderExists(host.Docs + "/Src"));
        }

        [Fact]
        public void DeleteAndRecycleFolder()
        {
            Assert.True(Crud.CreateFolder(host.Docs + "/Del/Sub"));
            Assert.True(Crud.CreateFolder(host.Docs + "/Rec"));
            // Del still contains Sub, and the later check expects the subfolder to be gone along
            // with it.
            Assert.True(Crud.DeleteFolder(host.Docs + "/Del"));
            Assert.True(Crud.RecycleFolder(host.Docs + "/Rec"));
            Assert.False(Crud.FolderExists(host.Docs + "/Del/Sub"));
            Assert.False(Crud.FolderExists(host.Docs + "/Rec"));
        }

        [Fact]
        public void GetFoldersPagedReturnsFolderItemsAtEveryDepth()
        {
            Assert.True(Crud.CreateFolder(host.Docs + "/One/Two"));
            Assert.True(Crud.CreateFile(host.Docs + "/One/file.txt", Text("f")));
            // Takes the library title, not a URL. Only folders come back, at any depth, so
            // file.txt is absent; the order is not asserted, so the paths are sorted before
            // comparing.
            var folders = Crud.GetFoldersPaged("Documents");
            Assert.Equal(new[] { host.Docs + "/One", host.Docs + "/One/Two" }, folders.Select(f => (string)f["FileRef"]).OrderBy(p => p));
            // An unknown library title gives null and the same "File not found!" message as the
            // folder calls.
            Assert.Null(Crud.GetFoldersPaged("No Such Library"));
            Host.Failed(Crud, "File not found!");
        }
    }
}
