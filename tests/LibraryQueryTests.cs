/*
 * Covers library-wide item queries: paged file listings, a filtered listing that leaves out files
 * with a VCFileName value, fast recursive or single-folder listing, most-recent-first path maps,
 * and uploads that keep the local file's write time. Before each test the constructor seeds three
 * three-byte files at /a.txt, /B/b.txt and /B/C/c.txt, and CreateFile makes the B and C folders
 * along the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SharePointCrudLibrary.Tests
{
    public class LibraryQueryTests
    {
        readonly Host host = new Host();
        SharePointCrud Crud => host.Crud;

        public LibraryQueryTests()
        {
            foreach (var name in new[] { "/B/b.txt", "/a.txt", "/B/C/c.txt" })
                Assert.True(Crud.CreateFile(host.Docs + name, new byte[] { 1, 2, 3 }));
        }

        /// <summary>
        /// FileRef is each item's server-relative path, so the assertions compare paths instead of
        /// item objects.
        /// </summary>
        static string[] Refs(IEnumerable<Microsoft.SharePoint.Client.ListItem> items) => items.Select(i => (string)i["FileRef"]).ToArray();

        [Fact]
        public void PagedFileListings()
        {
            var all = new[] { host.Docs + "/a.txt", host.Docs + "/B/b.txt", host.Docs + "/B/C/c.txt" };
            Assert.Equal(all, Refs(Crud.GetFilesPaged("Documents", "agent")).OrderBy(r => r.Length));
            Assert.Equal(all.Skip(1), Refs(Crud.GetFilesPagedFromFolderPath("Documents", host.Docs + "/B", "agent")).OrderBy(r => r.Length));

            // Before the VCFileName column exists, the filtered query yields null rather than an
            // empty list.
            Assert.Null(Crud.GetFilesPagedAndFiltered("Documents", "agent", ""));
            Crud.CreateListField("Documents", "VCFileName");
            Assert.True(Crud.UpdateFileColumns(host.Docs + "/a.txt", new Dictionary<string, string> { { "VCFileName", "v.txt" } }));
            // Once a.txt has a VCFileName value it drops out of the filtered result, leaving b.txt
            // and c.txt.
            Assert.Equal(new[] { host.Docs + "/B/b.txt", host.Docs + "/B/C/c.txt" }, Refs(Crud.GetFilesPagedAndFiltered("Documents", "agent", "")).OrderBy(r => r.Length));
            Assert.Null(Crud.GetFilesPaged("Nothing", "agent"));
        }

        [Fact]
        public void GetListFilesFastIsRecursiveOrOnlyTheFolder()
        {
            Assert.True(Crud.CreateFile(host.Docs + "/B/a.txt", new byte[] { 1 }));
            // Recursive mode reaches c.txt inside B/C and returns only files, not the C folder;
            // the non-recursive call stops at B's own files.
            Assert.Equal(new[] { "a.txt", "b.txt", "c.txt" }, Crud.GetListFilesFast(host.Docs, host.Docs + "/B", true).Select(i => (string)i["FileLeafRef"]));
            Assert.Equal(new[] { "a.txt", "b.txt" }, Crud.GetListFilesFast(host.Docs, host.Docs + "/B", false).Select(i => (string)i["FileLeafRef"]));
            // A missing folder gives null.
            Assert.Null(Crud.GetListFilesFast(host.Docs, host.Docs + "/None", false));
        }

        [Fact]
        public void GetFilePathsMostRecentKeysBySiteUrlAndFileRef()
        {
            // c.txt is dated a day ahead so it sorts first; after the 50 new files, B holds 52
            // files in all, and b.txt is dated a day back.
            Assert.True(Crud.UpdateFileModifiedDate(host.Docs + "/B/C/c.txt", DateTime.UtcNow.AddDays(1)));
            for (var i = 0; i < 50; i++) Assert.True(Crud.CreateFile(host.Docs + "/B/x" + i + ".txt", new byte[] { 1 }));
            Assert.True(Crud.UpdateFileModifiedDate(host.Docs + "/B/b.txt", DateTime.UtcNow.AddDays(-1)));

            // Keys join the given prefix with each FileRef; Value carries file details such as
            // Size.
            var recent = Crud.GetFilePathsMostRecent("https://contoso.sharepoint.com", host.Docs + "/B", "Documents", "");
            // Of the 52 files only 50 come back, so the two oldest drop out, and the back-dated
            // b.txt is one of them.
            Assert.Equal(50, recent.Count);
            Assert.Equal("https://contoso.sharepoint.com" + host.Docs + "/B/C/c.txt", recent[0].Key);
            Assert.Equal(3, recent[0].Value.Size);
            Assert.DoesNotContain(recent, r => r.Key.EndsWith("/b.txt"));
            // A missing folder is reported by a thrown Exception here, unlike the null returns of
            // the other queries.
            Assert.Throws<Exception>(() => Crud.GetFilePathsMostRecent("x", host.Docs + "/None", "Documents", ""));
        }

        [Fact]
        public void UploadFileRetainDatesKeepsTheLocalWriteTime()
        {
            var path = Path.GetTempFileName();
            System.IO.File.WriteAllText(path, "one");
            var written = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            // A fixed UTC write time lets the uploaded file's TimeLastModified be compared
            // exactly.
            System.IO.File.SetLastWriteTimeUtc(path, written);
            var url = host.Docs + "/Retain/r.txt";
            Assert.True(Crud.UploadFileRetainDates(url, path, "", ""));
            Assert.Equal(written, Crud.GetFileBasic(url).TimeLastModified);
            // The upload is expected to leave the file checked in.
            Assert.False(Crud.FileCheckedOut(url));

            // With OverwriteFileIfNewer set, a write time 700 ms later is refused, while one a
            // full second later is accepted below.
            Crud.OverwriteFileIfNewer = true;
            System.IO.File.SetLastWriteTimeUtc(path, written.AddMilliseconds(700));
            Assert.False(Crud.UploadFileRetainDates(url, path, "", ""));
            Host.Failed(Crud, "File being uploaded is not newer!");

            System.IO.File.WriteAllText(path, "two");
            System.IO.File.SetLastWriteTimeUtc(path, written.AddSeconds(1));
            Assert.True(Crud.UploadFileRetainDates(url, path, "", ""));
            Assert.Equal(written.AddSeconds(1), Crud.GetFileBasic(url).TimeLastModified);
            Assert.Equal("two", System.Text.Encoding.UTF8.GetString(Crud.GetFileBytes(url)));
            Assert.False(Crud.FileCheckedOut(url));
            // After two uploads only a single version, 0.1, is expected.
            Assert.Equal("0.1", Crud.GetFileVersions(url).Single().VersionLabel);
        }
    }
}
