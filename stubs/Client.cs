// STAND-IN, not Microsoft's code: the part of the SharePoint client object model
// (Microsoft.SharePoint.Client) that the library calls, working in-process against the in-memory tenant of
// Server.cs. Client objects are proxies; actions and loads are queued and run in order by ExecuteQuery,
// which first signs in (see shared/STANDIN.md). Loads may ignore which properties they are asked for.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Xml;
using System.Xml.Linq;
using SharePointStandIn;

namespace Microsoft.SharePoint.Client
{
    public class ServerException : Exception
    {
        /// <summary>
        /// Carries only a message in this stub; SharePoint's ServerException also reports
        /// ServerErrorCode and ServerErrorTypeName.
        /// </summary>
        public ServerException(string message) : base(message) { }
    }

    public class ServerUnauthorizedAccessException : ServerException
    {
        public ServerUnauthorizedAccessException(string message) : base(message) { }
    }

    public class IdcrlException : Exception
    {
        public IdcrlException(string message) : base(message) { }
    }

    public class PropertyOrFieldNotInitializedException : InvalidOperationException
    {
        public PropertyOrFieldNotInitializedException()
            : base("The property or field has not been initialized. It has not been requested or the request has not been executed. It may need to be explicitly requested.") { }
    }

    public enum CheckinType { MinorCheckIn = 0, MajorCheckIn = 1, OverwriteCheckIn = 2 }
    public enum CheckOutType { Online = 0, Offline = 1, None = 2 }
    public enum MoveOperations { None = 0, Overwrite = 1 }
    public enum FileSystemObjectType { Invalid = -1, File = 0, Folder = 1, Web = 2 }
    public enum TemplateFileType { StandardPage = 0, WikiPage = 1, FormPage = 2 }
    public enum ListTemplateType { GenericList = 100, DocumentLibrary = 101, Tasks = 107, WebPageLibrary = 119, CustomGrid = 120 }

    [Flags]
    public enum AddFieldOptions { DefaultValue = 0, AddToDefaultContentType = 1, AddToNoContentType = 2, AddToAllContentTypes = 4, AddFieldInternalNameHint = 8, AddFieldToDefaultView = 16 }

    public class SharePointOnlineCredentials : ICredentials
    {
        internal readonly string Password;

        public SharePointOnlineCredentials(string username, SecureString password)
        {
            UserName = username;
            var ptr = Marshal.SecureStringToGlobalAllocUnicode(password);
            try { Password = Marshal.PtrToStringUni(ptr); }
            finally { Marshal.ZeroFreeGlobalAllocUnicode(ptr); }
        }

        public string UserName { get; }

        public NetworkCredential GetCredential(Uri uri, string authType) => new NetworkCredential(UserName, Password);
    }

    public class WebRequestExecutor
    {
        internal WebRequestExecutor(HttpWebRequest request) { WebRequest = request; }
        public HttpWebRequest WebRequest { get; }
    }

    public class WebRequestEventArgs : EventArgs
    {
        internal WebRequestEventArgs(WebRequestExecutor executor) { WebRequestExecutor = executor; }
        public WebRequestExecutor WebRequestExecutor { get; }
    }

    public class ClientResult<T>
    {
        public T Value { get; internal set; }
    }

    public class ResourcePath
    {
        public string DecodedUrl { get; private set; }
        public static ResourcePath FromDecodedUrl(string decodedUrl) => new ResourcePath { DecodedUrl = decodedUrl };
    }

    public class FileCreationInformation
    {
        public string Url { get; set; }
        public Stream ContentStream { get; set; }
        public bool Overwrite { get; set; }
    }

    public class FolderCollectionAddParameters
    {
        public bool Overwrite { get; set; }
    }

