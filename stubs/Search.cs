// STAND-IN, not Microsoft's code: SharePoint search over the in-memory tenant. SearchExecutor.ExecuteQuery
// is queued like any request; when it runs, the KQL of the KeywordQuery is evaluated on every file, folder
// and list item of the context's site collection (shared/STANDIN.md lists the properties it knows).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Client.Utilities;
using SharePointStandIn;

namespace Microsoft.SharePoint.Client.Search.Query
{
    public class StringCollection : List<string> { }

    public class KeywordQuery
    {
        /// <summary>
        /// The context argument is ignored here; in SharePoint the KeywordQuery is a client object
        /// bound to that context.
        /// </summary>
        public KeywordQuery(ClientRuntimeContext context) { }

        /// <summary>
        /// SourceId, TrimDuplicates, RowsPerPage, SummaryLength, EnableStemming and
        /// MaxSnippetLength are stored but never read by ExecuteQuery below, so setting them
        /// changes no result here. In SharePoint they pick the result source and control duplicate
        /// trimming, stemming, paging and summaries.
        /// </summary>
        public Guid SourceId { get; set; }
        public bool TrimDuplicates { get; set; }
        public string QueryText { get; set; }
        public int RowLimit { get; set; } = 50;
        public int RowsPerPage { get; set; }
        public int SummaryLength { get; set; }
        public bool EnableStemming { get; set; }
        public int MaxSnippetLength { get; set; }
        public int StartRow { get; set; }
        public StringCollection SelectProperties { get; } = new StringCollection();
    }

    public class ResultTable
    {
        public IEnumerable<IDictionary<string, object>> ResultRows { get; internal set; }
        public int TotalRows { get; internal set; }
    }

    public class ResultTableCollection
    {
        internal readonly List<ResultTable> Tables = new List<ResultTable>();

        public ResultTable this[int index] => Tables[index];
        public IDictionary<string, string> QueryErrors { get; internal set; }
    }

    public class SearchExecutor
    {
        readonly ClientRuntimeContext context;

        public SearchExecutor(ClientRuntimeContext context) { this.context = context; }

        public ClientResult<ResultTableCollection> ExecuteQuery(KeywordQuery query)
        {
            var result = new ClientResult<ResultTableCollection>();
            context.Enqueue(() =>
            {
                var site = context.SrvSite;
                var match = new Kql(query.QueryText ?? "").Parse();
                // Every item of the context's site collection is tested at the moment the request
                // runs, with no crawl delay and no permission trimming, and hits keep tree order.
                // SharePoint search reads a crawled index that spans the tenant, trims results to
                // what the user may see and ranks them by relevance.
                var hits = site.AllWebs().SelectMany(w => w.Lists).SelectMany(l => l.Items).Where(n => match(new Hit(site, n))).ToList();
                var rows = hits.Skip(query.StartRow).Take(query.RowLimit).Select(n => new Hit(site, n).Row(query.SelectProperties)).ToList();
                var tables = new ResultTableCollection();
                tables.Tables.Add(new ResultTable { ResultRows = rows, TotalRows = hits.Count });
                result.Value = tables;
            });
            return result;
        }
    }

    /// <summary>One indexed item and the managed properties that search knows of it.</summary>
    internal class Hit
    {
        readonly SpSite site;
        readonly SpNode node;

        public Hit(SpSite site, SpNode node)
        {
            this.site = site;
            this.node = node;
        }

        bool IsDocument => !node.IsFolder && node.List.IsLibrary;
        string ContentClass => node.List.IsLibrary ? "STS_ListItem_DocumentLibrary" : "STS_ListItem_" + (ListTemplateType)node.List.Template;

        public object Property(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "path": return site.Authority + node.Url;
                case "parentlink": return site.Authority + node.Parent.Url;
                case "title": return node.Value("Title") ?? node.Name;
                case "size": return (long)(node.Content?.Length ?? 0);
                case "docid": return BitConverter.ToInt64(node.UniqueId.ToByteArray(), 0);
                case "isdocument": return IsDocument;
                case "iscontainer": return node.IsFolder;
                case "lastmodifiedtime": return node.Modified;
                case "filename": return IsDocument ? node.Name : null;
                case "contenttypeid": return node.Value("ContentTypeId");
                case "contentclass": return ContentClass;
            }
            var field = node.List.Fields.FirstOrDefault(f => string.Equals(f.InternalName, name, StringComparison.OrdinalIgnoreCase));
            return field == null ? null : node.Value(field.InternalName);
        }

