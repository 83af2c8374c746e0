/*
 * Lists documents under a SharePoint folder, either through paged keyword search or through a
 * single CAML list query, and returns their paths with sizes, modified dates or extra managed
 * properties; it also counts files, builds keyword queries, checks files in and out, and writes
 * usage and error rows to Azure table storage. The search methods share one pattern: build a
 * path-prefix KQL query, pass it to GetFileSearchQuery with an advancing start row, run it through
 * a SearchExecutor on Context, and keep fetching 500-row pages until one comes back empty. Each
 * public method first checks IsAuthenticated and otherwise calls NotAuthenticatedException. Nested
 * types hold size/date pairs and folder trees, with comparers that treat folders as equal by path.
 * GetFileSearchQuery reports its own failures through LogAppError, which never throws.
 */
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using SollaRo.CommonServicesReference.AzureEntities;
using System.Diagnostics;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using System.Globalization;


namespace SharePointCrudLibrary
{
    public partial class SharePointCrud
    {
        #region GetFilePathsWithSearch

        /// <summary>
        /// Returns the full URL of every document the search index holds under folderUrl, fetched
        /// 500 rows at a time from row 0; on failure the error is logged and null is returned
        /// instead of thrown.
        /// </summary>
        public List<string> GetFilePathsWithSearch(string folderUrl)
        {
            if (IsAuthenticated)
            {
                var filePaths = new List<string>();
                try
                {
                    var startRow = 0;
                    // Context is wrapped in using, so the context obtained here is disposed when
                    // this call ends.
                    using (var cc = Context)
                    {
                        // The quoted path followed by * matches every indexed item whose path
                        // starts with folderUrl, and IsDocument:True drops folders and list items.
                        var query = $@"path:""{folderUrl}""* IsDocument:True";
                        Microsoft.SharePoint.Client.Search.Query.SearchExecutor searchExec =
                            new Microsoft.SharePoint.Client.Search.Query.SearchExecutor(cc);

                        ClientResult<ResultTableCollection> results;
                        do
                        {
                            // Each pass builds a new query at the current start row; the executor
                            // call is only queued until cc.ExecuteQuery sends it, so results.Value
                            // can be read only after that call.
                            var kQuery = GetFileSearchQuery(cc, query, startRow, 500);
                            results = searchExec.ExecuteQuery(kQuery);
                            cc.ExecuteQuery();

                            // Rows whose Path is missing or empty are skipped, so the list can be
                            // shorter than the number of hits.
                            filePaths.AddRange(results.Value[0].ResultRows
                                .Select(resultRow => resultRow["Path"] as string)
                                .Where(path => !string.IsNullOrEmpty(path)));

                            // The loop stops only on the first empty page, so 1200 hits fetch rows
                            // 0, 500, 1000 (200 rows) and then 1500, which is empty: four round
                            // trips.
                            startRow += 500;
                        } while (results.Value[0].ResultRows.Any());

                        LogMessage("Files successfully retrieved!");
                        return filePaths;
                    }
                }
                catch (Exception ex)
                {
                    LogErrorMessage(ex);
                    // Null rather than an empty list signals failure, so callers can tell an error
                    // from a folder with no files.
                    return null;
                }
            }
            NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Same paged search, but starting at the caller's startRow and keeping each hit's Size;
        /// the index is queried under baseFolderUrl, and the results are then narrowed to paths
        /// that start with actualfolderUrl.
        /// </summary>
        public List<KeyValuePair<string, int>> GetFilePathsWithSearch(string baseFolderUrl, string actualfolderUrl, int startRow)
        {
            if (IsAuthenticated)
            {
                var validResources = new List<KeyValuePair<string, int>>();
                try
                {
                    using (var cc = Context)
                    {
                        int rowLimit = 500;

                        var query = $@"path:""{baseFolderUrl}""* IsDocument:True";
                        Microsoft.SharePoint.Client.Search.Query.SearchExecutor searchExec =
                            new Microsoft.SharePoint.Client.Search.Query.SearchExecutor(cc);

                        ClientResult<ResultTableCollection> results;
                        do
                        {
                            var kKeywords = GetFileSearchQuery(cc, query, startRow, rowLimit);
                            results = searchExec.ExecuteQuery(kKeywords);
                            cc.ExecuteQuery();

                            var filePaths = results.Value[0].ResultRows;

                            foreach (IDictionary<string, object> resultRow in filePaths)
                            {
                                // A row without a Path throws here and ends the whole call through
                                // the catch below; a null Size converts to 0.
                                string path = resultRow["Path"].ToString();
                                // Convert.ToInt32 throws OverflowException for sizes above
                                // int.MaxValue, which also ends the call.
                                int length = Convert.ToInt32(resultRow["Size"]);
                                validResources.Add(new KeyValuePair<string, int>(path, length));
                            }

                            startRow += rowLimit;
                        } while (results.Value[0].ResultRows.Any());

                        LogMessage("Files successfully retrieved!");

                        // The prefix filter ignores case, so /Sites/Docs matches
                        // /sites/docs/a.pdf; it runs only after all pages are loaded, so the whole
                        // base folder is fetched even when actualfolderUrl is narrow.
                        return validResources.Where(x => x.Key.StartsWith(actualfolderUrl, true, System.Globalization.CultureInfo.InvariantCulture)).ToList();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is rethrown as a new Exception that carries only the original
                    // message, without the inner exception or its stack trace.
                    throw new Exception($"{ex.Message}");
                }
            }
            NotAuthenticatedException();
            return null;
        }

        #endregion

        #region GetFilePathsWithSearch With Extra Metadata

        /// <summary>
        /// Method added to retrieve files with a particular metadata
        /// </summary>
        /// <param name="baseFolderUrl"></param>
        /// <param name="actualFolderUrl"></param>
        /// <param name="startRow"></param>
        /// <param name="extraQueryText"></param>
        /// <param name="extraPropertiesToReturn"></param>
        /// <returns></returns>
        public List<Triplet> GetFilePathsWithSearch(string baseFolderUrl, string actualFolderUrl, int startRow, string extraQueryText, List<string> extraPropertiesToReturn)
        {
            // Each Triplet holds the full path in First, the size as a long in Second, and in
            // Third a list of name/value pairs for the requested extra properties.
            if (IsAuthenticated)
            {
                var validResources = new List<Triplet>();

                try
                {
                    using (var cc = Context)
                    {
                        int rowLimit = 500;

                        // extraQueryText is appended directly after IsDocument:True with no
                        // separator, so it must begin with its own space to form a separate KQL
                        // term.
                        var query = $@"path:""{baseFolderUrl}""* IsDocument:True{extraQueryText}";

                        Microsoft.SharePoint.Client.Search.Query.SearchExecutor searchExec =
                            new Microsoft.SharePoint.Client.Search.Query.SearchExecutor(cc);

                        ClientResult<ResultTableCollection> results;
                        do
                        {
                            // The extra properties are added to the select list so rows carry
                            // those columns; the list must not be null, because the loop below
                            // enumerates it for every row.
                            var kKeywords = GetFileSearchQuery(cc, query, startRow, rowLimit, extraPropertiesToReturn);
                            results = searchExec.ExecuteQuery(kKeywords);
                            cc.ExecuteQuery();

                            var filePaths = results.Value[0].ResultRows;

                            foreach (IDictionary<string, object> resultRow in filePaths)
                            {
                                var extraMetaData = new List<KeyValuePair<string, object>>();
                                foreach (var extraProperty in extraPropertiesToReturn)
                                {
                                    // Values are kept as the raw objects search returns, in the
                                    // order of extraPropertiesToReturn.
                                    var val = resultRow[extraProperty];
                                    extraMetaData.Add(new KeyValuePair<string, object>(extraProperty, val));
                                }

                                string path = resultRow["Path"].ToString();
                                // Size is read as Int64 here, so files beyond the int range do not
                                // overflow as they do in the overload above.
                                long length = Convert.ToInt64(resultRow["Size"]);
                                validResources.Add(new Triplet(path, length, extraMetaData));
                            }

                            startRow += rowLimit;
                        } while (results.Value[0].ResultRows.Any());

                        LogMessage("Files successfully retrieved!");

                        // First holds the path, so the same case-insensitive prefix filter as
                        // above applies.
                        return validResources.Where(x => x.First.ToString().StartsWith(actualFolderUrl, true, System.Globalization.CultureInfo.InvariantCulture)).ToList();
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"{ex.Message}");
                }
            }
            NotAuthenticatedException();
            return null;
        }

        #endregion

        #region GetFilePathsMostRecent

        /// <summary>
        /// Returns recently modified files from one list folder through a single CAML query instead
        /// of search; there is no paging, so at most 50 entries come back.
        /// </summary>
        public List<KeyValuePair<string, SizeDateKeyObject>> GetFilePathsMostRecent(string siteUrl, string folderRelativeUrl, string listName, string searchFor)
        {
            if (IsAuthenticated)
            {
                var result = new List<KeyValuePair<string, SizeDateKeyObject>>();
                try
                {
                    using (var cc = Context)
                    {
                        // FSObjType 0 keeps files and drops folders; RecursiveAll scopes the walk
                        // to FolderServerRelativeUrl and everything below it; rows are sorted
                        // newest Modified first before RowLimit cuts them to 50.
                        var camlQuery =
                            @"<View Scope='RecursiveAll'>  
							<RowLimit>50</RowLimit>
							<Query> 
								<Where>
									<Eq>
										<FieldRef Name='FSObjType' />
										<Value Type='Integer'>0</Value>
									</Eq>
								</Where>
								<OrderBy>
									<FieldRef Name='Modified' Ascending='FALSE'/>
								</OrderBy> 
							</Query> 
						   <QueryOptions>
							  <ViewAttributes Scope='RecursiveAll' />
						   </QueryOptions>
							<ViewFields>
								<FieldRef Name='FileLeafRef' />
								<FieldRef Name='Title' />
								<FieldRef Name='ID' />
								<FieldRef Name='FileRef' />
								<FieldRef Name='Created' />
								<FieldRef Name='Modified' />
								<FieldRef Name='File_x0020_Size' />
							</ViewFields> 
						</View>";

                        CamlQuery query = new CamlQuery();
                        query.FolderServerRelativeUrl = folderRelativeUrl;
                        query.ViewXml = camlQuery;

                        var pages = GetListByName(listName);

                        var spPageItems = pages.GetItems(query);
                        // Load and ExecuteQuery send the single request; the item collection is
                        // empty until that call returns.
                        cc.Load(spPageItems);
                        cc.ExecuteQuery();
                        LogMessage("Files successfully retrieved!");
                        foreach (ListItem resultRow in spPageItems)
                        {
                            // siteUrl is prepended as is, with no separator added, since FileRef
                            // is server-relative and already begins with a slash.
                            var siteUrlKey = siteUrl + resultRow["FileRef"].ToString();
                            // File_x0020_Size is the encoded internal name of the file size field,
                            // converted to int like the Size column in the search overloads.
                            var fileSize = Convert.ToInt32(resultRow["File_x0020_Size"]);
                            var modifiedDate = Convert.ToDateTime(resultRow["Modified"]);
                            result.Add(new KeyValuePair<string, SizeDateKeyObject>(siteUrlKey, new SizeDateKeyObject(fileSize, modifiedDate)));
                        }

                        return result;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"{ex.Message}");
                }
            }
            NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Lists every document under actualfolderUrl by search, optionally only those whose file
        /// name contains fileNameFilter, then returns the limitResultSet entries with the latest
        /// LastModifiedTime.
        /// </summary>
        public List<KeyValuePair<string, SizeDateKeyObject>> GetFilePathsWithSearchMostRecent(string baseFolderUrl, string actualfolderUrl, int startRow, int limitResultSet, string fileNameFilter = "")
        {
            if (IsAuthenticated)
            {
                var validResources = new List<KeyValuePair<string, SizeDateKeyObject>>();

                try
                {
                    using (var cc = Context)
                    {
                        int rowLimit = 500;

                        // The folder URL is path-encoded before it is placed in the query, so a
                        // space becomes %20 in the path restriction.
                        actualfolderUrl = Microsoft.SharePoint.Client.Utilities.HttpUtility.UrlPathEncode(actualfolderUrl, false);
                        var query = $@"path:""{actualfolderUrl}""* IsDocument:True";
                        // The default empty string means no name filter is added.
                        if (fileNameFilter != "")
                        {
                            // The filter is wrapped in wildcards on both sides; fileNameFilter
                            // "report" adds Filename:"*report*".
                            query += $@" Filename:""*{fileNameFilter}*""";
                        }

                        Microsoft.SharePoint.Client.Search.Query.SearchExecutor searchExec =
                            new Microsoft.SharePoint.Client.Search.Query.SearchExecutor(cc);

                        ClientResult<ResultTableCollection> results;
                        do
                        {
                            var kKeywords = GetFileSearchQuery(cc, query, startRow, rowLimit);
                            results = searchExec.ExecuteQuery(kKeywords);
                            cc.ExecuteQuery();

                            var filePaths = results.Value[0].ResultRows;

                            foreach (IDictionary<string, object> resultRow in filePaths)
                            {
                                string path = resultRow["Path"].ToString();
                                int length = Convert.ToInt32(resultRow["Size"]);
                                // Convert.ToDateTime turns a null LastModifiedTime into
                                // DateTime.MinValue, which sorts such rows last.
                                DateTime modifiedDate = Convert.ToDateTime(resultRow["LastModifiedTime"]);
                                validResources.Add(new KeyValuePair<string, SizeDateKeyObject>(path, new SizeDateKeyObject(length, modifiedDate)));
                            }

                            startRow += rowLimit;
                        } while (results.Value[0].ResultRows.Any());

                        LogMessage("Files successfully retrieved!");

                        // Sorting and trimming happen only after every page is loaded, so with
                        // 1200 hits and limitResultSet 10, four requests run, all 1200 rows are
                        // held, and 10 entries come back newest first.
                        return validResources.OrderByDescending(x => x.Value.Date).Take(limitResultSet).ToList();
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"{ex.Message}");
                }
            }
            NotAuthenticatedException();
            return null;
        }


        /// <summary>
        /// Returns TotalRows, the search engine's count of all documents under folderUrl, which
        /// does not depend on the 50-row page requested; the rows themselves are ignored. Failure
        /// returns 0, the same value as an empty folder.
        /// </summary>
        public int GetFolderFileCountWithSearch(string folderUrl)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var cc = Context)
                    {
                        var query = $@"path:""{folderUrl}""* IsDocument:True";
                        var start = 0;
                        var kQuery = GetFileSearchQuery(cc, query, start, 50);
                        Microsoft.SharePoint.Client.Search.Query.SearchExecutor searchExec =
                            new Microsoft.SharePoint.Client.Search.Query.SearchExecutor(cc);

                        var results = searchExec.ExecuteQuery(kQuery);
                        cc.ExecuteQuery();
                        LogMessage("File count successfully retrieved!");
                        return results.Value[0].TotalRows;
                    }
                }
                catch (Exception ex)
                {
                    LogErrorMessage(ex);
                    return 0;
                }
            }
            NotAuthenticatedException();
            return 0;
        }
        #endregion
        #region SearchResultItem

