/*
 * Queries SharePoint folders, files and list items through the search service and through a paged
 * CAML list query, and turns the result rows into flat lists of folder and item records. Each
 * record also carries the descendants found beside it. The public methods share one pattern: check
 * IsAuthenticated, open the Context client context, page through the results, then de-duplicate
 * and sort by Path. Failures are logged and become a null return instead of being thrown, so
 * callers must treat null as failure. The error helpers at the top only log a message, and
 * CustomFileException picks one of them from the text of a caught exception.
 */
using SollaRo.CommonServicesReference.CommonClasses;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Utilities;
using Microsoft.SharePoint.Client.Search.Query;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Client = SollaRo.CommonServicesReference.CommonClasses.Client;
using System.Runtime.Remoting.Contexts;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Shared.Protocol;
using System.Transactions;
using System.IO;

namespace SharePointCrudLibrary
{
    public partial class SharePointCrud
    {

        #region Custom Errors
        /// <summary>
        /// Each helper in this region builds an Exception with a fixed message and an empty inner
        /// exception and passes it to LogErrorMessage. None of them throws, so the caller keeps
        /// running after the call and must return or stop on its own.
        /// </summary>
        private void FileNotCheckedOutException()
        {
            Exception ex = new Exception("File is not checked out!", new Exception());
            LogErrorMessage(ex);
        }
        private void ContentTypeNotFoundException()
        {
            Exception ex = new Exception("Content Type not found!", new Exception());
            LogErrorMessage(ex);
        }
        private void ObjectNotFoundException()
        {
            Exception ex = new Exception("Object not found!", new Exception());
            LogErrorMessage(ex);
        }
        private void FileExistsException()
        {
            Exception ex = new Exception("File exists!", new Exception());
            LogErrorMessage(ex);
        }
        private void SiteExistsException()
        {
            Exception ex = new Exception("Site already in use!", new Exception());
            LogErrorMessage(ex);
        }
        private void TaskAlreadyStartedException()
        {
            Exception ex = new Exception("Task already started!", new Exception());
            LogErrorMessage(ex);
        }
        private void TaskAlreadyCompletedException()
        {
            Exception ex = new Exception("Task already completed!", new Exception());
            LogErrorMessage(ex);
        }
        private void TaskNotStartedException()
        {
            Exception ex = new Exception("Task not started yet!", new Exception());
            LogErrorMessage(ex);
        }
        /// <summary>
        /// Matches lower-cased substrings of the exception message to choose one of the named error
        /// helpers. Returns true when a phrase matched; otherwise it logs the raw exception and
        /// returns false. The tests run in order and the first hit wins, so the order of the blocks
        /// is part of the behaviour.
        /// </summary>
        private Boolean CustomFileException(Exception ex)
        {
            // Checked before the file-not-found phrases, because a message such as "Column
            // 'Amount' does not exist" would otherwise hit "does not exist" below and be reported
            // as a missing file.
            if (ex.Message.ToLower().StartsWith("column") && ex.Message.ToLower().IndexOf("does not exist") >= 0)
            {
                ColumnNotFoundException(ex.Message);
                return true;
            }
            // Any one of the three phrases counts as a missing file. "cannot open" and "file not
            // found" catch messages that never say "does not exist".
            foreach (string s in new[] { "cannot open", "file not found", "does not exist" })
            {
                if (ex.Message.ToLower().Contains(s))
                {
                    FileNotFoundException();
                    return true;
                }
            }
            foreach (string s in new[] { "you can only approve" })
            {
                if (ex.Message.ToLower().Contains(s))
                {
                    FileApprovalNotSetException();
                    return true;
                }
            }
            foreach (string s in new[] { "you can only unpublish" })
            {
                if (ex.Message.ToLower().Contains(s))
                {
                    FileNotPublishedException();
                    return true;
                }
            }
            // Must stay ahead of the plain "checked out" test. "file is not checked out" also
            // contains "checked out", so swapping the two blocks would report every
            // not-checked-out error as checked-out.
            foreach (string s in new[] { "not checked out" })
            {
                if (ex.Message.ToLower().Contains(s))
                {
                    FileNotCheckedOutException();
                    return true;
                }
            }
            foreach (string s in new[] { "checked out" })
            {
                if (ex.Message.ToLower().Contains(s))
                {
                    FileCheckedOutException();
                    return true;
                }
            }
            // An access-denied message is reported through NotAuthenticatedException, the same
            // helper used when IsAuthenticated is false.
            foreach (string s in new[] { "access denied" })
            {
                if (ex.Message.ToLower().Contains(s))
                {
                    NotAuthenticatedException();
                    return true;
                }
            }
            foreach (string s in new[] { "from null object" })
            {
                if (ex.Message.ToLower().Contains(s))
                {
                    ObjectNotFoundException();
                    return true;
                }
            }
            foreach (string s in new[] { "already exists" })
            {
                if (ex.Message.ToLower().Contains(s))
                {
                    FileExistsException();
                    return true;
                }
            }
            foreach (string s in new[] { "already in use" })
            {
                if (ex.Message.ToLower().Contains(s))
                {
                    SiteExistsException();
                    return true;
                }
            }
            // No phrase matched, so the original exception is logged unchanged and false tells the
            // caller that no specific error was raised.
            LogErrorMessage(ex);
            return false;
        }
        #endregion


