/*
 * Adds partial SharePoint client-object-model operations to SharePointCrud: creating lookup and
 * hyperlink list fields, reading default view fields, reporting site storage, loading and creating
 * or deleting webs, querying list items with CAML (some in 5000-row pages), and copying an item
 * into a list. Every public instance method has the same shape: check IsAuthenticated, else call
 * NotAuthenticatedException and return null or false; otherwise take the shared Context, queue
 * loads, send them with ExecuteQuery and log. Any exception goes to CustomFileException and gives
 * null or false. After CreateWeb, DeleteWeb and CreateListItem write to the server, Context is
 * replaced through GetSharePointContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security;
using System.Text;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;
using SollaRo.CommonServicesReference;

namespace SharePointCrudLibrary
{
    public partial class SharePointCrud
    {
        /// <summary>
        /// Returns the list's field named fieldName, creating it first as a lookup into the list
        /// lookupListId that shows fieldToDisplayFromLookupList. Returns null on failure.
        /// </summary>
        public Microsoft.SharePoint.Client.Field CreateListFieldLookup(string listName, string fieldName, Guid lookupListId, string fieldToDisplayFromLookupList)
        {
            if (IsAuthenticated)
            {
                try
                {
                    // A null result from GetListField is taken as "field not there yet". A
                    // non-null field is returned as it is, and its type and lookup settings are
                    // not checked against the arguments.
                    Microsoft.SharePoint.Client.Field listField = GetListField(listName, fieldName);

                    if (listField == null)
                    {
                        // ctx is the shared Context object itself, and the using block disposes it
                        // when this branch exits.
                        using (var ctx = this.Context)
                        {
                            Web spWeb = ctx.Web;
                            List list = spWeb.Lists.GetByTitle(listName);
                            ctx.Load(list.Fields);

                            // The List attribute carries the id wrapped in braces.
                            string lookupListIdFormatted = "{" + lookupListId.ToString() + "}";
                            // Spaces are removed before escaping, so a display name of "Project
                            // Owner" gives Name 'ProjectOwner' and, further down, StaticName
                            // 'ProjectOwnerLookup'.
                            string fieldNameNoSpaces = SecurityElement.Escape(fieldName.Replace(" ", string.Empty));

                            StringBuilder stringBuilder = new StringBuilder();
                            // The text is formatted once, with the names escaped for the XML, so a
                            // brace or a quote in them is kept as it is.
                            stringBuilder.Append(string.Format("<Field Type='Lookup' DisplayName='{0}' Name='{1}' ", SecurityElement.Escape(fieldName), fieldNameNoSpaces));
                            stringBuilder.Append(string.Format("Required='FALSE' EnforceUniqueValues='FALSE' List='{0}' ", lookupListIdFormatted));
                            stringBuilder.Append(string.Format("ShowField='{0}' UnlimitedLengthInDocumentLibrary='FALSE' RelationshipDeleteBehavior='None' ", SecurityElement.Escape(fieldToDisplayFromLookupList)));
                            stringBuilder.Append(string.Format("StaticName='{0}Lookup' />", fieldNameNoSpaces));

                            // The true argument also adds the new field to the list's default
                            // view. AddFieldInternalNameHint makes the server take Name as the
                            // internal name, and the server may still change it if it clashes.
                            listField = list.Fields.AddFieldAsXml(stringBuilder.ToString(), true, AddFieldOptions.AddFieldInternalNameHint);

                            // Nothing has gone to the server yet. The field creation, the list
                            // update and the field load travel together in the single ExecuteQuery
                            // below.
                            list.Update();

                            ctx.Load(listField);
                            ctx.ExecuteQuery();

                            return listField;
                        }
                    }
                    else
                    {
                        return listField;
                    }
                }
                catch (Exception ex)
                {
                    // This also catches failures from GetListField and from the server, so a null
                    // return does not say which step failed.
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

        /// <summary>
        /// Same flow as CreateListFieldLookup, but it creates a URL field shown as a hyperlink. Any
        /// existing field with that name is returned unchanged.
        /// </summary>
        public Microsoft.SharePoint.Client.Field CreateListFieldHyperlink(string listName, string fieldName)
        {
            if (IsAuthenticated)
            {
                try
                {
                    Microsoft.SharePoint.Client.Field listField = GetListField(listName, fieldName);

                    if (listField == null)
                    {
                        using (var ctx = this.Context)
                        {
                            Web spWeb = ctx.Web;
                            List list = spWeb.Lists.GetByTitle(listName);
                            ctx.Load(list.Fields);

                            // "Project Site" gives Name 'ProjectSite' and StaticName
                            // 'ProjectSiteLink'.
                            string fieldNameNoSpaces = SecurityElement.Escape(fieldName.Replace(" ", string.Empty));

                            StringBuilder stringBuilder = new StringBuilder();
                            // fieldName goes into the XML escaped and is not used as a format
                            // string, so a brace or a quote in it is kept as it is.
                            stringBuilder.Append("<Field Type='URL' DisplayName='" + SecurityElement.Escape(fieldName) + "' Name='" + fieldNameNoSpaces + "' ");
                            stringBuilder.Append("Required='FALSE' EnforceUniqueValues='FALSE' Format='Hyperlink' ");
                            stringBuilder.Append("StaticName='" + fieldNameNoSpaces + "Link' />");

                            listField = list.Fields.AddFieldAsXml(stringBuilder.ToString(), true, AddFieldOptions.AddFieldInternalNameHint);
                            list.Update();

                            ctx.Load(listField);
                            ctx.ExecuteQuery();

                            return listField;
                        }
                    }
                    else
                    {
                        return listField;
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

        /// <summary>
        /// Loads the list by title together with its default view's field collection in one round
        /// trip. Returns null on failure.
        /// </summary>
        public Microsoft.SharePoint.Client.ViewFieldCollection GetDefaultViewFields(string listName)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var ctx = Context)
                    {
                        Web spWeb = ctx.Web;

                        var list = spWeb.Lists.GetByTitle(listName);
                        ctx.Load(list);

                        // DefaultView is reached through the client object path, so no separate
                        // request is needed for the view before its fields are loaded.
                        ViewFieldCollection viewFields = list.DefaultView.ViewFields;
                        ctx.Load(viewFields);

                        ctx.ExecuteQuery();

                        LogMessage("View fields successfully retrieved!");

                        return viewFields;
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

        public bool DefaultViewContainsField(string listName, string fieldName)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var ctx = Context)
                    {
                        // The fields come from a nested call that takes and disposes the same
                        // shared Context again. If that call fails it returns null, Contains then
                        // throws, and the catch below turns the failure into false.
                        var viewFields = GetDefaultViewFields(listName);

                        // fieldName is compared as given with the names in the default view's
                        // field collection.
                        if (viewFields.Contains(fieldName))
                            return true;
                        else
                            return false;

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

        /// <summary>
        /// Gets current used storage, the percentage of the storage quota in use, and the total storage.
        /// </summary>
        /// <returns>A Dictionary of storage values keyed by name.</returns>
        public Dictionary<string, double> GetSiteUsage()
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var ctx = Context)
                    {
                        // Only the Usage property of the site is requested, so other Site
                        // properties stay unloaded.
                        ctx.Load(ctx.Site, s => s.Usage);
                        ctx.ExecuteQuery();

                        var siteUsage = ctx.Site.Usage;

                        //convert from bytes to megabytes
                        var usedStorage = (float)siteUsage.Storage / 1024 / 1024;

                        //percentage of the storage quota in use
                        var percentageUsed = siteUsage.StoragePercentageUsed * 100;

                        // The total is worked back from the used amount and its percentage. For
                        // example, 52428800 bytes is 50 MB; a StoragePercentageUsed of 0.25
                        // becomes 25, and 50 * 100 / 25 gives 200 MB. If the percentage is zero,
                        // floating-point division gives infinity, or NaN when used storage is also
                        // zero, and no exception is raised.
                        var totalAvailableStorage = usedStorage * 100 / percentageUsed;

                        // The keys are "StorageUsed" and "TotalStorage" in megabytes, and
                        // "PercentageUsed" on a 0-100 scale. A repeated key would throw, but the
                        // three here are distinct.
                        Dictionary<string, double> storageDict = new Dictionary<string, double>();
                        storageDict.Add("StorageUsed", usedStorage);
                        storageDict.Add("PercentageUsed", percentageUsed);
                        storageDict.Add("TotalStorage", totalAvailableStorage);

                        LogMessage("Current site usage successfully retrieved!");

                        return storageDict;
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

        public Microsoft.SharePoint.Client.Site GetSite()
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var ctx = Context)
                    {
                        Microsoft.SharePoint.Client.Site site = ctx.Site;
                        ctx.Load(site);

                        ctx.ExecuteQuery();

                        LogMessage("Current site successfully retrieved!");

                        return site;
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

        /// <summary>
        /// Loads the site at url, with this instance's credentials.
        /// </summary>
        public Microsoft.SharePoint.Client.Site GetSiteByUrl(string url)
        {
            if (IsAuthenticated)
            {
                try
                {
                    // A separate context is opened for url, reusing only Context's credentials.
                    // Only this new context is disposed, and the shared Context stays as it is.
                    using (var ctx = new ClientContext(url) { Credentials = Context.Credentials })
                    {
                        Microsoft.SharePoint.Client.Site site = ctx.Site;
                        ctx.Load(site);

                        ctx.ExecuteQuery();

                        LogMessage("Current site successfully retrieved!");

                        return site;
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

        /// <summary>
        /// Loads and returns the context's current web. The log text says "site" although a Web is
        /// loaded.
        /// </summary>
        public Microsoft.SharePoint.Client.Web GetWeb()
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var ctx = Context)
                    {
                        Microsoft.SharePoint.Client.Web web = ctx.Web;
                        ctx.Load(web);

                        ctx.ExecuteQuery();

                        LogMessage("Current site successfully retrieved!");

                        return web;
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

        public WebCollection GetWebs()
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var ctx = Context)
                    {
                        // Web.Webs holds only the immediate child webs of the current web, not
                        // deeper descendants.
                        WebCollection webCollection = ctx.Web.Webs;
                        ctx.Load(webCollection);

                        ctx.ExecuteQuery();

                        LogMessage("Sub sites successfully retrieved!");

                        return webCollection;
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

        public bool CreateWeb(WebCreationInformation siteCreateParameters)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var ctx = Context)
                    {
                        var webCollection = ctx.Web.Webs;
                        // Add only queues the creation. The server creates the web when
                        // ExecuteQuery runs, and a failure there lands in the catch, which returns
                        // false.
                        webCollection.Add(siteCreateParameters);

                        ctx.ExecuteQuery();
                        // Context is given a fresh context, while ctx, the old one, is still
                        // disposed when the using block ends.
                        this.Context = GetSharePointContext();

                        LogMessage("Sub site successfully created!");
                    }
                    return true;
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

        public bool DeleteWeb(string webUrl)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var ctx = Context)
                    {
                        // OpenWeb and DeleteObject are queued together, so the web is resolved and
                        // deleted in one ExecuteQuery. An unknown webUrl makes ExecuteQuery throw,
                        // and the method returns false.
                        Web subWeb = ctx.Site.OpenWeb(webUrl);
                        subWeb.DeleteObject();

                        ctx.ExecuteQuery();
                        this.Context = GetSharePointContext();

                        LogMessage("Sub site successfully deleted!");
                    }
                    return true;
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

        public ListItemCollection GetListItems(Guid listGuid, string queryOptions = "")
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var ctx = Context)
                    {
                        Web spWeb = ctx.Web;

                        CamlQuery spCamlQuery = new CamlQuery();
                        // queryOptions is used as the complete ViewXml, so callers supply the
                        // whole <View> element, including any Query, RowLimit or Scope.
                        spCamlQuery.ViewXml = queryOptions;

                        ListItemCollection listItems = spWeb.Lists.GetById(listGuid).GetItems(spCamlQuery);
                        ctx.Load(listItems);

                        ctx.ExecuteQuery();

                        LogMessage("List Items successfully retrieved!");

                        return listItems;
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

        public ListItemCollection GetListItemsRecursive(Guid listGuid, string folderRelUrl, string queryOptions = "")
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var ctx = Context)
                    {
                        Web spWeb = ctx.Web;

                        CamlQuery spCamlQuery = new CamlQuery() { ViewXml = queryOptions };
                        // The query is limited to the folder at folderRelUrl. Whether items in its
                        // subfolders are included depends on the Scope given in queryOptions.
                        spCamlQuery.FolderServerRelativeUrl = folderRelUrl;

                        ListItemCollection listItems = spWeb.Lists.GetById(listGuid).GetItems(spCamlQuery);
                        ctx.Load(listItems);

                        ctx.ExecuteQuery();

                        LogMessage("List Items successfully retrieved!");

                        return listItems;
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

        public List<ListItem> GetListItemsRecursivePaged(Guid listGuid, string folderRelUrl)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var ctx = Context)
                    {
                        Web spWeb = ctx.Web;
                        List<ListItem> docCollection = new List<ListItem>();

                        List docsList = spWeb.Lists.GetById(listGuid);
                        // A null position asks for the first page. Each response then carries the
                        // position of the next page.
                        ListItemCollectionPosition itemPosition = null;


                        do
                        {
                            // https://techcommunity.microsoft.com/t5/sharepoint-developer/how-to-get-all-items-in-a-library-recursively-using-client/td-p/1684735
                            // https://docs.microsoft.com/en-us/sharepoint/dev/general-development/efficient-querying-and-indexing-sharepoint-2013/efficient-querying-and-indexing

                            CamlQuery camlQuery = new CamlQuery();
                            camlQuery.FolderServerRelativeUrl = folderRelUrl;
                            camlQuery.ListItemCollectionPosition = itemPosition;
                            // RecursiveAll reaches every level below folderRelUrl. The Where
                            // clause keeps only items whose ContentTypeId begins with the value
                            // shown. Ordering by ID ascending with Override gives a stable order
                            // across pages, and RowLimit caps each page at 5000 rows.
                            camlQuery.ViewXml = @"<View Scope='RecursiveAll'><Query><Where><BeginsWith><FieldRef Name='ContentTypeId' /><Value Type='ContentTypeId'>0x0120</Value></BeginsWith></Where><OrderBy Override='TRUE'><FieldRef Name='ID' Ascending='TRUE' /></OrderBy></Query><RowLimit>5000</RowLimit></View>";

                            ListItemCollection docsItems = docsList.GetItems(camlQuery);
                            ctx.Load(docsItems);
                            ctx.ExecuteQuery();

                            // The loop stops once the server returns no next position. For 12000
                            // matching items that means three round trips of 5000, 5000 and 2000
                            // items, all gathered into docCollection.
                            itemPosition = docsItems.ListItemCollectionPosition;
                            foreach (ListItem doc in docsItems)
                            {
                                docCollection.Add(doc);
                            }

                        } while (itemPosition != null);

                        LogMessage("List Items successfully retrieved!");

                        return docCollection;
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

        /// <summary>
        /// Reads every item of the list in 5000-row pages, loading Title plus the fields named in
        /// includeFields. A null includeFields throws inside the try, so the method returns null.
        /// </summary>
        public List<ListItem> GetListItemsPaged(Guid listGuid, List<string> includeFields)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var ctx = Context)
                    {
                        Web spWeb = ctx.Web;
                        List<ListItem> docCollection = new List<ListItem>();

                        List docsList = spWeb.Lists.GetById(listGuid);
                        ListItemCollectionPosition itemPosition = null;


                        do
                        {
                            // https://techcommunity.microsoft.com/t5/sharepoint-developer/how-to-get-all-items-in-a-library-recursively-using-client/td-p/1684735
                            // https://docs.microsoft.com/en-us/sharepoint/dev/general-development/efficient-querying-and-indexing-sharepoint-2013/efficient-querying-and-indexing

                            CamlQuery camlQuery = new CamlQuery();

                            camlQuery.ListItemCollectionPosition = itemPosition;


                            string fieldsConstructor = "";

                            // The field list is rebuilt on each page and comes out the same each
                            // time. Names are XML-escaped so a quote in a name cannot break the
                            // attribute.
                            foreach (string fieldName in includeFields)
                            {
                                fieldsConstructor += "<FieldRef Name='" + SecurityElement.Escape(fieldName) + "'/>";
                            }

                            // With no Scope attribute, the query covers only the list's root
                            // folder, not items inside subfolders.
                            var ViewXml = "<View>" +
                                            "<ViewFields>" +
                                                "<FieldRef Name='Title'/>"
                                                + fieldsConstructor +
                                            "</ViewFields>" +
                                            "<RowLimit>5000</RowLimit>" +
                                        "</View>";

                            camlQuery.ViewXml = ViewXml;

                            ListItemCollection docsItems = docsList.GetItems(camlQuery);
                            ctx.Load(docsItems);
                            ctx.ExecuteQuery();

                            itemPosition = docsItems.ListItemCollectionPosition;
                            foreach (ListItem doc in docsItems)
                            {
                                docCollection.Add(doc);
                            }

                        } while (itemPosition != null);

                        LogMessage("List Items successfully retrieved!");

                        return docCollection;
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

        /// <summary>
        /// Builds one x =&gt; x["InternalName"] expression for each field whose internal name is
        /// not in the exclusion list, in the form ClientContext.Load accepts as retrievals. The
        /// fields must already be loaded, and an empty collection gives an empty array.
        /// </summary>
        public static Expression<Func<ListItem, object>>[] ExcludeSystemFieldsExpressions(
            FieldCollection fields)
        {
            var systemFields = new List<string>
    {
        // Core system fields you never want
        "ContentTypeId", "_ModerationComments", "File_x0020_Type", "ContentType",
        "Modified", "Created", "Author", "Editor", "_HasCopyDestinations",
        "_CopySource", "owshiddenversion", "WorkflowVersion", "_UIVersion",
        "_UIVersionString", "Attachments", "_ModerationStatus", "Edit",
        "LinkTitleNoMenu", "LinkTitle", "LinkTitle2", "SelectTitle",
        "InstanceID", "Order", "GUID", "WorkflowInstanceID", "FileRef",
        "FileDirRef", "Last_x0020_Modified", "Created_x0020_Date",
        "FSObjType", "SortBehavior", "PermMask", "FileLeafRef", "UniqueId",
        "SyncClientId", "ProgId", "ScopeId", "HTML_x0020_File_x0020_Type",
        "_EditMenuTableStart", "_EditMenuTableStart2", "_EditMenuTableEnd",
        "LinkFilenameNoMenu", "LinkFilename", "LinkFilename2", "DocIcon",
        "ServerUrl", "EncodedAbsUrl", "BaseName", "MetaInfo", "_Level",
        "_IsCurrentVersion", "ItemChildCount", "FolderChildCount",
        "Restricted", "OriginatorId", "NoExecute", "AppAuthor", "AppEditor",
        "SMTotalSize", "SMLastModifiedDate", "SMTotalFileStreamSize",
        "SMTotalFileCount"
    };

            var expressions = new List<Expression<Func<ListItem, object>>>();

            foreach (var field in fields) // Note: fields is already loaded from context execution
            {
                // List.Contains is an exact, case-sensitive string match, so a name differing only
                // in case is not excluded.
                if (!systemFields.Contains(field.InternalName))
                {
                    string internalName = field.InternalName;

                    var param = Expression.Parameter(typeof(ListItem), "x"); // (x)

                    // get_Item is the compiled name of ListItem's string indexer getter. Because
                    // the indexer returns object, the body already matches Func<ListItem, object>
                    // and needs no conversion.
                    var indexerCall = Expression.Call( // x["InternalName"]
                        param, // this is x
                        typeof(ListItem).GetMethod("get_Item", new[] { typeof(string) }), // the indexer getter
                        Expression.Constant(internalName) // the value that we want to get
                    );

                    var lambda = Expression.Lambda<Func<ListItem, object>>(indexerCall, param); // x => x["InternalName"]
                    expressions.Add(lambda);
                }
            }

            return expressions.ToArray();
        }

        /// <summary>
        /// The source item's values that a list can take: the server keeps its read-only fields (ID,
        /// FileRef, Created...) itself and refuses an update that writes them. fields must be loaded.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, object>> WritableFieldValues(ListItem listItem, FieldCollection fields)
        {
            // A value is dropped only when a field with the same internal name exists and is
            // read-only. Keys that match no field in fields are kept. ToList evaluates the filter
            // once, right here.
            return listItem.FieldValues.Where(v => !fields.Any(f => f.InternalName == v.Key && f.ReadOnlyField)).ToList();
        }


        /// <summary>
        /// Same paging as GetListItemsPaged, but the view uses RecursiveAll, so items and folders
        /// at every depth of the list are returned.
        /// </summary>
        public List<ListItem> GetListItemsPagedDeep(Guid listGuid, List<string> includeFields)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var ctx = Context)
                    {
                        Web spWeb = ctx.Web;
                        List<ListItem> docCollection = new List<ListItem>();

                        List docsList = spWeb.Lists.GetById(listGuid);
                        ListItemCollectionPosition itemPosition = null;


                        do
                        {
                            // https://techcommunity.microsoft.com/t5/sharepoint-developer/how-to-get-all-items-in-a-library-recursively-using-client/td-p/1684735
                            // https://docs.microsoft.com/en-us/sharepoint/dev/general-development/efficient-querying-and-indexing-sharepoint-2013/efficient-querying-and-indexing

                            CamlQuery camlQuery = new CamlQuery();

                            camlQuery.ListItemCollectionPosition = itemPosition;

                            string fieldsConstructor = "";

                            foreach (string fieldName in includeFields)
                            {
                                fieldsConstructor += "<FieldRef Name='" + SecurityElement.Escape(fieldName) + "'/>";
                            }

                            // RecursiveAll is the only difference from GetListItemsPaged's view.
                            var ViewXml = "<View Scope='RecursiveAll'>" +
                                            "<ViewFields>" +
                                                "<FieldRef Name='Title'/>"
                                                + fieldsConstructor +
                                            "</ViewFields>" +
                                            "<RowLimit>5000</RowLimit>" +
                                        "</View>";

                            camlQuery.ViewXml = ViewXml;

                            ListItemCollection docsItems = docsList.GetItems(camlQuery);
                            ctx.Load(docsItems);
                            ctx.ExecuteQuery();

                            itemPosition = docsItems.ListItemCollectionPosition;
                            foreach (ListItem doc in docsItems)
                            {
                                docCollection.Add(doc);
                            }

                        } while (itemPosition != null);

                        LogMessage("List Items successfully retrieved!");

                        return docCollection;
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

        public ListItem GetListItem(Guid listGuid, int listItemId)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var ctx = Context)
                    {
                        Web spWeb = ctx.Web;

                        // An id that does not exist makes ExecuteQuery throw, and the catch turns
                        // that into a null result.
                        ListItem listItem = spWeb.Lists.GetById(listGuid).GetItemById(listItemId);
                        ctx.Load(listItem);

                        ctx.ExecuteQuery();

                        LogMessage("List Items successfully retrieved!");

                        return listItem;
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

        /// <summary>
        /// Returns the first item whose Title equals listItemTitle after trimming, or null if none
        /// match or anything fails.
        /// </summary>
        public ListItem GetListItemByTitle(Guid listGuid, string listItemTitle)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var ctx = Context)
                    {
                        Web spWeb = ctx.Web;

                        List docsList = spWeb.Lists.GetById(listGuid);
                        var camlQuery = new CamlQuery();

                        // The title is trimmed and then XML-escaped before going into the CAML, so
                        // "  A&B " is sent as "A&amp;B".
                        camlQuery.ViewXml = @"<View><Query><Where><Eq><FieldRef Name='Title' /><Value Type='Text'>" + SecurityElement.Escape(listItemTitle.Trim()) + "</Value></Eq></Where></Query></View>";

                        List<ListItem> docCollection = new List<ListItem>();
                        // Each pass passes on the position the server returned, and the loop ends
                        // when it comes back null. Every page is collected, although only the
                        // first item is used.
                        do
                        {
                            ListItemCollection docsItems = docsList.GetItems(camlQuery);
                            ctx.Load(docsItems);
                            ctx.ExecuteQuery();

                            docCollection.AddRange(docsItems);
                            camlQuery.ListItemCollectionPosition = docsItems.ListItemCollectionPosition;
                        } while (camlQuery.ListItemCollectionPosition != null);

                        // No OrderBy is given, so with several matches the item returned is
                        // whichever the server lists first.
                        if (docCollection.Count > 0)
                            return docCollection[0];
                        else
                            return null;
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

        /// <summary>
        /// Creates a new item in the list listGuid, copying the source item's file-system type, its
        /// Title as leaf name, and its writable field values. The source item's FieldValues must
        /// already be loaded. Returns null on failure.
        /// </summary>
        public ListItem CreateListItem(Guid listGuid, ListItem listItem)
        {
            if (IsAuthenticated)
            {
                try
                {
                    using (var ctx = Context)
                    {
                        Web spWeb = ctx.Web;

                        List docsList = spWeb.Lists.GetById(listGuid);
                        var fields = docsList.Fields;
                        ctx.Load(fields);
                        // This first round trip loads the target list's fields, because
                        // WritableFieldValues needs each field's ReadOnlyField flag.
                        ctx.ExecuteQuery();

                        // A source item with no Title value makes ToString throw here, and the
                        // method returns null without creating anything.
                        var itemCreateInfo = new ListItemCreationInformation
                        {
                            UnderlyingObjectType = listItem.FileSystemObjectType,
                            LeafName = listItem["Title"].ToString()
                        };

                        // AddItem only queues the new item; the values set below are sent with it
                        // in the second ExecuteQuery.
                        ListItem newListItem = docsList.AddItem(itemCreateInfo);

                        // Every field value from the source item that the list can take is copied.
                        foreach (var keyValuePair in WritableFieldValues(listItem, fields))
                        {
                            newListItem[keyValuePair.Key] = keyValuePair.Value;
                        }

                        // Update, then Load, so one round trip saves the item and returns its
                        // server-assigned values, such as ID.
                        newListItem.Update();
                        ctx.Load(newListItem);

                        ctx.ExecuteQuery();

                        // The shared Context is replaced after the write, while ctx, the old one,
                        // is disposed when the using block ends.
                        this.Context = GetSharePointContext();

                        LogMessage("List Item successfully created!");

                        return newListItem;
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
    }
}