        /// <summary>
        /// Folder node for a tree of search results; SubFolders has no setter, so callers fill the
        /// list in place.
        /// </summary>
        public class SearchResultFolder
        {
            private List<SearchResultFolder> _subFolders = null;
            public string Id { get; set; }
            public string Name { get; set; }
            public string ParentPath { get; set; }
            public string Path { get; set; }
            public string ParentRelativePath { get; set; }
            public string RelativePath { get; set; }
            public bool HasSubFolders { get; set; }

            public List<SearchResultFolder> SubFolders
            {
                get
                {
                    // Lazy creation means SubFolders is never null, even for a folder with no
                    // children.
                    if (_subFolders == null)
                        _subFolders = new List<SearchResultFolder>();
                    return _subFolders;
                }
            }
        }

        /// <summary>
        /// Same lazy child list as SearchResultFolder, but the container flag is kept as a string
        /// and there are no relative paths.
        /// </summary>
        public class SearchResultItem
        {
            private List<SearchResultItem> _subFolders = null;
            public string Id { get; set; }
            public string Name { get; set; }
            public string IsContainer { get; set; }
            public string ParentPath { get; set; }
            public string Path { get; set; }
            public bool HasSubFolders { get; set; }

            public List<SearchResultItem> SubFolders
            {
                get
                {
                    if (_subFolders == null)
                        _subFolders = new List<SearchResultItem>();
                    return _subFolders;
                }
            }
        }