        /// <summary>
        /// Returns one Client per search hit, filled only with the Title field. Hits are
        /// non-document list items whose ContentTypeId matches the argument. Returns null when not
        /// authenticated or when any query fails.
        /// </summary>
        public List<Client> GetClientsWithSearch(string contentTypeId)
        {
            if (IsAuthenticated)
            {
                List<Client> returnResults = new List<Client>();
                try
                {
                    int startRow = 0;
                    using (ClientContext context = Context)
                    {
                        // The content type id is inserted between single quotes unchanged, so the
                        // caller must pass it in the form the search index stores.
                        string keyWord = "(contentclass:STS_ListItem AND IsDocument:False) ContentTypeId: '" + contentTypeId + "'";
                        SearchExecutor searchExecutor = new SearchExecutor(context);
                        ClientResult<ResultTableCollection> results;
                        // Pages by start row in steps of 500. With 1,200 matches the queries start
                        // at 0, 500, 1000 and 1500; the last one returns no rows and ends the
                        // loop, so there is always one extra empty round trip.
                        do
                        {
                            KeywordQuery query = GetClientSearchQuery(context, keyWord, startRow, 500);
                            results = searchExecutor.ExecuteQuery(query);
                            // The searcher's ExecuteQuery only queues the request. The context's
                            // ExecuteQuery sends it, and results.Value cannot be read before then.
                            context.ExecuteQuery();
                            // Only the first result table is read; each of its rows is keyed by
                            // managed property name.
                            var items = results.Value[0].ResultRows.ToList();                            
                            foreach (var item in items)
                            {
                                // TryGetValue leaves title null when the row has no Title column,
                                // and the null-conditional then stores a null Title instead of
                                // failing.
                                item.TryGetValue("Title", out var title);
                                returnResults.Add(new Client { Title = title?.ToString() });
                            }
                            startRow += 500;
                        } while (results.Value[0].ResultRows.Any());

                        LogMessage("Files successfully retrieved!");
                    }
                    return returnResults;
                }
                catch (Exception ex)
                {
                    LogErrorMessage(ex);
                    // Rows already collected are discarded; the caller gets null, not a partial
                    // list.
                    return null;
                }
            }
            else
            {
                NotAuthenticatedException();
                return null;
            }
        }

