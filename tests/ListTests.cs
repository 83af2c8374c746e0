/*
 * Tests list, column and content type management on a per-test site. Tasks lists sit under
 * /Lists/<title> of the web path, while a WebPageLibrary sits directly under it; a title clashing
 * by case is refused; column internal names drop spaces; and content types are looked up by
 * description, by name or per list. Lookups of missing items return null or false with a message
 * that Host.Failed checks.
 */
using System;
using System.Linq;
using Microsoft.SharePoint.Client;
using Xunit;

namespace SharePointCrudLibrary.Tests
{
    public class ListTests
    {
        readonly Host host = new Host();
        SharePointCrud Crud => host.Crud;
        /// <summary>
        /// The web's server-relative path, taken from the site URL.
        /// </summary>
        string Web => new Uri(host.SiteUrl).AbsolutePath;

        List NewList(string title, ListTemplateType template) =>
            Crud.CreateList(new ListCreationInformation { Title = title, TemplateType = (int)template });

        [Fact]
        public void CreateFindDeleteAndRecycleLists()
        {
            var tasks = NewList("Work", ListTemplateType.Tasks);
            Assert.Equal("Work", tasks.Title);
            Assert.Equal(Web + "/Lists/Work", Crud.GetList(Web + "/Lists/Work").RootFolder.ServerRelativeUrl);
            Assert.Contains("Status", Crud.GetListFields("Work").Select(f => f.InternalName));
            var wiki = NewList("Wiki", ListTemplateType.WebPageLibrary);
            // Unlike the Tasks list, the wiki library's root folder is not under /Lists.
            Assert.Equal(Web + "/Wiki", Crud.GetListByName("Wiki").RootFolder.ServerRelativeUrl);
            Assert.Contains("WikiField", Crud.GetListFields("Wiki").Select(f => f.InternalName));
            // "work" clashes with "Work" despite the different case, so the create returns null
            // with "File exists!".
            Assert.Null(NewList("work", ListTemplateType.GenericList));
            Host.Failed(Crud, "File exists!");

            // The default Documents library comes first, then the lists in creation order.
            Assert.Equal(new[] { "Documents", "Work", "Wiki" }, Crud.GetLists().Select(l => l.Title));
            Assert.Equal("Work", Crud.GetList(tasks.Id).Title);
            var onPrem = new SharePointCrud(host.SiteUrl, Host.User, Host.Password, useOnPrem: true);
            Assert.True(onPrem.Authenticate());
            // With useOnPrem, the path "/anything/Work" still resolves to the list titled Work.
            Assert.Equal(tasks.Id, onPrem.GetList("/anything/Work").Id);

            // This overload takes the full site URL and a title and makes a CustomGrid list;
            // calling it again with the same title returns the existing list instead of failing.
            var created = Crud.CreateList(host.SiteUrl, "Imports");
            Assert.Equal((int)ListTemplateType.CustomGrid, created.BaseTemplate);
            Assert.Equal(created.Id, Crud.CreateList(host.SiteUrl, "Imports").Id);

            Assert.True(Crud.DeleteList(tasks.Id));
            Assert.True(Crud.RecycleList(wiki.Id));
            Assert.Null(Crud.GetList(tasks.Id));
            Host.Failed(Crud, "File not found!");
            // A recycled list is no longer found by its title.
            Assert.Null(Crud.GetListByName("Wiki"));
            Assert.False(Crud.DeleteList(tasks.Id));
            Host.Failed(Crud, "File not found!");
        }

