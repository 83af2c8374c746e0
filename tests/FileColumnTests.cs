/*
 * Tests reading and updating the list-item columns of one file, which the constructor creates for
 * each test. The Modified helper reads the item's Modified value, so a test can tell whether an
 * update stamps a new time or keeps the old one. Updates are checked by column name and by file
 * id. Several columns are updated at once both in the all-or-nothing form and in the one-by-one
 * form, and the Created and Modified dates are set directly.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace SharePointCrudLibrary.Tests
{
    public class FileColumnTests
    {
        readonly Host host = new Host();
        SharePointCrud Crud => host.Crud;
        readonly string url;

        public FileColumnTests()
        {
            url = host.Docs + "/Cols/report.txt";
            // xUnit builds a new instance for every test, so each test starts from a freshly
            // created one-byte file.
            Assert.True(Crud.CreateFile(url, new byte[] { 1 }));
        }

        DateTime Modified() => (DateTime)Crud.GetFileAllProperties(url).ListItemAllFields["Modified"];

        [Fact]
        public void UpdateAndReadAColumnThroughTheSiteColumn()
        {
            Assert.True(Crud.UpdateFileColumn(url, "Title", "Quarterly"));
            Assert.Equal("Quarterly", Crud.GetFileColumn(url, "Title"));
            // A column update does not leave the file checked out.
            Assert.False(Crud.FileCheckedOut(url));

            var id = Crud.GetFileBasic(url).UniqueId;
            Assert.True(Crud.UpdateFileColumnUseFileId(id, "Title", "By id", "agent"));
            Assert.Equal("By id", Crud.GetFileColumn(url, "Title"));

            // An unknown column fails with Column not found! on both update and read, and a
            // missing file fails with File not found!.
            Assert.False(Crud.UpdateFileColumn(url, "Colour", "red"));
            Host.Failed(Crud, "Column not found!");
            Assert.Null(Crud.GetFileColumn(url, "Colour"));
            Host.Failed(Crud, "Column not found!");
            Assert.False(Crud.UpdateFileColumn(host.Docs + "/none.txt", "Title", "x"));
            Host.Failed(Crud, "File not found!");
        }

        [Fact]
        public void MaintainModifiedDateKeepsModifiedOnlyWhenAsked()
        {
            var before = Modified();
            // The short sleep ensures that a newly stamped time would differ from before.
            Thread.Sleep(20);
            Assert.True(Crud.UpdateFileColumnMaintainModifiedDate(url, "Title", "Kept", maintainModifiedDate: true));
            Assert.Equal("Kept", Crud.GetFileColumn(url, "Title"));
            Assert.Equal(before, Modified());
            Assert.True(Crud.UpdateFileColumnMaintainModifiedDateDontUseInternalName(url, "Title", "Kept too", true));
            Assert.Equal(before, Modified());

            // Without the flag, the update stamps a new Modified time.
            Assert.True(Crud.UpdateFileColumnMaintainModifiedDateDontUseInternalName(url, "Title", "Stamped"));
            Assert.NotEqual(before, Modified());
            Assert.False(Crud.UpdateFileColumnMaintainModifiedDate(url, "Colour", "red", true));
            Host.Failed(Crud, "Column not found!");
        }

        [Fact]
        public void UpdateSeveralColumns()
        {
            Crud.CreateListField("Documents", "Client");
            Assert.True(Crud.UpdateFileColumns(url, new Dictionary<string, string> { { "Title", "T" }, { "Client", "C" } }));
            Assert.Equal("C", Crud.GetFileAllProperties(url).ListItemAllFields["Client"]);
            // One unknown column makes UpdateFileColumns fail, and Title stays T, so no column of
            // the set is written.
            Assert.False(Crud.UpdateFileColumns(url, new Dictionary<string, string> { { "Title", "T2" }, { "Nope", "x" } }));
            Assert.Equal("T", Crud.GetFileColumn(url, "Title"));

            // The one-by-one form skips the unknown column, still returns true and writes the
            // other two.
            Assert.True(Crud.UpdateFileColumnsOneByOne(url, new Dictionary<string, string> { { "Title", "T3" }, { "Nope", "x" }, { "Client", "C3" } }));
            var item = Crud.GetFileAllProperties(url).ListItemAllFields;
            Assert.Equal("T3", item["Title"]);
            Assert.Equal("C3", item["Client"]);
        }

        [Fact]
        public void UpdateCreatedAndModifiedDates()
        {
            var created = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            Assert.True(Crud.UpdateFileCreatedDate(url, created));
            Assert.Equal(created, Crud.GetFileAllProperties(url).ListItemAllFields["Created"]);
            Assert.True(Crud.UpdateFileModifiedDate(url, created.AddDays(1)));
            Assert.Equal(created.AddDays(1), Modified());
            // Setting the item's Modified value also changes the file's TimeLastModified.
            Assert.Equal(created.AddDays(1), Crud.GetFileBasic(url).TimeLastModified);
            Assert.False(Crud.UpdateFileModifiedDate(host.Docs + "/none.txt", created));
            Host.Failed(Crud, "File not found!");
        }
    }
}
