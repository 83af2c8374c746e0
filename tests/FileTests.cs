/*
 * Tests the file operations of SharePointCrud against a document library. These cover uploads from
 * bytes and local paths, the forms that return an id or a File, every kind of read, copy, move,
 * delete and recycle, moves between two sites, check-out and check-in, publishing, approval and
 * versions. Helpers convert strings to UTF-8 bytes and back, write temporary local files with a
 * chosen last-write time for the newer-only rule, and assert that a file is checked in. An
 * on-premises instance repeats the uploads and a version delete.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SharePoint.Client;
using Xunit;

namespace SharePointCrudLibrary.Tests
{
    public class FileTests
    {
        readonly Host host = new Host();
        SharePointCrud Crud => host.Crud;

        static byte[] Bytes(string s) => Encoding.UTF8.GetBytes(s);
        string Read(string url) => Encoding.UTF8.GetString(Crud.GetFileBytes(url));

        /// <summary>
        /// Writes a uniquely named temp file and sets its last-write time, which the newer-only
        /// upload rule compares with the server copy.
        /// </summary>
        string LocalFile(string content, DateTime writtenUtc)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            System.IO.File.WriteAllText(path, content);
            System.IO.File.SetLastWriteTimeUtc(path, writtenUtc);
            return path;
        }

        /// <summary>
        /// FileCheckedOut on a checked-in file returns false and also records an error, so both are
        /// asserted.
        /// </summary>
        void AssertCheckedIn(string url)
        {
            Assert.False(Crud.FileCheckedOut(url));
            Host.Failed(Crud, "File is not checked out!");
        }

        [Fact]
        public void UploadFromBytesCreatesThenUpdatesAndLeavesACheckIn()
        {
            // The folders New and Deeper do not exist yet, so the first upload creates them, and a
            // second upload to the same URL replaces the content.
            var url = host.Docs + "/New/Deeper/a.txt";
            Assert.True(Crud.UploadFile(url, Bytes("one")));
            Assert.Equal("one", Read(url));
            AssertCheckedIn(url);

            Assert.True(Crud.UploadFile(url, Bytes("two")));
            Assert.Equal("two", Read(url));
            AssertCheckedIn(url);

            // A doubled slash in the URL still creates b.txt where the single-slash URL then finds
            // it.
            Assert.True(Crud.CreateFile(host.Docs + "//b.txt", Bytes("b")));
            Assert.True(Crud.UpdateFile(host.Docs + "/b.txt", Bytes("b2")));
            Assert.Equal("b2", Read(host.Docs + "/b.txt"));
        }

        [Fact]
        public void ReturnIdAndReturnFileForms()
        {
            var id = Crud.UploadFileReturnId(host.Docs + "/Ids/a.txt", Bytes("a"));
            Assert.NotEqual(Guid.Empty, id);
            // Uploading again to an existing URL updates the file in place, so its UniqueId stays
            // the same.
            Assert.Equal(id, Crud.UploadFileReturnId(host.Docs + "/Ids/a.txt", Bytes("a2")));
            Assert.Equal(id, Crud.GetFileById(id).UniqueId);

            var file = Crud.UploadFileReturnFile(host.Docs + "/Ids/b.txt", Bytes("b"));
            Assert.Equal("b.txt", file.Name);
            var updated = Crud.UploadFileReturnFile(host.Docs + "/Ids/b.txt", Bytes("b2"));
            Assert.Equal(file.UniqueId, updated.UniqueId);
            Assert.Equal("b2", Read(host.Docs + "/Ids/b.txt"));
            AssertCheckedIn(host.Docs + "/Ids/b.txt");
        }

        [Fact]
        public void UploadFromLocalPathAndTheNewerOnlyRule()
        {
            var url = host.Docs + "/Local/a.txt";
            Assert.True(Crud.UploadFile(url, LocalFile("first", DateTime.UtcNow.AddDays(-2))));
            Assert.Equal("first", Read(url));
            AssertCheckedIn(url);

            // With OverwriteFileIfNewer set, a local file written a day ago is older than the copy
            // uploaded just now, so it is refused and the content stays first. A file stamped five
            // minutes ahead is accepted.
            Crud.OverwriteFileIfNewer = true;
            Assert.False(Crud.UploadFile(url, LocalFile("older", DateTime.UtcNow.AddDays(-1))));
            Host.Failed(Crud, "File being uploaded is not newer!");
            Assert.Equal("first", Read(url));

            Assert.True(Crud.UploadFile(url, LocalFile("newer", DateTime.UtcNow.AddMinutes(5))));
            Assert.Equal("newer", Read(url));
            AssertCheckedIn(url);

            // Once the flag is cleared, UpdateFile replaces the content even from a file nine days
            // old.
            Crud.OverwriteFileIfNewer = false;
            Assert.True(Crud.UpdateFile(url, LocalFile("any", DateTime.UtcNow.AddDays(-9))));
            Assert.Equal("any", Read(url));
        }

        [Fact]
        public void UploadFileFromFileArrayCreatesAndReplaces()
        {
            var urls = new[] { host.Docs + "/Arr/a.txt", host.Docs + "/Arr/Sub/b.txt" };
            // Local paths and target URLs are paired by position, and the missing Sub folder is
            // created.
            Assert.True(Crud.UploadFileFromFileArray(urls, new[] { LocalFile("a", DateTime.UtcNow), LocalFile("b", DateTime.UtcNow) }));
            Assert.Equal("b", Read(urls[1]));
            AssertCheckedIn(urls[1]);

            Assert.True(Crud.UploadFileFromFileArray(urls.Take(1).ToArray(), new[] { LocalFile("a2", DateTime.UtcNow.AddMinutes(1)) }));
            Assert.Equal("a2", Read(urls[0]));
            AssertCheckedIn(urls[0]);
        }

        [Fact]
        public void OnPremUploadsGoThroughSaveBinaryDirect()
        {
            // A separate instance signed in with useOnPrem runs the same upload and update calls,
            // and each must still succeed and leave the file checked in.
            var onPrem = new SharePointCrud(host.SiteUrl, Host.User, Host.Password, useOnPrem: true);
            Assert.True(onPrem.Authenticate());
            var url = host.Docs + "/OnPrem/a.txt";
            Assert.True(onPrem.UploadFile(url, Bytes("one")));
            Assert.True(onPrem.UploadFile(url, Bytes("two")));
            Assert.Equal(url, onPrem.UploadFileReturnFile(url, Bytes("three")).ServerRelativeUrl);
            Assert.NotEqual(Guid.Empty, onPrem.UploadFileReturnId(host.Docs + "/OnPrem/b.txt", Bytes("b")));
            Assert.True(onPrem.UploadFile(host.Docs + "/OnPrem/c.txt", LocalFile("c", DateTime.UtcNow)));
            Assert.True(onPrem.UpdateFile(host.Docs + "/OnPrem/c.txt", LocalFile("c2", DateTime.UtcNow.AddMinutes(1))));

            Assert.Equal("three", new StreamReader(onPrem.GetFileStream(url)).ReadToEnd());
            Assert.Equal("c2", Read(host.Docs + "/OnPrem/c.txt"));
            AssertCheckedIn(url);
        }

        [Fact]
        public void ReadFileInEveryForm()
        {
            var url = host.Docs + "/Read/a.txt";
            var id = Crud.CreateFileReturnId(url, Bytes("content"));

            Assert.Equal("content", new StreamReader(Crud.GetFileStream(url)).ReadToEnd());
            Assert.True(Crud.FileExists(url));
            var file = Crud.GetFile(url);
            // GetFile returns the author and the list-item fields together with the file.
            Assert.Equal(Host.User, file.Author.LoginName);
            Assert.Equal("a.txt", file.ListItemAllFields["FileLeafRef"]);
            Assert.Equal(id, Crud.GetFileBasic(url).UniqueId);
            Assert.Equal(url, Crud.GetFileById(id).ServerRelativeUrl);
            Assert.Equal(2, Crud.GetFileAllProperties(url).ListItemAllFields.Id); // item 1 is the folder
        }

        [Fact]
        public void MissingFileIsReportedByEveryRead()
        {
            var url = host.Docs + "/missing.txt";
            // Each read returns null or false for a missing file, and the id lookup with a fresh
            // random Guid fails in the same way.
            Assert.Null(Crud.GetFileBytes(url));
            Host.Failed(Crud, "File not found!");
            Assert.Null(Crud.GetFileStream(url));
            Assert.False(Crud.FileExists(url));
            Assert.Null(Crud.GetFile(url));
            Assert.Null(Crud.GetFileBasic(url));
            Assert.Null(Crud.GetFileById(Guid.NewGuid()));
            Host.Failed(Crud, "File not found!");
            Assert.Null(Crud.GetFileAllProperties(url));
        }

        [Fact]
        public void CopyMoveDeleteAndRecycle()
        {
            var a = host.Docs + "/Copy/a.txt";
            Assert.True(Crud.CreateFile(a, Bytes("a")));
            Assert.True(Crud.CreateFile(host.Docs + "/Copy/b.txt", Bytes("b")));

            // Without overwriteIfExist, copying onto an existing file fails with File exists!, and
            // MoveFile keeps the same rule unless MoveOperations.Overwrite is passed.
            Assert.False(Crud.CopyFile(a, host.Docs + "/Copy/b.txt"));
            Host.Failed(Crud, "File exists!");
            Assert.True(Crud.CopyFile(a, host.Docs + "/Copy/b.txt", overwriteIfExist: true));
            Assert.Equal("a", Read(host.Docs + "/Copy/b.txt"));

            Assert.False(Crud.MoveFile(a, host.Docs + "/Copy/b.txt"));
            Host.Failed(Crud, "File exists!");
            // A move by URL creates the missing Moved/Sub folders.
            Assert.True(Crud.MoveFile(a, host.Docs + "/Moved/Sub/a.txt"));
            Assert.False(Crud.FileExists(a));
            Assert.True(Crud.MoveFile(host.Docs + "/Moved/Sub/a.txt", host.Docs + "/Copy/b.txt", MoveOperations.Overwrite));

            var id = Crud.GetFileBasic(host.Docs + "/Copy/b.txt").UniqueId;
            // MoveFileByIdReturnFile does not create the missing ById folder, so it returns null
            // until that folder exists.
            var moved = Crud.MoveFileByIdReturnFile(id, host.Docs + "/ById/c.txt");
            Assert.Null(moved);
            Assert.True(Crud.CreateFolder(host.Docs + "/ById"));
            moved = Crud.MoveFileByIdReturnFile(id, host.Docs + "/ById/c.txt");
            Assert.Equal("c.txt", moved.Name);

            Assert.True(Crud.DeleteFile(host.Docs + "/ById/c.txt"));
            Assert.False(Crud.FileExists(host.Docs + "/ById/c.txt"));
            Assert.True(Crud.CreateFile(host.Docs + "/r.txt", Bytes("r")));
            // Once recycled, the file can no longer be deleted, and DeleteFile reports File not
            // found!.
            Assert.True(Crud.RecycleFile(host.Docs + "/r.txt"));
            Assert.False(Crud.FileExists(host.Docs + "/r.txt"));
            Assert.False(Crud.DeleteFile(host.Docs + "/r.txt"));
            Host.Failed(Crud, "File not found!");
        }

        [Fact]
        public void MoveFileBetweenCentersMovesToTheDestinationSite()
        {
            var center = new Host();
            var url = host.Docs + "/m.txt";
            Assert.True(Crud.CreateFile(url, Bytes("m")));
            // The second Host gives a separate site, and the file leaves the source and arrives at
            // the destination with the same bytes.
            Assert.True(Crud.MoveFileBetweenCenters(center.Crud, url, center.Docs + "/In/m.txt"));
            Assert.False(Crud.FileExists(url));
            Assert.Equal("m", Encoding.UTF8.GetString(center.Crud.GetFileBytes(center.Docs + "/In/m.txt")));
        }

        [Fact]
        public void CheckOutCheckInAndUndo()
        {
            var url = host.Docs + "/co.txt";
            Assert.True(Crud.CreateFile(url, Bytes("v1")));
            // Check-in and undo both fail on a file that is not checked out.
            Assert.False(Crud.CheckInFile(url));
            Assert.False(Crud.UndoCheckOutFile(url));
            Host.Failed(Crud, "File is not checked out!");

            Assert.True(Crud.CheckOutFile(url));
            Assert.True(Crud.FileCheckedOut(url));
            Assert.True(Crud.UndoCheckOutFile(url));
            AssertCheckedIn(url);

            Assert.True(Crud.CheckOutFile(url));
            // While the first user holds the check-out, a second user can neither check the file
            // out, update it nor delete it. After a major check-in, that user's update goes
            // through.
            var bob = host.SignIn(Host.OtherUser, Host.OtherPassword);
            Assert.False(bob.CheckOutFile(url));
            Assert.False(bob.UpdateFile(url, Bytes("bob")));
            Assert.False(bob.DeleteFile(url));
            Host.Failed(bob, "File is checked out!");
            Assert.True(Crud.CheckInFile(url, "done", CheckinType.MajorCheckIn));
            Assert.True(bob.UpdateFile(url, Bytes("bob")));
            Assert.Equal("bob", Read(url));
        }

        [Fact]
        public void PublishUnpublishApproveAndVersions()
        {
            var url = host.Docs + "/pub.txt";
            Assert.True(Crud.CreateFile(url, Bytes("v1")));
            Assert.True(Crud.UpdateFile(url, Bytes("v2")));
            // After a create and one update, the history lists only 1.0.
            Assert.Equal(new[] { "1.0" }, Crud.GetFileVersions(url).Select(v => v.VersionLabel));

            // After a publish and an unpublish the history holds three labels, and unpublishing a
            // second time fails with File is not published!.
            Assert.True(Crud.PublishFile(url));
            Assert.True(Crud.UnPublishFile(url));
            Assert.False(Crud.UnPublishFile(url));
            Host.Failed(Crud, "File is not published!");
            Assert.Equal(new[] { "1.0", "1.1", "2.0" }, Crud.GetFileVersions(url).Select(v => v.VersionLabel));

            // Approval fails until content approval is switched on for the Documents library.
            Assert.False(Crud.ApproveFile(url));
            Host.Failed(Crud, "File Approval is not set!");
            SharePointStandIn.Tenant.SetContentApproval(host.SiteUrl, "Documents", true);
            Assert.True(Crud.ApproveFile(url));

            var version = Crud.GetFileVersions(url).First(v => v.VersionLabel == "1.1");
            // Deleting version 1.1 by its ID removes it from the history, and deleting the same ID
            // again fails with File not found!.
            Assert.True(Crud.DeleteFileVersion(url, version.ID));
            Assert.Equal(new[] { "1.0", "2.0" }, Crud.GetFileVersions(url).Select(v => v.VersionLabel));
            Assert.False(Crud.DeleteFileVersion(url, version.ID));
            Host.Failed(Crud, "File not found!");

            var onPrem = new SharePointCrud(host.SiteUrl, Host.User, Host.Password, useOnPrem: true);
            Assert.True(onPrem.Authenticate());
            Assert.True(onPrem.UpdateFile(url, Bytes("v3")));
            // After the on-premises update adds 2.1, deleting version ID 512 leaves only 2.0 and
            // 2.1 in the history.
            Assert.True(onPrem.DeleteFileVersion(url, 512));
            Assert.Equal(new[] { "2.0", "2.1" }, Crud.GetFileVersions(url).Select(v => v.VersionLabel));
        }
    }
}