        /// <summary>
        /// Lists every document-library folder at or below folderUrl as a flat list. Each entry's
        /// SubFolders holds every deeper folder found in the same result page, not only its direct
        /// children. Returns null on any failure or when not authenticated.
        /// </summary>
        public List<SearchResultFolder> GetFolderPathsWithSearch(string folderUrl)
        {
            if (IsAuthenticated)
            {
                var searchResult = new List<SearchResultFolder>();
                try
                {
                    int startRow = 0;
                    using (ClientContext context = Context)
                    {
                        var encodedFolderName = HttpUtility.UrlPathEncode(folderUrl.Substring(folderUrl.LastIndexOf("/")), true);

                        // The * after the quoted path makes this a prefix match, so the folder
                        // itself and everything under it qualify. IsContainer and the content
                        // class keep only library folders.
                        string keyWord = "path:\"" + folderUrl + "\"* IsContainer:true contentclass:\"STS_ListItem_DocumentLibrary\"";
                        SearchExecutor searchExecutor = new SearchExecutor(context);
                        ClientResult<ResultTableCollection> results = null;
                        do
                        {
                            KeywordQuery query = GetFileSearchQuery(context, keyWord, startRow, 500);
                            if (query == null)
                                throw new Exception("KEY WORD QUERY NULL");

                            try
                            {
                                results = searchExecutor.ExecuteQuery(query);
                                context.ExecuteQuery();
                            }
                            catch (Exception ex)
                            {
                                // The inner catch logs the query failure with its own marker text
                                // and rethrows a new exception that carries only the message. The
                                // outer catch then logs it again and returns null.
                                LogAppError("Templates", "6.8.9", Context.Url, Context.Url, "", "SharePointCrud.GetFolderPathsWithSearch ERROR 1 " + ex.Message, "", "", "", ex.Message);
                                throw new Exception(ex.Message);
                            }



                            // Query errors reported by the service are logged with their count but
                            // do not stop the loop; the rows that came back are still used.
                            if (results.Value.QueryErrors != null)
                            {
                                LogAppError("Templates", "6.8.9", Context.Url, Context.Url, "", string.Format("SharePointCrud.GetFolderPathsWithSearch QUERY ERRORS NOT NULL {0}", results.Value.QueryErrors.Count), "", "", "", "HAS ERROR5");
                            }

                            // Rows are sorted by Path, so within this page a parent folder is
                            // handled before the folders beneath it.
                            var items = results.Value[0].ResultRows.ToList().OrderBy(x => x["Path"]);

                            foreach (var item in items)
                            {
                                var itemPath = item["Path"].ToString();
                                var parentLink = item["ParentLink"].ToString();
                                var res = new SearchResultFolder
                                {
                                    Id = item["DocId"].ToString(),
                                    Name = System.IO.Path.GetFileName(itemPath),                                    
                                    Path = itemPath,
                                    ParentPath = parentLink,
                                    ParentRelativePath = parentLink.Replace(context.Url, ""),
                                    RelativePath = itemPath.Replace(context.Url, "")                                    
                                };

                                // Descendants are found by string prefix on the full Path, and
                                // only within the current page. Folders that land in another
                                // 500-row page are not attached here, though they still appear as
                                // entries of their own.
                                var subFolders = results.Value[0].ResultRows.ToList().Where(x => x["Path"].ToString().StartsWith(itemPath) && x["Path"].ToString() != itemPath).ToList();
                                if (subFolders.Any())
                                {
                                    res.HasSubFolders = true;
                                    foreach (var subFolder in subFolders)
                                    {
                                        var subFolderPath = subFolder["Path"].ToString();
                                        var subFolderParentLink = subFolder["ParentLink"].ToString();
                                        var subFolderRes = new SearchResultFolder
                                        {
                                            Id = subFolder["DocId"].ToString(),
                                            Name = System.IO.Path.GetFileName(subFolderPath),
                                            Path = subFolderPath,
                                            ParentPath = subFolderParentLink,
                                            ParentRelativePath = subFolderParentLink.Replace(context.Url, ""),
                                            RelativePath = subFolderPath.Replace(context.Url, "")                                            
                                        };

                                        res.SubFolders.Add(subFolderRes);
                                    }
                                }

                                searchResult.Add(res);
                            }
                            startRow += 500;

                            // Re-sorting after each page keeps the growing list in Path order; the
                            // final sort below repeats this after de-duplication.
                            searchResult = searchResult.OrderBy(x => x.Path).ToList();

                        } while (results.Value[0].ResultRows.Any());

                        // Entries that DistinctItemComparer treats as equal are collapsed into one
                        // before the final sort by Path.
                        var distinctFolders = searchResult.Distinct(new DistinctItemComparer());

                        return distinctFolders.OrderBy(x => x.Path).ToList();
                    }
                }
                catch (Exception ex)
                {
                    LogErrorMessage(ex);
                    LogAppError("Templates", "6.8.9", Context.Url, Context.Url, "", "SharePointCrud.GetFolderPathsWithSearch ERROR 2 " + ex.Message, "", "", "", ex.Message);
                    return null;
                }
            }
            else
            {
                NotAuthenticatedException();
                LogAppError("Templates", "6.8.9", Context.Url, Context.Url, "", "SharePointCrud.GetFolderPathsWithSearch NotAuthenticatedException", "", "", "", "NotAuthenticatedException");
                return null;

            }
        }