        /// <summary>
        /// Treats two folders as the same when both Path and ParentPath match ignoring case, so
        /// Distinct with this comparer collapses /Docs/A and /docs/a under the same parent.
        /// </summary>
        public class DistinctItemComparer : IEqualityComparer<SearchResultFolder>
        {
            public bool Equals(SearchResultFolder x, SearchResultFolder y)
            {
                // ToLower uses the current culture, and a null Path or ParentPath throws
                // NullReferenceException.
                return x.Path.ToLower() == y.Path.ToLower() && x.ParentPath.ToLower() == y.ParentPath.ToLower();
            }
            public int GetHashCode(SearchResultFolder obj)
            {
                // XOR of the lower-cased hashes keeps GetHashCode consistent with Equals, because
                // equal lower-cased paths give equal hashes.
                return obj.Path.ToLower().GetHashCode() ^ obj.ParentPath.ToLower().GetHashCode();
            }
        }



        /// <summary>
        /// Private counterpart of DistinctItemComparer for SearchResultItem, with the same
        /// case-insensitive Path and ParentPath rule.
        /// </summary>
        private class DistinctItemComparerItem : IEqualityComparer<SearchResultItem>
        {
            public bool Equals(SearchResultItem x, SearchResultItem y)
            {
                return x.Path.ToLower() == y.Path.ToLower() && x.ParentPath.ToLower() == y.ParentPath.ToLower();
            }
            public int GetHashCode(SearchResultItem obj)
            {
                return obj.Path.ToLower().GetHashCode() ^ obj.ParentPath.ToLower().GetHashCode();
            }
        }
        #endregion

