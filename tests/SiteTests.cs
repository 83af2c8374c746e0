using System;
using System.Linq;
using Microsoft.SharePoint.Client;
using SharePointStandIn;
using Xunit;

namespace SharePointCrudLibrary.Tests
{
    public class SiteTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own Host and nothing
        /// carries over between facts.
        /// </summary>
        readonly Host host = new Host();
        SharePointCrud Crud => host.Crud;

        [Fact]
        public void SitesAndWebs()
        {
            Assert.Equal(host.SiteUrl, Crud.GetSite().Url);
            var other = new Host();
            Assert.Equal(other.SiteUrl, Crud.GetSiteByUrl(other.SiteUrl).Url);
            // A path below another site's URL that names no site gives null, not the parent site.
            Assert.Null(Crud.GetSiteByUrl(other.SiteUrl + "/nowhere"));

            Assert.True(Crud.CreateWeb(new WebCreationInformation { Url = "hr", Title = "HR" }));
            Assert.True(Crud.CreateWeb(new WebCreationInformation { Url = "it", Title = "IT" }));
            Assert.Equal(new Uri(host.SiteUrl).AbsolutePath, Crud.GetWeb().ServerRelativeUrl);
            Assert.Equal(new[] { "HR", "IT" }, Crud.GetWebs().Select(w => w.Title));
            // Reusing the url "hr" fails even with a different title, so webs are unique by url.
            Assert.False(Crud.CreateWeb(new WebCreationInformation { Url = "hr", Title = "Again" }));
            Host.Failed(Crud, "Site already in use!");

            Assert.True(Crud.DeleteWeb("hr"));
            Assert.Equal(new[] { "IT" }, Crud.GetWebs().Select(w => w.Title));
            // A second delete of the same url returns false and reports "File not found!".
            Assert.False(Crud.DeleteWeb("hr"));
            Host.Failed(Crud, "File not found!");
        }

