// STAND-IN, not Microsoft's code: evaluates the CAML view XML of List.GetItems on the in-memory tenant:
// Scope (none, Recursive, RecursiveAll, FilesOnly), FolderServerRelativeUrl, Where (Eq, Neq, BeginsWith,
// Contains, IsNull, IsNotNull inside And/Or), OrderBy with Ascending, RowLimit and paging. ViewFields are
// ignored: every item carries all the fields of its list.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Client;

namespace SharePointStandIn
{
    internal static class Caml
    {
        public static List<SpNode> Query(SpSite site, SpList list, string viewXml, string folderUrl, string pagingInfo, out string next)
        {
            var folder = string.IsNullOrEmpty(folderUrl) ? list.Root : site.FindNode(folderUrl);
            if (folder == null || !folder.IsFolder || folder.List != list) throw new ServerException("File Not Found.");
            var view = string.IsNullOrWhiteSpace(viewXml) ? new XElement("View") : XElement.Parse(viewXml);
            var scope = (string)view.Attribute("Scope") ?? (string)view.Descendants("ViewAttributes").FirstOrDefault()?.Attribute("Scope");
            IEnumerable<SpNode> nodes;
            switch (scope)
            {
                case "RecursiveAll": nodes = folder.Descendants(); break;
                case "Recursive": nodes = folder.Descendants().Where(n => !n.IsFolder); break;
                case "FilesOnly": nodes = folder.Children.Where(n => !n.IsFolder); break;
                default: nodes = folder.Children; break;
            }
            var query = view.Element("Query");
            var where = query?.Element("Where")?.Elements().FirstOrDefault();
            if (where != null) nodes = nodes.Where(n => Matches(where, n));
            var ordered = nodes.OrderBy(n => 0);
            var orderBy = query?.Element("OrderBy")?.Elements("FieldRef").ToList() ?? new List<XElement>();
            foreach (var fieldRef in orderBy)
            {
                var name = (string)fieldRef.Attribute("Name");
                var descending = string.Equals((string)fieldRef.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase);
                ordered = descending ? ordered.ThenByDescending(n => n.Value(name), Comparer) : ordered.ThenBy(n => n.Value(name), Comparer);
            }
            var all = (orderBy.Count == 0 ? ordered.ThenBy(n => n.Id) : ordered).ToList();
            // The paging string here holds a row offset, read after its last '='. SharePoint's own
            // paging strings name the last row's ID (p_ID) and its sort values instead, so a
            // string taken from SharePoint would be read as an offset.
            var offset = pagingInfo == null ? 0 : int.Parse(pagingInfo.Substring(pagingInfo.LastIndexOf('=') + 1), CultureInfo.InvariantCulture);
            var limit = (int?)view.Element("RowLimit") ?? 0;
            var page = all.Skip(offset).Take(limit > 0 ? limit : int.MaxValue).ToList();
            next = limit > 0 && offset + limit < all.Count ? "Paged=TRUE&p_Offset=" + (offset + limit) : null;
            return page;
        }

        static bool Matches(XElement condition, SpNode node)
        {
            var op = condition.Name.LocalName;
            if (op == "And") return condition.Elements().All(c => Matches(c, node));
            if (op == "Or") return condition.Elements().Any(c => Matches(c, node));
            var actual = Text(node.Value((string)condition.Element("FieldRef")?.Attribute("Name")));
            var expected = (string)condition.Element("Value") ?? "";
            switch (op)
            {
                case "Eq": return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                case "Neq": return !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                case "BeginsWith": return actual != null && actual.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
                case "Contains": return actual != null && actual.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
                case "IsNull": return string.IsNullOrEmpty(actual);
                case "IsNotNull": return !string.IsNullOrEmpty(actual);
                // Operators such as Gt, Lt, Geq, Leq and In end up here and throw in this stub,
                // while SharePoint's CAML supports them.
                default: throw new ServerException("Cannot complete this action. Unsupported CAML element " + op + ".");
            }
        }

        public static string Text(object value)
        {
            if (value == null) return null;
            if (value is bool) return (bool)value ? "1" : "0";
            if (value is DateTime) return ((DateTime)value).ToString("s", CultureInfo.InvariantCulture) + "Z";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        static readonly Comparer<object> Comparer = Comparer<object>.Create((a, b) =>
        {
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            if (a.GetType() == b.GetType() && a is IComparable) return ((IComparable)a).CompareTo(b);
            return string.Compare(Text(a), Text(b), StringComparison.OrdinalIgnoreCase);
        });
    }
}
