using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security;
using System.Web;
using File = System.IO.File;
namespace SharePointCrudLibrary
{
	public partial class SharePointCrud
	{
		// BEGIN: FILES
		/// <summary>
		/// Gets files in a SharePoint List/Library.
		/// </summary>
		/// <returns>Returns a collection of files in a SharePoint List/Library.</returns>
		public IEnumerable<ListItem> GetListFilesFast(string listUrl, string folderPath, bool recursive)
		{
			if (IsAuthenticated)
			{
				try
				{
					using (var context = Context)
					{
						// FSObjType 0 keeps files and excludes folder items. Results are sorted by
						// file name.
						string viewFileAllFolders = @"<View Scope='RecursiveAll'>  
							<Query> 
								<Where>
									<Eq>
										<FieldRef Name='FSObjType' />
										<Value Type='Integer'>0</Value>
									</Eq>
								</Where>
								<OrderBy>
									<FieldRef Name='FileLeafRef' />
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
							</ViewFields> 
						</View>";

						// FolderServerRelativeUrl narrows the query to that folder inside the
						// list.
						var camlQuery = new CamlQuery
						{
							FolderServerRelativeUrl = folderPath,
							ViewXml = viewFileAllFolders
						};

						if (!recursive)
						{
							// This removes the scope from both the View element and
							// ViewAttributes, because both contain " Scope='RecursiveAll'".
							// Without a scope, only items directly inside folderPath are returned,
							// not items in subfolders.
							camlQuery.ViewXml = viewFileAllFolders.Replace(" Scope='RecursiveAll'", string.Empty);
						}

						var list = GetList(listUrl);
						var allItems = list.GetItems(camlQuery);

						context.Load(allItems);
						context.ExecuteQuery();

						// The using block disposes Context on exit. A new context is built here so
						// later calls have one to work with, but only when a Password is held.
						if (Password != null) Context = GetSharePointContext();

						LogMessage("Files successfully returned!");
						// The items were loaded before the context was disposed, so their loaded
						// fields can still be read by the caller.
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

		/// <summary>
		/// Uploads a file to SharePoint, updating it if it exists or creating it otherwise, while retaining its modified date.
		/// </summary>
		/// <returns>Returns bool.</returns>
		public bool UploadFileRetainDates(string fileUrl, string filePath, string dateCreated, string dateModified)
		{
			if (IsAuthenticated)
			{
				// Whether to update or create is decided by a separate existence check made before
				// either path opens the local file.
				if (FileExists(fileUrl))
				{
					return UpdateFileRetainDates(fileUrl, filePath, dateCreated, dateModified);
				}
				else
				{
					return CreateFileRetainDates(fileUrl, filePath, dateCreated, dateModified);
				}
			}
			NotAuthenticatedException();
			return false;
		}

		private bool UpdateFileRetainDates(string fileUrl, string filePath, string dateCreated, string dateModified)
		{
			if (IsAuthenticated)
			{
				try
				{
					using (var context = Context)
					{
						using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
						{
							var web = context.Web;

							// This takes the parent folder from the file URL, for example
							// "/sites/a/Docs/x.txt" becomes "/sites/a/Docs". A URL with no slash
							// gives an empty folder URL.
							var lastSlashIndex = fileUrl.LastIndexOf("/", StringComparison.Ordinal);
							var folderUrl = lastSlashIndex >= 0 ? fileUrl.Remove(lastSlashIndex) : string.Empty;

							EnsureFolderTreeExists(folderUrl);

							var folder = web.GetFolderByServerRelativeUrl(folderUrl);
							var file = web.GetFileByServerRelativeUrl(fileUrl);

							context.Load(file, f => f.TimeLastModified);
							// If the retries run out, the MaximumRetryAttemptedException catch
							// below clears IsAuthenticated. Every public call then stops at the
							// authentication check until the caller authenticates again.
							context.ExecuteQueryWithIncrementalRetry(5, 30000);

							// The local write time is read in UTC. This same value is later
							// written to Modified, not the truncated copy.
							var localModified = File.GetLastWriteTimeUtc(filePath);
							var serverModified = file.TimeLastModified;

							// Strip ms and μs:
							var localModifiedNoMicroseconds = new DateTime(localModified.Year, localModified.Month, localModified.Day, localModified.Hour, localModified.Minute, localModified.Second);
							var serverModifiedNoMicroseconds = new DateTime(serverModified.Year, serverModified.Month, serverModified.Day, serverModified.Hour, serverModified.Minute, serverModified.Second);

							// Both times are cut to whole seconds before they are compared. For
							// example, a local 10:00:00.700 against a server 10:00:00 counts as
							// equal, so the local file is not newer.
							var isLocalFileNewer = localModifiedNoMicroseconds > serverModifiedNoMicroseconds;
							
							// The upload runs when OverwriteFileIfNewer is off, whatever the dates
							// are. When it is on, the upload runs only if the local copy is
							// strictly newer. Equal timestamps, or a newer server copy, go to the
							// skip branch.
							if (OverwriteFileIfNewer && isLocalFileNewer || !OverwriteFileIfNewer)
							{
								// Check-out and overwrite are only queued here. They go to the
								// server in one batch, in this order, at the next
								// ExecuteQueryWithIncrementalRetry.
								file.CheckOut();

								// The whole local file is read into memory before it is uploaded.
								var fileData = StreamToBytes(fs);

								var contentStream = new MemoryStream(fileData);
								var fileCreationInformation = new FileCreationInformation
								{
									Url = fileUrl,
									ContentStream = contentStream,
									Overwrite = true
								};
								file = folder.Files.Add(fileCreationInformation);

								context.ExecuteQueryWithIncrementalRetry(5, 30000);

								// Saving the file content stamps its own Modified value. The local
								// last-write time is therefore written afterwards, in a second
								// request, while the file is still checked out; the minor
								// check-in follows it.
								file.ListItemAllFields["Modified"] = localModified;
								file.ListItemAllFields.Update();
								file.CheckIn("Updated.", CheckinType.MinorCheckIn);

								context.ExecuteQueryWithIncrementalRetry(5, 30000);

								if (Password != null) Context = GetSharePointContext();

								LogMessage("File successfully updated!");
								return true;
							}
							// Skip upload:
							else
							{
								// This is reached only when OverwriteFileIfNewer is on and the
								// local file is not newer at whole-second precision. The server
								// file is not changed and the method returns false.
								FileNotNewerException();
								return false;
							}
						}
					}
				}
				catch (MaximumRetryAttemptedException incrementalRetryEx)
				{
					// Authentication session is expired.
					// Compensate by resetting user credentials:
					IsAuthenticated = false;
					LogErrorMessage(incrementalRetryEx);
					return false;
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
		private bool CreateFileRetainDates(string fileUrl, string filePath, string dateCreated, string dateModified)
		{
			if (IsAuthenticated)
			{
				try
				{
					using (var context = Context)
					{
						using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
						{
							var web = context.Web;

							// The parent folder is derived the same way as in
							// UpdateFileRetainDates.
							var lastSlashIndex = fileUrl.LastIndexOf("/",StringComparison.Ordinal);
							var folderUrl = lastSlashIndex >= 0 ? fileUrl.Remove(lastSlashIndex) : string.Empty;

							EnsureFolderTreeExists(folderUrl);

							var folder = web.GetFolderByServerRelativeUrl(folderUrl);

							// This is the local write time, in UTC, that will become the new
							// file's Modified value.
							var localModified = File.GetLastWriteTimeUtc(filePath);

							var fileData = StreamToBytes(fs);

							var contentStream = new MemoryStream(fileData);
							var fileCreationInformation = new FileCreationInformation
							{
								Url = fileUrl,
								ContentStream = contentStream,
								Overwrite = true
							};
							// Overwrite is true, so a file created at this URL between the
							// existence check and this call is replaced rather than rejected.
							var file = folder.Files.Add(fileCreationInformation);
							context.ExecuteQuery();

							// If setting Modified fails, the error is only logged. The content is
							// already saved, so the method still reports success.
							try
							{
								file.ListItemAllFields["Modified"] = localModified;
								file.ListItemAllFields.Update();
								context.ExecuteQuery();
							}
							catch (Exception ex)
							{
								//So that anal-retentive document librarians don't get a bad rap
								LogErrorMessage(ex);
							}

							// Check-in failures are also only logged. Modified is set before
							// check-in, so a failed check-in leaves the date already written.
							try
							{
								file.CheckIn("Initial upload.", CheckinType.OverwriteCheckIn);
								context.ExecuteQuery();
							}
							catch (Exception checkinEx)
							{
								//So that anal-retentive document librarians don't get a bad rap
								LogErrorMessage(checkinEx);
							}

							if (Password != null) Context = GetSharePointContext();

							LogMessage("New file successfully created!");
							return true;
						}
					}
				}
				catch (MaximumRetryAttemptedException incrementalRetryEx)
				{
					// Authentication session is expired.
					// Compensate by resetting user credentials:
					IsAuthenticated = false;
					LogErrorMessage(incrementalRetryEx);
					return false;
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
		/// Gets all file versions in a SharePoint List/Library.
		/// </summary>
		/// <returns>Returns a collection of file versions in a SharePoint List/Library.</returns>
		public IEnumerable<FileVersion> GetFileVersions(string fileUrl)
		{
			if (IsAuthenticated)
			{
				try
				{
					using (var context = Context)
					{
						var web = context.Web;

						var allVersions = web.GetFileByServerRelativeUrl(fileUrl).Versions;

						context.Load(allVersions);
						context.ExecuteQuery();

						LogMessage("File versions successfully retrieved!");

						return allVersions;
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

		/// <summary>
		/// Deletes file version.
		/// </summary>
		/// <returns>Returns bool.</returns>
		public bool DeleteFileVersion(string fileUrl, int versionId)
		{
			if (IsAuthenticated)
			{
				try
				{
					using (var context = Context)
					{
						var web = context.Web;
						var allVersions = web.GetFileByServerRelativeUrl(fileUrl).Versions;

						if(UseOnPrem)
						{
							context.Load(allVersions);
							context.ExecuteQuery();
							var result = allVersions.FirstOrDefault(x => x.ID == versionId);
							if(result != null)
							{
								var file = web.GetFileByServerRelativeUrl(fileUrl);
								file.Versions.DeleteByID(versionId);
							}
							
						}
						else
						{
							// Online, the version is deleted by its ID. A missing ID only surfaces
							// as an error at ExecuteQuery, where it is caught below.
							allVersions.GetById(versionId).DeleteObject();
						}

						context.ExecuteQuery();

						// This context is rebuilt when a Password is held; otherwise the caller's context stays.
						Context = GetSharePointContext();

						LogMessage("File versions successfully deleted!");

						return true;
					}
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
		// END: FILES

		// BEGIN: COLUMNS
		/// <summary>
		/// Gets field/column in SharePoint with a specific column name as a parameter.
		/// </summary>
		/// <returns>Returns a SharePoint Field.</returns>
		public Field GetColumn(string columnName)
		{
			if (IsAuthenticated)
			{
				try
				{
					using (var context = Context)
					{
						var web = context.Web;
						var column = web.Fields.GetByTitle(columnName);

						context.Load(column);
						context.ExecuteQuery();

						LogMessage("Column successfully retrieved!");

						return column;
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
		// END: COLUMNS

		// BEGIN: CONTENT TYPES
		/// <summary>
		/// Gets SharePoint content type by content type description.
		/// </summary>
		/// <returns>Returns a SharePoint Content Type.</returns>
		public ContentType GetContentType(string typeDescription)
		{
			if (IsAuthenticated)
			{
				try
				{
					using (var context = Context)
					{
						var web = context.Web;
						var contentTypeCollection = web.ContentTypes;
						context.Load(contentTypeCollection);
						context.ExecuteQuery();

						foreach (var ct in contentTypeCollection)
						{
							// Only the first content type whose Description matches exactly is
							// returned. The comparison is ordinal and case-sensitive.
							if (ct.Description == typeDescription)
							{
								LogMessage("Content Type successfully retrieved!");
								return ct;
							}
						}

						// If nothing matches, ContentTypeNotFoundException is called and null is
						// returned rather than an exception being thrown.
						ContentTypeNotFoundException();
						return null;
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

		/// <summary>
		/// Gets SharePoint content type by content type name.
		/// </summary>
		/// <returns>Returns a SharePoint Content Type.</returns>
		public ContentType GetContentTypeByName(string typeName)
		{
			if (IsAuthenticated)
			{
				try
				{
					using (var context = Context)
					{
						var web = context.Web;
						var contentTypeCollection = web.ContentTypes;
						context.Load(contentTypeCollection);
						context.ExecuteQuery();

						foreach (var ct in contentTypeCollection)
						{
							// The name is matched exactly and case-sensitively, and the first
							// match is returned.
							if (ct.Name == typeName)
							{
								LogMessage("Content Type successfully retrieved!");
								return ct;
							}
						}

						ContentTypeNotFoundException();
						return null;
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

		/// <summary>
		/// Gets all SharePoint content types.
		/// </summary>
		/// <returns>Returns a collection of SharePoint Content Types.</returns>
		public IEnumerable<ContentType> GetContentTypes()
		{
			if (IsAuthenticated)
			{
				try
				{
					using (var context = Context)
					{
						var web = context.Web;
						var contentTypeCollection = web.ContentTypes;
						context.Load(contentTypeCollection);
						context.ExecuteQuery();

						LogMessage("Content Types successfully retrieved!");

						return contentTypeCollection;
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

		/// <summary>
		/// Gets SharePoint content types by list name.
		/// </summary>
		/// <returns>Returns a collection of SharePoint Content Types.</returns>
		public IEnumerable<ContentType> GetListContentTypes(string listName)
		{
			if (IsAuthenticated)
			{
				try
				{
					using (var context = Context)
					{
						var contentTypeCollection = context.Web.Lists.GetByTitle(listName).ContentTypes;
						context.Load(contentTypeCollection);
						context.ExecuteQuery();

						LogMessage("Content Types successfully retrieved!");

						return contentTypeCollection;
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
		// END: CONTENTTYPES

		// BEGIN: LISTS
		/// <summary>
		/// Gets all lists in SharePoint.
		/// </summary>
		/// <returns>Returns a collection of SharePoint Lists.</returns>
		public IEnumerable<List> GetLists()
		{
			if (IsAuthenticated)
			{
				try
				{
					using (var context = Context)
					{
						var web = context.Web;
						var lists = web.Lists;
						context.Load(lists);
						context.ExecuteQuery();

						LogMessage("Lists successfully retrieved!");

						return lists;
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
		/// <summary>
		/// Get an individual SharePoint List by List Guid.
		/// </summary>
		/// <returns>Returns a SharePoint List.</returns>
		public List GetList(Guid listGuid)
		{
			if (IsAuthenticated)
			{
				try
				{
					using (var context = Context)
					{
						var web = context.Web;
						var list = web.Lists.GetById(listGuid);
						context.Load(list);
						context.ExecuteQuery();

						LogMessage("List successfully retrieved!");

						return list;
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

		/// <summary>
		/// Get an individual SharePoint List by List relative url.
		/// </summary>
		/// <returns>Returns a SharePoint List.</returns>
		public List GetList(string listUrl)
		{
			if (IsAuthenticated)
			{
				try
				{
					using (var context = Context)
					{
						var web = context.Web;
						List list = null;

						if (UseOnPrem)
						{
							// On-premises, the list is looked up by title using the last URL
							// segment, for example "/sites/a/Lists/Orders" gives "Orders". This
							// works only when the list's title equals that URL segment.
							var listName = Path.GetFileName(listUrl);
							list = web.Lists.GetByTitle(listName);
						}
						else 
						{
							// Online, the list is resolved directly from its URL, so the title
							// does not matter.
							list = web.GetList(listUrl);
						}

						context.Load(list);
						context.ExecuteQuery();

						LogMessage("List successfully retrieved!");

						return list;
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

		/// <summary>
		/// Get an individual SharePoint List by list name.
		/// </summary>
		/// <returns>Returns a SharePoint List.</returns>
		public List GetListByName(string listName)
		{
			if (IsAuthenticated)
			{
				try
				{
					using (var context = Context)
					{
						var web = context.Web;
						var list = web.Lists.GetByTitle(listName);

						context.Load(list);
						context.ExecuteQuery();

						LogMessage("List successfully retrieved!");

						return list;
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

		/// <summary>
		/// Creates a list in SharePoint.
		/// </summary>
		/// <param name="listCreateParameters">List creation parameters like name, description etc.</param>
		/// <returns> Returns a SharePoint List.</returns>
		public List CreateList(ListCreationInformation listCreateParameters)
		{
			if (IsAuthenticated)
			{
				try
				{
					using (var context = Context)
					{
						var web = context.Web;
						var lists = web.Lists;
						var list = lists.Add(listCreateParameters);

						context.Load(list);
						context.ExecuteQuery();
						// The using block disposes Context on exit, so a new one is built for
						// later calls.
						Context = GetSharePointContext();

						LogMessage("Lists successfully created!");

						return list;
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

		/// <summary>
		/// Creates a list in SharePoint.
		/// </summary>
		/// <param name="siteUrl">SharePoint site url.</param>
		/// <param name="listName">List name.</param>
		/// <returns> Returns a SharePoint List.</returns>
		public List CreateList(string siteUrl,string listName)
		{
			List list = null;
			// Nothing is done while HasErrors is set. In that case the method ends by throwing
			// below instead of returning.
			if (!HasErrors && IsAuthenticated) {
				// [Root site relative url]
				var host = new Uri(siteUrl);
				var listDestinationUrl = siteUrl.Replace(host.GetLeftPart(UriPartial.Authority), string.Empty) + "/Lists/" + listName;
				try
				{
					// GetList returns null both when the list is missing and when the lookup
					// fails. Either case leads to an attempt to create the list.
					list = GetList(listDestinationUrl);

					if (list == null)
					{
						// A new list is created only when none was found. Its title is listName,
						// so later lookups by title find it.
						var lci = new ListCreationInformation
						{
							Title = listName,
							Description = "List of imported " + listName,
							TemplateType = (int)ListTemplateType.CustomGrid
						};
						list = CreateList(lci);
					}
				}
				catch (Exception ex)
				{
					throw ex;
				}
			}

			if (HasErrors) throw new Exception("Can't create SP List. Error: " + Message);
			return list;
		}

		/// <summary>
		/// Deletes a SharePoint List by List Guid.
		/// </summary>
		/// <returns>Returns bool.</returns>
		public bool DeleteList(Guid listGuid)
		{
			if (IsAuthenticated)
			{
				try
				{
					using (var context = Context)
					{
						var web = context.Web;
						var list = web.Lists.GetById(listGuid);
						// The list is loaded and marked for deletion in the same batch, so one
						// ExecuteQuery does both.
						context.Load(list);

						// Marks a List for deletion.
						list.DeleteObject();
						context.ExecuteQuery();

						Context = GetSharePointContext();

						LogMessage("List successfully deleted!");

						return true;
					}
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
		/// Recycle SharePoint List by List Guid.
		/// </summary>
		/// <returns>Returns bool.</returns>
		public bool RecycleList(Guid listGuid)
		{
			if (IsAuthenticated)
			{
				try
				{
					using (var context = Context)
					{
						var web = context.Web;
						var list = web.Lists.GetById(listGuid);
						// The load and the move to the recycle bin are sent together in a single
						// ExecuteQuery.
						context.Load(list);

						// Moves a List to the recycle bin.
						list.Recycle();
						context.ExecuteQuery();

						Context = GetSharePointContext();

						LogMessage("List successfully recycled!");

						return true;
					}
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
		// END: LISTS

		// BEGIN: LISTS COLUMNS
		/// <summary>
		/// Gets SharePoint List Columns for a specific list name.
		/// </summary>
		/// <param name="listName">Name of the list containing the fields.</param>
		/// <returns>Returns all SharePoint list columns.</returns>
		public FieldCollection GetListFields(string listName)
		{
			if (IsAuthenticated)
			{
				try
				{
					using (var context = Context)
					{
						var web = context.Web;
						var list = web.Lists.GetByTitle(listName);
						context.Load(list.Fields);
						context.ExecuteQuery();

						LogMessage("List columns successfully retrieved!");

						return list.Fields;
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

		/// <summary>
		/// Gets SharePoint List Column (specific column).
		/// </summary>
		/// <param name="listName">Name of the list containing the field.</param>
		/// <param name="fieldName">Name of the field to be retrieved.</param>
		/// <returns>Returns a SharePoint list column.</returns>
		public Field GetListField(string listName, string fieldName)
		{
			if (IsAuthenticated)
			{
				try
				{
					using (var context = Context)
					{
						var web = context.Web;
						var list = web.Lists.GetByTitle(listName);
						context.Load(list.Fields);
						context.ExecuteQuery();

						var allFields = list.Fields;
						foreach (var field in allFields)
						{
							// Field titles can repeat within a list, so the first field with this
							// title is the one returned.
							if (field.Title == fieldName)
							{
								LogMessage("List field successfully retrieved!");
								return field;
							}
						}

						// A missing field is logged and null is returned. CreateListField relies
						// on this null to decide whether to add the field.
						LogMessage("List field not found!");

						return null;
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

		/// <summary>
		/// Gets SharePoint List Column (specific column).
		/// </summary>
		/// <param name="listName">Name of the list containing the field.</param>
		/// <param name="fieldName">StaticName of the field to be retrieved.</param>
		/// <returns>Returns a SharePoint list column.</returns>
		public Field GetListFieldByStaticName(string listName, string fieldName)
		{
			if (IsAuthenticated)
			{
				try
				{
					using (var context = Context)
					{
						var web = context.Web;
						var list = web.Lists.GetByTitle(listName);
						context.Load(list.Fields);
						context.ExecuteQuery();

						var allFields = list.Fields;
						foreach (var field in allFields)
						{
							// StaticName is compared exactly, and the first match is returned.
							if (field.StaticName == fieldName)
							{
								LogMessage("List field successfully retrieved!");
								return field;
							}
						}

						LogMessage("List field not found!");

						return null;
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

		/// <summary>
		/// Creates a SharePoint list column.
		/// </summary>
		/// <returns>Returns a SharePoint list column.</returns>
		public Field CreateListField(string listName, string fieldName, string dataType = "Text", bool hidden = false)
		{
			if (IsAuthenticated)
			{
				try
				{
					// An existing field is matched by display title only. When one is found it is
					// returned as is, even if its dataType or hidden setting differ from what was
					// asked.
					var desiredField = GetListField(listName, fieldName);
					if (desiredField == null)
					{
						using (var context = Context)
						{
							var web = context.Web;
							var list = web.Lists.GetByTitle(listName);
							context.Load(list.Fields);

							// https://docs.microsoft.com/en-us/previous-versions/office/developer/sharepoint-2010/ff406716(v%3doffice.14)?redirectedfrom=MSDN
							if (!hidden)
							{
								// The internal name is the display name with spaces removed, for
								// example "Due Date" becomes "DueDate". AddFieldInternalNameHint
								// makes the server use that Name. The true argument adds the field
								// to the default view.
								desiredField = list.Fields.AddFieldAsXml(@"<Field DisplayName='" + SecurityElement.Escape(fieldName) + "' Name='" + SecurityElement.Escape(fieldName.Replace(" ", string.Empty)) + "' Type='" + dataType + "' />", true, AddFieldOptions.AddFieldInternalNameHint);
							}
							else
							{
								desiredField = list.Fields.AddFieldAsXml(@"<Field DisplayName='" + SecurityElement.Escape(fieldName) + "' Name='" + SecurityElement.Escape(fieldName.Replace(" ", string.Empty)) + "' Type='" + dataType + @"' Hidden=""TRUE"" />", true, AddFieldOptions.AddFieldInternalNameHint);
							}
							// The field, the list update and the load of the new field are sent
							// together in the single ExecuteQuery below.
							list.Update();

							context.Load(desiredField);
							context.ExecuteQuery();

							return desiredField;
						}
					}
					else return desiredField;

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
		// END: LIST COLUMNS
	}
}