        #region SizeDateKeyObject
        /// <summary>
        /// Pairs an int file size with a date; the methods above fill Date with the file's modified
        /// time.
        /// </summary>
        public class SizeDateKeyObject
        {
            public SizeDateKeyObject(int size, DateTime date)
            {
                Size = size;
                Date = date;
            }

            public int Size { get; set; }
            public DateTime Date { get; set; }
        }
        #endregion

        #region GetFileSearchQuery
        /// <summary>
        /// Builds the paged keyword query that every search method here uses; if setup throws, it
        /// logs the error and returns null, and callers pass that value straight to ExecuteQuery.
        /// </summary>
        private KeywordQuery GetFileSearchQuery(ClientContext context, string pathQuery, int startRow, int pageSize, List<string> extraPropertiesToReturn = null)
        {
            KeywordQuery kQuery = null;

            try
            {
                kQuery = new KeywordQuery(context);

                kQuery.SourceId = Guid.Empty;
                // Duplicate trimming is off, so documents with identical content are each listed
                // instead of being folded into a single hit.
                kQuery.TrimDuplicates = false;
                kQuery.QueryText = pathQuery;
                // RowLimit and RowsPerPage both equal pageSize, so each request returns one page
                // that begins at StartRow.
                kQuery.RowLimit = pageSize;
                kQuery.RowsPerPage = pageSize;
                // Summary and snippet lengths of 1 keep responses small, since callers read only
                // managed properties.
                kQuery.SummaryLength = 1;
                kQuery.EnableStemming = true;
                kQuery.MaxSnippetLength = 1;
                // The select list is cleared and rebuilt, so every row carries Title, Path, Size
                // and ParentLink plus any extra properties.
                kQuery.SelectProperties.Clear();
                kQuery.SelectProperties.Add("Title");
                kQuery.SelectProperties.Add("Path");
                kQuery.SelectProperties.Add("Size");
                kQuery.SelectProperties.Add("ParentLink");

                if (extraPropertiesToReturn != null)
                {
                    foreach (string extraProperty in extraPropertiesToReturn)
                    {
                        kQuery.SelectProperties.Add(extraProperty);
                    }
                }

                kQuery.StartRow = startRow;
            }
            catch (Exception ex)
            {
                // The error goes to the AppErrorTracking table through LogAppError, with
                // Context.Url passed as both user and tenant URL and the method name and message
                // placed in the method field.
                LogAppError("Templates", "6.8.9", Context.Url, Context.Url, "", "SharePointCrud.GetFileSearchQuery ERROR " + ex.Message, "", "", "", ex.Message);
                return null;
            }

            return kQuery;
        }
        #endregion