        public IDictionary<string, object> Row(IEnumerable<string> selected)
        {
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in new[] { "Path", "Title", "Size", "ParentLink", "DocId", "IsDocument", "IsContainer", "LastModifiedTime", "Filename", "ContentTypeId", "contentclass" }.Concat(selected))
                row[name] = Property(name);
            return row;
        }

        public bool Matches(string name, string value, bool prefix)
        {
            var actual = Property(name);
            switch (name.ToLowerInvariant())
            {
                case "path":
                    var path = Uri.UnescapeDataString((string)actual);
                    value = Uri.UnescapeDataString(value);
                    return prefix ? path.StartsWith(value, StringComparison.OrdinalIgnoreCase) : string.Equals(path, value, StringComparison.OrdinalIgnoreCase);
                case "contentclass":
                case "contenttypeid":
                    prefix = true;
                    break;
                case "filename":
                    var pattern = "^" + Regex.Escape(value).Replace("\\*", ".*") + (prefix ? ".*" : "") + "$";
                    return actual != null && Regex.IsMatch((string)actual, pattern, RegexOptions.IgnoreCase);
            }
            var text = Caml.Text(actual);
            if (actual is bool) text = (bool)actual ? "true" : "false";
            if (text == null) return false;
            return prefix ? text.StartsWith(value, StringComparison.OrdinalIgnoreCase) : string.Equals(text, value, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>KQL: property restrictions name:value, name:"value" or name:'value' with an optional trailing
    /// *, free words (matched against the title), AND, OR and parentheses; terms side by side are ANDed.</summary>
    internal class Kql
    {
        readonly string text;
        int pos;

        public Kql(string text) { this.text = text; }

        public Func<Hit, bool> Parse()
        {
            var expression = Expression();
            if (pos < text.Length) throw new ServerException("Search query syntax error at '" + text.Substring(pos) + "'.");
            return expression;
        }

        Func<Hit, bool> Expression()
        {
            Func<Hit, bool> result = h => true;
            var first = true;
            while (true)
            {
                SkipSpaces();
                if (pos >= text.Length || text[pos] == ')') return result;
                var or = false;
                // Only AND and OR are recognised as operators. KQL's NOT and a leading minus are
                // not parsed, so they are read as part of a word or a property name.
                if (Keyword("AND")) continue;
                if (Keyword("OR")) or = true;
                var term = Term();
                var left = result;
                result = first ? term : or ? (Func<Hit, bool>)(h => left(h) || term(h)) : h => left(h) && term(h);
                first = false;
            }
        }

        Func<Hit, bool> Term()
        {
            SkipSpaces();
            if (text[pos] == '(')
            {
                pos++;
                var inner = Expression();
                if (pos >= text.Length) throw new ServerException("Search query syntax error: missing ')'.");
                pos++;
                return inner;
            }
            var start = pos;
            while (pos < text.Length && !char.IsWhiteSpace(text[pos]) && text[pos] != ':' && text[pos] != '(' && text[pos] != ')') pos++;
            var name = text.Substring(start, pos - start);
            if (pos >= text.Length || text[pos] != ':')
            {
                // A free word is matched only as a substring of the title here, whereas SharePoint
                // KQL matches it against the full-text index of content and properties.
                var word = name.TrimEnd('*');
                return h => (Caml.Text(h.Property("Title")) ?? "").IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            pos++;
            SkipSpaces();
            string value;
            if (pos < text.Length && (text[pos] == '"' || text[pos] == '\''))
            {
                var quote = text[pos++];
                var end = text.IndexOf(quote, pos);
                if (end < 0) throw new ServerException("Search query syntax error: unclosed quote.");
                value = text.Substring(pos, end - pos);
                pos = end + 1;
            }
            else
            {
                start = pos;
                while (pos < text.Length && !char.IsWhiteSpace(text[pos]) && text[pos] != ')') pos++;
                value = text.Substring(start, pos - start);
            }
            var prefix = value.EndsWith("*") || (pos < text.Length && text[pos] == '*');
            if (pos < text.Length && text[pos] == '*') pos++;
            if (value.EndsWith("*") && !name.Equals("filename", StringComparison.OrdinalIgnoreCase)) value = value.TrimEnd('*');
            return h => h.Matches(name, value, prefix);
        }

        bool Keyword(string word)
        {
            if (string.Compare(text, pos, word, 0, word.Length, StringComparison.Ordinal) != 0) return false;
            var after = pos + word.Length;
            if (after < text.Length && !char.IsWhiteSpace(text[after]) && text[after] != '(') return false;
            pos = after;
            return true;
        }

        void SkipSpaces()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
        }
    }
}

namespace Microsoft.SharePoint.Client.Utilities
{
    public static class HttpUtility
    {
        /// <summary>Percent-encodes the characters of a URL path that need it (spaces, non-ASCII...).</summary>
        public static string UrlPathEncode(string urlToEncode, bool allowHashQuery)
        {
            var keep = "-._~/:!$&'()*+,;=@%" + (allowHashQuery ? "#?" : "");
            var result = new StringBuilder();
            foreach (var b in Encoding.UTF8.GetBytes(urlToEncode))
            {
                var c = (char)b;
                if (b < 128 && (char.IsLetterOrDigit(c) || keep.IndexOf(c) >= 0)) result.Append(c);
                else result.Append('%').Append(b.ToString("X2"));
            }
            return result.ToString();
        }
    }
}