    public class ListCreationInformation
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public int TemplateType { get; set; }
    }

    public class ListItemCreationInformation
    {
        public FileSystemObjectType UnderlyingObjectType { get; set; }
        public string LeafName { get; set; }
    }

    public class WebCreationInformation
    {
        public string Url { get; set; }
        public string Title { get; set; }
    }

    public class FieldUrlValue
    {
        public string Url { get; set; }
        public string Description { get; set; }
    }

    public class FileInformation
    {
        internal FileInformation(Stream stream) { Stream = stream; }
        public Stream Stream { get; }
    }

    public class CamlQuery
    {
        public string ViewXml { get; set; }
        public string FolderServerRelativeUrl { get; set; }
        public ListItemCollectionPosition ListItemCollectionPosition { get; set; }
    }

    public class ListItemCollectionPosition
    {
        public string PagingInfo { get; set; }
    }

    public class ClientRuntimeContext : IDisposable
    {
        readonly List<Action> queue = new List<Action>();
        internal SpSite SrvSite;
        internal SpWeb SrvWeb;
        internal string User;

        protected ClientRuntimeContext(string url) { Url = url; }

        public string Url { get; }
        public ICredentials Credentials { get; set; }
        /// <summary>
        /// Stored but never read in this stub, since no request goes over the network; in the real
        /// client it bounds each request.
        /// </summary>
        public int RequestTimeout { get; set; }
        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            var existsOnly = retrievals.Length > 0 && retrievals.All(r =>
                (r.Body is UnaryExpression u ? u.Operand : r.Body) is MemberExpression m && m.Member.Name == "Exists");
            Enqueue(() => clientObject.LoadNow(existsOnly));
        }

        internal void Enqueue(Action action) => queue.Add(action);

        /// <summary>Runs the queued loads and actions in order; the first failure drops the rest.</summary>
        public virtual void ExecuteQuery()
        {
            var actions = queue.ToList();
            queue.Clear();
            // The request passed to ExecutingWebRequest handlers is never sent, so headers or
            // settings they set on it have no effect here, unlike the real client, which sends
            // them with the call.
            ExecutingWebRequest?.Invoke(this, new WebRequestEventArgs(new WebRequestExecutor((HttpWebRequest)WebRequest.Create(Url))));
            lock (Tenant.Sync)
            {
                SignIn();
                foreach (var action in actions) action();
            }
        }

        internal void SignIn()
        {
            var site = Tenant.FindSite(Url);
            var web = site?.FindWeb(new Uri(Url).AbsolutePath);
            if (web == null || !Paths.Same(web.Url, Url))
                throw new WebException("The remote server returned an error: (404) Not Found.", WebExceptionStatus.ProtocolError);
            string user, password;
            if (Credentials is SharePointOnlineCredentials online) { user = online.UserName; password = online.Password; }
            else if (Credentials is NetworkCredential network) { user = network.UserName; password = network.Password; }
            else throw new ServerUnauthorizedAccessException("Access denied. You do not have permission to perform this action or access this resource.");
            string known;
            if (user == null || !Tenant.Users.TryGetValue(user, out known) || known != password)
            {
                if (Credentials is SharePointOnlineCredentials)
                    throw new IdcrlException("The sign-in name or password does not match one in the Microsoft account system.");
                throw new WebException("The remote server returned an error: (401) Unauthorized.", WebExceptionStatus.ProtocolError);
            }
            SrvSite = site;
            SrvWeb = web;
            User = user;
        }

        /// <summary>Leaves the context usable: the library disposes Context and uses it again.</summary>
        public void Dispose() { }
    }

    public class ClientContext : ClientRuntimeContext
    {
        Web web;
        Site site;

        public ClientContext(string webFullUrl) : base(webFullUrl) { }

        public Web Web => web ?? (web = new Web(this, () => SrvWeb));
        public Site Site => site ?? (site = new Site(this, () => SrvSite));
    }

    /// <summary>A proxy: a resolver that finds the server object when a request runs.</summary>
    public class ClientObject
    {
        readonly Func<object> resolver;
        internal object Bound;

        internal ClientObject(ClientRuntimeContext context, Func<object> resolver)
        {
            Context = context;
            this.resolver = resolver;
        }

        public ClientRuntimeContext Context { get; }
        internal ClientContext Ctx => (ClientContext)Context;

        internal static ServerException NotFound() => new ServerException("File Not Found.");

        internal object Resolve()
        {
            if (Bound == null || Gone(Bound)) Bound = resolver();
            return Bound;
        }

        static bool Gone(object o) => (o as SpNode)?.Deleted == true || (o as SpList)?.Deleted == true || (o as SpWeb)?.Deleted == true;

        internal T Srv<T>() where T : class
        {
            if (Bound == null) throw new PropertyOrFieldNotInitializedException();
            return (T)Bound;
        }

        internal virtual void LoadNow(bool existsOnly)
        {
            Resolve();
            Loaded();
        }

        internal virtual void Loaded() { }

        internal void Enqueue(Action action) => Context.Enqueue(action);
    }

    public class ClientObjectCollection<T> : ClientObject, IEnumerable<T>
    {
        readonly Func<IEnumerable<T>> items;
        List<T> loaded;

        internal ClientObjectCollection(ClientRuntimeContext context, Func<IEnumerable<T>> items) : base(context, () => true)
        {
            this.items = items;
        }

        internal override void Loaded() => loaded = items().ToList();

        /// <summary>
        /// A collection that was never loaded still enumerates here, reading the current server
        /// items; SharePoint throws CollectionNotInitializedException for it.
        /// </summary>
        internal virtual List<T> Items()
        {
            if (loaded != null) return loaded;
            lock (Tenant.Sync) return items().ToList();
        }

        public int Count => Items().Count;
        public T this[int index] => Items()[index];
        public IEnumerator<T> GetEnumerator() => Items().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class User : ClientObject
    {
        internal User(ClientRuntimeContext context, string login) : base(context, () => login) { Bound = login ?? ""; LoginName = login; }
        public string LoginName { get; }
    }

    public class UsageInfo
    {
        public long Storage { get; internal set; }
        public double StoragePercentageUsed { get; internal set; }
    }

    public class Site : ClientObject
    {
        internal Site(ClientRuntimeContext context, Func<object> resolver) : base(context, resolver) { }
        SpSite S => Srv<SpSite>();

        public string Url => S.Authority + S.RootWeb.Url;
        public UsageInfo Usage
        {
            get
            {
                lock (Tenant.Sync) return new UsageInfo { Storage = S.Storage, StoragePercentageUsed = (double)S.Storage / S.Quota };
            }
        }

        public Web OpenWeb(string strUrl)
        {
            return new Web(Context, () =>
            {
                var site = (SpSite)Resolve();
                var url = strUrl.StartsWith("/") ? strUrl : Paths.Join(site.RootWeb.Url, strUrl);
                var web = site.FindWeb(url);
                if (web == null || !Paths.Same(web.Url, url)) throw NotFound();
                return web;
            });
        }
    }

    public class Web : ClientObject
    {
        internal Web(ClientRuntimeContext context, Func<object> resolver) : base(context, resolver) { }
        internal Web(ClientRuntimeContext context, SpWeb web) : base(context, () => web) { Bound = web; }
        SpWeb W => Srv<SpWeb>();
        SpWeb Live => (SpWeb)Resolve();

        public string Title => W.Title;
        public string ServerRelativeUrl => W.Url;

        public ListCollection Lists => new ListCollection(Context, this);
        public WebCollection Webs => new WebCollection(Context, this);
        public FieldCollection Fields => new FieldCollection(Context, () => Live.Root.Fields, null);
        public ContentTypeCollection ContentTypes => new ContentTypeCollection(Context, () => Live.Root.ContentTypes);
        public FolderCollection Folders => new FolderCollection(Context, new Folder(Context, () => Live.RootFolder));

        public Folder GetFolderByServerRelativeUrl(string url) => new Folder(Context, () => FindFolder(url));
        public Folder GetFolderByServerRelativePath(ResourcePath path) => GetFolderByServerRelativeUrl(path.DecodedUrl);
        public File GetFileByServerRelativeUrl(string url) => new File(Context, () => FindFile(Ctx.SrvSite.FindNode(url)));
        public File GetFileByServerRelativePath(ResourcePath path) => GetFileByServerRelativeUrl(path.DecodedUrl);
        public File GetFileById(Guid uniqueId) => new File(Context, () => FindFile(Ctx.SrvSite.FindById(uniqueId)));

        public List GetList(string url)
        {
            return new List(Context, () =>
            {
                var site = Live.Site;
                var list = site.AllWebs().SelectMany(w => w.Lists).FirstOrDefault(l => Paths.Same(l.Root.Url, url));
                if (list == null) throw new ServerException("List '" + url + "' does not exist at site with URL '" + site.Authority + Live.Url + "'.");
                return list;
            });
        }

        public void DeleteObject()
        {
            Enqueue(() =>
            {
                var web = Live;
                if (web.Parent == null) throw new ServerException("The root web of a site collection cannot be deleted.");
                web.Parent.Webs.Remove(web);
                web.Deleted = true;
            });
        }

        internal SpNode FindFolder(string url)
        {
            var node = Ctx.SrvSite.FindNode(url);
            if (node == null || !node.IsFolder) throw NotFound();
            return node;
        }

        static SpNode FindFile(SpNode node)
        {
            if (node == null || node.IsFolder) throw NotFound();
            return node;
        }
    }

    public class WebCollection : ClientObjectCollection<Web>
    {
        readonly Web parent;

        internal WebCollection(ClientRuntimeContext context, Web parent)
            : base(context, () => ((SpWeb)parent.Resolve()).Webs.Select(w => new Web(context, w))) { this.parent = parent; }

        public Web Add(WebCreationInformation parameters)
        {
            Web created = null;
            created = new Web(Context, () => created.Bound ?? throw NotFound());
            Enqueue(() =>
            {
                var web = (SpWeb)parent.Resolve();
                var url = Paths.Join(web.Url, parameters.Url);
                if (web.Site.AllWebs().Any(w => Paths.Same(w.Url, url)))
                    throw new ServerException("The Web site address \"" + url + "\" is already in use.");
                var sub = SpWeb.Create(web.Site, web, url, parameters.Title);
                web.Webs.Add(sub);
                created.Bound = sub;
            });
            return created;
        }
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        readonly Web web;

        internal ListCollection(ClientRuntimeContext context, Web web)
            : base(context, () => ((SpWeb)web.Resolve()).Lists.Select(l => new List(context, l))) { this.web = web; }

        SpWeb W => (SpWeb)web.Resolve();

        public List GetByTitle(string title) => new List(Context, () => W.ListByTitle(title));

        public List GetById(Guid id)
        {
            return new List(Context, () => W.Lists.FirstOrDefault(l => l.Id == id)
                ?? throw new ServerException("List does not exist. The page you selected contains a list that does not exist. It may have been deleted by another user."));
        }

        public List Add(ListCreationInformation parameters)
        {
            List created = null;
            created = new List(Context, () => created.Bound ?? throw NotFound());
            Enqueue(() => created.Bound = W.AddList(parameters.Title, parameters.TemplateType));
            return created;
        }
    }

    public class List : ClientObject
    {
        internal List(ClientRuntimeContext context, Func<object> resolver) : base(context, resolver) { }
        internal List(ClientRuntimeContext context, SpList list) : base(context, () => list) { Bound = list; }
        SpList L => Srv<SpList>();
        SpList Live => (SpList)Resolve();

        public Guid Id => L.Id;
        public string Title => L.Title;
        public int BaseTemplate => L.Template;

        public Folder RootFolder => new Folder(Context, () => Live.Root) { Bound = (Bound as SpList)?.Root };
        public FieldCollection Fields => new FieldCollection(Context, () => Live.Fields, () => Live);
        public ContentTypeCollection ContentTypes => new ContentTypeCollection(Context, () => Live.ContentTypes);
        public View DefaultView => new View(Context, this);

        public ListItemCollection GetItems(CamlQuery query) => new ListItemCollection(Context, () => Live, query);

        public ListItem GetItemById(int id)
        {
            return new ListItem(Context, () => Live.Items.FirstOrDefault(n => n.Id == id)
                ?? throw new ServerException("Item does not exist. It may have been deleted by another user."));
        }

        public ListItem AddItem(ListItemCreationInformation parameters)
        {
            ListItem created = null;
            created = new ListItem(Context, () => created.Bound ?? throw NotFound());
            Enqueue(() =>
            {
                var list = Live;
                var folder = list.Root;
                SpNode node;
                if (parameters.UnderlyingObjectType == FileSystemObjectType.Folder)
                {
                    if (folder.Child(parameters.LeafName) != null) throw SpNode.Exists(Paths.Join(folder.Url, parameters.LeafName));
                    node = folder.AddChild(parameters.LeafName, true, Ctx.User);
                }
                else
                {
                    if (list.IsLibrary) throw new ServerException("To add an item to a document library, use SPFileCollection.Add()");
                    node = folder.AddChild("", false, Ctx.User);
                    node.Name = node.Id + "_.000";
                }
                created.Bound = node;
                created.Loaded();
            });
            return created;
        }

        public void Update() => Enqueue(() => Resolve());

        public void DeleteObject()
        {
            Enqueue(() =>
            {
                var list = Live;
                list.Web.Lists.Remove(list);
                list.Web.ListsFolder.Children.Remove(list.Root);
                list.Deleted = true;
            });
        }

        /// <summary>
        /// Recycle just deletes here and returns nothing; SharePoint's Recycle moves the list to
        /// the recycle bin and returns a ClientResult&lt;Guid&gt; with the recycle-bin item's ID.
        /// </summary>
        public void Recycle() => DeleteObject();
    }

    public class View : ClientObject
    {
        internal View(ClientRuntimeContext context, List list) : base(context, () => list.Resolve())
        {
            ViewFields = new ViewFieldCollection(context, () => ((SpList)list.Resolve()).ViewFields.ToList());
        }

        public ViewFieldCollection ViewFields { get; }
    }

    public class ViewFieldCollection : ClientObjectCollection<string>
    {
        internal ViewFieldCollection(ClientRuntimeContext context, Func<IEnumerable<string>> items) : base(context, items) { }
    }

    public class Field : ClientObject
    {
        internal Field(ClientRuntimeContext context, Func<object> resolver) : base(context, resolver) { }
        SpField F => Srv<SpField>();

        public Guid Id => F.Id;
        public string InternalName => F.InternalName;
        public string Title => F.Title;
        public string StaticName => F.StaticName;
        public string TypeAsString => F.Type;
        public bool Hidden => F.Hidden;
        public bool ReadOnlyField => F.ReadOnly;
        public string SchemaXml => F.SchemaXml;
    }

    public class FieldCollection : ClientObjectCollection<Field>
    {
        readonly Func<List<SpField>> fields;
        readonly Func<SpList> list;

        internal FieldCollection(ClientRuntimeContext context, Func<List<SpField>> fields, Func<SpList> list)
            : base(context, () => fields().Select(f => new Field(context, () => f) { Bound = f }))
        {
            this.fields = fields;
            this.list = list;
        }

        public Field GetByTitle(string title)
        {
            return new Field(Context, () => fields().FirstOrDefault(f => string.Equals(f.Title, title, StringComparison.OrdinalIgnoreCase))
                ?? throw new ServerException("Column '" + title + "' does not exist. It may have been deleted by another user."));
        }

        public Field AddFieldAsXml(string schemaXml, bool addToDefaultView, AddFieldOptions options)
        {
            Field created = null;
            created = new Field(Context, () => created.Bound ?? throw NotFound());
            Enqueue(() =>
            {
                var xml = XElement.Parse(schemaXml);
                Func<string, string> attribute = n => (string)xml.Attribute(n);
                var title = attribute("DisplayName") ?? attribute("Name");
                var name = (options & AddFieldOptions.AddFieldInternalNameHint) != 0 && attribute("Name") != null
                    ? attribute("Name") : XmlConvert.EncodeName(title);
                var target = fields();
                var internalName = name;
                for (var i = 1; target.Any(f => f.InternalName == internalName); i++) internalName = name + i;
                var field = new SpField(internalName, title, attribute("Type") ?? "Text")
                {
                    StaticName = attribute("StaticName") ?? internalName,
                    Hidden = string.Equals(attribute("Hidden"), "TRUE", StringComparison.OrdinalIgnoreCase),
                    SchemaXml = schemaXml
                };
                target.Add(field);
                if (addToDefaultView && list != null) list().ViewFields.Add(internalName);
                created.Bound = field;
            });
            return created;
        }
    }

    public class ContentType : ClientObject
    {
        internal ContentType(ClientRuntimeContext context, SpContentType type) : base(context, () => type) { Bound = type; }
        SpContentType T => Srv<SpContentType>();

        public string StringId => T.Id;
        public string Name => T.Name;
        public string Description => T.Description;
    }

    public class ContentTypeCollection : ClientObjectCollection<ContentType>
    {
        internal ContentTypeCollection(ClientRuntimeContext context, Func<List<SpContentType>> types)
            : base(context, () => types().Select(t => new ContentType(context, t))) { }
    }

    public class Folder : ClientObject
    {
        ListItem item;

        internal Folder(ClientRuntimeContext context, Func<object> resolver) : base(context, resolver) { }
        internal Folder(ClientRuntimeContext context, SpNode node) : base(context, () => node) { Bound = node; }
        SpNode N => Srv<SpNode>();

        internal override void Loaded() => item?.Reload(Bound);
        SpNode Live => (SpNode)Resolve();

        public string Name => N.Name.Split('/').Last();
        public string ServerRelativeUrl => N.Url;
        public Guid UniqueId => N.UniqueId;
        public FileCollection Files => new FileCollection(Context, this);
        public FolderCollection Folders => new FolderCollection(Context, this);
        public ListItem ListItemAllFields => item ?? (item = new ListItem(Context, () => Live, Bound));
        /// <summary>
        /// Always an empty object here, with no values and no indexer; SharePoint's
        /// Folder.Properties gives the folder's property bag once loaded.
        /// </summary>
        public PropertyValues Properties => new PropertyValues(Context);

        public Folder ParentFolder => new Folder(Context, () => Parent(Live) ?? throw NotFound()) { Bound = Bound is SpNode node ? Parent(node) : null };

        static SpNode Parent(SpNode node) => node.Parent ?? (node.List == null ? null : node.List.IsLibrary ? node.List.Web.RootFolder : node.List.Web.ListsFolder);

        public void MoveTo(string newUrl)
        {
            Enqueue(() =>
            {
                var node = Live;
                var target = Ctx.SrvSite.ParentFolder(newUrl);
                if (target.Child(Paths.Leaf(newUrl)) != null) throw SpNode.Exists(Paths.Trim(newUrl));
                node.MoveTo(target, Paths.Leaf(newUrl));
            });
        }

        public void DeleteObject() => Enqueue(() => Live.Delete(Ctx.User));
        public void Recycle() => DeleteObject();
    }

    public class PropertyValues : ClientObject
    {
        internal PropertyValues(ClientRuntimeContext context) : base(context, () => true) { Bound = true; }
    }

    public class FolderCollection : ClientObjectCollection<Folder>
    {
        readonly Folder parent;

        internal FolderCollection(ClientRuntimeContext context, Folder parent)
            : base(context, () => ((SpNode)parent.Resolve()).Children.Where(c => c.IsFolder).Select(c => new Folder(context, c))) { this.parent = parent; }

        public Folder Add(string url) => Add(url, true);

        public Folder AddUsingPath(ResourcePath path, FolderCollectionAddParameters parameters) => Add(path.DecodedUrl, parameters.Overwrite);

        Folder Add(string url, bool overwrite)
        {
            Folder created = null;
            created = new Folder(Context, () => created.Bound ?? throw NotFound());
            Enqueue(() =>
            {
                var full = url.StartsWith("/") ? url : Paths.Join(((SpNode)parent.Resolve()).Url, url);
                var existing = Ctx.SrvSite.FindNode(full);
                if (existing != null && (!overwrite || !existing.IsFolder)) throw SpNode.Exists(Paths.Trim(full));
                created.Bound = Ensure(full);
            });
            return created;
        }

        SpNode Ensure(string url)
        {
            var node = Ctx.SrvSite.FindNode(url);
            if (node != null)
            {
                if (!node.IsFolder) throw SpNode.Exists(Paths.Trim(url));
                return node;
            }
            if (Paths.Trim(url) == "/") throw NotFound();
            var parentNode = Ensure(Paths.Parent(url));
            if (parentNode.List == null) throw NotFound();
            return parentNode.EnsureFolder(Paths.Leaf(url), Ctx.User);
        }
    }

    public class FileCollection : ClientObjectCollection<File>
    {
        readonly Folder folder;

        internal FileCollection(ClientRuntimeContext context, Folder folder)
            : base(context, () => ((SpNode)folder.Resolve()).Children.Where(c => !c.IsFolder).Select(c => new File(context, c))) { this.folder = folder; }

        public File Add(FileCreationInformation parameters)
        {
            File created = null;
            created = new File(Context, () => created.Bound ?? throw NotFound());
            var bytes = ReadAll(parameters.ContentStream);
            Enqueue(() =>
            {
                var target = parameters.Url.StartsWith("/") ? Ctx.SrvSite.ParentFolder(parameters.Url) : (SpNode)folder.Resolve();
                created.Bound = File.Put(target, Paths.Leaf(parameters.Url), bytes, parameters.Overwrite, Ctx.User);
            });
            return created;
        }

        public File AddTemplateFile(string urlOfFile, TemplateFileType templateFileType)
        {
            File created = null;
            created = new File(Context, () => created.Bound ?? throw NotFound());
            Enqueue(() =>
            {
                // templateFileType is ignored: this stub makes an empty file and checks it in,
                // while SharePoint creates a page from the chosen template.
                var node = File.Put(Ctx.SrvSite.ParentFolder(urlOfFile), Paths.Leaf(urlOfFile), new byte[0], false, Ctx.User);
                node.CheckIn(Ctx.User, CheckinType.MajorCheckIn);
                created.Bound = node;
            });
            return created;
        }

        internal static byte[] ReadAll(Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }

    public class File : ClientObject
    {
        bool missing, loaded;
        ListItem item;

        internal File(ClientRuntimeContext context, Func<object> resolver) : base(context, resolver) { }
        internal File(ClientRuntimeContext context, SpNode node) : base(context, () => node) { Bound = node; loaded = true; }
        // Its properties are read only once the file has been loaded (or came in a loaded collection).
        SpNode N => loaded ? Srv<SpNode>() : throw new PropertyOrFieldNotInitializedException();
        SpNode Live => (SpNode)Resolve();

        public string Name => N.Name;
        public string ServerRelativeUrl => N.Url;
        public string LinkingUrl => "";
        public Guid UniqueId => N.UniqueId;
        public DateTime TimeLastModified => N.Modified;
        public CheckOutType CheckOutType => N.CheckedOutBy == null ? CheckOutType.None : CheckOutType.Online;
        public User CheckedOutByUser => new User(Context, N.CheckedOutBy);
        public User LockedByUser => new User(Context, N.CheckedOutBy);
        public User Author => new User(Context, N.Value("Author") as string);
        public User ModifiedBy => new User(Context, N.Value("Editor") as string);
        public ListItem ListItemAllFields => item ?? (item = new ListItem(Context, () => Live, Bound));
        public FileVersionCollection Versions => new FileVersionCollection(Context, this);

        public bool Exists
        {
            get
            {
                if (Bound != null) return !((SpNode)Bound).Deleted;
                if (missing) return false;
                throw new PropertyOrFieldNotInitializedException();
            }
        }

        internal override void LoadNow(bool existsOnly)
        {
            try { Resolve(); }
            catch (ServerException) when (existsOnly)
            {
                Bound = null;
                missing = true;
                return;
            }
            loaded = true;
            Loaded();
        }

        internal override void Loaded() => item?.Reload(Bound);

        public void CheckOut() => Enqueue(() => Live.CheckOut(Ctx.User));
        /// <summary>
        /// The comment argument here, and on Publish, UnPublish and Approve, is dropped; SharePoint
        /// keeps check-in and approval comments with the file or its version.
        /// </summary>
        public void CheckIn(string comment, CheckinType checkInType) => Enqueue(() => Live.CheckIn(Ctx.User, checkInType));
        public void UndoCheckOut() => Enqueue(() => Live.UndoCheckOut(Ctx.User));
        public void Publish(string comment) => Enqueue(() => Live.Publish(Ctx.User));
        public void UnPublish(string comment) => Enqueue(() => Live.UnPublish(Ctx.User));
        public void Approve(string comment) => Enqueue(() => Live.Approve(Ctx.User));
        public void DeleteObject() => Enqueue(() => Live.Delete(Ctx.User));
        /// <summary>
        /// As with List.Recycle, this deletes and returns nothing, while SharePoint moves the file
        /// to the recycle bin and returns a ClientResult&lt;Guid&gt;.
        /// </summary>
        public void Recycle() => DeleteObject();

        public ClientResult<Stream> OpenBinaryStream()
        {
            var result = new ClientResult<Stream>();
            Enqueue(() => result.Value = new MemoryStream(Live.Content ?? new byte[0]));
            return result;
        }

        public void CopyTo(string strNewUrl, bool bOverWrite)
        {
            Enqueue(() =>
            {
                var node = Live;
                var copy = Put(Ctx.SrvSite.ParentFolder(strNewUrl), Paths.Leaf(strNewUrl), node.Content, bOverWrite, Ctx.User);
                copy.Values["Title"] = node.Value("Title");
                if (copy.CheckedOutBy != null) copy.CheckIn(Ctx.User, CheckinType.MajorCheckIn);
            });
        }

        public void MoveTo(string newUrl, MoveOperations flags)
        {
            Enqueue(() =>
            {
                var node = Live;
                var target = Ctx.SrvSite.ParentFolder(newUrl);
                var existing = target.Child(Paths.Leaf(newUrl));
                if (existing == node) return;
                if (existing != null)
                {
                    if ((flags & MoveOperations.Overwrite) == 0 || existing.IsFolder) throw SpNode.Exists(existing.Url);
                    existing.Delete(Ctx.User);
                }
                node.CheckFree(Ctx.User);
                node.MoveTo(target, Paths.Leaf(newUrl));
            });
        }

        public void MoveToUsingPath(ResourcePath newPath, MoveOperations moveOperations) => MoveTo(newPath.DecodedUrl, moveOperations);

        public static void SaveBinaryDirect(ClientContext context, string serverRelativeUrl, Stream stream, bool overwriteIfExists)
        {
            var bytes = FileCollection.ReadAll(stream);
            lock (Tenant.Sync)
            {
                context.SignIn();
                Put(context.SrvSite.ParentFolder(serverRelativeUrl), Paths.Leaf(serverRelativeUrl), bytes, overwriteIfExists, context.User);
            }
        }

        public static FileInformation OpenBinaryDirect(ClientContext context, string serverRelativeUrl)
        {
            lock (Tenant.Sync)
            {
                context.SignIn();
                var node = context.SrvSite.FindNode(serverRelativeUrl);
                if (node == null || node.IsFolder) throw NotFound();
                return new FileInformation(new MemoryStream(node.Content ?? new byte[0]));
            }
        }

        /// <summary>Stores content at folder/name: a new file is left checked out to the uploader.</summary>
        internal static SpNode Put(SpNode folder, string name, byte[] bytes, bool overwrite, string user)
        {
            if (folder == null || !folder.IsFolder || folder.List == null) throw NotFound();
            var existing = folder.Child(name);
            if (existing != null)
            {
                if (existing.IsFolder || !overwrite) throw SpNode.Exists(existing.Url);
                existing.Save(bytes, user, false);
                return existing;
            }
            var node = folder.AddChild(name, false, user);
            node.Save(bytes, user, true);
            return node;
        }
    }

    public class FileVersion : ClientObject
    {
        readonly File file;

        internal FileVersion(ClientRuntimeContext context, File file, Func<object> resolver) : base(context, resolver) { this.file = file; }
        SpVersion V => Srv<SpVersion>();

        public int ID => V.Id;
        public string VersionLabel => V.Label;

        public void DeleteObject() => Enqueue(() => ((SpNode)file.Resolve()).DeleteVersion(((SpVersion)Resolve()).Id));
    }

    public class FileVersionCollection : ClientObjectCollection<FileVersion>
    {
        readonly File file;

        internal FileVersionCollection(ClientRuntimeContext context, File file)
            : base(context, () => ((SpNode)file.Resolve()).Versions.Select(v => new FileVersion(context, file, () => v) { Bound = v })) { this.file = file; }

        public FileVersion GetById(int versionid)
        {
            return new FileVersion(Context, file, () => ((SpNode)file.Resolve()).Versions.FirstOrDefault(v => v.Id == versionid)
                ?? throw new ServerException("Version " + versionid + " does not exist."));
        }

        public void DeleteByID(int vid) => Enqueue(() => ((SpNode)file.Resolve()).DeleteVersion(vid));
    }

    public class FieldStringValues : ClientObject
    {
        internal FieldStringValues(ClientRuntimeContext context, Dictionary<string, object> values) : base(context, () => values)
        {
            Bound = values;
            // Values become invariant-culture text here, so a bool gives True and a date its
            // invariant form; SharePoint's FieldValuesAsText gives display text shaped by the
            // field type and the site's regional settings.
            texts = values.ToDictionary(p => p.Key, p => p.Value == null ? "" : Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture));
        }

        readonly Dictionary<string, string> texts;
        public string this[string fieldName] => texts.TryGetValue(fieldName, out var text) ? text : null;
    }

    public class ListItem : ClientObject
    {
        readonly Dictionary<string, object> pending = new Dictionary<string, object>();

        internal ListItem(ClientRuntimeContext context, Func<object> resolver) : base(context, resolver) { }
        internal ListItem(ClientRuntimeContext context, SpNode node) : base(context, () => node) { Reload(node); }
        internal ListItem(ClientRuntimeContext context, Func<object> resolver, object bound) : base(context, resolver) { Reload(bound); }
        SpNode N => Srv<SpNode>();
        SpNode Live => (SpNode)Resolve();

        /// <summary>
        /// Starts as an empty dictionary, so reading it before any load gives no fields here,
        /// rather than the PropertyOrFieldNotInitializedException SharePoint throws.
        /// </summary>
        public Dictionary<string, object> FieldValues { get; private set; } = new Dictionary<string, object>();
        public FieldStringValues FieldValuesAsText => new FieldStringValues(Context, FieldValues);
        public int Id => N.Id;
        public FileSystemObjectType FileSystemObjectType => N.IsFolder ? FileSystemObjectType.Folder : FileSystemObjectType.File;

        public object this[string fieldName]
        {
            get { return FieldValues.TryGetValue(fieldName, out var value) ? value : null; }
            set
            {
                FieldValues[fieldName] = value;
                pending[fieldName] = value;
            }
        }

        internal void Reload(object node)
        {
            Bound = node;
            if (node != null) Loaded();
        }

        internal override void Loaded()
        {
            var node = (SpNode)Bound;
            var values = node.IsRoot ? new Dictionary<string, object>() : node.FieldValues();
            foreach (var change in pending) values[change.Key] = change.Value;
            FieldValues = values;
        }

        public void Update()
        {
            var changes = new Dictionary<string, object>(pending);
            pending.Clear();
            Enqueue(() =>
            {
                Live.Update(changes, Ctx.User);
                Loaded();
            });
        }

        public void DeleteObject() => Enqueue(() => Live.Delete(Ctx.User));
        public void Recycle() => DeleteObject();
    }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        internal ListItemCollection(ClientRuntimeContext context, Func<SpList> list, CamlQuery query)
            : base(context, null)
        {
            this.list = list;
            this.query = query;
        }

        readonly Func<SpList> list;
        readonly CamlQuery query;
        List<ListItem> items;

        public ListItemCollectionPosition ListItemCollectionPosition { get; private set; }

        internal override void Loaded()
        {
            string next;
            var site = Ctx.SrvSite;
            items = Caml.Query(site, list(), query.ViewXml, query.FolderServerRelativeUrl, query.ListItemCollectionPosition?.PagingInfo, out next)
                .Select(n => new ListItem(Context, n)).ToList();
            ListItemCollectionPosition = next == null ? null : new ListItemCollectionPosition { PagingInfo = next };
        }

        /// <summary>
        /// Reading an unloaded result throws PropertyOrFieldNotInitializedException here;
        /// SharePoint throws CollectionNotInitializedException.
        /// </summary>
        internal override List<ListItem> Items() => items ?? throw new PropertyOrFieldNotInitializedException();
    }
}