        #region GetClientSearchQuery
        /// <summary>
        /// A similar keyword query with duplicate trimming on; it adds fields to the existing
        /// select list without clearing it first.
        /// </summary>
        private KeywordQuery GetClientSearchQuery(ClientContext context, string query, int startRow, int pageSize)
        {
            var kQuery = new KeywordQuery(context);
            kQuery.TrimDuplicates = true;

            kQuery.QueryText = query;
            kQuery.RowLimit = pageSize;
            kQuery.RowsPerPage = pageSize;
            kQuery.SummaryLength = 1;
            kQuery.EnableStemming = true;
            kQuery.MaxSnippetLength = 1;
            kQuery.SelectProperties.Add("Title");
            kQuery.SelectProperties.Add("Path");
            kQuery.SelectProperties.Add("User Field 1");
            kQuery.SelectProperties.Add("UserField1");


            kQuery.StartRow = startRow;
            return kQuery;
        }
        #endregion

        #region TryCheckIn
        /// <summary>
        /// Checks the file in and sends the request with incremental retry, passing 5 and 30000;
        /// every exception is swallowed, so callers cannot tell whether the check-in happened.
        /// </summary>
        private void TryCheckIn(ClientContext context, File file, string checkInMessage, CheckinType checkInType)
        {
            try
            {
                file.CheckIn(checkInMessage, checkInType);
                context.ExecuteQueryWithIncrementalRetry(5, 30000);

            }
            catch
            {

            }
        }
        #endregion

