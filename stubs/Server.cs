// STAND-IN, not Microsoft's code: an in-memory SharePoint tenant (users, site collections, webs, lists,
// fields, content types, folders, files with check-out and versions, list items) that the client object
// model stand-in in this folder works against. Written from the library's calls; see shared/STANDIN.md.
// Two choices the library's comments rely on: a file that Files.Add or SaveBinaryDirect creates is left
// checked out to its uploader ("check in if needed"), and a file that is checked out keeps its content
// changes out of Versions until it is checked in.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;

namespace SharePointStandIn
{
    /// <summary>The host's part: plays the tenant's administrator. Only tests and the example call it.</summary>
    public static class Tenant
    {
        internal static readonly object Sync = new object();
        internal static readonly Dictionary<string, string> Users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal static readonly List<SpSite> Sites = new List<SpSite>();

        public static void RegisterUser(string loginName, string password)
        {
            lock (Sync) Users[loginName] = password;
        }

        /// <summary>Makes a site collection at an absolute URL, its root web holding "Documents".</summary>
        public static void ProvisionSite(string url, long storageQuotaBytes = 1L << 30)
        {
            lock (Sync)
            {
                var uri = new Uri(url);
                var site = new SpSite { Authority = uri.GetLeftPart(UriPartial.Authority), Quota = storageQuotaBytes };
                var path = uri.AbsolutePath.TrimEnd('/');
                site.RootWeb = SpWeb.Create(site, null, path.Length == 0 ? "/" : path, path.Split('/').Last());
                Sites.RemoveAll(s => Paths.Same(s.RootWeb.Url, site.RootWeb.Url) && s.Authority == site.Authority);
                Sites.Add(site);
            }
        }

        /// <summary>Turns content approval on or off for a list of the web at webUrl.</summary>
        public static void SetContentApproval(string webUrl, string listTitle, bool enabled)
        {
            lock (Sync)
            {
                var web = FindSite(webUrl).FindWeb(new Uri(webUrl).AbsolutePath);
                var list = web.ListByTitle(listTitle);
                list.EnableModeration = enabled;
                if (enabled && list.Field("_ModerationStatus") == null)
                    list.Fields.Add(web.Site.RootWeb.Fields.First(f => f.InternalName == "_ModerationStatus"));
            }
        }

        internal static SpSite FindSite(string absoluteUrl)
        {
            Uri uri;
            if (!Uri.TryCreate(absoluteUrl, UriKind.Absolute, out uri)) return null;
            var authority = uri.GetLeftPart(UriPartial.Authority);
            return Sites.Where(s => string.Equals(s.Authority, authority, StringComparison.OrdinalIgnoreCase)
                    && Paths.Within(s.RootWeb.Url, Uri.UnescapeDataString(uri.AbsolutePath)))
                .OrderByDescending(s => s.RootWeb.Url.Length).FirstOrDefault();
        }
    }

    internal static class Paths
    {
        public static string Trim(string url)
        {
            url = (url ?? "").Trim();
            Uri uri;
            if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(url, UriKind.Absolute, out uri))
                url = Uri.UnescapeDataString(uri.AbsolutePath);
            url = url.TrimEnd('/');
            return url.Length == 0 ? "/" : url;
        }

        public static string Join(string a, string b) => a.TrimEnd('/') + "/" + b.Trim('/');

        public static bool Same(string a, string b) => string.Equals(Trim(a), Trim(b), StringComparison.OrdinalIgnoreCase);