        /// <summary>
        /// Builds the same kind of flat folder list as GetFolderPathsWithSearch, but reads the list
        /// titled "Documents" directly through GetAllFolders instead of the search index. All
        /// folders arrive at once, so descendants are matched across the whole result rather than
        /// per page.
        /// </summary>
        public List<SearchResultFolder> GetFolderPathsWithListQuery(string folderUrl)
        {
            if (IsAuthenticated)
            {
                var searchResult = new List<SearchResultFolder>();
                try
                {
                    using (ClientContext context = Context)
                    {
                        var uri = new Uri(folderUrl);
                        // FileRef and FileDirRef are server-relative, so this scheme-and-host
                        // prefix turns them back into absolute URLs. The scheme is always https,
                        // whatever scheme folderUrl used.
                        var serverAddress = "https://" + uri.Host;

                        // AbsolutePath keeps percent-encoding, e.g.
                        // "/sites/hr/Shared%20Documents", and GetAllFolders unescapes it before
                        // querying.
                        var items = GetAllFolders(uri.AbsolutePath, "Documents");

                        // GetAllFolders has already logged its own failure. This turns its null
                        // into an exception, so the catch below logs again and returns null.
                        if (items == null)
                        {
                            throw new Exception("Unable to retrieve folders - possible listview threshold");
                        }

                        // GetAllFolders returns a List, so the cast normally succeeds and ToList
                        // runs only for other sequences.
                        var listItems = items as IList<ListItem> ?? items.ToList();
                        var itemCount = listItems.Count;

                        for (var i = 0; i < itemCount; i++)
                        {
                            var itemPath = serverAddress + listItems[i].FieldValuesAsText["FileRef"];
                            var parentLink = serverAddress + listItems[i].FieldValuesAsText["FileDirRef"];
                            var res = new SearchResultFolder
                            {
                                Id = listItems[i].FieldValuesAsText["UniqueId"],
                                Name = System.IO.Path.GetFileName(itemPath),
                                Path = itemPath,
                                ParentPath = parentLink,
                                ParentRelativePath = parentLink.Replace(context.Url, ""),
                                RelativePath = itemPath.Replace(context.Url, "")

                            };

                            // The whole folder list is scanned again for each item, so the work
                            // grows with the square of the folder count. A descendant is any
                            // folder whose absolute path starts with this one's and is not equal
                            // to it.
                            var subFolders = listItems.Where(x => (serverAddress + x.FieldValuesAsText["FileRef"]).StartsWith(itemPath) && serverAddress + x.FieldValuesAsText["FileRef"] != itemPath).ToList();
                            if (subFolders.Any())
                            {
                                res.HasSubFolders = true;
                                foreach (var subFolder in subFolders)
                                {
                                    var subFolderPath = serverAddress + subFolder.FieldValuesAsText["FileRef"];
                                    var subFolderParentLink = serverAddress + subFolder.FieldValuesAsText["FileDirRef"];
                                    var subFolderRes = new SearchResultFolder
                                    {
                                        Id = subFolder.FieldValuesAsText["UniqueId"],
                                        Name = System.IO.Path.GetFileName(subFolderPath),
                                        Path = subFolderPath,
                                        ParentPath = subFolderParentLink,
                                        ParentRelativePath = subFolderParentLink.Replace(context.Url, ""),
                                        RelativePath = subFolderPath.Replace(context.Url, "")
                                    };

                                    res.SubFolders.Add(subFolderRes);
                                }
                            }

                            searchResult.Add(res);
                        }
                        LogMessage("Folders successfully retrieved!");
                        var distinctFolders = searchResult.Distinct(new DistinctItemComparer());

                        return distinctFolders.OrderBy(x => x.Path).ToList();
                    }
                }
                catch (Exception ex)
                {
                    LogErrorMessage(ex);
                    LogAppError("Templates", "6.8.9", Context.Url, Context.Url, "", "SharePointCrud.GetFolderPathsWithListQuery " + ex.Message, "", "", "", ex.Message);
                    return null;
                }
            }
            else
            {
                NotAuthenticatedException();
                return null;
            }
        }