        #region TryCheckOut
        /// <summary>
        /// Same pattern as TryCheckIn: any failure to check out is silently ignored.
        /// </summary>
        private void TryCheckOut(ClientContext context, File file)
        {
            try
            {
                file.CheckOut();
                context.ExecuteQueryWithIncrementalRetry(5, 30000);
            }
            catch
            {
            }
        }
        #endregion

        #region Track App Usage
        /// <summary>
        /// Writes one row per call to the AppUsageTracking table, using the host of tenantUrl as
        /// the tenant domain; failures only produce debug output.
        /// </summary>
        public void LogAppActivity(string application, string appVersion, string user, string tenantUrl, string ipAddress, string method, string dataSource, string clientType, string xpmKey)
        {
            try
            {
                Uri myUri = new Uri(tenantUrl);
                string account = myUri.Host;
                // Parse throws on a malformed connection string, and the catch below turns that
                // into a debug line.
                CloudStorageAccount storageAccount = CloudStorageAccount.Parse(Properties.Settings.Default.StorageConnectionString);

                if (storageAccount != null)
                { 
                    CloudTableClient tableClient = storageAccount.CreateCloudTableClient();
                    CloudTable table = tableClient.GetTableReference("AppUsageTracking");

                    // A fresh Guid partition key makes each row unique, so Insert does not collide
                    // even though RowKey repeats the application name; user is lower-cased, and a
                    // null user throws and is caught.
                    AppUsageActivityEntity activity = new AppUsageActivityEntity()
                    {
                        PartitionKey = Guid.NewGuid().ToString(),
                        RowKey = application,
                        TenantDomain = account,
                        SharePointUrl = tenantUrl,
                        Application = application,
                        IpAddress = ipAddress,
                        Method = method,
                        User = user.ToLower(),
                        ClientType = clientType,
                        DataSource = dataSource,
                        AppVersion = appVersion,
                        XPMKey = xpmKey
                    };
                    TableOperation insertOperation = TableOperation.Insert(activity);
                    table.Execute(insertOperation);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Error writing to AppUsageTracking: " + ex.Message);
            }
        }


        /// <summary>
        /// Static counterpart of LogAppActivity for errors, writing to AppErrorTracking; it
        /// swallows every exception without output, so logging failures never reach callers such as
        /// GetFileSearchQuery.
        /// </summary>
        public static void LogAppError(string application, string appVersion, string user, string tenantUrl, string ipAddress, string method, string dataSource, string clientType, string xpmKey, string error)
        {
            try
            {
                // A tenantUrl that is not an absolute URI makes the Uri constructor throw, and the
                // row is silently dropped.
                Uri myUri = new Uri(tenantUrl);
                string account = myUri.Host;
                CloudStorageAccount storageAccount = CloudStorageAccount.Parse(Properties.Settings.Default.StorageConnectionString);

                if (storageAccount != null)
                {
                    CloudTableClient tableClient = storageAccount.CreateCloudTableClient();
                    CloudTable table = tableClient.GetTableReference("AppErrorTracking");

                    AppErrorEntity appError = new AppErrorEntity()
                    {
                        PartitionKey = Guid.NewGuid().ToString(),
                        RowKey = application,
                        Error = error,
                        TenantDomain = account,
                        SharePointUrl = tenantUrl,
                        Application = application,
                        IpAddress = ipAddress,
                        Method = method,
                        User = user.ToLower(),
                        ClientType = clientType,
                        DataSource = dataSource,
                        AppVersion = appVersion,
                        XPMKey = xpmKey
                    };
                    TableOperation insertOperation = TableOperation.Insert(appError);
                    table.Execute(insertOperation);
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
