/*
 * Wraps SharePoint client object model calls for generic list items, for tasks in a list addressed
 * by URL under Lists, and for wiki pages, with every public method gated on IsAuthenticated. Each
 * method takes the shared Context in a using block, queues operations on it, sends them with
 * ExecuteQuery, and on success records a message through LogMessage. Successful writes also
 * reassign Context from GetSharePointContext. Exceptions are caught and handed to
 * CustomFileException, and the method then returns null or false. The outcome is kept in
 * HasErrors, Message, InnerException and StackTrace, which the private helpers at the end
 * overwrite on every call.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SharePointCrudLibrary
{
    public partial class SharePointCrud
    {
        /// <summary>
        /// Creates one list item per input item and sends them all in one batch. It queues every
        /// item and then sends a single ExecuteQuery. An empty input list queues nothing, still
        /// logs success and returns the empty list.
        /// </summary>
        public List<ListItem> CreateListItems(Guid listGuid, List<ListItem> listItems)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        var web = clientContext.Web;
                        var list = web.Lists.GetById(listGuid);
                        var fields = list.Fields;
                        // The list's field collection is fetched first because WritableFieldValues
                        // is given it for each item. The list itself is only referenced by id and
                        // is never loaded.
                        clientContext.Load(fields);
                        clientContext.ExecuteQuery();

                        foreach (var listItem in listItems)
                        {
                            // Every input item needs a Title. A missing or null one throws before
                            // any item is sent, and the method returns null.
                            var itemCreateInfo = new ListItemCreationInformation
                            {
                                UnderlyingObjectType = listItem.FileSystemObjectType,
                                LeafName = listItem["Title"].ToString(),
                            };
                            // AddItem only queues the new item on the client, and nothing reaches
                            // the server until the ExecuteQuery after the loop.
                            var listItemCreated = list.AddItem(itemCreateInfo);

                            // Only the pairs WritableFieldValues yields from the source item
                            // against the list's fields are copied onto the new item.
                            foreach (var field in WritableFieldValues(listItem, fields))
                                listItemCreated[field.Key] = field.Value;

                            listItemCreated.Update();
                            clientContext.Load(listItemCreated);
                        }

                        // One round trip sends every queued addition and update. If it throws, the
                        // catch reports it and the method returns null.
                        clientContext.ExecuteQuery();
                        // Context is reassigned from GetSharePointContext before the using block
                        // disposes clientContext on exit.
                        Context = GetSharePointContext();
                        LogMessage("List Item successfully created!");

                        // The input list is returned as passed in, and the created items are not
                        // copied back into it even though each was loaded.
                        return listItems;
                    }
                }
                catch (Exception exception)
                {
                    CustomFileException(exception);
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
        /// Writes values from listItem onto the existing item with listItemId and returns that item
        /// as loaded after the write. A null fieldsToUpdate takes the pairs from
        /// WritableFieldValues; otherwise it takes the item's own FieldValues and keeps only the
        /// keys named in the array. A name the item does not hold is skipped, so {"Title","Owner"}
        /// against an item holding Title and Status writes only Title.
        /// </summary>
        public ListItem UpdateListItem(Guid listGuid, int listItemId, ListItem listItem, string[] fieldsToUpdate)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        var web = clientContext.Web;
                        var list = web.Lists.GetById(listGuid);
                        // GetItemById only builds a reference. A missing id shows up as an
                        // exception at the final ExecuteQuery, and the method returns null.
                        var listItemUpdate = list.GetItemById(listItemId);
                        var fields = list.Fields;
                        // The fields are fetched only in the null case, because that is the one
                        // branch that passes them to WritableFieldValues.
                        if (fieldsToUpdate == null)
                        {
                            clientContext.Load(fields);
                            clientContext.ExecuteQuery();
                        }

                        foreach (var field in fieldsToUpdate == null ? WritableFieldValues(listItem, fields) : listItem.FieldValues.ToList())
                        {
                            // A null fieldsToUpdate writes every field the source item holds that
                            // the list can take. Otherwise only the listed keys are written, with
                            // exact matching.
                            if (fieldsToUpdate == null || fieldsToUpdate.Contains(field.Key))
                            {
                                // A hyperlink value is written whole, its Url with its Description.
                                if (field.Value is FieldUrlValue urlValue)
                                {
                                    listItemUpdate[field.Key] = urlValue;
                                }
                                else
                                {
                                    listItemUpdate[field.Key] = field.Value;
                                }
                            }
                        }

                        // Update queues the write and Load asks for the item back, so the one
                        // ExecuteQuery below both saves the values and returns the new state.
                        listItemUpdate.Update();
                        clientContext.Load(listItemUpdate);

                        clientContext.ExecuteQuery();
                        Context = GetSharePointContext();
                        LogMessage("List Item successfully updated!");

                        return listItemUpdate;
                    }
                }
                catch (Exception exception)
                {
                    CustomFileException(exception);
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
        /// Removes the item through DeleteObject, which does not go to the recycle bin as
        /// RecycleListItem does. It returns true only after ExecuteQuery succeeds, and false on an
        /// unauthenticated call or any exception, including an id that does not exist.
        /// </summary>
        public bool DeleteListItem(Guid listGuid, int listItemId)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        var web = clientContext.Web;
                        var list = web.Lists.GetById(listGuid);
                        var listItemDelete = list.GetItemById(listItemId);

                        // The item is never loaded; the delete is queued on the bare reference and
                        // sent by the single ExecuteQuery.
                        listItemDelete.DeleteObject();
                        clientContext.ExecuteQuery();
                        Context = GetSharePointContext();
                        LogMessage("List Item successfully deleted!");

                        return true;
                    }
                }
                catch (Exception exception)
                {
                    CustomFileException(exception);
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
        /// Sends the item to the recycle bin through Recycle, so it can be restored, with the same
        /// true or false result as DeleteListItem.
        /// </summary>
        public bool RecycleListItem(Guid listGuid, int listItemId)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        var web = clientContext.Web;

                        var list = web.Lists.GetById(listGuid);
                        var listItemRecycle = list.GetItemById(listItemId);

                        listItemRecycle.Recycle();
                        clientContext.ExecuteQuery();
                        Context = GetSharePointContext();
                        LogMessage("List Item successfully recycled!");

                        return true;
                    }
                }
                catch (Exception exception)
                {
                    CustomFileException(exception);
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
        /// Creates a wiki page named pageName in the library titled libraryName and fills its
        /// WikiField with the body of a local HTML file. The steps run in order: read the file, cut
        /// out the body, find the library root, check for an existing page, delete it when
        /// overwriting is allowed, create a blank wiki page, then write the HTML. It returns false
        /// when the file is missing, when the page exists and overwriteIfExist is false, or when
        /// any step throws.
        /// </summary>
        public bool CreateWikiPage(string libraryName, string pageName, string filePath, bool overwriteIfExist = false)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        var sb = new System.Text.StringBuilder();

                        // A missing file is reported through CustomFileException before any server
                        // call is made.
                        if (!System.IO.File.Exists(filePath))
                        {
                            CustomFileException(new Exception("file not found"));
                            return false;
                        }
                        else
                        {
                            using (var sr = System.IO.File.OpenText(filePath))
                            {
                                var s = string.Empty;
                                // ReadLine strips line breaks and Append adds none, so the lines
                                // are joined with no separator; "<p>a" and "b</p>" become
                                // "<p>ab</p>".
                                while ((s = sr.ReadLine()) != null) { sb.Append(s); }
                            }
                        }

                        // The kept text runs from the first "<body" up to, but not including, the
                        // last "</html>", so the closing body tag stays in. With "<body" at 40 and
                        // "</html>" at 300, this is Substring(40, 260). If "<body" is absent,
                        // start is -1 and Substring throws; a missing "</html>" or one before
                        // "<body" gives a negative length that also throws, and either case ends
                        // in the catch with false.
                        var html = sb.ToString();
                        var start = html.IndexOf("<body");
                        var end = html.LastIndexOf("</html>");
                        var length = end - start;
                        html = html.Substring(start, length);

                        //Determine what the new page url will be
                        var web = clientContext.Web;
                        var wikiLib = web.Lists.GetByTitle(libraryName);
                        // Only the root folder's ServerRelativeUrl is requested. The page address
                        // is that path, a slash and pageName used exactly as given.
                        clientContext.Load(wikiLib.RootFolder, f => f.ServerRelativeUrl);
                        clientContext.ExecuteQuery();
                        var root = wikiLib.RootFolder.ServerRelativeUrl;
                        var newUrl = root + "/" + pageName;

                        //See if it already exists and if we can overwrite it
                        var wikiPage = web.GetFileByServerRelativeUrl(newUrl);
                        // GetFileByServerRelativeUrl returns a reference even when no file is
                        // there, so Exists is loaded and fetched to test it.
                        clientContext.Load(wikiPage, f => f.Exists);
                        clientContext.ExecuteQuery();
                        if (wikiPage.Exists)
                        {
                            if (!overwriteIfExist)
                            {
                                CustomFileException(new Exception("file exists"));
                                return false;
                            }

                            // When overwriting is allowed, the old page's deletion is sent at
                            // once, before a blank page is created at the same address.
                            wikiPage.DeleteObject();
                            clientContext.ExecuteQuery();
                        }

                        //Create the new blank Wiki page
                        var newFile = wikiLib.RootFolder.Files.AddTemplateFile(newUrl, TemplateFileType.WikiPage);
                        // AddTemplateFile with TemplateFileType.WikiPage makes an empty wiki page
                        // at newUrl. Executing here ensures the page exists before its list item
                        // is read.
                        clientContext.Load(newFile);
                        clientContext.ExecuteQuery();

                        //Now we can add the html to the WikiField
                        clientContext.Load(wikiPage, f => f.ListItemAllFields);
                        clientContext.ExecuteQuery();
                        // The list item is read through wikiPage, the reference taken for the same
                        // address before creation, not through newFile. Its WikiField gets the
                        // extracted HTML, and one more ExecuteQuery saves it.
                        var item = wikiPage.ListItemAllFields;
                        item["WikiField"] = html;
                        item.Update();
                        clientContext.ExecuteQuery();
                        Context = GetSharePointContext();
                        LogMessage("Wiki page successfully created!");

                        return true;
                    }
                }
                catch (Exception exception)
                {
                    CustomFileException(exception);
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
        /// Returns the items of the list at Lists/taskFolderName under the current web, selected by
        /// queryOptions, which becomes the whole CAML ViewXml. It returns null on failure and,
        /// unlike the write methods, leaves Context as it was.
        /// </summary>
        public ListItemCollection GetTasks(string taskFolderName, string queryOptions = "")
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        var web = clientContext.Web;
                        // The web is loaded first because its ServerRelativeUrl must be fetched
                        // before it can be read to build the list path.
                        clientContext.Load(web);
                        clientContext.ExecuteQuery();

                        // The path is the web's server-relative URL, then "/Lists/", then
                        // taskFolderName. taskFolderName is therefore taken as a URL segment, and
                        // a list that is not under Lists is not found.
                        var taskList = web.GetList(string.Format("{0}/Lists/{1}", web.ServerRelativeUrl, taskFolderName));
                        clientContext.Load(taskList);
                        clientContext.ExecuteQuery();

                        var list = GetList(taskList.Id);

                        var camlQuery = new CamlQuery { ViewXml = queryOptions };
                        // The list is addressed again by the Id fetched in the previous round
                        // trip.
                        var taskListItems = web.Lists.GetById(taskList.Id).GetItems(camlQuery);
                        clientContext.Load(taskListItems);
                        clientContext.ExecuteQuery();

                        LogMessage("Tasks successfully retrieved!");

                        return taskListItems;
                    }
                }
                catch (Exception exception)
                {
                    CustomFileException(exception);
                    return null;
                }
            }

            NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Fetches one task by its numeric id in three round trips: web, list, then item. A missing
        /// list or id throws, and the method returns null.
        /// </summary>
        public ListItem GetTask(string taskFolderName, int taskId)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        var web = clientContext.Web;
                        clientContext.Load(web);
                        clientContext.ExecuteQuery();

                        var taskList = web.GetList(string.Format("{0}/Lists/{1}", web.ServerRelativeUrl, taskFolderName));
                        clientContext.Load(taskList);
                        clientContext.ExecuteQuery();
                        // Only the item needs loading here; GetItemById on a fresh reference by Id
                        // keeps the list addressed exactly as found above.
                        var listItem = web.Lists.GetById(taskList.Id).GetItemById(taskId);
                        clientContext.Load(listItem);
                        clientContext.ExecuteQuery();

                        LogMessage("Tasks successfully retrieved!");

                        return listItem;
                    }
                }
                catch (Exception exception)
                {
                    CustomFileException(exception);
                    return null;
                }
            }

            NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Finds a task by exact, case-sensitive title. It fetches every item with an empty ViewXml
        /// and compares the titles on the client.
        /// </summary>
        public ListItem GetTask(string taskFolderName, string taskTitle)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        var web = clientContext.Web;
                        clientContext.Load(web);
                        clientContext.ExecuteQuery();

                        var taskList = web.GetList(string.Format("{0}/Lists/{1}", web.ServerRelativeUrl, taskFolderName));
                        clientContext.Load(taskList);
                        clientContext.ExecuteQuery();

                        var camlQuery = new CamlQuery { ViewXml = "" };
                        var taskListItems = web.Lists.GetById(taskList.Id).GetItems(camlQuery);
                        clientContext.Load(taskListItems);
                        clientContext.ExecuteQuery();

                        // Indexing the first item throws when the query returns no items, so an
                        // empty list ends in the catch with null. listItem then starts the search
                        // from null.
                        ListItem listItem = taskListItems[0];
                        listItem = null;

                        // Every item is compared and the loop never breaks, so when several tasks
                        // share the title the last one in the returned order is kept. An item
                        // whose Title is null makes ToString throw, and the method returns null.
                        foreach (var taskItem in taskListItems)
                        {
                            if (taskItem["Title"].ToString() == taskTitle)
                            {
                                listItem = taskItem;
                            }
                        }

                        clientContext.Load(listItem);
                        clientContext.ExecuteQuery();

                        LogMessage("Tasks successfully retrieved!");

                        return listItem;
                    }
                }
                catch (Exception exception)
                {
                    CustomFileException(exception);
                    return null;
                }
            }

            NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Creates a task from explicit values in a single round trip. The defaults are percent 0,
        /// an empty body, "(2) Normal" priority and "Not Started" status, and these strings are
        /// written to the fields as given.
        /// </summary>
        public ListItem CreateTask(string taskFolderName, string taskName, DateTime startDate, DateTime dueDate, double percentComplete = 0, string description = "", string priority = "(2) Normal", string status = "Not Started")
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        var web = clientContext.Web;
                        clientContext.Load(web);
                        clientContext.ExecuteQuery();

                        // The list is not loaded; AddItem works on the unfetched reference, and
                        // the creation goes out with the single ExecuteQuery below.
                        var taskList = web.GetList(string.Format("{0}/Lists/{1}", web.ServerRelativeUrl, taskFolderName));
                        var listItemCreationInfo = new ListItemCreationInformation
                        {
                            UnderlyingObjectType = FileSystemObjectType.File,
                            LeafName = taskName,
                        };

                        ListItem taskItem = taskList.AddItem(listItemCreationInfo);

                        // Title and the item's LeafName both take taskName.
                        taskItem["Title"] = taskName;
                        taskItem["StartDate"] = startDate;
                        taskItem["DueDate"] = dueDate;
                        taskItem["PercentComplete"] = percentComplete;
                        taskItem["Body"] = description;
                        taskItem["Priority"] = priority;
                        taskItem["Status"] = status;
                        taskItem.Update();
                        clientContext.Load(taskItem);
                        clientContext.ExecuteQuery();
                        Context = GetSharePointContext();
                        LogMessage("Task successfully created!");

                        return taskItem;
                    }
                }
                catch (Exception exception)
                {
                    CustomFileException(exception);
                    return null;
                }
            }

            NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Copies every field value of the given item that the list can take into a new task. The
        /// item must carry a Title, or the method returns null.
        /// </summary>
        public ListItem CreateTask(string taskFolderName, ListItem taskListItem)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        var web = clientContext.Web;
                        clientContext.Load(web);
                        clientContext.ExecuteQuery();

                        var taskList = web.GetList(string.Format("{0}/Lists/{1}", web.ServerRelativeUrl, taskFolderName));
                        var fields = taskList.Fields;
                        // The task list's fields are fetched because WritableFieldValues needs
                        // them. The list itself is never loaded.
                        clientContext.Load(fields);
                        clientContext.ExecuteQuery();
                        var listItemCreationInfo = new ListItemCreationInformation
                        {
                            UnderlyingObjectType = taskListItem.FileSystemObjectType,
                            LeafName = taskListItem["Title"].ToString(),
                        };

                        ListItem taskItem = taskList.AddItem(listItemCreationInfo);

                        // The new item gets only the pairs WritableFieldValues yields for the
                        // source item. Everything is queued and then sent with one ExecuteQuery.
                        foreach (var field in WritableFieldValues(taskListItem, fields))
                            taskItem[field.Key] = field.Value;

                        taskItem.Update();
                        clientContext.Load(taskItem);
                        clientContext.ExecuteQuery();

                        Context = GetSharePointContext();
                        LogMessage("Task successfully created!");

                        return taskItem;
                    }
                }
                catch (Exception exception)
                {
                    CustomFileException(exception);
                    return null;
                }
            }

            NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Writes every field value of the given item that the list can take onto the task with
        /// this id. No field list filters what is sent.
        /// </summary>
        public ListItem UpdateTask(string taskFolderName, int taskId, ListItem taskListItem)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        var web = clientContext.Web;
                        clientContext.Load(web);
                        clientContext.ExecuteQuery();

                        var taskList = web.GetList(string.Format("{0}/Lists/{1}", web.ServerRelativeUrl, taskFolderName));
                        // The task is only referenced by id and is not read. The fields round trip
                        // below does not fetch it, so a bad id shows up only at the final
                        // ExecuteQuery.
                        ListItem taskItem = taskList.GetItemById(taskId);
                        var fields = taskList.Fields;
                        clientContext.Load(fields);
                        clientContext.ExecuteQuery();

                        // Every pair WritableFieldValues yields is written, so values the source
                        // item holds for writable fields replace the task's current ones.
                        foreach (var field in WritableFieldValues(taskListItem, fields))
                            taskItem[field.Key] = field.Value;

                        taskItem.Update();
                        clientContext.Load(taskItem);
                        clientContext.ExecuteQuery();
                        Context = GetSharePointContext();
                        LogMessage("Task successfully updated!");

                        return taskItem;
                    }
                }
                catch (Exception exception)
                {
                    CustomFileException(exception);
                    return null;
                }
            }

            NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Deletes the task with taskId without using the recycle bin. The list is loaded to learn
        /// its Id, which GetListItem takes along with taskId, and this method's ExecuteQuery sends
        /// the delete.
        /// </summary>
        public bool DeleteTask(string taskFolderName, int taskId)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        var web = clientContext.Web;
                        clientContext.Load(web);
                        clientContext.ExecuteQuery();

                        var taskList = web.GetList(string.Format("{0}/Lists/{1}", web.ServerRelativeUrl, taskFolderName));
                        clientContext.Load(taskList);
                        clientContext.ExecuteQuery();

                        var taskItem = GetListItem(taskList.Id, taskId);
                        taskItem.DeleteObject();
                        clientContext.ExecuteQuery();

                        Context = GetSharePointContext();
                        LogMessage("Task successfully deleted!");

                        return true;
                    }
                }
                catch (Exception exception)
                {
                    CustomFileException(exception);
                    return false;
                }
            }

            NotAuthenticatedException();
            return false;
        }

        /// <summary>
        /// Follows the same route as DeleteTask, but Recycle sends the item to the recycle bin
        /// instead.
        /// </summary>
        public bool RecycleTask(string taskFolderName, int taskId)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        var web = clientContext.Web;
                        clientContext.Load(web);
                        clientContext.ExecuteQuery();

                        var taskList = web.GetList(string.Format("{0}/Lists/{1}", web.ServerRelativeUrl, taskFolderName));
                        clientContext.Load(taskList);
                        clientContext.ExecuteQuery();

                        var taskItem = GetListItem(taskList.Id, taskId);
                        taskItem.Recycle();
                        clientContext.ExecuteQuery();

                        Context = GetSharePointContext();
                        LogMessage("Task successfully recycled!");

                        return true;
                    }
                }
                catch (Exception exception)
                {
                    CustomFileException(exception);
                    return false;
                }
            }

            NotAuthenticatedException();
            return false;
        }

        /// <summary>
        /// Sets a task to "In Progress" unless it is already in progress or completed. Those two
        /// cases record an error through the matching helper and return false without writing. Any
        /// other status, such as "Not Started", is overwritten. A task whose Status is null makes
        /// ToString throw, and the catch returns false.
        /// </summary>
        public bool StartTask(string taskFolderName, int taskId)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        var web = clientContext.Web;
                        clientContext.Load(web);
                        clientContext.ExecuteQuery();

                        var taskList = web.GetList(string.Format("{0}/Lists/{1}", web.ServerRelativeUrl, taskFolderName));
                        ListItem taskItem = taskList.GetItemById(taskId);
                        clientContext.Load(taskItem);
                        clientContext.ExecuteQuery();

                        // The match is exact and case-sensitive, so a status in other casing falls
                        // to the default branch and is overwritten.
                        switch (taskItem["Status"].ToString())
                        {
                            case "In Progress":
                                TaskAlreadyStartedException();
                                return false;

                            case "Completed":
                                TaskAlreadyCompletedException();
                                return false;

                            default:
                                taskItem["Status"] = "In Progress";
                                taskItem.Update();
                                clientContext.Load(taskItem);
                                clientContext.ExecuteQuery();
                                Context = GetSharePointContext();
                                LogMessage("Task successfully started!");

                                return true;
                        }
                    }
                }
                catch (Exception exception)
                {
                    CustomFileException(exception);
                    return false;
                }
            }

            NotAuthenticatedException();
            return false;
        }

        /// <summary>
        /// Completes a task whose status is neither "Completed" nor "Not Started", writing
        /// PercentComplete as 1 and Status as "Completed" in one request. Those two statuses record
        /// an error and return false, so a not-started task must first be moved on, for example by
        /// StartTask. Any other status, such as "In Progress", is completed.
        /// </summary>
        public bool CompleteTask(string taskFolderName, int taskId)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var clientContext = Context)
                    {
                        var web = clientContext.Web;
                        clientContext.Load(web);
                        clientContext.ExecuteQuery();

                        var taskList = web.GetList(string.Format("{0}/Lists/{1}", web.ServerRelativeUrl, taskFolderName));
                        ListItem taskItem = taskList.GetItemById(taskId);
                        clientContext.Load(taskItem);
                        clientContext.ExecuteQuery();

                        switch (taskItem["Status"].ToString())
                        {
                            case "Completed":
                                TaskAlreadyCompletedException();
                                return false;

                            case "Not Started":
                                TaskNotStartedException();
                                return false;

                            default:
                                // Both fields are queued together, and one ExecuteQuery sends them
                                // after Update.
                                taskItem["PercentComplete"] = 1;
                                taskItem["Status"] = "Completed";
                                taskItem.Update();
                                clientContext.Load(taskItem);
                                clientContext.ExecuteQuery();
                                Context = GetSharePointContext();
                                LogMessage("Task successfully completed!");

                                return true;
                        }
                    }
                }
                catch (Exception exception)
                {
                    CustomFileException(exception);
                    return false;
                }
            }

            NotAuthenticatedException();
            return false;
        }

        /// <summary>
        /// Records a failure in the shared state: HasErrors is set to true, along with the message,
        /// the inner exception's message or null, and the stack trace. For the helper-built
        /// exceptions below, which are created but never thrown, StackTrace is null.
        /// </summary>
        private void LogErrorMessage(Exception ex)
        {
            HasErrors = true;
            Message = ex.Message;
            InnerException = ex.InnerException != null ? ex.InnerException.Message : null;
            StackTrace = ex.StackTrace;
        }

        /// <summary>
        /// Records success and clears the error state. StackTrace becomes an empty string here, not
        /// null as after an unthrown exception.
        /// </summary>
        private void LogMessage(string message)
        {
            HasErrors = false;
            Message = message;
            InnerException = null;
            StackTrace = string.Empty;
        }

        /// <summary>
        /// Each helper from here builds an exception with an empty inner exception and records it
        /// through LogErrorMessage without throwing. Because the inner exception is present,
        /// InnerException receives its default message rather than null.
        /// </summary>
        private void NoCredentialsException()
        {
            var exception = new Exception("Credentials missing!", new Exception());
            LogErrorMessage(exception);
        }

        /// <summary>
        /// Every public method in this file calls this when IsAuthenticated is false, before
        /// touching Context.
        /// </summary>
        private void NotAuthenticatedException()
        {
            var exception = new Exception("Not authenticated!", new Exception());
            LogErrorMessage(exception);
        }

        private void FileNotFoundException()
        {
            var exception = new Exception("File not found!", new Exception());
            LogErrorMessage(exception);
        }

        /// <summary>
        /// This overload records the caller's message, while the one below records a fixed text.
        /// </summary>
        private void ColumnNotFoundException(string message)
        {
            var exception = new Exception(message, new Exception());
            LogErrorMessage(exception);
        }

        private void ColumnNotFoundException()
        {
            var exception = new Exception("Column not found!", new Exception());
            LogErrorMessage(exception);
        }

        private void FileNotNewerException()
        {
            var exception = new Exception("File being uploaded is not newer!", new Exception());
            LogErrorMessage(exception);
        }

        private void FileApprovalNotSetException()
        {
            var exception = new Exception("File Approval is not set!", new Exception());
            LogErrorMessage(exception);
        }

        private void FileNotPublishedException()
        {
            var exception = new Exception("File is not published!", new Exception());
            LogErrorMessage(exception);
        }

        private void FileCheckedOutException()
        {
            var exception = new Exception("File is checked out!", new Exception());
            LogErrorMessage(exception);
        }
    }
}
