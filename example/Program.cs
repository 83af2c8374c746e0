using System;
using System.Linq;
using System.Text;
using Microsoft.WindowsAzure.Storage;
using SharePointCrudLibrary;
using SharePointStandIn;

namespace Example
{
    /// <summary>Does the host's part on the stand-in tenant, then works with the site through SharePointCrud.</summary>
    public static class Program
    {
        public static int Main()
        {
            // The host's part: a user and a site collection on the stand-in SharePoint server, and the two
            // tracking tables in Azure Table storage (Azurite on this machine) where they are missing.
            Tenant.RegisterUser("alice@contoso.com", "Alice-Pa55");
            Tenant.ProvisionSite("https://contoso.sharepoint.com/sites/team");
            try
            {
                var tables = CloudStorageAccount.Parse("UseDevelopmentStorage=true").CreateCloudTableClient();
                tables.GetTableReference("AppUsageTracking").CreateIfNotExists();
                tables.GetTableReference("AppErrorTracking").CreateIfNotExists();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Azure Table storage is not reachable, usage is not tracked: " + ex.Message);
            }

            var crud = new SharePointCrud("https://contoso.sharepoint.com/sites/team", "alice@contoso.com", "Alice-Pa55");
            Console.WriteLine("Signed in: " + crud.Authenticate() + " (" + crud.Message + ")");

            var folder = "/sites/team/Shared Documents/Reports/2026";
            Console.WriteLine("Folder created: " + crud.CreateFolder(folder));
            Console.WriteLine("File uploaded: " + crud.UploadFile(folder + "/hello.txt", Encoding.UTF8.GetBytes("Hello, SharePoint!")));

            foreach (var file in crud.GetFiles(folder))
                Console.WriteLine("In the folder: " + file.Name + " (" + file.ServerRelativeUrl + ")");

            var content = crud.GetFileBytes(folder + "/hello.txt");
            Console.WriteLine("Read back: " + Encoding.UTF8.GetString(content));

            crud.LogAppActivity("Example", "1.0", "Alice@Contoso.com", crud.Context.Url, "127.0.0.1", "Main", "SharePoint", "Console", "");
            return content == null ? 1 : 0;
        }
    }
}
