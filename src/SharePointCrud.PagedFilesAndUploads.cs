/*
 * Reads files from a SharePoint list through the client object model and writes files into
 * document libraries, switching between a direct binary save and a folder-level add depending on
 * UseOnPrem. Each public method first checks IsAuthenticated, then works inside a using block over
 * the shared Context, queues requests on it and sends them with ExecuteQuery. The two readers page
 * through the list 5000 rows at a time and keep only files. The Upload* entry points ask
 * FileExists and route to an Update* or Create* method. The byte-array Update* and Create* methods
 * each ensure the parent folder tree before saving and check the file in afterwards; when they
 * finish they may replace Context through GetSharePointContext, because the using block has
 * disposed the object they read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using Microsoft.SharePoint.Client;
using System.Web;
using Microsoft.SharePoint.Client.Search.Query;
using SollaRo.CommonServicesReference;


namespace SharePointCrudLibrary
{
    public partial class SharePointCrud
    {
        /// <summary>
        /// Returns each file (not folder) anywhere under the named list whose VCFileName is null or
        /// empty. On failure it returns null after reporting through CustomFileException or
        /// NotAuthenticatedException. httpDecorate becomes the User-Agent of every request this
        /// context sends.
        /// </summary>
        public List<ListItem> GetFilesPagedAndFiltered(string listName, string httpDecorate, string taxYearFilter)
        {
            List<ListItem> retVal;
            if (IsAuthenticated)
            {
                try
                {
                    // The using block disposes the object Context returned when the method leaves,
                    // by return or by exception; this method does not replace Context afterwards.
                    using (var ctx = Context)
                    {
                        Web web = ctx.Web;

                        List list = web.Lists.GetByTitle(listName);

                        // The handler stays attached to this context, so the list load and every
                        // page request below carry httpDecorate as their User-Agent.
                        ctx.ExecutingWebRequest += delegate (object sender, WebRequestEventArgs e)
                        {
                            e.WebRequestExecutor.WebRequest.UserAgent = httpDecorate;
                        };

                        // Loading the list first makes a wrong listName fail here with a server
                        // error, which lands in the catch and yields null.
                        ctx.Load(list);
                        ctx.ExecuteQuery();

                        CamlQuery query = new CamlQuery();
                        // RecursiveAll returns items from every subfolder, folders included.
                        // RowLimit 5000 sets the page size, and only the listed fields are
                        // fetched, so FSObjType and VCFileName, which are read below, have to stay
                        // in this list.
                        query.ViewXml =
                            "<View Scope='RecursiveAll'>" +
                            "<RowLimit>" + 5000 + "</RowLimit>" +
                            "<ViewFields>" +
                                    "<FieldRef Name='Name' />" +
                                    "<FieldRef Name='Title' />" +
                                    "<FieldRef Name='DocDescription' />" +
                                    "<FieldRef Name='FSObjType' />" +
                                    "<FieldRef Name='FileRef' />" +
                                    "<FieldRef Name='FileDirRef' />" +
                                    "<FieldRef Name='ClientGroup' />" +
                                    "<FieldRef Name='VCFileName' />" +
                                    "<FieldRef Name='TaxYear' />" +
                                    "<FieldRef Name='FileLeafRef' />" +
                            "</ViewFields>" +
                            "</View>";



                        List<ListItem> allItems = new List<ListItem>();
                        // Each pass fetches one page starting at query.ListItemCollectionPosition;
                        // the server returns the position of the next page, or null after the last
                        // one. Example: 12,300 items come back as pages of 5000, 5000 and 2300 in
                        // three round trips, and the loop ends when the third page's position is
                        // null.
                        do
                        {
                            ListItemCollection items = list.GetItems(query);
                            ctx.Load(items);
                            ctx.ExecuteQuery();

                            // FSObjType is "0" for files and "1" for folders. Concatenating with
                            // "" turns a null value into "", so such an item is dropped rather
                            // than throwing.
                            allItems.AddRange(items.Where(b => b["FSObjType"] + "" == "0")); // items are files (vs folder)
                            query.ListItemCollectionPosition = items.ListItemCollectionPosition;
                        } while (query.ListItemCollectionPosition != null);


                        // Filter fo VCFilename to be null or empty.
                        List<ListItem> toReturn = new List<ListItem>();
                        foreach (var _item in allItems)
                        {
                            // Both a null value and an empty string count as unset; any other
                            // text, even whitespace, excludes the item.
                            if (_item.FieldValues["VCFileName"] == null || _item.FieldValues["VCFileName"].ToString() == "")
                            {
                                toReturn.Add(_item);
                            }
                        }


                        retVal = toReturn;
                    }
                }
                catch (Exception ex)
                {
                    // Failures anywhere after the authentication check, including network and
                    // missing-list errors, end up here, and the caller gets null instead of an
                    // empty list.
                    CustomFileException(ex);
                    retVal = null;
                }
            }
            else
            {
                NotAuthenticatedException();
                retVal = null;
            }

            return retVal;
        }

        /// <summary>
        /// Works like GetFilesPagedAndFiltered, but is restricted to the folder at subFolderRelUrl
        /// and its descendants. It applies no VCFileName filter and sorts the result by
        /// server-relative path.
        /// </summary>
        public List<ListItem> GetFilesPagedFromFolderPath(string listName, string subFolderRelUrl, string httpDecorate)
        {
            List<ListItem> retVal;
            if (IsAuthenticated)
            {
                try
                {
                    using (var ctx = Context)
                    {
                        Web web = ctx.Web;

                        List list = web.Lists.GetByTitle(listName);

                        ctx.ExecutingWebRequest += delegate (object sender, WebRequestEventArgs e)
                        {
                            e.WebRequestExecutor.WebRequest.UserAgent = httpDecorate;
                        };

                        ctx.Load(list);
                        ctx.ExecuteQuery();

                        CamlQuery query = new CamlQuery();
                        query.ViewXml =
                            "<View Scope='RecursiveAll'>" +
                            "<RowLimit>" + 5000 + "</RowLimit>" +
                            "<ViewFields>" +
                                "<FieldRef Name='Name' />" +
                                "<FieldRef Name='Title' />" +
                                "<FieldRef Name='UniqueId' />" +
                                "<FieldRef Name='Created' />" +
                                "<FieldRef Name='FSObjType' />" +
                                "<FieldRef Name='FileRef' />" +
                                "<FieldRef Name='FileDirRef' />" +
                                "<FieldRef Name='FileLeafRef' />" +
                            "</ViewFields>" +
                            "</View>";
                        // FolderServerRelativeUrl scopes the query to this folder, and with
                        // RecursiveAll the pages also include files in its nested subfolders. It
                        // must be server-relative, such as "/sites/a/Shared Documents/Clients".
                        query.FolderServerRelativeUrl = subFolderRelUrl;


                        List<ListItem> allItems = new List<ListItem>();
                        do
                        {
                            ListItemCollection items = list.GetItems(query);
                            ctx.Load(items);
                            ctx.ExecuteQuery();

                            allItems.AddRange(items.Where(b => b["FSObjType"] + "" == "0")); // items are files (vs folder)
                            query.ListItemCollectionPosition = items.ListItemCollectionPosition;
                        } while (query.ListItemCollectionPosition != null);

                        // Sorting by FileRef groups files by folder path, and a missing FileRef
                        // becomes "", which sorts first. OrderBy compares strings with the current
                        // culture and keeps items with equal keys in paging order.
                        retVal = allItems.OrderBy(x => x.FieldValues["FileRef"] + "").ToList();
                    }
                }
                catch (Exception ex)
                {
                    CustomFileException(ex);
                    retVal = null;
                }
            }
            else
            {
                NotAuthenticatedException();
                retVal = null;
            }

            return retVal;
        }



        public string GetServerRelativeUrlFromFullUrl(string fullUrl)
        {
            Uri uri = new Uri(fullUrl);

            return uri.PathAndQuery;
        }

        /// <summary>
        /// Decodes escapes and drops the query: "https://host/sites/a/My%20Doc.docx?web=1" gives
        /// "/sites/a/My Doc.docx".
        /// </summary>
        public string GetServerRelativeUrlFromFullUrlNonEncoded(string fullUrl)
        {
            Uri uri = new Uri(fullUrl);

            return uri.LocalPath;
        }

        #region Upload
        /// <summary>
        /// Uploads each local file filePaths[i] to the server-relative URL fileUrls[i], pairing
        /// them by index, so filePaths needs at least as many entries as fileUrls. Unlike the
        /// single-file methods there is no try/catch: any failure propagates to the caller, and
        /// Context is not replaced on that path.
        /// </summary>
        public bool UploadFileFromFileArray(string[] fileUrls, string[] filePaths)
        {
            if (IsAuthenticated)
            {
                using (var ctx = Context)
                {
                    Web web = ctx.Web;

                    for (int i = 0; i < fileUrls.Length; i++)
                    {
                        // Existing files are replaced only as OverwriteFileIfNewer allows; missing
                        // files go to the create branch.
                        if (FileExists(fileUrls[i]))
                        {
                            using (FileStream fs = new FileStream(filePaths[i], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                // # Create a parent folder path # //
                                int lastforwardSlashPos = fileUrls[i].LastIndexOf("/");
                                // Example: "/sites/a/Docs/Q1/report.pdf" yields
                                // "/sites/a/Docs/Q1". A URL with no slash yields an empty string,
                                // which is still passed to EnsureFolderTreeExists.
                                string parentFolderPath = lastforwardSlashPos >= 0 ? fileUrls[i].Remove(lastforwardSlashPos) : string.Empty;

                                EnsureFolderTreeExists(parentFolderPath);

                                ResourcePath resFolderPath = ResourcePath.FromDecodedUrl(parentFolderPath);
                                Folder folder = web.GetFolderByServerRelativePath(resFolderPath);


                                var resFilePath = ResourcePath.FromDecodedUrl(fileUrls[i]);
                                var file = web.GetFileByServerRelativePath(resFilePath);
                                // This ExecuteQuery fetches TimeLastModified for the comparison
                                // below. It also sends whatever the previous iteration queued,
                                // such as that file's check-out, add and check-in.
                                ctx.Load(file, f => f.TimeLastModified);
                                ctx.ExecuteQuery();


                                // # Only overwrite if the file that's being uploaded is newer # //
                                DateTime dateLastWrote = System.IO.File.GetLastWriteTimeUtc(filePaths[i]);
                                DateTime dateSharePointUpdated = file.TimeLastModified;
                                // Example: a local write at 10:05 against a server time of 10:00
                                // compares as positive, so the file is uploaded. Equal times give
                                // 0, and the file is skipped when OverwriteFileIfNewer is set.
                                var compareResult = DateTime.Compare(dateLastWrote, dateSharePointUpdated);
                                var lastWroteIsGreater = compareResult > 0;
                                // With OverwriteFileIfNewer false, every existing file is
                                // overwritten; with it true, only a strictly newer local copy is.
                                if ((OverwriteFileIfNewer && lastWroteIsGreater) || !OverwriteFileIfNewer)
                                {
                                    // CheckOut, the add and CheckIn are only queued here. They
                                    // reach the server with the next ExecuteQuery, either in a
                                    // later iteration or in the final one after the loop.
                                    file.CheckOut();

                                    byte[] fileContent = StreamToBytes(fs);
                                    MemoryStream stream = new MemoryStream(fileContent);

                                    var fileCreationInformation = new FileCreationInformation
                                    {
                                        Url = fileUrls[i],
                                        ContentStream = stream,
                                        Overwrite = true
                                    };

                                    // Files.Add with Overwrite true replaces the content at
                                    // fileUrls[i] and returns a new File object, which the
                                    // check-in then targets.
                                    file = folder.Files.Add(fileCreationInformation);

                                    file.CheckIn("Updated.", CheckinType.MinorCheckIn);
                                }
                            }
                        }
                        else
                        {
                            // New-file branch: the same parent-folder steps, then a fresh add and
                            // a minor check-in, all queued without a round trip of their own.
                            using (FileStream fileStream = new FileStream(filePaths[i], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                int lastforwardSlashPos = fileUrls[i].LastIndexOf("/", StringComparison.Ordinal);
                                string parentFolderPath = lastforwardSlashPos >= 0 ? fileUrls[i].Remove(lastforwardSlashPos) : string.Empty;

                                EnsureFolderTreeExists(parentFolderPath);
                                ResourcePath resFolderPath = ResourcePath.FromDecodedUrl(parentFolderPath);
                                Folder folder = web.GetFolderByServerRelativePath(resFolderPath);

                                byte[] fileContent = StreamToBytes(fileStream);
                                MemoryStream stream = new MemoryStream(fileContent);
                                var fileCreationInformation = new FileCreationInformation
                                {
                                    Url = fileUrls[i],
                                    ContentStream = stream,
                                    Overwrite = true
                                };

                                var file = folder.Files.Add(fileCreationInformation);

                                file.CheckIn("Initial upload.", CheckinType.MinorCheckIn);
                            }
                        }
                    }
                    // Sends everything still queued, including the last file's upload, before the
                    // context is disposed.
                    ctx.ExecuteQuery();
                    // The using block has disposed the object read from Context, so a fresh
                    // context replaces it for later calls.
                    Context = GetSharePointContext();
                    LogMessage("Files successfully uploaded!");
                    return true;
                }
            }
            NotAuthenticatedException();
            return false;
        }

        /// <summary>
        /// Chooses update or create by FileExists(fileUrl) and returns the chosen method's result,
        /// or false when not authenticated.
        /// </summary>
        public bool UploadFile(string fileUrl, byte[] bytes)
        {
            if (IsAuthenticated)
            {
                if (FileExists(fileUrl))
                {
                    return UpdateFile(fileUrl, bytes);
                }
                return CreateFile(fileUrl, bytes);
            }
            NotAuthenticatedException();
            return false;
        }

        /// <summary>
        /// Same routing as UploadFile, but returns the file's UniqueId; Guid.Empty means either not
        /// authenticated or a failure in the chosen method.
        /// </summary>
        public Guid UploadFileReturnId(string fileUrl, byte[] bytes)
        {
            if (IsAuthenticated)
            {
                if (FileExists(fileUrl))
                {
                    return UpdateFileReturnId(fileUrl, bytes);
                }
                return CreateFileReturnId(fileUrl, bytes);
            }
            NotAuthenticatedException();
            return Guid.Empty;
        }

        /// <summary>
        /// Returns the File object from UpdateFileReturnFile or CreateFileReturnFile, or null when
        /// not authenticated or when the chosen method failed.
        /// </summary>
        public Microsoft.SharePoint.Client.File UploadFileReturnFile(string fileUrl, byte[] bytes)
        {
            if (IsAuthenticated)
            {
                if (FileExists(fileUrl))
                {
                    return UpdateFileReturnFile(fileUrl, bytes);
                }
                return CreateFileReturnFile(fileUrl, bytes);
            }
            NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Same routing for a local file path, which is handed to the UpdateFile and CreateFile
        /// overloads that take a path.
        /// </summary>
        public bool UploadFile(string fileUrl, string filePath)
        {
            if (IsAuthenticated)
            {
                if (FileExists(fileUrl))
                {
                    return UpdateFile(fileUrl, filePath);
                }
                return CreateFile(fileUrl, filePath);
            }
            NotAuthenticatedException();
            return false;
        }

        /// <summary>
        /// Replaces the content of an existing file with bytes and checks it in as a minor version.
        /// Returns true on success, or false after LogErrorMessage on any exception.
        /// </summary>
        public bool UpdateFile(string fileUrl, byte[] bytes)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var ctx = Context)
                    {
                        // RequestTimeout is in milliseconds: 3600 * 1000 = 3,600,000, which is one
                        // hour per request.
                        ctx.RequestTimeout = 3600 * 1000;
                        Web web = ctx.Web;

                        //create a folder path from an absolute path
                        int lastforwardSlashPos = fileUrl.LastIndexOf("/", StringComparison.Ordinal);
                        // Example: "/sites/a/Docs/report.pdf" gives "/sites/a/Docs"; without any
                        // slash the parent path is empty.
                        string parentFolderPath = lastforwardSlashPos >= 0 ?
                            fileUrl.Remove(lastforwardSlashPos) :
                            string.Empty;

                        EnsureFolderTreeExists(parentFolderPath);
                        ResourcePath resFolderPath = ResourcePath.FromDecodedUrl(parentFolderPath);
                        // GetFolderByServerRelativePath only builds a client-side reference.
                        // Nothing is fetched until an ExecuteQuery, so a bad path surfaces there.
                        Folder folder = web.GetFolderByServerRelativePath(resFolderPath);

                        //create file path from an absolute path
                        var resFilePath = ResourcePath.FromDecodedUrl(fileUrl);
                        var file = web.GetFileByServerRelativePath(resFilePath);

                        MemoryStream stream = new MemoryStream(bytes);

                        // On-prem path: SaveBinaryDirect writes the bytes in its own HTTP request,
                        // outside the ExecuteQuery batch. The check-out and check-in around it go
                        // through the TryCheckOut and TryCheckIn helpers on ctx.
                        if (UseOnPrem)
                        {
                            TryCheckOut(ctx, file);

                            // The final true allows existing content at fileUrl to be overwritten.
                            Microsoft.SharePoint.Client.File.SaveBinaryDirect(ctx, fileUrl, stream, true);

                            // Re-acquire the file object so that we can add the check-in comment.
                            file = web.GetFileByServerRelativePath(resFilePath);

                            TryCheckIn(ctx, file, "Updated.", CheckinType.MinorCheckIn);
                        }
                        else
                        {
                            // Online path: the check-out, the overwrite through Files.Add and the
                            // check-in are queued in that order and sent together by the single
                            // ExecuteQuery below. If any of them fails, ExecuteQuery throws into
                            // the catch.
                            var fileCreationInformation = new FileCreationInformation
                            {
                                Url = fileUrl,
                                ContentStream = stream,
                                Overwrite = true
                            };

                            file.CheckOut();

                            file = folder.Files.Add(fileCreationInformation);

                            file.CheckIn("Updated.", CheckinType.MinorCheckIn);

                            ctx.ExecuteQuery();
                        }

                        // The disposed context is replaced with a new one from
                        // GetSharePointContext only when Password is set.
                        if (Password != null) Context = GetSharePointContext();
                        LogMessage("File successfully updated!");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LogErrorMessage(ex);
                    return false;
                }
            }
            NotAuthenticatedException();
            return false;
        }

        /// <summary>
        /// Performs the same steps as UpdateFile(string, byte[]), then loads the resulting file so
        /// it can return its UniqueId. Returns Guid.Empty on failure or when not authenticated.
        /// </summary>
        public Guid UpdateFileReturnId(string fileUrl, byte[] bytes)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var ctx = Context)
                    {
                        ctx.RequestTimeout = 3600 * 1000;
                        Web web = ctx.Web;

                        //create a folder path from an absolute path
                        int lastforwardSlashPos = fileUrl.LastIndexOf("/", StringComparison.Ordinal);
                        string parentFolderPath = lastforwardSlashPos >= 0 ?
                            fileUrl.Remove(lastforwardSlashPos) :
                            string.Empty;

                        EnsureFolderTreeExists(parentFolderPath);
                        ResourcePath resFolderPath = ResourcePath.FromDecodedUrl(parentFolderPath);
                        Folder folder = web.GetFolderByServerRelativePath(resFolderPath);

                        //create file path from an absolute path
                        var resFilePath = ResourcePath.FromDecodedUrl(fileUrl);
                        var file = web.GetFileByServerRelativePath(resFilePath);

                        MemoryStream stream = new MemoryStream(bytes);

                        if (UseOnPrem)
                        {
                            TryCheckOut(ctx, file);

                            Microsoft.SharePoint.Client.File.SaveBinaryDirect(ctx, fileUrl, stream, true);

                            // Re-acquire the file object so that we can add the check-in comment.
                            file = web.GetFileByServerRelativePath(resFilePath);

                            TryCheckIn(ctx, file, "Updated.", CheckinType.MinorCheckIn);
                        }
                        else
                        {
                            var fileCreationInformation = new FileCreationInformation
                            {
                                Url = fileUrl,
                                ContentStream = stream,
                                Overwrite = true
                            };

                            file.CheckOut();

                            file = folder.Files.Add(fileCreationInformation);

                            file.CheckIn("Updated.", CheckinType.MinorCheckIn);

                            ctx.ExecuteQuery();
                        }

                        // Both branches replaced the file object with one that was never loaded.
                        ctx.Load(file);
                        // Reading UniqueId before this round trip would throw, because the
                        // property is not yet loaded on the client object.
                        ctx.ExecuteQuery();

                        if (Password != null) Context = GetSharePointContext();
                        LogMessage("File successfully updated!");
                        return file.UniqueId;
                    }
                }
                catch (Exception ex)
                {
                    LogErrorMessage(ex);
                    return Guid.Empty;
                }
            }
            NotAuthenticatedException();
            return Guid.Empty;
        }

        /// <summary>
        /// Performs the same update as UpdateFile, but returns the server File with
        /// ListItemAllFields and UniqueId loaded, or null on failure.
        /// </summary>
        public Microsoft.SharePoint.Client.File UpdateFileReturnFile(string fileUrl, byte[] bytes)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var ctx = Context)
                    {
                        ctx.RequestTimeout = 3600 * 1000;
                        Web web = ctx.Web;

                        //create a folder path from an absolute path
                        int lastforwardSlashPos = fileUrl.LastIndexOf("/", StringComparison.Ordinal);
                        string parentFolderPath = lastforwardSlashPos >= 0 ?
                            fileUrl.Remove(lastforwardSlashPos) :
                            string.Empty;

                        EnsureFolderTreeExists(parentFolderPath);
                        ResourcePath resFolderPath = ResourcePath.FromDecodedUrl(parentFolderPath);
                        Folder folder = web.GetFolderByServerRelativePath(resFolderPath);

                        //create file path from an absolute path
                        var resFilePath = ResourcePath.FromDecodedUrl(fileUrl);
                        var file = web.GetFileByServerRelativePath(resFilePath);

                        ctx.Load(file);
                        // This first load requires the file to exist. If it does not, ExecuteQuery
                        // throws and the method returns null before writing anything.
                        ctx.Load(file, f => f.ListItemAllFields, f => f.UniqueId);
                        ctx.ExecuteQuery();

                        MemoryStream stream = new MemoryStream(bytes);

                        if (UseOnPrem)
                        {
                            TryCheckOut(ctx, file);

                            Microsoft.SharePoint.Client.File.SaveBinaryDirect(ctx, fileUrl, stream, true);

                            // Re-acquire the file object so that we can add the check-in comment.
                            file = web.GetFileByServerRelativePath(resFilePath);

                            TryCheckIn(ctx, file, "Updated.", CheckinType.MinorCheckIn);
                        }
                        else
                        {
                            var fileCreationInformation = new FileCreationInformation
                            {
                                Url = fileUrl,
                                ContentStream = stream,
                                Overwrite = true
                            };

                            file.CheckOut();

                            file = folder.Files.Add(fileCreationInformation);

                            file.CheckIn("Updated.", CheckinType.MinorCheckIn);

                            ctx.ExecuteQuery();
                        }

                        // Both branches replaced the file object with one that was never loaded.
                        ctx.Load(file, f => f.ListItemAllFields, f => f.UniqueId);
                        ctx.ExecuteQuery();

                        if (Password != null) Context = GetSharePointContext();
                        LogMessage("File successfully updated!");
                        return file;
                    }
                }
                catch (Exception ex)
                {
                    LogErrorMessage(ex);
                    return null;
                }
            }
            NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Collapses doubled slashes in fileUrl, creates the file and checks it in. Returns true
        /// unless an exception escapes the outer try.
        /// </summary>
        public bool CreateFile(string fileUrl, byte[] bytes)
        {
            if (fileUrl.StartsWith("https://"))
            {
                fileUrl = fileUrl.Substring(8).Replace("//", "/");
                fileUrl = "https://" + fileUrl;
            }
            else
            {
                fileUrl = fileUrl.Replace("//", "/");
            }


            if (IsAuthenticated)
            {
                try
                {
                    using (var ctx = Context)
                    {
                        ctx.RequestTimeout = 3600 * 1000;
                        Web web = ctx.Web;

                        //create a folder path from an absolute path
                        int lastforwardSlashPos = fileUrl.LastIndexOf("/", StringComparison.Ordinal);
                        string parentFolderPath = lastforwardSlashPos >= 0 ?
                            fileUrl.Remove(lastforwardSlashPos) :
                            string.Empty;

                        EnsureFolderTreeExists(parentFolderPath);
                        ResourcePath resFolderPath = ResourcePath.FromDecodedUrl(parentFolderPath);
                        Folder folder = web.GetFolderByServerRelativePath(resFolderPath);


                        MemoryStream stream = new MemoryStream(bytes);

                        Microsoft.SharePoint.Client.File file;
                        if (UseOnPrem)
                        {
                            Microsoft.SharePoint.Client.File.SaveBinaryDirect(ctx, fileUrl, stream, true);


                            // Re-acquire the file object so that we can add the check-in comment.
                            var resFilePath = ResourcePath.FromDecodedUrl(fileUrl);

                            file = web.GetFileByServerRelativePath(resFilePath);

                            TryCheckIn(ctx, file, "Initial upload.", CheckinType.MinorCheckIn);
                        }
                        else
                        {
                            // Here Files.Add takes only the name relative to folder, unlike in the
                            // update methods: "/sites/a/Docs/report.pdf" gives "report.pdf". With
                            // no slash, LastIndexOf returns -1, the +1 makes it 0, and the whole
                            // URL is used.
                            int lastForwardSlashPos = fileUrl.LastIndexOf("/", StringComparison.Ordinal) + 1;
                            string fileNameToUse = fileUrl.Substring(lastForwardSlashPos);
                            var fileCreationInformation = new FileCreationInformation
                            {
                                Url = fileNameToUse,
                                ContentStream = stream,
                                Overwrite = true
                            };

                            file = folder.Files.Add(fileCreationInformation);
                            // Loading and executing here sends the add and makes file usable for
                            // the check-in below.
                            ctx.Load(file);
                            ctx.ExecuteQuery();
                        }
                        // The major check-in runs after both branches, so on-prem files get this
                        // attempt after TryCheckIn's minor one. Any failure here is swallowed, and
                        // the method still logs and returns true.
                        try
                        {
                            file.CheckIn("Initial upload.", CheckinType.MajorCheckIn);
                            ctx.ExecuteQuery();
                        }
                        catch { }

                        if (Password != null) Context = GetSharePointContext();
                        LogMessage("New file successfully created!");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LogErrorMessage(ex);
                    return false;
                }
            }
            NotAuthenticatedException();
            return false;
        }

        /// <summary>
        /// Follows the same creation steps as CreateFile, minus the doubled-slash cleanup, and
        /// returns the new file's UniqueId. Returns Guid.Empty on failure or when not
        /// authenticated.
        /// </summary>
        public Guid CreateFileReturnId(string fileUrl, byte[] bytes)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var ctx = Context)
                    {
                        ctx.RequestTimeout = 3600 * 1000;
                        Web web = ctx.Web;

                        //create a folder path from an absolute path
                        int lastforwardSlashPos = fileUrl.LastIndexOf("/", StringComparison.Ordinal);
                        string parentFolderPath = lastforwardSlashPos >= 0 ?
                            fileUrl.Remove(lastforwardSlashPos) :
                            string.Empty;

                        EnsureFolderTreeExists(parentFolderPath);
                        ResourcePath resFolderPath = ResourcePath.FromDecodedUrl(parentFolderPath);
                        Folder folder = web.GetFolderByServerRelativePath(resFolderPath);


                        MemoryStream stream = new MemoryStream(bytes);

                        Microsoft.SharePoint.Client.File file;
                        if (UseOnPrem)
                        {
                            Microsoft.SharePoint.Client.File.SaveBinaryDirect(ctx, fileUrl, stream, true);


                            // Re-acquire the file object so that we can add the check-in comment.
                            var resFilePath = ResourcePath.FromDecodedUrl(fileUrl);

                            file = web.GetFileByServerRelativePath(resFilePath);

                            TryCheckIn(ctx, file, "Initial upload.", CheckinType.MinorCheckIn);
                            // UniqueId must be loaded before the return reads it. This load covers
                            // the on-prem branch, where SaveBinaryDirect left no loaded object.
                            ctx.Load(file);
                            ctx.ExecuteQuery();
                        }
                        else
                        {
                            int lastForwardSlashPos = fileUrl.LastIndexOf("/", StringComparison.Ordinal) + 1;
                            string fileNameToUse = fileUrl.Substring(lastForwardSlashPos);
                            var fileCreationInformation = new FileCreationInformation
                            {
                                Url = fileNameToUse,
                                ContentStream = stream,
                                Overwrite = true
                            };

                            file = folder.Files.Add(fileCreationInformation);
                            ctx.Load(file);
                            ctx.ExecuteQuery();
                        }
                        // As in CreateFile, a failing major check-in is ignored, and the UniqueId
                        // loaded above is still returned.
                        try
                        {
                            file.CheckIn("Initial upload.", CheckinType.MajorCheckIn);
                            ctx.ExecuteQuery();
                        }
                        catch { }

                        if (Password != null) Context = GetSharePointContext();
                        LogMessage("New file successfully created!");
                        return file.UniqueId;
                    }
                }
                catch (Exception ex)
                {
                    LogErrorMessage(ex);
                    return Guid.Empty;
                }
            }
            NotAuthenticatedException();
            return Guid.Empty;
        }
        #endregion
    }
}
