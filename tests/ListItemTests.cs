/*
 * Tests item-level operations on a Tasks list created for each test with one seeded task, item 1:
 * create, read by id or title, field-limited updates, delete and recycle, paging past 5000 items,
 * recursive folder queries, and field-load expressions. The seed item also serves as a template:
 * Copy rewrites its Title and passes it to CreateListItem, so any seed field a test edits also
 * changes what later copies and updates send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Xunit;

namespace SharePointCrudLibrary.Tests
{
    public class ListItemTests
    {
        readonly Host host = new Host();
        SharePointCrud Crud => host.Crud;
        /// <summary>
        /// The list's Guid, which the item calls take instead of a title.
        /// </summary>
        readonly Guid tasks;
        readonly ListItem seed;

        public ListItemTests()
        {
            tasks = Crud.CreateList(new ListCreationInformation { Title = "Tasks", TemplateType = (int)ListTemplateType.Tasks }).Id;
            // Becomes item 1, so the first copy in a test gets Id 2.
            seed = Crud.CreateTask("Tasks", "Seed", DateTime.Today, DateTime.Today.AddDays(1));
        }

        ListItem Copy(string title)
        {
            seed["Title"] = title;
            return Crud.CreateListItem(tasks, seed);
        }

        [Fact]
        public void CreateReadUpdateAndDeleteItems()
        {
            var created = Copy("First");
            Assert.Equal(2, created.Id);
            // Status reads "Not Started" even though the test never sets it.
            Assert.Equal("Not Started", created["Status"]);
            Assert.Equal("First", Crud.GetListItem(tasks, 2)["Title"]);
            // The title lookup is expected to ignore the spaces around " First ".
            Assert.Equal(2, Crud.GetListItemByTitle(tasks, " First ").Id);
            Assert.Null(Crud.GetListItemByTitle(tasks, "Nobody"));

            seed["Title"] = "Renamed";
            seed["Status"] = "Completed";
            // Only the fields named in the last argument are written, so Status stays "Not
            // Started" even though seed holds "Completed"; passing null on the next update writes
            // all of seed's fields.
            Assert.Equal("Renamed", Crud.UpdateListItem(tasks, 2, seed, new[] { "Title" })["Title"]);
            Assert.Equal("Not Started", Crud.GetListItem(tasks, 2)["Status"]);
            Assert.Equal("Completed", Crud.UpdateListItem(tasks, 2, seed, null)["Status"]);

            Assert.True(Crud.DeleteListItem(tasks, 2));
            // Item 1 is recycled rather than deleted; the later DeleteListItem on it still fails,
            // so a recycled item can no longer be reached by id.
            Assert.True(Crud.RecycleListItem(tasks, 1));
            Assert.Null(Crud.GetListItem(tasks, 2));
            // Checks the error left by GetListItem, which uses the same "File not found!" text as
            // the file calls.
            Host.Failed(Crud, "File not found!");
            Assert.False(Crud.DeleteListItem(tasks, 1));
        }

        [Fact]
        public void UpdateKeepsAHyperlinkAndRefusesUnknownColumns()
        {
            Crud.CreateListFieldHyperlink("Tasks", "Link");
            seed["Link"] = new FieldUrlValue { Url = "https://contoso.sharepoint.com", Description = "Home" };
            Crud.UpdateListItem(tasks, 1, seed, new[] { "Link" });
            // The value is read back and cast to FieldUrlValue to check that its Url survived the
            // update.
            Assert.Equal("https://contoso.sharepoint.com", ((FieldUrlValue)Crud.GetListItem(tasks, 1)["Link"]).Url);

            // Colour is not a column of the list, and seed now carries it, so each of the three
            // calls below is expected to return null.
            seed["Colour"] = "red";
            Assert.Null(Crud.UpdateListItem(tasks, 1, seed, new[] { "Colour" }));
            Host.Failed(Crud, "Column 'Colour' does not exist. It may have been deleted by another user.");
            Assert.Null(Crud.CreateListItem(tasks, seed));
            Assert.Null(Crud.CreateListItems(tasks, new List<ListItem> { seed }));
        }

        [Fact]
        public void QueriesAndPagingOverMoreThanOnePage()
        {
            // 5000 references to the same seed item; together with the seed that makes 5001 rows,
            // which the paged readers are expected to collect across pages.
            var many = Enumerable.Repeat(seed, 5000).ToList();
            // On success CreateListItems returns the same list instance it was given.
            Assert.Same(many, Crud.CreateListItems(tasks, many));
            Assert.Equal(5001, Crud.GetListItemsPaged(tasks, new List<string> { "Status" }).Count);
            // An empty field list still yields all 5001 items.
            Assert.Equal(5001, Crud.GetListItemsPagedDeep(tasks, new List<string>()).Count);

            Assert.Equal(5001, Crud.GetListItems(tasks).Count);
            // A CAML view that matches the ID counter field, so exactly one item, 42, comes back.
            var query = "<View><Query><Where><Eq><FieldRef Name='ID' /><Value Type='Counter'>42</Value></Eq></Where></Query></View>";
            Assert.Equal(42, Crud.GetListItems(tasks, query).Single().Id);
        }

        [Fact]
        public void FolderQueries()
        {
            var docs = Crud.GetListByName("Documents").Id;
            Assert.True(Crud.CreateFile(host.Docs + "/A/B/b.txt", new byte[] { 1 }));
            Assert.True(Crud.CreateFile(host.Docs + "/A/a.txt", new byte[] { 1 }));
            Assert.True(Crud.CreateFolder(host.Docs + "/C"));

            // Only A's direct children, folder B and a.txt, are returned; ordinal sorting puts
            // uppercase B (66) before lowercase a (97).
            Assert.Equal(new[] { "B", "a.txt" }, Crud.GetListItemsRecursive(docs, host.Docs + "/A").Select(i => (string)i["FileLeafRef"]).OrderBy(n => n, StringComparer.Ordinal));
            // From the library root, all three folders come back, including B one level down, but
            // no files.
            Assert.Equal(new[] { "A", "B", "C" }, Crud.GetListItemsRecursivePaged(docs, host.Docs).Select(i => (string)i["FileLeafRef"]).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Null(Crud.GetListItemsRecursive(docs, host.Docs + "/none"));
            Host.Failed(Crud, "File not found!");
        }

        [Fact]
        public void ExcludeSystemFieldsExpressionsLoadThroughTheContext()
        {
            var fields = Crud.GetListFields("Tasks");
            // Builds one load expression per non-system field. Each is a method call whose first
            // argument is the field's internal name, which the assertion extracts.
            var expressions = SharePointCrud.ExcludeSystemFieldsExpressions(fields);
            Assert.Equal(new[] { "ID", "Title", "StartDate", "DueDate", "PercentComplete", "Body", "Priority", "Status" },
                expressions.Select(e => ((System.Linq.Expressions.ConstantExpression)((System.Linq.Expressions.MethodCallExpression)e.Body).Arguments[0]).Value));

            // The expressions are used with the context's ordinary Load and ExecuteQuery to show
            // they load Title.
            var item = Crud.Context.Web.Lists.GetById(tasks).GetItemById(1);
            Crud.Context.Load(item, expressions);
            Crud.Context.ExecuteQuery();
            Assert.Equal("Seed", item["Title"]);
        }
    }
}
