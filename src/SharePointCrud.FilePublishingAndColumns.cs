/*
 * Wraps SharePoint client-object-model calls for one file: reading its checkout state, publishing,
 * unpublishing and approving it, reading and writing its list-item columns, and overwriting its
 * Created or Modified date. Every public method follows one pattern: it checks IsAuthenticated,
 * takes the shared Context in a using block, queues loads and changes, sends them with
 * ExecuteQuery, and on success logs a message. Failures go to CustomFileException and give false
 * or null. Because the using block disposes the context held in Context, several methods assign a
 * new one from GetSharePointContext afterwards; the column writers do so only when Password is not
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SollaRo.CommonServicesReference;
using Microsoft.SharePoint.Client;
using System.Security;
using System.Net;
using Microsoft.SharePoint.Client.Search.Query;
using File = Microsoft.SharePoint.Client.File;

namespace SharePointCrudLibrary
{
    public partial class SharePointCrud
    {
        //---------Method for checking file out

        /// <summary>
        /// Returns true if file is checked out; false if not
        /// </summary>
        public bool FileCheckedOut(string fileUrl)
        {
            // Without authentication nothing is sent; NotAuthenticatedException is called and
            // false is returned.
            if (IsAuthenticated)
            {
                try
                {
                    // Disposing ends this Context instance, and this method does not assign a new
                    // one afterwards.
                    using (var clientContext = Context)
                    {
                        //Control checkout status of file
                        Web web = clientContext.Web;
                        // The URL is taken as already decoded and server-relative, so a path such
                        // as /sites/a/Shared Documents/x.docx is passed with its spaces as they
                        // are.
                        var resource = ResourcePath.FromDecodedUrl(fileUrl);
                        File file = web.GetFileByServerRelativePath(resource);
                        // Only CheckOutType and CheckedOutByUser are requested, which keeps the
                        // response small; the two Load calls are sent together by the single
                        // ExecuteQuery below.
                        clientContext.Load(file, t => t.CheckOutType);
                        clientContext.Load(file, u => u.CheckedOutByUser);
                        clientContext.ExecuteQuery();
                        // Any checkout kind other than None counts as checked out, so an online or
                        // offline checkout both give true.
                        if (file.CheckOutType != CheckOutType.None)
                        {
                            LogMessage("File is checked out!");
                            return true;
                        }
                        else
                        {
                            // A file that is not checked out is reported through
                            // FileNotCheckedOutException before false is returned, so callers get
                            // false both for "not checked out" and for errors.
                            FileNotCheckedOutException();
                            return false;
                        }
                    }

                }
                catch (Exception e)
                {
                    // Any failure, such as a missing file or a rejected request, is handed to
                    // CustomFileException and turned into false.
                    CustomFileException(e);
                    return false;
                }

            }
            else
            {
                NotAuthenticatedException();
                return false;
            }

        }

        //---------Method for publishing file

        /// <summary>
        /// Return true or false if file is successfully published or not; if file isn't checked out, it checks out, modifies, and check in the file
        /// </summary>
        public bool PublishFile(string fileUrl, String comment = "")
        {
            if (IsAuthenticated)
            {
                try
                {
                    //Publish file
                    using (ClientContext clientContext = Context)
                    {
                        Web web = clientContext.Web;
                        var resource = ResourcePath.FromDecodedUrl(fileUrl);
                        File file = web.GetFileByServerRelativePath(resource);
                        // The Load and the Publish call are queued together and sent in one round
                        // trip by ExecuteQuery; nothing reaches the server before that call.
                        clientContext.Load(file);
                        file.Publish(comment);
                        clientContext.ExecuteQuery();
                        // Assigning a fresh context here replaces the one the using block is about
                        // to dispose, so later calls on this object do not use a disposed context.
                        Context = GetSharePointContext();
                        LogMessage("File successfully published!");
                        return true;
                    }

                }
                catch (Exception e)
                {
                    // A server refusal, for example for a file the library does not allow to
                    // publish, arrives as an exception from ExecuteQuery and ends here as false.
                    CustomFileException(e);
                    return false;
                }

            }
            else
            {
                NotAuthenticatedException();
                return false;
            }


        }


        //---------Method for unpublishing file
        /// <summary>
        /// Checks in the file if the file is checked out (no any modification is done), unpublish and check ot the file
        /// </summary>
        public bool UnPublishFile(string fileUrl, String comment = "")
        {
            if (IsAuthenticated)
            {
                try
                {
                    //Unpublish file
                    using (ClientContext clientContext = Context)
                    {
                        Web web = clientContext.Web;
                        var resource = ResourcePath.FromDecodedUrl(fileUrl);
                        File file = web.GetFileByServerRelativePath(resource);
                        // As with publishing, the load and the UnPublish request share one batch,
                        // so both succeed or the whole query throws.
                        clientContext.Load(file);
                        file.UnPublish(comment);
                        clientContext.ExecuteQuery();
                        // Replaces the context that the using block disposes on exit.
                        Context = GetSharePointContext();
                        LogMessage("File successfully unpublished!");
                        return true;
                    }

                }
                catch (Exception e)
                {
                    CustomFileException(e);
                    return false;
                }
            }
            else
            {
                NotAuthenticatedException();
                return false;
            }
        }


        //---------Method for approving file
        /// <summary>
        /// Approves the file for further publishing
        /// </summary>
        public bool ApproveFile(string fileUrl, String comment = "")
        {
            if (IsAuthenticated)
            {
                try
                {
                    //Approve file
                    using (ClientContext clientContext = Context)
                    {
                        Web web = clientContext.Web;
                        var resource = ResourcePath.FromDecodedUrl(fileUrl);
                        File file = web.GetFileByServerRelativePath(resource);
                        clientContext.Load(file);
                        // The comment string is sent with the approval; an empty string is the
                        // default when the caller gives none.
                        file.Approve(comment);
                        clientContext.ExecuteQuery();
                        // Replaces the context that the using block disposes on exit.
                        Context = GetSharePointContext();
                        LogMessage("File successfully approved!");
                        return true;
                    }

                }
                catch (Exception e)
                {
                    CustomFileException(e);
                    return false;
                }
            }
            else
            {
                NotAuthenticatedException();
                return false;
            }



        }


        //---------Method for updating column's value of file

        public bool UpdateFileColumn(string fileUrl, string columnName, string columnValue = null)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        clientContext.RequestTimeout = 3600000; // Increase the timeout to 1 hour
                        //Resolve a file to be processed               
                        Web web = clientContext.Web;
                        // The display name given by the caller is resolved to a Field through
                        // GetColumn; its InternalName is what the list item indexer needs.
                        Field column = GetColumn(columnName);

                        // An unknown column sends nothing to the server; ColumnNotFoundException
                        // is called and false returned.
                        if (column != null)
                        {
                            String columnInternalName = column.InternalName;
                            var resource = ResourcePath.FromDecodedUrl(fileUrl);
                            File file = web.GetFileByServerRelativePath(resource);
                            // Loading only the one field through the indexer keeps the request to
                            // the column being written.
                            clientContext.Load(file, i => i.ListItemAllFields[columnInternalName]);
                            // CheckOut, the field write, Update and CheckIn are queued in this
                            // order and run in that order inside the single ExecuteQuery, so the
                            // change lands as a minor version with the check-in comment naming the
                            // column.
                            file.CheckOut();
                            var listItem = file.ListItemAllFields;
                            // A null columnValue, the default, writes null into the field.
                            listItem[columnInternalName] = columnValue;
                            listItem.Update();
                            file.CheckIn(String.Format("File column {0} updated!", columnName), CheckinType.MinorCheckIn);
                            clientContext.ExecuteQuery();
                            // The context is replaced only when a Password is set; otherwise the
                            // disposed instance stays in Context.
                            if (Password != null)
                                Context = GetSharePointContext();
                            LogMessage("File column successfully updated!");
                            return true;
                        }
                        else
                        {
                            // No request is made for an unknown column; the method reports it and
                            // gives false.
                            ColumnNotFoundException();
                            return false;
                        }


                    }

                }
                catch (Exception e)
                {
                    CustomFileException(e);
                    return false;
                }

            }
            else
            {
                NotAuthenticatedException();
                return false;
            }
        }

        //---------Method for updating column's value of file with maintaining modified date

        public bool UpdateFileColumnMaintainModifiedDate(string fileUrl, string columnName, string columnValue = null, bool maintainModifiedDate = false)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        //Resolve a file to be processed               
                        Web web = clientContext.Web;
                        // Same lookup as UpdateFileColumn: the display name is resolved to an
                        // internal name, or the method ends with ColumnNotFoundException.
                        Field column = GetColumn(columnName);
                        if (column != null)
                        {
                            String columnInternalName = column.InternalName;
                            var resource = ResourcePath.FromDecodedUrl(fileUrl);
                            File file = web.GetFileByServerRelativePath(resource);
                            clientContext.Load(file, i => i.ListItemAllFields[columnInternalName]);
                            // KeepModifiedDate runs its own ExecuteQuery, which also sends the
                            // Load queued just above; after it the current Modified value is set
                            // on the item, so the later Update carries it.
                            if (maintainModifiedDate) KeepModifiedDate(clientContext, file);
                            // From here the steps match UpdateFileColumn: checkout, write, Update
                            // and minor check-in in one batch.
                            file.CheckOut();
                            var listItem = file.ListItemAllFields;
                            listItem[columnInternalName] = columnValue;
                            listItem.Update();
                            file.CheckIn(String.Format("File column {0} updated!", columnName), CheckinType.MinorCheckIn);
                            clientContext.ExecuteQuery();
                            // The context is replaced only when a Password is set.
                            if (Password != null)
                                Context = GetSharePointContext();
                            LogMessage("File column successfully updated!");
                            return true;
                        }
                        else
                        {
                            ColumnNotFoundException();
                            return false;
                        }


                    }

                }
                catch (Exception e)
                {
                    CustomFileException(e);
                    return false;
                }

            }
            else
            {
                NotAuthenticatedException();
                return false;
            }
        }


        //---------Method for updating column's value of file with maintaining modified date or created date

        public bool UpdateFileColumnMaintainModifiedDateDontUseInternalName(string fileUrl, string columnName, string columnValue = null, bool maintainModifiedDate = false)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        // The caller's name is used as the internal name with no GetColumn lookup,
                        // so there is no column-not-found branch; an unknown field name fails
                        // inside ExecuteQuery and ends in the catch as false.
                        string columnInternalName = columnName;
                        //Resolve a file to be processed
                        Web web = clientContext.Web;
                        var resource = ResourcePath.FromDecodedUrl(fileUrl);
                        File file = web.GetFileByServerRelativePath(resource);
                        clientContext.Load(file, i => i.ListItemAllFields[columnInternalName]);
                        // When requested, the current Modified value is read first in its own
                        // round trip and set back on the item before the update is queued.
                        if (maintainModifiedDate) KeepModifiedDate(clientContext, file);
                        // Checkout, write, Update and minor check-in are then sent together by the
                        // ExecuteQuery below.
                        file.CheckOut();
                        var listItem = file.ListItemAllFields;
                        listItem[columnInternalName] = columnValue;
                        listItem.Update();
                        file.CheckIn(String.Format("File column {0} updated!", columnName), CheckinType.MinorCheckIn);
                        clientContext.ExecuteQuery();
                        // The context is replaced only when a Password is set.
                        if (Password != null)
                            Context = GetSharePointContext();
                        LogMessage("File column successfully updated!");
                        return true;

                    }

                }
                catch (Exception e)
                {
                    CustomFileException(e);
                    return false;
                }

            }
            else
            {
                NotAuthenticatedException();
                return false;
            }
        }



        //---------Method for updating column's value of file by ID

        public bool UpdateFileColumnUseFileId(Guid fileId, string columnName, string columnValue, string httpDecorate)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        // The handler runs before every request this context sends and sets the
                        // HTTP User-Agent header to httpDecorate.
                        clientContext.ExecutingWebRequest += (sender, e) => { e.WebRequestExecutor.WebRequest.UserAgent = httpDecorate; };

                        //Resolve a file to be processed               
                        Web web = clientContext.Web;
                        // As in the previous method, columnName is used directly as the internal
                        // field name.
                        string columnInternalName = columnName;
                        // The file is found by its unique id instead of by URL, so this works
                        // without knowing the file's path.
                        File file = web.GetFileById(fileId);
                        clientContext.Load(file, i => i.ListItemAllFields[columnInternalName]);
                        // Same queued sequence as the URL-based writers: checkout, field write,
                        // Update and minor check-in, all sent by one ExecuteQuery.
                        file.CheckOut();
                        var listItem = file.ListItemAllFields;
                        listItem[columnInternalName] = columnValue;
                        listItem.Update();
                        file.CheckIn(String.Format("File column {0} updated!", columnName), CheckinType.MinorCheckIn);
                        clientContext.ExecuteQuery();
                        // The context is replaced only when a Password is set.
                        if (Password != null)
                            Context = GetSharePointContext();
                        LogMessage("File column successfully updated!");
                        return true;
                    }
                }
                catch (Exception e)
                {
                    CustomFileException(e);
                    return false;
                }
            }
            else
            {
                NotAuthenticatedException();
                return false;
            }
        }

        //---------Method for updating columns' value of file

        public bool UpdateFileColumns(string fileUrl, Dictionary<string, string> columnsAndValues)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        clientContext.RequestTimeout = 3600000; // Increase the timeout to 1 hour
                        //Resolve a file to be processed               
                        Web web = clientContext.Web;

                        var resource = ResourcePath.FromDecodedUrl(fileUrl);
                        File file = web.GetFileByServerRelativePath(resource);
                        // The whole list item is loaded here; every dictionary key is used as an
                        // internal field name.
                        var listItem = file.ListItemAllFields;
                        clientContext.Load(listItem);
                        // All values go onto the one item and are sent with a single Update, so
                        // one bad key makes the whole ExecuteQuery throw and none of the values is
                        // saved. An empty dictionary still sends an Update with no field changes.
                        foreach (var item in columnsAndValues)
                        {
                            listItem[item.Key] = item.Value;
                        }
                        // No checkout or check-in is done here, unlike the single-column writers.
                        listItem.Update();

                        clientContext.ExecuteQuery();
                        // The context is replaced only when a Password is set.
                        if (Password != null)
                            Context = GetSharePointContext();
                        LogMessage("File columns successfully updated!");
                        return true;
                    }

                }
                catch (Exception e)
                {
                    CustomFileException(e);
                    return false;
                }

            }
            else
            {
                NotAuthenticatedException();
                return false;
            }
        }

        //---------Method for updating columns' value of file in separate requests

        public bool UpdateFileColumnsOneByOne(string fileUrl, Dictionary<string, string> columnsAndValues)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        Web web = clientContext.Web;
                        var resource = ResourcePath.FromDecodedUrl(fileUrl);
                        File file = web.GetFileByServerRelativePath(resource);
                        // The item is loaded once here and sent with the first ExecuteQuery inside
                        // the loop.
                        var listItem = file.ListItemAllFields;
                        clientContext.Load(listItem);
                        // Each column is written and sent in its own round trip, so the columns
                        // that succeed are saved even when others fail. With three entries where
                        // the second key is not a field, the first and third are saved.
                        foreach (var item in columnsAndValues)
                        {
                            try
                            {
                                listItem[item.Key] = item.Value;
                                listItem.Update();
                                // A failure here does not stop the loop; the catch below handles
                                // it and the next entry is tried.
                                clientContext.ExecuteQuery();
                                
                            }
                            catch (Exception) {
                                // After a failed write the file and item are fetched again, so the
                                // rejected value is no longer on the local item and is not resent
                                // with the next column.
                                file = web.GetFileByServerRelativePath(resource);
                                listItem = file.ListItemAllFields;
                                clientContext.Load(listItem);
                                clientContext.ExecuteQuery();
                            }
                        }

                        // The method gives true once the loop ends, even when some columns failed;
                        // only failures outside the loop reach the outer catch. The context is
                        // replaced only when a Password is set.
                        if (Password != null)
                            Context = GetSharePointContext();
                        LogMessage("File columns successfully updated!");
                        return true;
                    }

                }
                catch (Exception e)
                {
                    CustomFileException(e);
                    return false;
                }

            }
            else
            {
                NotAuthenticatedException();
                return false;
            }
        }

        //---------Method for reading value of file column

        public string GetFileColumn(string fileUrl, string columnName)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        //Resolve a file to be processed               
                        Web web = clientContext.Web;
                        // The display name is resolved to an internal name first; an unknown
                        // column gives null after ColumnNotFoundException.
                        Field column = GetColumn(columnName);
                        if (column != null)
                        {
                            var columnInternalName = column.InternalName;
                            var resource = ResourcePath.FromDecodedUrl(fileUrl);
                            File file = web.GetFileByServerRelativePath(resource);
                            // Here the load must be executed before the value can be read, so
                            // ExecuteQuery comes before the indexer access.
                            clientContext.Load(file, i => i.ListItemAllFields[columnInternalName]);
                            clientContext.ExecuteQuery();
                            var listItem = file.ListItemAllFields;
                            // The value is turned into text with ToString; an empty field holds
                            // null, so ToString throws and the catch below gives null, as it does
                            // for any other failure.
                            string fileColumnValue = (listItem[column.InternalName]).ToString();
                            LogMessage("File column successfully retrieved!");
                            return fileColumnValue;

                        }
                        else
                        {
                            // Null is also what callers get for a missing column, an error or no
                            // authentication, so null alone does not say which of these happened.
                            ColumnNotFoundException();
                            return null;
                        }

                    }
                }
                catch (Exception e)
                {
                    CustomFileException(e);
                    return null;
                }
            }
            else
            {
                NotAuthenticatedException();
                return null;
            }
        }

        //---------Method for updating file created date custom
        public bool UpdateFileCreatedDate(string fileUrl, DateTime date)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        //Resolve a file to be processed               
                        Web web = clientContext.Web;
                        var resource = ResourcePath.FromDecodedUrl(fileUrl);
                        File file = web.GetFileByServerRelativePath(resource);
                        // The file and its list item are loaded, and the new Created value is
                        // queued, all in the one batch that ExecuteQuery sends.
                        clientContext.Load(file);
                        clientContext.Load(file, f => f.ListItemAllFields);
                        var listItem = file.ListItemAllFields;
                        // Created is set straight on the item with Update, without checkout or
                        // check-in, and no new context is assigned after the using block ends.
                        listItem["Created"] = date;
                        listItem.Update();
                        clientContext.ExecuteQuery();
                        LogMessage("File successfully updated!");
                        return true;


                    }

                }
                catch (Exception e)
                {
                    CustomFileException(e);
                    return false;
                }

            }
            else
            {
                NotAuthenticatedException();
                return false;
            }
        }

        //---------Method for updating file modified date custom
        public bool UpdateFileModifiedDate(string fileUrl, DateTime date)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        //Resolve a file to be processed               
                        Web web = clientContext.Web;
                        var resource = ResourcePath.FromDecodedUrl(fileUrl);
                        File file = web.GetFileByServerRelativePath(resource);
                        clientContext.Load(file);
                        clientContext.Load(file, f => f.ListItemAllFields);
                        var listItem = file.ListItemAllFields;
                        // Same steps as UpdateFileCreatedDate, but writing Modified.
                        listItem["Modified"] = date;
                        listItem.Update();
                        clientContext.ExecuteQuery();
                        LogMessage("File successfully updated!");
                        return true;


                    }

                }
                catch (Exception e)
                {
                    CustomFileException(e);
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
        /// Reads the file's Modified and writes it back with the coming update, so the update does not
        /// stamp a new one.
        /// </summary>
        private static void KeepModifiedDate(ClientContext clientContext, File file)
        {
            // This ExecuteQuery sends all work queued on the context so far, not only this load,
            // so any earlier queued Load of the file runs now.
            clientContext.Load(file.ListItemAllFields, i => i["Modified"]);
            clientContext.ExecuteQuery();
            // Writing the value just read back onto the item makes it part of the next Update, so
            // the update keeps the stored Modified instead of setting a new time.
            file.ListItemAllFields["Modified"] = file.ListItemAllFields["Modified"];
        }

        /// <summary>
        /// Copies a stream from its current position to the end into a new byte array; the input
        /// stream is neither rewound nor disposed.
        /// </summary>
        private byte[] StreamToBytes(System.IO.Stream stream)
        {
            const int bufferSize = 1024 * 100; //100 KB
            // Each Read fills at most this 102,400-byte buffer; a 250,000-byte stream takes at
            // least three reads, for example 102,400 + 102,400 + 45,200 bytes.
            var buffer = new byte[bufferSize];
            using (var ms = new System.IO.MemoryStream())
            {
                int read;
                // The loop ends when Read returns 0, meaning the end of the stream, so an empty
                // stream gives an empty array rather than null.
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Only the count actually read is written, so a short last read does not copy
                    // stale bytes left in the buffer.
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }


    }

}