        /// <summary>
        /// Returns the folder items of listName below folderPath, at every depth, with their FileRef,
        /// FileDirRef and UniqueId. folderPath may be percent-encoded. Returns null when the query fails.
        /// </summary>
        private List<ListItem> GetAllFolders(string folderPath, string listName)
        {
            try
            {
                using (ClientContext context = Context)
                {
                    List list = context.Web.Lists.GetByTitle(listName);

                    CamlQuery camlQuery = new CamlQuery();
                    // The folder URL is set in decoded form, e.g. "/sites/hr/Shared Documents/A"
                    // rather than its percent-encoded text.
                    camlQuery.FolderServerRelativeUrl = Uri.UnescapeDataString(folderPath);
                    // FSObjType equal to 1 selects folders only, RecursiveAll reaches every depth
                    // below the folder, and only the three listed fields are requested.
                    camlQuery.ViewXml = "<View Scope='RecursiveAll'><Query><Where><Eq><FieldRef Name='FSObjType' />" +
                        "<Value Type='Integer'>1</Value></Eq></Where></Query>" +
                        "<ViewFields><FieldRef Name='FileRef' /><FieldRef Name='FileDirRef' /><FieldRef Name='UniqueId' /></ViewFields>" +
                        "<RowLimit>5000</RowLimit></View>";

                    List<ListItem> folders = new List<ListItem>();
                    // RowLimit caps each request at 5,000 rows. The ListItemCollectionPosition
                    // from one page is fed into the next request and becomes null after the last
                    // page, which ends the loop.
                    do
                    {
                        ListItemCollection listItems = list.GetItems(camlQuery);
                        context.Load(listItems);
                        context.ExecuteQuery();

                        folders.AddRange(listItems);
                        camlQuery.ListItemCollectionPosition = listItems.ListItemCollectionPosition;
                    } while (camlQuery.ListItemCollectionPosition != null);

                    return folders;
                }
            }
            catch (Exception ex)
            {
                LogErrorMessage(ex);
                return null;
            }
        }

        /// <summary>
        /// Finds the search row whose Path equals folderUrl, then loads that folder as a Folder
        /// object. Returns null when no page contains such a row, or on failure. The comparison is
        /// exact, case-sensitive text, so folderUrl must be written the way the index writes Path.
        /// </summary>
        public Folder GetFolderWithSearch(string folderUrl)
        {
            if (IsAuthenticated)
            {
                try
                {
                    int startRow = 0;
                    using (ClientContext context = Context)
                    {
                        string keyWord = "path:\"" + folderUrl + "\"* IsContainer:True";
                        SearchExecutor searchExecutor = new SearchExecutor(context);
                        ClientResult<ResultTableCollection> results;
                        do
                        {
                            KeywordQuery query = GetFileSearchQuery(context, keyWord, startRow, 500);
                            results = searchExecutor.ExecuteQuery(query);
                            context.ExecuteQuery();
                            var items = results.Value[0].ResultRows.ToList().OrderBy(x => x["Path"]);

                            foreach (var item in items)
                            {
                                var myPath = item["Path"].ToString();
                                var parentLink = item["ParentLink"].ToString();
                                // The first exact match returns at once, and later pages are not
                                // requested.
                                if (myPath == folderUrl)
                                {
                                    // The full URL is turned into a server-relative one and
                                    // wrapped with ResourcePath.FromDecodedUrl, so characters such
                                    // as '%' or '#' in folder names are taken literally.
                                    var folder = context.Web.GetFolderByServerRelativePath(ResourcePath.FromDecodedUrl(GetServerRelativeUrlFromFullUrlNonEncoded(myPath)));
                                    context.Load(folder);
                                    // A second round trip is needed because the folder's
                                    // properties are filled only when ExecuteQuery runs on the
                                    // Load request.
                                    context.ExecuteQuery();
                                    return folder;
                                }
                            }

                            startRow += 500;
                        } while (results.Value[0].ResultRows.Any());

                    }
                    return null;
                }
                catch (Exception ex)
                {
                    LogErrorMessage(ex);
                    return null;
                }
            }
            else
            {
                NotAuthenticatedException();
                return null;
            }
        }

