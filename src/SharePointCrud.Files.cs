/*
 * Wraps SharePoint client-object-model file work (upload, update, read, copy, move, delete,
 * recycle, check-out and check-in) in methods that return null or false on failure. Every public
 * method first tests IsAuthenticated, then uses the shared Context inside a using block. It queues
 * requests on the web and sends them with ExecuteQuery or the retry helper. Uploads split on
 * UseOnPrem: SaveBinaryDirect for on-premises, or a FileCreationInformation added to the parent
 * folder's Files otherwise. Before an upload, EnsureFolderTreeExists runs for the parent folder.
 * Most write methods then replace Context through GetSharePointContext, some only when Password is
 * set.
 */
using System;
using System.IO;
using Microsoft.SharePoint.Client;
using File = Microsoft.SharePoint.Client.File;

namespace SharePointCrudLibrary
{
    public partial class SharePointCrud
    {
        /// <summary>
        /// Uploads an in-memory byte array to a server-relative URL, replacing any file already
        /// there, and returns the loaded File object. Returns null after logging if anything in the
        /// upload, load or folder creation throws.
        /// </summary>
        public File CreateFileReturnFile(string fileUrl, byte[] bytes)
        {
            // When IsAuthenticated is false, the whole try block is skipped and control falls
            // through to NotAuthenticatedException below.
            if (IsAuthenticated)
                try
                {
                    // ctx is the instance Context held on entry, and the using block disposes it
                    // on exit even though Context itself may be reassigned inside the block.
                    using (var ctx = Context)
                    {
                        // RequestTimeout is in milliseconds, so 3600000 gives each request on this
                        // context one hour, which allows large uploads to finish.
                        ctx.RequestTimeout = 3600000;

                        var web = ctx.Web;
                        // The parent folder is everything before the last slash. For example,
                        // "/sites/a/Docs/report.pdf" gives index 13 and folder "/sites/a/Docs". A
                        // URL with no slash gives index -1 and an empty folder path.
                        int index = fileUrl.LastIndexOf("/", StringComparison.Ordinal);
                        string folderServerRelativeUrl = index >= 0
                            ? fileUrl.Remove(index)
                            : string.Empty;

                        //Create folder if it does not exist
                        EnsureFolderTreeExists(folderServerRelativeUrl);

                        //Create the updated file
                        var folderResourcePath = ResourcePath.FromDecodedUrl(folderServerRelativeUrl);
                        // Only a reference is built here; the folder is not fetched until a query
                        // runs, and only the online branch uses it.
                        var folder = web.GetFolderByServerRelativePath(folderResourcePath);
                        // new MemoryStream throws ArgumentNullException for null bytes, which the
                        // outer catch turns into a null return.
                        var contentStream = new MemoryStream(bytes);
                        File finalFile;

                        // On-premises, SaveBinaryDirect writes the content straight to the URL
                        // with overwrite set, outside the batched query, so the file object has to
                        // be looked up afterwards by the same URL.
                        if (UseOnPrem)
                        {
                            //On-prem upload
                            File.SaveBinaryDirect(ctx, fileUrl, contentStream, true);

                            var finalFileResourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                            // A fresh reference by path is needed because SaveBinaryDirect returns
                            // nothing that can be loaded.
                            finalFile = web.GetFileByServerRelativePath(finalFileResourcePath);

                            //Check in if needed
                            TryCheckIn(ctx, finalFile, "Initial upload.", CheckinType.MinorCheckIn);
                            // This query loads the file so its properties are readable on the
                            // returned object.
                            ctx.Load(finalFile);
                            ctx.ExecuteQuery();
                        }
                        else
                        {
                            //O365 upload
                            string newFileName = fileUrl.Substring(fileUrl.LastIndexOf("/", StringComparison.Ordinal) + 1);
                            // Url here is only the file name taken after the last slash, so it is
                            // resolved relative to the folder. For "/sites/a/Docs/report.pdf" it
                            // is "report.pdf".
                            var fileCreationInformation = new FileCreationInformation
                            {
                                Url = newFileName,
                                ContentStream = contentStream,
                                Overwrite = true
                            };

                            // Files.Add only queues the upload; the following ExecuteQuery sends
                            // the stream and loads the resulting file in one round trip.
                            finalFile = folder.Files.Add(fileCreationInformation);
                            ctx.Load(finalFile);
                            ctx.ExecuteQuery();
                        }

                        // Both branches end with an attempted major check-in, so an on-premises
                        // file that already got a minor check-in from TryCheckIn is tried again
                        // here. Any error from this attempt is swallowed and the upload still
                        // counts as success.
                        try
                        {
                            //Check file back in
                            finalFile.CheckIn("Initial upload.", CheckinType.MajorCheckIn);
                            ctx.ExecuteQuery();
                        }
                        catch
                        {
                            //Do nothing - it most likely wasn't checked out
                        }

                        //Refresh the context if the user was authenticated by username and password
                        if (Password != null)
                            Context = GetSharePointContext();

                        // Logging and returning happen after the optional Context refresh, so the
                        // returned File belongs to ctx, which is disposed when the using block
                        // ends.
                        LogMessage("New file successfully created!");
                        return finalFile;
                    }
                }
                catch (Exception e)
                {
                    // Any failure in this method is logged and signalled to the caller only by the
                    // null return.
                    LogErrorMessage(e);
                    return null;
                }
            // Reached only when IsAuthenticated is false. If NotAuthenticatedException returns
            // normally, the caller gets null.
            NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Replaces a server file with the content of a local file, optionally only when the local
        /// copy is newer. Returns true on upload, false when skipped or on error.
        /// </summary>
        public bool UpdateFile(string fileUrl, string filePath)
        {
            // An unauthenticated instance skips all work, including opening the local file.
            if (IsAuthenticated)
                try
                {
                    // The local FileStream is opened before any server call, so a missing or
                    // locked local file fails early and returns false via the generic catch.
                    // FileShare.ReadWrite lets the read proceed while other processes hold the
                    // file open for writing.
                    using (var ctx = Context)
                    using (var fstream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        var web = ctx.Web;
                        // The folder path is derived the same way as in CreateFileReturnFile:
                        // everything before the last slash, or an empty string when there is none.
                        int index = fileUrl.LastIndexOf("/", StringComparison.Ordinal);
                        string folderServerRelativeUrl = index >= 0
                            ? fileUrl.Remove(index)
                            : string.Empty;

                        //Create folder if it does not exist
                        EnsureFolderTreeExists(folderServerRelativeUrl);

                        var folderResourcePath = ResourcePath.FromDecodedUrl(folderServerRelativeUrl);
                        // The folder reference is only used by the online branch as the target of
                        // Files.Add.
                        var folder = web.GetFolderByServerRelativePath(folderResourcePath);

                        var fileResourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                        // The existing server file is looked up before any upload because its
                        // modification time drives the overwrite decision.
                        var currFile = web.GetFileByServerRelativePath(fileResourcePath);
                        // Only TimeLastModified is requested, which keeps this round trip small.
                        ctx.Load(currFile, f => f.TimeLastModified);
                        // The arguments 5 and 30000 are passed to the retry helper. If it gives up
                        // with MaximumRetryAttemptedException, the matching catch below also
                        // clears IsAuthenticated.
                        ctx.ExecuteQueryWithIncrementalRetry(5, 30000);

                        //Also check if file is newer
                        var fileLastModified = System.IO.File.GetLastWriteTimeUtc(filePath);
                        // fileLastModified is the local UTC write time and
                        // fileToReplaceLastModified is the server's TimeLastModified; the two are
                        // compared directly as DateTime values.
                        var fileToReplaceLastModified = currFile.TimeLastModified;
                        // For example, a local write time of 10:05 against a server time of 10:00
                        // makes isFileNewer true, while equal times make it false.
                        var isFileNewer = fileLastModified > fileToReplaceLastModified;

                        // With OverwriteFileIfNewer false the upload always proceeds. With it
                        // true, the upload proceeds only when the local file is strictly newer, so
                        // equal timestamps are skipped.
                        var isAllowedToOverwrite = (OverwriteFileIfNewer && isFileNewer) || (!OverwriteFileIfNewer);

                        // The file bytes are read only after the decision, so a skipped update
                        // never reads the local content.
                        if (isAllowedToOverwrite)
                        {
                            //Read in file bytes
                            var bytes = StreamToBytes(fstream);
                            // The whole file is buffered in memory before upload, so memory use
                            // grows with file size.
                            var updatedContentStream = new MemoryStream(bytes);

                            // On-premises, the sequence is check out, overwrite through
                            // SaveBinaryDirect, look up the file again by the same path, then
                            // check in through TryCheckIn.
                            if (UseOnPrem)
                            {
                                //On-prem upload
                                //Check out the file
                                TryCheckOut(ctx, currFile);

                                //Recreate the file
                                File.SaveBinaryDirect(ctx, fileUrl, updatedContentStream, true);

                                //Refetch reference to new file
                                currFile = web.GetFileByServerRelativePath(fileResourcePath);

                                //Check in
                                TryCheckIn(ctx, currFile, "Updated.", CheckinType.MinorCheckIn);
                            }
                            else
                            {
                                //O365 upload
                                //Check out the file
                                currFile.CheckOut();

                                //Replace existing file
                                var fileCreationInformation = new FileCreationInformation
                                {
                                    Url = fileUrl,
                                    ContentStream = updatedContentStream,
                                    Overwrite = true
                                };

                                //Add the file and check it back in
                                currFile = folder.Files.Add(fileCreationInformation);
                                // Online, CheckOut, Files.Add with overwrite and CheckIn are only
                                // queued, and the single retry-wrapped query at the next step
                                // sends all three in order. Url here is the full fileUrl, not just
                                // the file name.
                                currFile.CheckIn("Updated.", CheckinType.MinorCheckIn);
                                // If this batch fails part-way, the file may stay checked out on
                                // the server, since no undo is issued here.
                                ctx.ExecuteQueryWithIncrementalRetry(5, 30000);
                            }

                            //Refresh the context if the user was authenticated by username and password
                            if (Password != null)
                                Context = GetSharePointContext();

                            // Success is reported only on the overwrite path; the skip path
                            // reports through FileNotNewerException instead.
                            LogMessage("File successfully updated!");
                            return true;
                        }
                        else
                        {
                            // Reached when OverwriteFileIfNewer is true and the local file is not
                            // newer. The server file is left untouched.
                            FileNotNewerException();
                            return false;
                        }
                    }
                }
                catch (MaximumRetryAttemptedException e)
                {
                    // Clearing IsAuthenticated after exhausted retries makes every later call on
                    // this instance take the not-authenticated path until something sets it again.
                    IsAuthenticated = false;
                    LogErrorMessage(e);
                    return false;
                }
                catch (Exception e)
                {
                    // Any other failure, such as a missing local file or a server error, is logged
                    // and reported as false.
                    LogErrorMessage(e);
                    return false;
                }
            // If NotAuthenticatedException returns normally, the caller gets false.
            NotAuthenticatedException();
            return false;
        }

        /// <summary>
        /// Uploads a local file to a server URL, creating missing parent folders and overwriting an
        /// existing file. Returns true on success.
        /// </summary>
        public bool CreateFile(string fileUrl, string filePath)
        {
            if (IsAuthenticated)
                try
                {
                    // The local file is opened before any server work, with the same sharing mode
                    // as UpdateFile, so an unreadable path fails before folders are created.
                    using (var ctx = Context)
                    using (var fstream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        var web = ctx.Web;
                        // The parent folder is derived from the last slash; for example,
                        // "/sites/a/Docs/a.txt" gives "/sites/a/Docs".
                        int index = fileUrl.LastIndexOf("/", StringComparison.Ordinal);
                        string folderServerRelativeUrl = index >= 0
                            ? fileUrl.Remove(index)
                            : string.Empty;

                        //Create folder if it does not exist
                        EnsureFolderTreeExists(folderServerRelativeUrl);

                        var folderResourcePath = ResourcePath.FromDecodedUrl(folderServerRelativeUrl);
                        var folder = web.GetFolderByServerRelativePath(folderResourcePath);

                        //Read in bytes
                        var bytes = StreamToBytes(fstream);
                        var contentStream = new MemoryStream(bytes);
                        File newFile;

                        // On-premises, the file is written directly by SaveBinaryDirect and then
                        // looked up by URL so TryCheckIn can act on it.
                        if (UseOnPrem)
                        {
                            //On-prem upload
                            File.SaveBinaryDirect(ctx, fileUrl, contentStream, true);

                            var newFileResourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                            newFile = web.GetFileByServerRelativePath(newFileResourcePath);

                            //Check in if needed
                            TryCheckIn(ctx, newFile, "Initial upload.", CheckinType.MinorCheckIn);
                        }
                        else
                        {
                            //O365 upload
                            var fileCreationInformation = new FileCreationInformation
                            {
                                Url = fileUrl,
                                ContentStream = contentStream,
                                Overwrite = true
                            };

                            // Online, Files.Add is queued with the full fileUrl and Overwrite
                            // true, so an existing file at that URL is replaced rather than
                            // causing an error.
                            newFile = folder.Files.Add(fileCreationInformation);
                            // The minor check-in is queued behind the add and sent in the same
                            // retry-wrapped query.
                            newFile.CheckIn("Initial upload.", CheckinType.MinorCheckIn);
                            ctx.ExecuteQueryWithIncrementalRetry(5, 30000);
                        }

                        //Refresh the context if the user was authenticated by username and password
                        if (Password != null)
                            Context = GetSharePointContext();

                        // Unlike CreateFileReturnFile, no major check-in is attempted, so the file
                        // stays at whatever minor version the check-in produced.
                        LogMessage("New file successfully created!");
                        return true;
                    }
                }
                catch (MaximumRetryAttemptedException e)
                {
                    // As in UpdateFile, exhausted retries also mark this instance as not
                    // authenticated.
                    IsAuthenticated = false;
                    LogErrorMessage(e);
                    return false;
                }
                catch (Exception e)
                {
                    LogErrorMessage(e);
                    return false;
                }
            NotAuthenticatedException();
            return false;
        }

        /// <summary>
        /// Downloads a server file's whole content into a byte array, or returns null when the file
        /// cannot be read.
        /// </summary>
        public byte[] GetFileBytes(string fileUrl)
        {
            if (IsAuthenticated)
                try
                {
                    using (var ctx = Context)
                    {
                        var web = ctx.Web;
                        var resourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                        var currFile = web.GetFileByServerRelativePath(resourcePath);
                        ctx.Load(currFile);
                        // The first round trip loads the file and fails here when the URL does not
                        // resolve, before any content is requested.
                        ctx.ExecuteQuery();

                        // OpenBinaryStream only queues the request, so streamResult.Value is empty
                        // until the next ExecuteQuery.
                        var streamResult = currFile.OpenBinaryStream();
                        ctx.ExecuteQuery();
                        // StreamToBytes copies the downloaded content into memory while ctx is
                        // still alive inside the using block.
                        var bytes = StreamToBytes(streamResult.Value);

                        LogMessage("File byte array successfully retrieved!");
                        return bytes;
                    }
                }
                catch (Exception e)
                {
                    // Read failures go through CustomFileException rather than LogErrorMessage,
                    // and the caller gets null.
                    CustomFileException(e);
                    return null;
                }
            NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Returns a content stream for a server file without buffering it into a byte array. The
        /// on-premises and online branches obtain the stream differently.
        /// </summary>
        public Stream GetFileStream(string fileUrl)
        {
            if (IsAuthenticated)
                try
                {
                    using (var ctx = Context)
                    {
                        var web = ctx.Web;
                        var resourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                        // The file reference is only used by the online branch; the on-premises
                        // branch works from the URL alone.
                        var currFile = web.GetFileByServerRelativePath(resourcePath);

                        // Exactly one of stream and streamResult is set, depending on the branch,
                        // and the later null check picks the online result.
                        Stream stream = null;
                        ClientResult<Stream> streamResult = null;

                        if (UseOnPrem)
                        {
                            // OpenBinaryDirect fetches the content by URL outside the batched
                            // query, so stream is set before ExecuteQuery runs.
                            var fileInfo = File.OpenBinaryDirect(ctx, fileUrl);
                            stream = fileInfo.Stream;
                        }
                        else
                        {
                            streamResult = currFile.OpenBinaryStream();
                        }

                        // For the online branch, this call is what fills streamResult, so its
                        // Value is read only afterwards. The caller receives a stream whose
                        // context is disposed when the using block ends.
                        ctx.ExecuteQuery();
                        if (streamResult != null) stream = streamResult.Value;

                        LogMessage("File stream successfully retrieved!");
                        return stream;
                    }
                }
                catch (Exception e)
                {
                    // Failures, including a missing file, are reported through CustomFileException
                    // and give a null stream.
                    CustomFileException(e);
                    return null;
                }
            NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Copies a file to another server-relative URL in the same context. With overwriteIfExist
        /// left at false, copying onto an existing file throws and yields false.
        /// </summary>
        public bool CopyFile(string fileUrl, string newFileUrl, bool overwriteIfExist = false)
        {
            if (IsAuthenticated)
                try
                {
                    using (var ctx = Context)
                    {
                        var web = ctx.Web;
                        var resourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                        var currFile = web.GetFileByServerRelativePath(resourcePath);
                        // Load and CopyTo are queued together and sent in the single ExecuteQuery
                        // below, so a missing source file or a taken target both fail there.
                        ctx.Load(currFile);

                        //Copy file and overwrite if it already exists
                        currFile.CopyTo(newFileUrl, overwriteIfExist);

                        // After this query the copy exists on the server. The Context refresh that
                        // follows runs whether or not Password is set.
                        ctx.ExecuteQuery();

                        //Refresh the context
                        Context = GetSharePointContext();

                        LogMessage("File successfully copied!");
                        return true;
                    }
                }
                catch (Exception e)
                {
                    CustomFileException(e);
                    return false;
                }
            NotAuthenticatedException();
            return false;
        }

        /// <summary>
        /// Moves a file within the site, creating missing destination folders first. moveOperation
        /// is passed straight to MoveTo and defaults to None.
        /// </summary>
        public bool MoveFile(string fileUrl, string newFileUrl, MoveOperations moveOperation = MoveOperations.None)
        {
            if (IsAuthenticated)
                try
                {
                    using (var ctx = Context)
                    {
                        var web = ctx.Web;
                        var resourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                        var currFile = web.GetFileByServerRelativePath(resourcePath);
                        ctx.Load(currFile);
                        // This round trip confirms that the source file exists before any
                        // destination folders are created, so a bad source URL leaves no new
                        // folders behind.
                        ctx.ExecuteQuery();

                        //Create folder if it doesn't exist
                        string serverRelativeNewFileFolderUrl = newFileUrl.Substring(0,
                            newFileUrl.LastIndexOf("/", StringComparison.Ordinal));
                        // For example, "/sites/a/Archive/f.docx" makes the folder
                        // "/sites/a/Archive". A newFileUrl without a slash makes Substring throw,
                        // which ends in the catch with false.
                        EnsureFolderTreeExists(serverRelativeNewFileFolderUrl);

                        // The move is queued and only takes effect with the following
                        // ExecuteQuery.
                        currFile.MoveTo(newFileUrl, moveOperation);
                        ctx.ExecuteQuery();

                        //Refresh the context
                        Context = GetSharePointContext();

                        LogMessage("File successfully moved!");
                        return true;
                    }
                }
                catch (Exception e)
                {
                    CustomFileException(e);
                    return false;
                }
            NotAuthenticatedException();
            return false;
        }
        
        /// <summary>
        /// Moves a file to a location handled by another SharePointCrud instance: it reads the
        /// content here, uploads it through destCrud, then deletes the source. Returns false if any
        /// step fails.
        /// </summary>
        public bool MoveFileBetweenCenters(SharePointCrud destCrud, string fileUrl, string newFileUrl)
        {
            if (IsAuthenticated)
                try
                {
                    using (var ctx = Context)
                    {
                        var web = ctx.Web;
                        var resourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                        var currFile = web.GetFileByServerRelativePath(resourcePath);

                        ctx.Load(currFile);
                        // Loading the file first makes a missing source fail before anything is
                        // read or uploaded.
                        ctx.ExecuteQuery();

                        // The target may lie in another site collection, which a move can't reach:
                        // destCrud uploads the content there, making missing folders and
                        // overwriting an existing target, and the file then leaves this site.
                        var content = currFile.OpenBinaryStream();
                        // This query fills content.Value; the bytes are then copied into memory
                        // before being handed to destCrud.
                        ctx.ExecuteQuery();
                        // destCrud works with its own context, and a false result is turned into
                        // an exception carrying destCrud.Message. That exception skips the delete
                        // and keeps the source file.
                        if (!destCrud.UploadFile(newFileUrl, StreamToBytes(content.Value))) throw new Exception(destCrud.Message);
                        // The delete is queued only after a successful upload. If this final query
                        // fails, the file exists in both places and the method returns false.
                        currFile.DeleteObject();
                        ctx.ExecuteQuery();

                        //Refresh the context
                        Context = GetSharePointContext();

                        LogMessage("File successfully moved!");
                        return true;
                    }
                }
                catch (Exception e)
                {
                    CustomFileException(e);
                    return false;
                }
            NotAuthenticatedException();
            return false;
        }

        /// <summary>
        /// Moves a file identified by its unique id to a new URL and returns a File with LinkingUrl
        /// and Name loaded. The default is MoveOperations.Overwrite, so an existing target is
        /// replaced.
        /// </summary>
        public File MoveFileByIdReturnFile(Guid fileId, string newFileUrl, MoveOperations moveOperation = MoveOperations.Overwrite)
        {
            if (IsAuthenticated)
                try
                {
                    using (var ctx = Context)
                    {
                        var web = ctx.Web;
                        var file = web.GetFileById(fileId);
                        // The load is queued with the move and sent by the same ExecuteQuery, so a
                        // bad id or a refused move both surface there.
                        ctx.Load(file);
                        var resourcePath = ResourcePath.FromDecodedUrl(newFileUrl);

                        file.MoveToUsingPath(resourcePath, moveOperation);
                        ctx.ExecuteQuery();

                        //LOAD PROPERTIES
                        var newFile = web.GetFileById(fileId);
                        ctx.Load(newFile, f => f.LinkingUrl, f => f.Name);
                        ctx.ExecuteQuery();

                        LogMessage("File successfully moved!");
                        return newFile;
                    }
                }
                catch (Exception e)
                {
                    CustomFileException(e);
                    return null;
                }
            NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Permanently deletes a file through DeleteObject and returns true once the server accepts
        /// the request.
        /// </summary>
        public bool DeleteFile(string fileUrl)
        {
            if (IsAuthenticated)
                try
                {
                    using (var ctx = Context)
                    {
                        var web = ctx.Web;
                        var resourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                        var currFile = web.GetFileByServerRelativePath(resourcePath);
                        ctx.Load(currFile);
                        // Load and DeleteObject go out in one ExecuteQuery, so a missing file
                        // fails there and yields false.
                        currFile.DeleteObject();
                        ctx.ExecuteQuery();

                        //Refresh the context
                        Context = GetSharePointContext();

                        LogMessage("File successfully deleted!");
                        return true;
                    }
                }
                catch (Exception e)
                {
                    CustomFileException(e);
                    return false;
                }
            NotAuthenticatedException();
            return false;
        }

        /// <summary>
        /// Sends a file to the recycle bin through Recycle instead of deleting it outright, so it
        /// can still be restored from there.
        /// </summary>
        public bool RecycleFile(string fileUrl)
        {
            if (IsAuthenticated)
                try
                {
                    using (var ctx = Context)
                    {
                        var web = ctx.Web;
                        var resourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                        var currFile = web.GetFileByServerRelativePath(resourcePath);
                        ctx.Load(currFile);
                        currFile.Recycle();
                        ctx.ExecuteQuery();

                        //Refresh the context
                        Context = GetSharePointContext();

                        LogMessage("File successfully recycled!");
                        return true;
                    }
                }
                catch (Exception e)
                {
                    CustomFileException(e);
                    return false;
                }
            NotAuthenticatedException();
            return false;
        }

        /// <summary>
        /// Reads a file together with its author, checked-out user, list item fields, locker and
        /// last modifier, or returns null on failure.
        /// </summary>
        public File GetFile(string fileUrl)
        {
            if (IsAuthenticated)
                try
                {
                    using (var ctx = Context)
                    {
                        var web = ctx.Web;
                        var resourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                        var currFile = web.GetFileByServerRelativePath(resourcePath);
                        // The first Load brings the default scalar properties and the second adds
                        // the related objects, and both are sent in one ExecuteQuery.
                        ctx.Load(currFile);
                        ctx.Load(currFile, f => f.Author, f => f.CheckedOutByUser, f => f.ListItemAllFields,
                            f => f.LockedByUser, f => f.ModifiedBy);
                        ctx.ExecuteQuery();

                        LogMessage("File successfully retrieved!");
                        return currFile;
                    }
                }
                catch (Exception e)
                {
                    CustomFileException(e);
                    return null;
                }
            NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Loads only the default scalar properties, so related objects such as Author are not
        /// loaded on the returned File.
        /// </summary>
        public File GetFileBasic(string fileUrl)
        {
            if (IsAuthenticated)
                try
                {
                    using (var ctx = Context)
                    {
                        var web = ctx.Web;
                        var resourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                        var currFile = web.GetFileByServerRelativePath(resourcePath);
                        ctx.Load(currFile);
                        ctx.ExecuteQuery();

                        LogMessage("File successfully retrieved!");
                        return currFile;
                    }
                }
                catch (Exception e)
                {
                    CustomFileException(e);
                    return null;
                }
            NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Same set of loaded properties as GetFile plus UniqueId, but the file is found by its id
        /// instead of its URL.
        /// </summary>
        public File GetFileById(Guid fileId)
        {
            if (IsAuthenticated)
                try
                {
                    using (var ctx = Context)
                    {
                        var web = ctx.Web;
                        var file = web.GetFileById(fileId);
                        ctx.Load(file);
                        ctx.Load(file, f => f.Author, f => f.CheckedOutByUser, f => f.ListItemAllFields,
                            f => f.LockedByUser, f => f.ModifiedBy, f => f.UniqueId);
                        ctx.ExecuteQuery();

                        LogMessage("File successfully retrieved!");
                        return file;
                    }
                }
                catch (Exception e)
                {
                    CustomFileException(e);
                    return null;
                }
            NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Loads the file's default properties plus its list item fields and the item's Id, but not
        /// the user-related objects that GetFile loads.
        /// </summary>
        public File GetFileAllProperties(string fileUrl)
        {
            if (IsAuthenticated)
                try
                {
                    using (var ctx = Context)
                    {
                        var web = ctx.Web;
                        var resourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                        var file = web.GetFileByServerRelativePath(resourcePath);
                        ctx.Load(file);
                        ctx.Load(file, f => f.ListItemAllFields, f => f.ListItemAllFields.Id);
                        ctx.ExecuteQuery();

                        LogMessage("File successfully retrieved!");
                        return file;
                    }
                }
                catch (Exception e)
                {
                    CustomFileException(e);
                    return null;
                }
            NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Checks a file out to the current user. Failures are neither logged nor sent to
        /// CustomFileException, so the caller sees only false.
        /// </summary>
        public bool CheckOutFile(string fileUrl)
        {
            if (IsAuthenticated)
                try
                {
                    using (var ctx = Context)
                    {
                        var web = ctx.Web;
                        var resourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                        var currFile = web.GetFileByServerRelativePath(resourcePath);
                        ctx.Load(currFile);
                        // CheckOut is queued with the load, so an already checked-out or missing
                        // file fails in the ExecuteQuery that follows.
                        currFile.CheckOut();
                        ctx.ExecuteQuery();

                        //Refresh the context if the user was authenticated by username and password
                        if (Password != null)
                            Context = GetSharePointContext();

                        LogMessage("File successfully checked out!");
                        return true;
                    }
                }
                catch (Exception)
                {
                    // The exception is discarded here, unlike most other methods in this class.
                    return false;
                }
            NotAuthenticatedException();
            return false;
        }

        /// <summary>
        /// Discards the current user's check-out. Unlike CheckOutFile, failures are reported
        /// through CustomFileException.
        /// </summary>
        public bool UndoCheckOutFile(string fileUrl)
        {
            if (IsAuthenticated)
                try
                {
                    using (var ctx = Context)
                    {
                        var web = ctx.Web;
                        var resourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                        var currFile = web.GetFileByServerRelativePath(resourcePath);
                        ctx.Load(currFile);
                        currFile.UndoCheckOut();
                        ctx.ExecuteQuery();

                        //Refresh the context
                        Context = GetSharePointContext();

                        LogMessage("File check-out successfully undone!");
                        return true;
                    }
                }
                catch (Exception e)
                {
                    CustomFileException(e);
                    return false;
                }
            NotAuthenticatedException();
            return false;
        }

        /// <summary>
        /// Checks a file in with an optional comment; the defaults are an empty comment and a minor
        /// check-in.
        /// </summary>
        public bool CheckInFile(string fileUrl, string comment = "", CheckinType type = CheckinType.MinorCheckIn)
        {
            if (IsAuthenticated)
                try
                {
                    using (var ctx = Context)
                    {
                        var web = ctx.Web;
                        var resourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                        var currFile = web.GetFileByServerRelativePath(resourcePath);
                        ctx.Load(currFile);
                        // Checking in a file that is not checked out fails in the following
                        // ExecuteQuery and comes back as false.
                        currFile.CheckIn(comment, type);
                        ctx.ExecuteQuery();

                        //Refresh the context if the user was authenticated by username and password
                        if (Password != null)
                            Context = GetSharePointContext();

                        LogMessage("File successfully checked in!");
                        return true;
                    }
                }
                catch (Exception)
                {
                    // As in CheckOutFile, the exception is dropped without being logged.
                    return false;
                }
            NotAuthenticatedException();
            return false;
        }
        
        /// <summary>
        /// Tests for a file by loading it. Any failure, whether the file is missing, access is
        /// denied or retries run out, gives false.
        /// </summary>
        public bool FileExists(string fileUrl)
        {
            if (IsAuthenticated)
                try
                {
                    using (var ctx = Context)
                    {
                        var web = ctx.Web;
                        var resourcePath = ResourcePath.FromDecodedUrl(fileUrl);
                        var currFile = web.GetFileByServerRelativePath(resourcePath);
                        ctx.Load(currFile);
                        // Success of this query is the only existence test, and reaching the next
                        // line means the file was found.
                        ctx.ExecuteQueryWithIncrementalRetry(5, 30000);
                        LogMessage("File exists!");
                        return true;
                    }
                }
                catch (MaximumRetryAttemptedException e)
                {
                    // Unlike UpdateFile and CreateFile, exhausted retries here leave
                    // IsAuthenticated unchanged.
                    CustomFileException(e);
                    return false;
                }
                catch (Exception e)
                {
                    CustomFileException(e);
                    return false;
                }
            NotAuthenticatedException();
            return false;
        }
    }
}
