/*
 * Wraps SharePoint client object model calls that read, create, move, rename, delete and page
 * through folders and files, and most public operations catch failures and return null or false. A
 * constructor either stores a site URL and credentials and builds a ClientContext, or takes a
 * ready context. Authenticate or AuthenticateWithContext must then succeed, because almost every
 * public operation checks IsAuthenticated first. Most operations open the shared Context in a
 * using block, which disposes it when the block ends, and several then assign a new one through
 * GetSharePointContext. CreateFolder and MergeFolders build on the lower methods:
 * EnsureFolderTreeExists walks a path through FolderExists and the private CreateFolder, and
 * MergeFolders moves files, recurses into subfolders and deletes the emptied source.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;

namespace SharePointCrudLibrary
{
    public partial class SharePointCrud
    {

        #region properties
        /// <summary>
        /// Chooses NetworkCredential over SharePoint Online credentials in GetSharePointContext.
        /// When true, GetFolder and RenameFolder also skip the extra property loads they make for
        /// online sites.
        /// </summary>
        public bool UseOnPrem { get; set; }
        public string SharePointUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Set true only by the two authenticate methods, and cleared when retries run out in
        /// FolderExists or the private CreateFolder. Every public operation except
        /// CreateFolderFromFolderArray and the authenticate methods refuses to run while it is
        /// false.
        /// </summary>
        public bool IsAuthenticated { get; private set; }
        public bool OverwriteFileIfNewer { get; set; }
        /// <summary>
        /// The single context that all operations share. It is reassigned after several write
        /// operations because their using blocks dispose it.
        /// </summary>
        public ClientContext Context { get; private set; }

        public bool HasErrors { get; private set; }
        public string Message { get; private set; }
        public string InnerException { get; private set; }
        public string StackTrace { get; private set; }

        #endregion

        #region constructors
        /// <summary>
        /// The properties are assigned before GetSharePointContext runs because it reads them. The
        /// context is only built here, and no request is sent until Authenticate. With the
        /// empty-string defaults Password is non-null, so a new context is created, and
        /// Authenticate later rejects the empty values.
        /// </summary>
        public SharePointCrud(string sharePointUrl = "", string username = "", string password = "",
            bool overwriteFileIfNewer = false, bool useOnPrem = false)
        {
            UseOnPrem = useOnPrem;
            SharePointUrl = sharePointUrl;
            Username = username;
            Password = password;
            OverwriteFileIfNewer = overwriteFileIfNewer;

            IsAuthenticated = false;
            Context = GetSharePointContext();
        }

        /// <summary>
        /// Leaves SharePointUrl, Username and Password null. The null Password makes
        /// GetSharePointContext keep this context instead of building one, and Authenticate rejects
        /// the missing credentials, so AuthenticateWithContext is the matching check for this
        /// constructor.
        /// </summary>
        public SharePointCrud(ClientContext context)
        {
            IsAuthenticated = false;
            Context = context;
        }

        #endregion

        #region authentication
        public bool Authenticate()
        {
            // URL, username and password must all be non-empty; otherwise nothing is sent and the
            // result is false.
            if (!string.IsNullOrEmpty(SharePointUrl) && !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password))
            {
                try
                {
                    // The using block disposes Context once the query finishes, and Context is not
                    // replaced in this method.
                    using (var clientContext = Context)
                    {
                        // The retry extension is used here so that temporary server throttling
                        // does not count as a failed login.
                        clientContext.ExecuteQueryWithIncrementalRetry(5, 30000);
                    }

                    IsAuthenticated = true;
                    LogMessage("successfully authenticated!");
                    return true;
                }
                catch (MaximumRetryAttemptedException ex)
                {
                    IsAuthenticated = false;
                    LogErrorMessage(ex);
                    return false;
                }
                catch (Exception ex)
                {
                    IsAuthenticated = false;
                    LogErrorMessage(ex);
                    return false;
                }
            }
            else
            {
                IsAuthenticated = false;
                NoCredentialsException();
                return false;
            }
        }

        /// <summary>
        /// Same check for an instance built from a ClientContext: only a non-null Context is
        /// required, and a plain ExecuteQuery is sent without retries.
        /// </summary>
        public bool AuthenticateWithContext()
        {
            if (Context != null)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        clientContext.ExecuteQuery();
                    }

                    IsAuthenticated = true;
                    LogMessage("successfully authenticated!");
                    return true;
                }
                catch (Exception ex)
                {
                    IsAuthenticated = false;
                    LogErrorMessage(ex);
                    return false;
                }
            }
            else
            {
                IsAuthenticated = false;
                NoCredentialsException();
                return false;
            }
        }

        /// <summary>
        /// Copies the password one character at a time into a SecureString, which
        /// SharePointOnlineCredentials takes. A null Password never reaches this method because
        /// GetSharePointContext returns early in that case.
        /// </summary>
        private SharePointOnlineCredentials GetSharePointCredentials()
        {
            var securePassword = new SecureString();
            foreach (char c in Password.ToCharArray()) securePassword.AppendChar(c);

            var credentials = new SharePointOnlineCredentials(Username, securePassword);
            return credentials;
        }

        /// <summary>
        /// Builds a fresh context from SharePointUrl, using Windows-style NetworkCredential for
        /// on-premises servers and online credentials otherwise.
        /// </summary>
        private ClientContext GetSharePointContext()
        {
            // An instance built from a ClientContext has no Password: it keeps the caller's context.
            if (Password == null) return Context;

            var context = new ClientContext(SharePointUrl);

            if (UseOnPrem)
            {
                context.Credentials = new NetworkCredential(Username, Password);
            }
            else
            {
                context.Credentials = GetSharePointCredentials();
            }

            return context;
        }
        #endregion

        #region get folder(s)
        /// <summary>
        /// Loads the folder at a server-relative path, and on SharePoint Online also loads its
        /// files, subfolders, list item, parent and properties in the same round trip. On failure
        /// it returns null after CustomFileException, and when not authenticated it returns null
        /// after NotAuthenticatedException.
        /// </summary>
        public Folder GetFolder(string folderUrl)
        {
            // This is one left-to-right pass: "/sites//a" becomes "/sites/a", but "///" becomes
            // "//" rather than "/".
            folderUrl = folderUrl.Replace("//", "/");

            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        Web web = clientContext.Web;
                        ResourcePath resourcePath = ResourcePath.FromDecodedUrl(folderUrl);
                        Folder folder = web.GetFolderByServerRelativePath(resourcePath);

                        // The plain Load fetches the default folder properties, and on-premises
                        // calls stop there.
                        clientContext.Load(folder);

                        if (!UseOnPrem)
                        {
                            clientContext.Load(folder, f => f.ServerRelativeUrl, f => f.Files, f => f.Folders,
                                f => f.ListItemAllFields, f => f.ParentFolder, f => f.Properties);
                        }

                        clientContext.ExecuteQuery();

                        LogMessage("Folder successfully retrieved!");
                        return folder;
                    }
                }
                catch (Exception ex)
                {
                    // Only this exact, case-sensitive message triggers the second attempt. That
                    // attempt loads the same folder without Files, Folders and Properties, so the
                    // returned folder has those collections unloaded.
                    if (ex.Message.IndexOf("exceeds the list view threshold") >= 0)
                    {
                        //funny things start happening when you have too many items in a folder.  you
                        //no longer can get items for the folder, but you can get the folder
                        try
                        {
                            using (var clientContext = Context)
                            {
                                Web web = clientContext.Web;
                                ResourcePath resourcePath = ResourcePath.FromDecodedUrl(folderUrl);
                                Folder folder = web.GetFolderByServerRelativePath(resourcePath);

                                clientContext.Load(folder);

                                if (!UseOnPrem)
                                {
                                    clientContext.Load(folder, f => f.ServerRelativeUrl, f => f.ListItemAllFields, f => f.ParentFolder);
                                }

                                clientContext.ExecuteQuery();

                                LogMessage("Folder successfully retrieved!");
                                return folder;
                            }
                        }
                        catch (Exception)
                        {
                            // The exception from the first attempt is reported, not the one from
                            // the retry.
                            CustomFileException(ex);
                            return null;
                        }
                    }
                    else
                    {
                        CustomFileException(ex);
                        return null;
                    }
                }

            }
            else
            {
                NotAuthenticatedException();
                return null;
            }
        }

        /// <summary>
        /// Unlike GetFolder, the path is not normalised for doubled slashes. A missing folder or a
        /// failed query reports through CustomFileException and returns null.
        /// </summary>
        public FileCollection GetFiles(string folderUrl)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        Web web = clientContext.Web;
                        ResourcePath resourcePath = ResourcePath.FromDecodedUrl(folderUrl);
                        Folder folder = web.GetFolderByServerRelativePath(resourcePath);

                        // Only the files directly inside the folder, each with its path and name.
                        FileCollection files = folder.Files;
                        // Files are loaded with their default properties, which include
                        // ServerRelativeUrl and Name as read by MergeFolders.
                        clientContext.Load(files);
                        clientContext.ExecuteQuery();

                        LogMessage("Files successfully retrieved!");
                        return files;
                    }
                }
                catch (Exception ex)
                {
                    CustomFileException(ex);
                    return null;
                }
            }

            // Reached only when IsAuthenticated is false, because the authenticated branch always
            // returns.
            NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Works the same way as GetFiles, but for subfolders, and also returns null on any
        /// failure.
        /// </summary>
        public FolderCollection GetFolders(string folderUrl)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        Web web = clientContext.Web;
                        ResourcePath resourcePath = ResourcePath.FromDecodedUrl(folderUrl);
                        Folder folder = web.GetFolderByServerRelativePath(resourcePath);

                        // Only the subfolders directly inside the folder, each with its path and name.
                        FolderCollection folders = folder.Folders;
                        clientContext.Load(folders);
                        clientContext.ExecuteQuery();

                        LogMessage("Folders successfully retrieved!");
                        return folders;
                    }
                }
                catch (Exception ex)
                {
                    CustomFileException(ex);
                    return null;
                }
            }

            NotAuthenticatedException();
            return null;
        }
        #endregion

        #region rename folder
        /// <summary>
        /// Moves the folder to newFolderUrl, which can change both its name and its parent.
        /// </summary>
        public Folder RenameFolder(string folderUrl, string newFolderUrl)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        Web web = clientContext.Web;
                        ResourcePath resourcePath = ResourcePath.FromDecodedUrl(folderUrl);
                        Folder folder = web.GetFolderByServerRelativePath(resourcePath);

                        clientContext.Load(folder);  // getting the folder to move

                        if (!UseOnPrem)
                        {
                            clientContext.Load(folder, f => f.Files, f => f.Folders, f => f.ListItemAllFields,
                                f => f.ParentFolder, f => f.Properties);
                        }

                        // This first query loads the folder, so a missing source fails here before
                        // MoveTo is queued.
                        clientContext.ExecuteQuery();

                        folder.MoveTo(newFolderUrl);
                        // The second round trip is what actually performs the move.
                        clientContext.ExecuteQuery();

                        LogMessage("Folder renamed successfully!");
                        return folder;
                    }
                }
                catch (Exception ex)
                {
                    CustomFileException(ex);
                    return null;
                }
            }
            else
            {
                NotAuthenticatedException();
                return null;
            }
        }
        #endregion

        #region create folder(s)
        /// <summary>
        /// Queues one Folders.Add per URL on the root web and sends them all in a single
        /// ExecuteQuery. There is no IsAuthenticated check. An empty array still runs the query and
        /// returns true, while a null array or a failed add reaches the catch and returns false.
        /// </summary>
        public bool CreateFolderFromFolderArray(string[] folderUrls)
        {
            try
            {
                using (var clientContext = Context)
                {
                    foreach (var folderUrl in folderUrls)
                    {
                        Web web = clientContext.Web;
                        web.Folders.Add(folderUrl);
                    }

                    clientContext.ExecuteQuery();
                    // The using block has disposed Context, so a replacement is built. For
                    // context-built instances GetSharePointContext returns the existing object
                    // unchanged.
                    Context = GetSharePointContext();

                    LogMessage("Folders successfully created!");
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogErrorMessage(ex);
                return false;
            }
        }

        /// <summary>
        /// Creates every missing segment of folderUrl, then confirms the result by reading it back
        /// with GetFolder. A null read-back is turned into an exception so that the catch logs it
        /// and returns false.
        /// </summary>
        public bool CreateFolder(string folderUrl)
        {
            if (IsAuthenticated)
            {
                try
                {
                    // Exceptions rethrown by the private CreateFolder during the tree walk land in
                    // the catch below.
                    EnsureFolderTreeExists(folderUrl);
                    var folder = GetFolder(folderUrl);

                    if (folder != null)
                    {
                        LogMessage("Folder successfully created!");

                        // Only credential-based instances rebuild the context; this guard mirrors
                        // the early return in GetSharePointContext.
                        if (Password != null) Context = GetSharePointContext();

                        return true;
                    }
                    else
                    {
                        throw new Exception("Folder not created at " + folderUrl);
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
        #endregion

        #region move folder
        /// <summary>
        /// Moves the contents of sourceFolderUrl into targetFolderUrl recursively: files first,
        /// then each subfolder, then it deletes the source if nothing is left. For example, merging
        /// /sites/t/Src holding a.txt and sub into /sites/t/Dst moves a.txt to /sites/t/Dst/a.txt,
        /// ensures /sites/t/Dst/sub exists, and merges /sites/t/Src/sub into it.
        /// </summary>
        public bool MergeFolders(string sourceFolderUrl, string targetFolderUrl, bool overwriteFiles = false)
        {
            if (IsAuthenticated)
            {
                try
                {
                    // A null result from GetFiles is not tested here; iterating it throws into
                    // this method's own catch.
                    var sourceFiles = GetFiles(sourceFolderUrl);

                    foreach (var sourceFile in sourceFiles)
                    {
                        var sourceFilePath = sourceFile.ServerRelativeUrl;
                        var targetFilePath = targetFolderUrl + "/" + sourceFile.Name;

                        // When overwriteFiles is false, a clashing file is only reported and stays
                        // in the source, which later keeps the source folder from being deleted.
                        if (FileExists(targetFilePath))
                        {
                            if (overwriteFiles)
                            {
                                Console.WriteLine("Overwriting file " + targetFilePath);
                                MoveFile(sourceFilePath, targetFilePath, MoveOperations.Overwrite);
                            }
                            else
                            {
                                Console.WriteLine("File exists on target folder " + targetFilePath);
                            }
                        }
                        else
                        {
                            Console.WriteLine("Moving file " + targetFilePath);
                            MoveFile(sourceFilePath, targetFilePath, MoveOperations.None);
                        }
                    }

                    var sourceFolders = GetFolders(sourceFolderUrl);

                    foreach (var sourceFolder in sourceFolders)
                    {
                        var sourceSubfolderPath = sourceFolder.ServerRelativeUrl;
                        var targetSubfolderPath = targetFolderUrl + "/" + sourceFolder.Name;

                        Console.WriteLine("Preparing folder " + targetSubfolderPath);

                        // The target subfolder must exist before the recursive call moves files
                        // into it.
                        EnsureFolderTreeExists(targetSubfolderPath);

                        // The recursive result is not checked. A subfolder that could not be
                        // emptied stays in place, and its parent then keeps itself too because its
                        // folder count is not zero.
                        MergeFolders(sourceSubfolderPath, targetSubfolderPath, overwriteFiles);
                    }

                    // The collections are read again because those fetched earlier still list the
                    // items that were moved away.
                    sourceFolders = GetFolders(sourceFolderUrl);
                    sourceFiles = GetFiles(sourceFolderUrl);

                    // Only an empty source is deleted, so files that were skipped or left behind
                    // by a failed move are not removed with it.
                    if (CountFolders(sourceFolders) == 0 && CountFiles(sourceFiles) == 0)
                    {
                        DeleteFolder(sourceFolderUrl);
                    }

                    LogMessage("Files and folders successfully moved!");
                    return true;
                }
                catch (Exception ex)
                {
                    CustomFileException(ex);
                    return false;
                }
            }

            NotAuthenticatedException();
            return false;
        }

        /// <summary>
        /// Counts by walking the enumerator, so it works on any IEnumerable; a null collection
        /// throws and the caller's catch handles it.
        /// </summary>
        private static int CountFolders(IEnumerable<Folder> folders)
        {
            var count = 0;

            using (var enumerator = folders.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Counts file collections the same way CountFolders counts folders.
        /// </summary>
        private static int CountFiles(IEnumerable<Microsoft.SharePoint.Client.File> files)
        {
            var count = 0;

            using (var enumerator = files.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    count++;
                }
            }

            return count;
        }
        #endregion

        #region get folders
        /// <summary>
        /// Returns every folder item in the named list at any depth by paging a RecursiveAll CAML
        /// query. The row limit caps each page at 5000 items. Each page's
        /// ListItemCollectionPosition becomes the start of the next, and a null position ends the
        /// loop, so 12000 items take three round trips of 5000, 5000 and 2000.
        /// </summary>
        public List<ListItem> GetFoldersPaged(string listName)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        Web web = clientContext.Web;

                        List docLibrary = web.Lists.GetByTitle(listName);
                        clientContext.Load(docLibrary);
                        // Loading the list first makes a wrong title fail before any paging
                        // starts.
                        clientContext.ExecuteQuery();

                        CamlQuery camlQuery = new CamlQuery();

                        // Only these four fields are loaded on each returned item.
                        camlQuery.ViewXml = "<View Scope='RecursiveAll'><RowLimit>5000</RowLimit>" +
                            "<ViewFields><FieldRef Name='FSObjType' />" +
                            "<FieldRef Name='FileRef' />" +
                            "<FieldRef Name='FileDirRef' />" +
                            "<FieldRef Name='FileLeafRef' /></ViewFields></View>";

                        List<ListItem> allItems = new List<ListItem>();

                        do
                        {
                            ListItemCollection listItems = docLibrary.GetItems(camlQuery);
                            clientContext.Load(listItems);
                            clientContext.ExecuteQuery();
                            // FSObjType "1" marks folders. File rows are dropped after they are
                            // fetched, so a page can add fewer than 5000 items.
                            allItems.AddRange(listItems.Where(b => (string)b["FSObjType"] == "1"));
                            camlQuery.ListItemCollectionPosition = listItems.ListItemCollectionPosition;
                        } while (camlQuery.ListItemCollectionPosition != null);

                        return allItems;
                    }
                }
                catch (Exception ex)
                {
                    CustomFileException(ex);
                    return null;
                }
            }

            NotAuthenticatedException();
            return null;
        }

        #endregion

        #region delete/recycle folders
        /// <summary>
        /// Permanently deletes the folder and everything in it through DeleteObject. Nothing is
        /// loaded first, so a missing folder fails at ExecuteQuery. Both catch branches report it
        /// the same way.
        /// </summary>
        public bool DeleteFolder(string folderUrl)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        Web web = clientContext.Web;
                        ResourcePath resourcePath = ResourcePath.FromDecodedUrl(folderUrl);
                        Folder folder = web.GetFolderByServerRelativePath(resourcePath);

                        folder.DeleteObject();
                        clientContext.ExecuteQuery();

                        // Context is rebuilt because the using block disposed it; the next two
                        // lines run before that disposal.
                        Context = GetSharePointContext();

                        LogMessage("Folder successfully deleted!");
                        return true;
                    }
                }
                catch (FileNotFoundException ex)
                {
                    CustomFileException(ex);
                    return false;
                }
                catch (Exception ex)
                {
                    CustomFileException(ex);
                    return false;
                }
            }
            else
            {
                NotAuthenticatedException();
                return false;
            }
        }

        /// <summary>
        /// Works like DeleteFolder, but sends the folder to the recycle bin, where it can be
        /// restored, instead of deleting it.
        /// </summary>
        public bool RecycleFolder(string folderUrl)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        Web web = clientContext.Web;
                        ResourcePath resourcePath = ResourcePath.FromDecodedUrl(folderUrl);
                        Folder folder = web.GetFolderByServerRelativePath(resourcePath);

                        folder.Recycle();
                        clientContext.ExecuteQuery();

                        Context = GetSharePointContext();

                        LogMessage("Folder successfully recycled!");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    CustomFileException(ex);
                    return false;
                }
            }
            else
            {
                NotAuthenticatedException();
                return false;
            }
        }

        #endregion

        #region folder exists
        /// <summary>
        /// Loads the folder and treats any failure as absence: a missing folder and any other error
        /// both return false. If the retries run out, IsAuthenticated is also cleared, which blocks
        /// every later gated operation until the caller authenticates again.
        /// </summary>
        public bool FolderExists(string folderUrl)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        Web web = clientContext.Web;
                        ResourcePath resourcePath = ResourcePath.FromDecodedUrl(folderUrl);
                        Folder folder = web.GetFolderByServerRelativePath(resourcePath);

                        clientContext.Load(folder);

                        clientContext.ExecuteQueryWithIncrementalRetry(5, 30000);
                        LogMessage("Folder exists!");
                        return true;
                    }
                }
                catch (MaximumRetryAttemptedException ex)
                {
                    IsAuthenticated = false;
                    LogErrorMessage(ex);
                    return false;
                }
                catch (Exception ex)
                {
                    CustomFileException(ex);
                    return false;
                }
            }
            else
            {
                NotAuthenticatedException();
                return false;
            }
        }
        #endregion

        #region utility methods
        /// <summary>
        /// Creates each missing folder along folderUrl, parent before child, adding segments to
        /// tempFolderUrl one at a time. No folder is created directly under "/", "/documentcenter"
        /// or "/sites", and these comparisons are case-sensitive, so "/Sites" is not skipped. For
        /// "/sites/team/Docs/A", "sites" and "team" only extend the path to "/sites/team"; then
        /// "/sites/team/Docs" and "/sites/team/Docs/A" are each checked and created if missing.
        /// </summary>
        private void EnsureFolderTreeExists(string folderUrl)
        {
            if (!FolderExists(folderUrl))
            {
                var tempFolderUrl = "/";
                var folders = folderUrl.Split('/');

                foreach (var s in folders)
                {
                    // Skips the empty segments that come from a leading, trailing or doubled
                    // slash.
                    if (!string.IsNullOrEmpty(s))
                    {
                        if (tempFolderUrl != "/" && tempFolderUrl != "/documentcenter" && tempFolderUrl != "/sites")
                        {
                            if (!FolderExists(tempFolderUrl + "/" + s))
                            {
                                CreateFolder(tempFolderUrl, s);
                            }
                        }

                        // Avoids a double slash when extending the root "/".
                        if (tempFolderUrl != "/")
                        {
                            tempFolderUrl = tempFolderUrl + "/" + s;
                        }
                        else
                        {
                            tempFolderUrl += s;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds newFolder under rootFolder by passing the full path to AddUsingPath with Overwrite
        /// false. Unlike the public methods it rethrows after logging, so EnsureFolderTreeExists
        /// stops at the first failed level and CreateFolder(string) reports the error.
        /// </summary>
        private void CreateFolder(string rootFolder, string newFolder)
        {
            try
            {
                using (var clientContext = Context)
                {
                    Web web = clientContext.Web;
                    ResourcePath parentResourcePath = ResourcePath.FromDecodedUrl(rootFolder);
                    Folder currFolder = web.GetFolderByServerRelativePath(parentResourcePath);

                    ResourcePath tempResourcePath = ResourcePath.FromDecodedUrl(rootFolder + "/" + newFolder);

                    var folderCreationInfo = new FolderCollectionAddParameters { Overwrite = false };
                    currFolder.Folders.AddUsingPath(tempResourcePath, folderCreationInfo);
                    clientContext.ExecuteQueryWithIncrementalRetry(5, 30000);

                    if (Password != null) Context = GetSharePointContext();
                }
            }
            catch (MaximumRetryAttemptedException ex)
            {
                // Running out of retries also marks the instance as unauthenticated before the
                // exception is rethrown.
                IsAuthenticated = false;
                LogErrorMessage(ex);
                throw ex;
            }
            catch (Exception ex)
            {
                LogErrorMessage(ex);
                throw ex;
            }
        }
        #endregion

        #region get files from list & view

        /// <summary>
        /// Pages through the list the same way as GetFoldersPaged, but keeps file rows and loads a
        /// wider set of fields, including several library-specific columns. Every request this
        /// context sends carries httpDecorate as its HTTP User-Agent.
        /// </summary>
        public List<ListItem> GetFilesPaged(string listName, string httpDecorate)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        Web web = clientContext.Web;

                        // The handler is attached before the first ExecuteQuery, so the library
                        // lookup also carries the header. It is never removed from the context.
                        clientContext.ExecutingWebRequest += (sender, e) => {
                            e.WebRequestExecutor.WebRequest.UserAgent = httpDecorate;
                        };

                        List docLibrary = web.Lists.GetByTitle(listName);
                        clientContext.Load(docLibrary);
                        clientContext.ExecuteQuery();

                        CamlQuery camlQuery = new CamlQuery();
                        camlQuery.ViewXml = "<View Scope='RecursiveAll'><RowLimit>5000</RowLimit>" +
                            "<ViewFields><FieldRef Name='Name' />" +
                            "<FieldRef Name='Title' />" +
                            "<FieldRef Name='FSObjType' />" +
                            "<FieldRef Name='FileRef' />" +
                            "<FieldRef Name='FileDirRef' />" +
                            "<FieldRef Name='Client' />" +
                            "<FieldRef Name='ClientGroup' />" +
                            "<FieldRef Name='TaxYear' />" +
                            "<FieldRef Name='DocCategory' />" +
                            "<FieldRef Name='SubCategory' />" +
                            "<FieldRef Name='TaxYearFilter' />" +
                            "<FieldRef Name='FileLeafRef' /></ViewFields></View>";

                        List<ListItem> allItems = new List<ListItem>();

                        do
                        {
                            ListItemCollection listItems = docLibrary.GetItems(camlQuery);
                            clientContext.Load(listItems);
                            clientContext.ExecuteQuery();
                            // FSObjType "0" marks files. Folder rows are dropped after they are
                            // fetched, so a page can add fewer than 5000 items.
                            allItems.AddRange(listItems.Where(b => (string)b["FSObjType"] == "0"));
                            camlQuery.ListItemCollectionPosition = listItems.ListItemCollectionPosition;
                        } while (camlQuery.ListItemCollectionPosition != null);

                        return allItems;
                    }
                }
                catch (Exception ex)
                {
                    CustomFileException(ex);
                    return null;
                }
            }

            NotAuthenticatedException();
            return null;
        }

        #endregion
    }
}