        /// <summary>True when url is root itself or lies below it.</summary>
        public static bool Within(string root, string url)
        {
            root = Trim(root);
            url = Trim(url);
            return root == "/" || Same(root, url) || url.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);
        }

        public static string Parent(string url)
        {
            url = Trim(url);
            var i = url.LastIndexOf('/');
            return i <= 0 ? "/" : url.Substring(0, i);
        }

        public static string Leaf(string url) => Trim(url).Split('/').Last();
    }

    internal class SpSite
    {
        public string Authority;
        public long Quota;
        public SpWeb RootWeb;

        public IEnumerable<SpWeb> AllWebs() => RootWeb.Descendants();

        public SpWeb FindWeb(string url)
        {
            return AllWebs().Where(w => Paths.Within(w.Url, url)).OrderByDescending(w => w.Url.Length).FirstOrDefault();
        }

        /// <summary>The file, folder, list root, web root folder or web Lists folder at a server-relative URL, or null.</summary>
        public SpNode FindNode(string url)
        {
            url = Paths.Trim(url);
            var web = FindWeb(url);
            if (web == null) return null;
            if (Paths.Same(web.Url, url)) return web.RootFolder;
            if (Paths.Same(web.ListsFolder.Url, url)) return web.ListsFolder;
            foreach (var list in web.Lists)
            {
                if (!Paths.Within(list.Root.Url, url)) continue;
                var node = list.Root;
                var rest = url.Substring(list.Root.Url.Length).Trim('/');
                foreach (var segment in rest.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    node = node.Child(segment);
                    if (node == null) return null;
                }
                return node;
            }
            return null;
        }

        /// <summary>The folder of a list that url lies in; "File Not Found." when there is none.</summary>
        public SpNode ParentFolder(string url)
        {
            var folder = FindNode(Paths.Parent(url));
            if (folder == null || !folder.IsFolder || folder.List == null) throw new ServerException("File Not Found.");
            return folder;
        }

        public SpNode FindById(Guid uniqueId)
        {
            return AllWebs().SelectMany(w => w.Lists).SelectMany(l => l.Root.Descendants()).FirstOrDefault(n => n.UniqueId == uniqueId);
        }

        public long Storage => AllWebs().SelectMany(w => w.Lists).SelectMany(l => l.Root.Descendants())
            .Where(n => !n.IsFolder && n.Content != null).Sum(n => (long)n.Content.Length);
    }

    internal class SpContentType
    {
        public string Id, Name, Description;
    }

    internal class SpField
    {
        static readonly HashSet<string> ReadOnlyNames = new HashSet<string>
            { "ID", "Created", "Modified", "Author", "Editor", "FileRef", "FileDirRef", "FSObjType", "UniqueId", "File_x0020_Size" };

        public Guid Id = Guid.NewGuid();
        public string InternalName, Title, StaticName, Type, SchemaXml;
        public bool Hidden;
        public bool ReadOnly => ReadOnlyNames.Contains(InternalName);

        public SpField(string internalName, string title, string type)
        {
            InternalName = StaticName = internalName;
            Title = title;
            Type = type;
            // SchemaXml holds only the Name, DisplayName and Type attributes here, while
            // SharePoint's field schema also carries attributes such as ID, StaticName and Group.
            SchemaXml = "<Field Name='" + internalName + "' DisplayName='" + title + "' Type='" + type + "' />";
        }
    }

    internal class SpWeb
    {
        public SpSite Site;
        public SpWeb Parent;
        public string Url, Title;
        public bool Deleted;
        public SpNode RootFolder, ListsFolder;
        public readonly List<SpWeb> Webs = new List<SpWeb>();
        public readonly List<SpList> Lists = new List<SpList>();
        public readonly List<SpField> Fields = new List<SpField>();
        public readonly List<SpContentType> ContentTypes = new List<SpContentType>();

        public static SpWeb Create(SpSite site, SpWeb parent, string url, string title)
        {
            var web = new SpWeb { Site = site, Parent = parent, Url = url, Title = title };
            web.RootFolder = new SpNode { Web = web, IsFolder = true, Name = "" };
            web.ListsFolder = new SpNode { Web = web, IsFolder = true, Name = "Lists" };
            if (parent == null)
            {
                foreach (var f in new[]
                {
                    new SpField("ID", "ID", "Counter"), new SpField("Title", "Title", "Text"),
                    new SpField("Created", "Created", "DateTime"), new SpField("Modified", "Modified", "DateTime"),
                    new SpField("Author", "Created By", "User"), new SpField("Editor", "Modified By", "User"),
                    new SpField("FileRef", "URL Path", "Lookup"), new SpField("FileDirRef", "Path", "Lookup"),
                    new SpField("FileLeafRef", "Name", "File"), new SpField("FSObjType", "Item Type", "Lookup"),
                    new SpField("UniqueId", "Unique Id", "Lookup"), new SpField("ContentTypeId", "Content Type ID", "ContentTypeId"),
                    new SpField("File_x0020_Size", "File Size", "Lookup"), new SpField("_ModerationStatus", "Approval Status", "ModStat"),
                    new SpField("Comments", "Comments", "Note"), new SpField("StartDate", "Start Date", "DateTime"),
                    new SpField("DueDate", "Due Date", "DateTime"), new SpField("PercentComplete", "% Complete", "Number"),
                    new SpField("Body", "Description", "Note"), new SpField("Priority", "Priority", "Choice"),
                    new SpField("Status", "Task Status", "Choice"), new SpField("WikiField", "Wiki Content", "Note")
                }) web.Fields.Add(f);
                // A root web has only these five content types and the fields listed above. A
                // SharePoint root web has many more, so lookups by a name or id outside these
                // lists fail here.
                web.ContentTypes.Add(new SpContentType { Id = "0x01", Name = "Item", Description = "Create a new list item." });
                web.ContentTypes.Add(new SpContentType { Id = "0x0101", Name = "Document", Description = "Create a new document." });
                web.ContentTypes.Add(new SpContentType { Id = "0x0120", Name = "Folder", Description = "Create a new folder." });
                web.ContentTypes.Add(new SpContentType { Id = "0x0108", Name = "Task", Description = "Track a work item that you or your team needs to complete." });
                web.ContentTypes.Add(new SpContentType { Id = "0x010108", Name = "Wiki Page", Description = "Create a wiki page." });
            }
            web.AddList("Documents", (int)ListTemplateType.DocumentLibrary, "Shared Documents");
            return web;
        }

        public SpWeb Root => Parent == null ? this : Parent.Root;

        public IEnumerable<SpWeb> Descendants()
        {
            yield return this;
            foreach (var w in Webs.SelectMany(s => s.Descendants())) yield return w;
        }

        public SpList ListByTitle(string title)
        {
            var list = Lists.FirstOrDefault(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase));
            if (list == null) throw new ServerException("List '" + title + "' does not exist at site with URL '" + Site.Authority + Url + "'.");
            return list;
        }

        public SpList AddList(string title, int template, string url = null)
        {
            if (Lists.Any(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase)))
                throw new ServerException("A list, survey, discussion board, or document library with the specified title '" + title + "' already exists in this Web site.");
            var library = template == (int)ListTemplateType.DocumentLibrary || template == (int)ListTemplateType.WebPageLibrary;
            var list = new SpList { Web = this, Title = title, Template = template, IsLibrary = library };
            list.Root = new SpNode { List = list, IsFolder = true, Name = url ?? (library ? title : "Lists/" + title) };
            if (url == null && !library) ListsFolder.Children.Add(list.Root);
            var names = new List<string> { "ID", "Title", "Created", "Modified", "Author", "Editor", "FileRef", "FileDirRef", "FileLeafRef", "FSObjType", "UniqueId", "ContentTypeId" };
            var types = new List<string>();
            if (library) { names.Add("File_x0020_Size"); types.Add("0x0101"); }
            // Task lists get these six task fields only, while a SharePoint task list also has
            // columns such as Assigned To.
            if (template == (int)ListTemplateType.Tasks) { names.AddRange(new[] { "StartDate", "DueDate", "PercentComplete", "Body", "Priority", "Status" }); types.Add("0x0108"); }
            if (template == (int)ListTemplateType.WebPageLibrary) { names.Add("WikiField"); types[0] = "0x010108"; }
            if (types.Count == 0) types.Add("0x01");
            types.Add("0x0120");
            list.Fields.AddRange(names.Select(n => Root.Fields.First(f => f.InternalName == n)));
            list.ContentTypes.AddRange(types.Select(t => Root.ContentTypes.First(c => c.Id == t)));
            list.ViewFields.AddRange(library ? new[] { "DocIcon", "LinkFilename", "Modified", "Editor" } : new[] { "LinkTitle" });
            Lists.Add(list);
            return list;
        }
    }

    internal class SpList
    {
        public SpWeb Web;
        public Guid Id = Guid.NewGuid();
        public string Title;
        public int Template;
        /// <summary>
        /// There is no versioning setting on a list. Every library file keeps versions as if both
        /// major and minor versioning were on, unlike SharePoint, where a library may have
        /// versioning off or keep major versions only.
        /// </summary>
        public bool IsLibrary, EnableModeration, Deleted;
        public SpNode Root;
        public int NextId = 1;
        public readonly List<SpField> Fields = new List<SpField>();
        public readonly List<SpContentType> ContentTypes = new List<SpContentType>();
        public readonly List<string> ViewFields = new List<string>();

        public SpField Field(string internalName) => Fields.FirstOrDefault(f => f.InternalName == internalName);

        public string ContentTypeIdFor(bool folder)
        {
            var type = folder ? "0x0120" : ContentTypes[0].Id;
            return type + "00" + Id.ToString("N").ToUpperInvariant();
        }

        public IEnumerable<SpNode> Items => Root.Descendants();
    }

    internal class SpVersion
    {
        public int Major, Minor;
        public byte[] Content;
        public int Id => Major * 512 + Minor;
        public string Label => Major + "." + Minor;
    }

    /// <summary>A folder, file or list item; a list's root folder and a web's root folder are nodes too.</summary>
    internal class SpNode
    {
        static readonly HashSet<string> ServerKept = new HashSet<string>
            { "ID", "FileRef", "FileDirRef", "FileLeafRef", "FSObjType", "UniqueId", "File_x0020_Size", "ContentTypeId" };

        public SpWeb Web;
        public SpList List;
        public SpNode Parent;
        public string Name;
        public bool IsFolder, Deleted;
        public int Id;
        public Guid UniqueId = Guid.NewGuid();
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public readonly List<SpNode> Children = new List<SpNode>();
        // files only
        public byte[] Content, CheckoutBase;
        public int Major, Minor;
        public bool IsNew;
        public string CheckedOutBy;
        public readonly List<SpVersion> Versions = new List<SpVersion>();

        public string Url => Parent == null ? Paths.Join((List != null ? List.Web : Web).Url, Name) : Paths.Join(Parent.Url, Name);
        public bool IsRoot => Parent == null;
        public DateTime Modified => Values.TryGetValue("Modified", out var m) && m is DateTime ? (DateTime)m : DateTime.MinValue;
        public SpNode Child(string name) => Children.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

        public IEnumerable<SpNode> Descendants()
        {
            foreach (var c in Children.ToList())
            {
                yield return c;
                foreach (var d in c.Descendants()) yield return d;
            }
        }

        public object Value(string field)
        {
            switch (field)
            {
                case "ID": return Id;
                case "FileRef": return Url;
                case "FileDirRef": return Parent?.Url;
                case "FileLeafRef": return Name;
                case "FSObjType": return IsFolder ? "1" : "0";
                case "UniqueId": return UniqueId;
                case "File_x0020_Size": return IsFolder ? null : (Content?.Length ?? 0).ToString();
            }
            object v;
            return Values.TryGetValue(field, out v) ? v : null;
        }

        public Dictionary<string, object> FieldValues() => List.Fields.ToDictionary(f => f.InternalName, f => Value(f.InternalName));

        // ---- creation, moves, deletion ----

        public SpNode AddChild(string name, bool folder, string user)
        {
            if (List == null) throw new ServerException("File Not Found.");
            var now = DateTime.UtcNow;
            // No _ModerationStatus is set on a new node, even in a list with content approval on.
            // In SharePoint such an item starts with a pending or draft status.
            var node = new SpNode { List = List, Parent = this, Name = name, IsFolder = folder, Id = List.NextId++ };
            node.Values["ContentTypeId"] = List.ContentTypeIdFor(folder);
            node.Values["Created"] = now;
            node.Values["Modified"] = now;
            node.Values["Author"] = user;
            node.Values["Editor"] = user;
            if (folder) node.Values["Title"] = name;
            Children.Add(node);
            return node;
        }

        public SpNode EnsureFolder(string name, string user)
        {
            var existing = Child(name);
            if (existing != null && !existing.IsFolder) throw Exists(Paths.Join(Url, name));
            return existing ?? AddChild(name, true, user);
        }

        public static ServerException Exists(string url) => new ServerException("A file or folder with the name " + url + " already exists.");

        public void CheckFree(string user)
        {
            if (CheckedOutBy != null && !string.Equals(CheckedOutBy, user, StringComparison.OrdinalIgnoreCase))
                throw new ServerException("The file \"" + Url + "\" is checked out for editing by " + CheckedOutBy + ".");
        }

        public void Delete(string user)
        {
            if (IsRoot) throw new ServerException("Cannot delete the root folder of a list.");
            foreach (var n in new[] { this }.Concat(Descendants())) { n.CheckFree(user); }
            Parent.Children.Remove(this);
            foreach (var n in new[] { this }.Concat(Descendants().ToList())) n.Deleted = true;
        }

        public void MoveTo(SpNode folder, string name)
        {
            Parent.Children.Remove(this);
            Parent = folder;
            Name = name;
            folder.Children.Add(this);
            if (folder.List != List)
                foreach (var n in new[] { this }.Concat(Descendants()))
                {
                    n.List = folder.List;
                    n.Id = folder.List.NextId++;
                }
        }

        // ---- content, check-out and versions ----

        public void Save(byte[] content, string user, bool fresh)
        {
            CheckFree(user);
            if (fresh)
            {
                IsNew = true;
                CheckedOutBy = user;
            }
            else if (CheckedOutBy == null) PushVersion(false);
            Content = content;
            Values["Modified"] = DateTime.UtcNow;
            Values["Editor"] = user;
        }

        void PushVersion(bool major)
        {
            if (!IsNew)
                Versions.Add(new SpVersion { Major = Major, Minor = Minor, Content = CheckoutBase ?? Content });
            IsNew = false;
            CheckoutBase = null;
            if (major) { Major++; Minor = 0; } else Minor++;
        }

        public void CheckOut(string user)
        {
            CheckFree(user);
            if (CheckedOutBy != null) return;
            CheckedOutBy = user;
            CheckoutBase = Content;
        }

        public void CheckIn(string user, CheckinType type)
        {
            if (CheckedOutBy == null) throw new ServerException("The file \"" + Url + "\" is not checked out.");
            CheckFree(user);
            if (type == CheckinType.OverwriteCheckIn)
            {
                if (IsNew) { IsNew = false; Minor = 1; }
                CheckoutBase = null;
            }
            else PushVersion(type == CheckinType.MajorCheckIn);
            CheckedOutBy = null;
        }

        public void UndoCheckOut(string user)
        {
            if (CheckedOutBy == null) throw new ServerException("The file \"" + Url + "\" is not checked out.");
            CheckFree(user);
            if (CheckoutBase != null) Content = CheckoutBase;
            CheckoutBase = null;
            CheckedOutBy = null;
        }

        public void Publish(string user)
        {
            CheckFree(user);
            if (CheckedOutBy != null) throw new ServerException("The file \"" + Url + "\" is checked out for editing by " + CheckedOutBy + ".");
            // Publish makes a major version at once, even when the list requires content approval.
            // In SharePoint, with approval on, publishing only submits the file, and it becomes
            // the published major version when approved. Approve here only sets the status to 0
            // (approved).
            PushVersion(true);
        }

        public void UnPublish(string user)
        {
            CheckFree(user);
            if (Minor != 0 || Major == 0) throw new ServerException("You can only unpublish a published version.");
            PushVersion(false);
        }

        public void Approve(string user)
        {
            if (!List.EnableModeration) throw new ServerException("You can only approve documents in a list or library that requires content approval.");
            CheckFree(user);
            Values["_ModerationStatus"] = 0;
        }

        public void DeleteVersion(int id)
        {
            if (Versions.RemoveAll(v => v.Id == id) == 0) throw new ServerException("Version " + id + " does not exist.");
        }

        // ---- list item fields ----

        public void Update(IDictionary<string, object> values, string user)
        {
            if (List == null) throw new ServerException("File Not Found.");
            foreach (var key in values.Keys)
            {
                var field = List.Field(key);
                if (field == null) throw new ServerException("Column '" + key + "' does not exist. It may have been deleted by another user.");
                // Created, Modified, Author and Editor are read-only too, yet take a value.
                if (field.ReadOnly && ServerKept.Contains(key))
                    throw new ServerException("Invalid data has been used to update the list item. The field you are trying to update may be read only.");
            }
            CheckFree(user);
            // A file that is not checked out gets a new minor version for the changed properties.
            if (!IsFolder && List.IsLibrary && CheckedOutBy == null) PushVersion(false);
            foreach (var pair in values)
                if (!ServerKept.Contains(pair.Key)) Values[pair.Key] = pair.Value;
            if (!values.ContainsKey("Modified")) Values["Modified"] = DateTime.UtcNow;
            if (!values.ContainsKey("Editor")) Values["Editor"] = user;
        }
    }
}