        [Fact]
        public void SiteUsageComesFromTheStoredBytesAndTheQuota()
        {
            // 1 << 18 is 262144 bytes, a quarter of 1048576. StorageUsed is therefore 0.25 in
            // units of 1048576 bytes, and with TotalStorage 1 that is 25 percent. The comparisons
            // use six decimal places.
            Assert.True(Crud.CreateFile(host.Docs + "/big.bin", new byte[1 << 18]));
            var usage = Crud.GetSiteUsage();
            Assert.Equal(0.25, usage["StorageUsed"], 6);
            Assert.Equal(25, usage["PercentageUsed"], 6);
            Assert.Equal(1, usage["TotalStorage"], 6);
        }
    }

    public class TaskTests
    {
        readonly Host host = new Host();
        SharePointCrud Crud => host.Crud;

        public TaskTests()
        {
            // The constructor ignores the result; each task test simply relies on a fresh list
            // titled Jobs with the Tasks template.
            Crud.CreateList(new ListCreationInformation { Title = "Jobs", TemplateType = (int)ListTemplateType.Tasks });
        }

        [Fact]
        public void CreateReadUpdateAndDeleteTasks()
        {
            // The 0.5 argument becomes PercentComplete, as checked below, and a new task's Status
            // is Not Started.
            var first = Crud.CreateTask("Jobs", "Write", DateTime.Today, DateTime.Today.AddDays(2), 0.5, "Draft it", "(1) High");
            Assert.Equal("Not Started", first["Status"]);
            first["Title"] = "Review";
            // Passing an existing item creates a new task from its fields. Ids run 1, 2, 3 in
            // creation order, so this copy titled Review is 2 and the next copy, retitled Write,
            // is 3.
            Assert.Equal(2, Crud.CreateTask("Jobs", first).Id);
            first["Title"] = "Write";
            Crud.CreateTask("Jobs", first);

            Assert.Equal(3, Crud.GetTasks("Jobs").Count);
            Assert.Equal("Review", Crud.GetTask("Jobs", 2)["Title"]);
            // Two tasks are titled Write, ids 1 and 3, and lookup by title is expected to return
            // 3.
            Assert.Equal(3, Crud.GetTask("Jobs", "Write").Id);
            Assert.Equal(0.5, Crud.GetTask("Jobs", 1)["PercentComplete"]);
            var query = "<View><Query><Where><Eq><FieldRef Name='Title' /><Value Type='Text'>Review</Value></Eq></Where></Query></View>";
            // The CAML view filters on Title equal to Review, which matches only id 2.
            Assert.Equal(2, Crud.GetTasks("Jobs", query).Single().Id);

            first["Body"] = "Changed";
            Assert.Equal("Changed", Crud.UpdateTask("Jobs", 2, first)["Body"]);
            // A missing id gives null with "File not found!", and a missing list gives null from
            // GetTasks.
            Assert.Null(Crud.GetTask("Jobs", 9));
            Host.Failed(Crud, "File not found!");
            Assert.Null(Crud.GetTasks("Nothing"));

            // Both delete and recycle take the item out of GetTasks, so deleting id 1 again
            // returns false.
            Assert.True(Crud.DeleteTask("Jobs", 1));
            Assert.True(Crud.RecycleTask("Jobs", 2));
            Assert.Equal(new[] { 3 }, Crud.GetTasks("Jobs").Select(t => t.Id));
            Assert.False(Crud.DeleteTask("Jobs", 1));
        }

        [Fact]
        public void StartAndCompleteFollowTheStatus()
        {
            // Status guards both calls: complete before start fails, a second start fails, and
            // once Completed both fail with the same message.
            Crud.CreateTask("Jobs", "One", DateTime.Today, DateTime.Today);
            Assert.False(Crud.CompleteTask("Jobs", 1));
            Host.Failed(Crud, "Task not started yet!");
            Assert.True(Crud.StartTask("Jobs", 1));
            Assert.Equal("In Progress", Crud.GetTask("Jobs", 1)["Status"]);
            Assert.False(Crud.StartTask("Jobs", 1));
            Host.Failed(Crud, "Task already started!");

            Assert.True(Crud.CompleteTask("Jobs", 1));
            var task = Crud.GetTask("Jobs", 1);
            Assert.Equal("Completed", task["Status"]);
            // Completing sets PercentComplete to 1 as well as Status.
            Assert.Equal(1, task["PercentComplete"]);
            Assert.False(Crud.StartTask("Jobs", 1));
            Host.Failed(Crud, "Task already completed!");
            Assert.False(Crud.CompleteTask("Jobs", 1));
            Host.Failed(Crud, "Task already completed!");
        }
    }

    public class WikiTests
    {
        readonly Host host = new Host();
        SharePointCrud Crud => host.Crud;

        /// <summary>
        /// Writes a minimal HTML document around the given body to a new temp file and returns its
        /// path, because CreateWikiPage reads a local file.
        /// </summary>
        string Html(string body)
        {
            var path = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(path, "<html>\n<head><title>t</title></head>\n<body>\n" + body + "\n</body>\n</html>");
            return path;
        }

        [Fact]
        public void CreateWikiPageFromTheBodyOfALocalFile()
        {
            var library = Crud.CreateList(new ListCreationInformation { Title = "Wiki", TemplateType = (int)ListTemplateType.WebPageLibrary });
            var page = library.RootFolder.ServerRelativeUrl + "/Home.aspx";

            Assert.True(Crud.CreateWikiPage("Wiki", "Home.aspx", Html("<p>Hello</p>")));
            // WikiField keeps the body element but drops the newlines around its content, so
            // "<body>\n<p>Hello</p>\n</body>" becomes "<body><p>Hello</p></body>".
            Assert.Equal("<body><p>Hello</p></body>", Crud.GetFileAllProperties(page).ListItemAllFields["WikiField"]);

            // Without overwriteIfExist an existing page stays unchanged and the call returns
            // false. With it, the content is replaced.
            Assert.False(Crud.CreateWikiPage("Wiki", "Home.aspx", Html("<p>Again</p>")));
            Assert.Equal("<body><p>Hello</p></body>", Crud.GetFileAllProperties(page).ListItemAllFields["WikiField"]);
            Assert.True(Crud.CreateWikiPage("Wiki", "Home.aspx", Html("<p>Again</p>"), overwriteIfExist: true));
            Assert.Equal("<body><p>Again</p></body>", Crud.GetFileAllProperties(page).ListItemAllFields["WikiField"]);

            // A local file that does not exist makes the call fail and leaves no page behind.
            Assert.False(Crud.CreateWikiPage("Wiki", "Other.aspx", "/no/such/file.html"));
            Assert.False(Crud.FileExists(library.RootFolder.ServerRelativeUrl + "/Other.aspx"));
        }
    }
}