        /// <summary>
        /// Lists every file and folder under folderUrl, with IsContainer kept as the text the index
        /// returns. Each entry's SubFolders holds every row in the same page whose Path extends its
        /// own, and that can include files as well as folders.
        /// </summary>
        public List<SearchResultItem> GetAllItemsPathsWithSearch(string folderUrl)
        {
            if (IsAuthenticated)
            {
                var searchResult = new List<SearchResultItem>();
                try
                {
                    int startRow = 0;
                    using (ClientContext context = Context)
                    {
                        // The URL is path-encoded before it goes into the query.
                        // GetFolderPathsWithSearch, by contrast, uses folderUrl as given.
                        folderUrl = HttpUtility.UrlPathEncode(folderUrl, false);
                        // There is no IsContainer or content class filter, so files, folders and
                        // any other indexed item under the path are returned.
                        string keyWord = "path:\"" + folderUrl + "\"*";
                        SearchExecutor searchExecutor = new SearchExecutor(context);
                        ClientResult<ResultTableCollection> results;
                        do
                        {
                            KeywordQuery query = GetFileSearchQuery(context, keyWord, startRow, 500);
                            results = searchExecutor.ExecuteQuery(query);
                            context.ExecuteQuery();
                            var items = results.Value[0].ResultRows.ToList().OrderBy(x => x["Path"]);
                            foreach (var item in items)
                            {
                                var myPath = item["Path"].ToString();
                                var parentLink = item["ParentLink"].ToString();
                                var isContainer = item["IsContainer"].ToString();
                                var res = new SearchResultItem
                                {
                                    Id = item["DocId"].ToString(),
                                    Name = System.IO.Path.GetFileName(myPath),
                                    Path = myPath,
                                    ParentPath = parentLink,                                    
                                    IsContainer = isContainer
                                };

                                // This query is lazy and is enumerated twice, once by Any and once
                                // by the loop, so the page's rows are filtered twice.
                                var subFolders = results.Value[0].ResultRows.ToList().Where(x => x["Path"].ToString().StartsWith(myPath) && x["Path"].ToString() != myPath);
                                if (subFolders.Any())
                                {
                                    res.HasSubFolders = true;
                                    foreach (var subFolder in subFolders)
                                    {
                                        var subFolderPath = subFolder["Path"].ToString();                           
                                        var subFolderParentLink = subFolder["ParentLink"].ToString();                               
                                        var subFolderIsContainer = subFolder["IsContainer"].ToString();
                                        var subFolderRes = new SearchResultItem
                                        {
                                            Id = subFolder["DocId"].ToString(),
                                            Name = System.IO.Path.GetFileName(subFolderPath),
                                            Path = subFolderPath,
                                            ParentPath = subFolderParentLink,                                            
                                            IsContainer = subFolderIsContainer
                                        };

                                        res.SubFolders.Add(subFolderRes);
                                    }
                                }

                                searchResult.Add(res);
                            }
                            startRow += 500;

                            searchResult = searchResult.OrderBy(x => x.Path).ToList();

                        } while (results.Value[0].ResultRows.Any());

                        LogMessage("Items successfully retrieved!");
                        // Entries that DistinctItemComparerItem treats as equal are merged before
                        // the final sort by Path.
                        var distinctItems = searchResult.Distinct(new DistinctItemComparerItem());
                        return distinctItems.OrderBy(x => x.Path).ToList();
                    }
                }
                catch (Exception ex)
                {
                    LogErrorMessage(ex);
                    return null;
                }
            }
            else
            {
                NotAuthenticatedException();
                return null;
            }

        }





        #region delete

        /// <summary>
        /// Builds a tree from a flat list. Items whose ParentPath equals this item's Path become
        /// its direct children, and each child is processed the same way, so a call on a root fills
        /// SubFolders at every level below it. Children are appended to the existing SubFolders, so
        /// a second call on the same item adds them again. Returns the item it was given.
        /// </summary>
        private SearchResultFolder ProcessTreeItem(SearchResultFolder item, List<SearchResultFolder> returnResults)
        {
            var subItems = returnResults.Where(x => x.ParentPath == item.Path).ToList();
            if (subItems.Any())
            {
                item.HasSubFolders = true;
                foreach (var sItem in subItems)
                {
                    item.SubFolders.Add(sItem);
                    ProcessTreeItem(sItem, returnResults);
                }
            }
            return item;
        }
        #endregion
    }
}