        [Fact]
        public void ColumnsOfTheSiteAndOfLists()
        {
            Assert.Equal("Modified", Crud.GetColumn("Modified").InternalName);
            NewList("People", ListTemplateType.GenericList);

            var text = Crud.CreateListField("People", "Home Town");
            // The internal name drops the space from the display name, and with no type given the
            // column is Text.
            Assert.Equal("HomeTown", text.InternalName);
            Assert.Equal("Text", text.TypeAsString);
            var hidden = Crud.CreateListField("People", "Secret", "Note", hidden: true);
            Assert.True(hidden.Hidden);
            // Reusing an existing display name returns the existing column, even when a different
            // type is requested.
            Assert.Equal(text.Id, Crud.CreateListField("People", "Home Town", "Number").Id);

            var docs = Crud.GetListByName("Documents");
            // The lookup's schema holds the target list's id in braces, and its static name is the
            // spaceless name plus "Lookup".
            var lookup = Crud.CreateListFieldLookup("People", "Main Document", docs.Id, "Title");
            Assert.Equal("Lookup", lookup.TypeAsString);
            Assert.Contains("List='{" + docs.Id + "}'", lookup.SchemaXml);
            Assert.Equal("MainDocumentLookup", lookup.StaticName);
            var link = Crud.CreateListFieldHyperlink("People", "Web Page");
            Assert.Equal("URL", link.TypeAsString);
            // Creating the hyperlink column again returns the existing one.
            Assert.Equal(link.Id, Crud.CreateListFieldHyperlink("People", "Web Page").Id);

            Assert.Equal("HomeTown", Crud.GetListField("People", "Home Town").InternalName);
            // Hyperlink static names carry a "Link" suffix, so "WebPageLink" finds the WebPage
            // column.
            Assert.Equal("WebPage", Crud.GetListFieldByStaticName("People", "WebPageLink").InternalName);
            Assert.Null(Crud.GetListField("People", "Nothing"));
            Assert.Null(Crud.GetListFieldByStaticName("People", "Nothing"));
            // Only the message left by the last of the two calls is checked.
            Assert.Equal("List field not found!", Crud.Message);

            // The default view shows LinkTitle in place of Title, then every added column,
            // including the hidden Secret, in creation order.
            Assert.Equal(new[] { "LinkTitle", "HomeTown", "Secret", "MainDocument", "WebPage" }, Crud.GetDefaultViewFields("People").ToArray());
            Assert.True(Crud.DefaultViewContainsField("People", "HomeTown"));
            // Matching uses the internal name, so "Home Town" with its space is not found.
            Assert.False(Crud.DefaultViewContainsField("People", "Home Town"));
            Assert.False(Crud.DefaultViewContainsField("Nobody", "HomeTown"));
            Assert.Null(Crud.CreateListField("Nobody", "X"));
            Host.Failed(Crud, "File not found!");
        }

        [Fact]
        public void ContentTypesOfTheSiteAndOfLists()
        {
            // Matches by the content type's description text rather than its name.
            Assert.Equal("0x0120", Crud.GetContentType("Create a new folder.").StringId);
            Assert.Equal("0x0101", Crud.GetContentTypeByName("Document").StringId);
            Assert.Contains("Task", Crud.GetContentTypes().Select(c => c.Name));
            Assert.Equal(new[] { "Document", "Folder" }, Crud.GetListContentTypes("Documents").Select(c => c.Name));

            Assert.Null(Crud.GetContentType("No such description"));
            Host.Failed(Crud, "Content Type not found!");
            // Name matching is case-sensitive: lowercase "document" finds nothing.
            Assert.Null(Crud.GetContentTypeByName("document"));
            Host.Failed(Crud, "Content Type not found!");
            Assert.Null(Crud.GetListContentTypes("Nothing"));
            Host.Failed(Crud, "File not found!");
        }

        [Fact]
        public void ServerRelativeUrlsFromFullUrls()
        {
            // The first call keeps the percent-encoding and the query string; the NonEncoded
            // variant decodes %20 to a space and drops "?web=1".
            const string full = "https://contoso.sharepoint.com/sites/a/My%20Doc.docx?web=1";
            Assert.Equal("/sites/a/My%20Doc.docx?web=1", Crud.GetServerRelativeUrlFromFullUrl(full));
            Assert.Equal("/sites/a/My Doc.docx", Crud.GetServerRelativeUrlFromFullUrlNonEncoded(full));
        }
    }
}
