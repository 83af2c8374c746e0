/*
 * Checks the rows that SharePointCrud writes to Azure Table storage through the local development
 * storage account. A static constructor creates AppUsageTracking and AppErrorTracking first, and
 * Rows reads a table back by one column equal to a value. Each test uses a fresh GUID-based
 * application name or site URL, so rows from earlier runs never match. A second call with "not a
 * url" as the SharePoint URL adds no row.
 */
using System;
using System.Linq;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using SollaRo.CommonServicesReference.AzureEntities;
using Xunit;

namespace SharePointCrudLibrary.Tests
{
    /// <summary>Usage and error rows in Azure Table storage (Azurite, started by tests/run.sh).</summary>
    public class TrackingTests
    {
        /// <summary>
        /// "UseDevelopmentStorage=true" points the client at the local storage emulator instead of
        /// a real account.
        /// </summary>
        static readonly CloudTableClient Tables = CloudStorageAccount.Parse("UseDevelopmentStorage=true").CreateCloudTableClient();

        /// <summary>
        /// Runs once, before any test of this class touches Tables.
        /// </summary>
        static TrackingTests()
        {
            // The host's part: the tables exist before the library writes to them.
            Tables.GetTableReference("AppUsageTracking").CreateIfNotExists();
            Tables.GetTableReference("AppErrorTracking").CreateIfNotExists();
        }

        /// <summary>
        /// Builds an equality filter on one property column and returns every matching entity. T
        /// needs a parameterless constructor so the results can be materialised.
        /// </summary>
        static T[] Rows<T>(string table, string column, string value) where T : ITableEntity, new()
        {
            var query = new TableQuery<T>().Where(TableQuery.GenerateFilterCondition(column, QueryComparisons.Equal, value));
            return Tables.GetTableReference(table).ExecuteQuery(query).ToArray();
        }

        [Fact]
        public void LogAppActivityWritesOneRow()
        {
            // A new GUID makes this the only row with that RowKey, so Assert.Single only passes if
            // exactly one row was written.
            var application = "App" + Guid.NewGuid().ToString("N");
            new SharePointCrud().LogAppActivity(application, "1.2", "Alice@Contoso.COM", "https://contoso.sharepoint.com/sites/x",
                "127.0.0.1", "Upload", "SharePoint", "Desktop", "key-1");

            var row = Assert.Single(Rows<AppUsageActivityEntity>("AppUsageTracking", "RowKey", application));
            // PartitionKey is a generated GUID, TenantDomain is the URL's host, and User is stored
            // lower-cased.
            Assert.True(Guid.TryParse(row.PartitionKey, out _));
            Assert.Equal("contoso.sharepoint.com", row.TenantDomain);
            Assert.Equal("https://contoso.sharepoint.com/sites/x", row.SharePointUrl);
            Assert.Equal("alice@contoso.com", row.User);
            Assert.Equal(new[] { application, "1.2", "127.0.0.1", "Upload", "SharePoint", "Desktop", "key-1" },
                new[] { row.Application, row.AppVersion, row.IpAddress, row.Method, row.DataSource, row.ClientType, row.XPMKey });

            // With an unparseable URL nothing is written, so the count stays at one.
            new SharePointCrud().LogAppActivity(application, "1.2", "a", "not a url", "", "", "", "", "");
            Assert.Single(Rows<AppUsageActivityEntity>("AppUsageTracking", "RowKey", application));
        }

        [Fact]
        public void LogAppErrorWritesOneRowWithTheError()
        {
            var application = "App" + Guid.NewGuid().ToString("N");
            // LogAppError is static, and its last argument lands in the Error column.
            SharePointCrud.LogAppError(application, "2.0", "Bob", "https://fabrikam.sharepoint.com", "", "Search", "", "", "", "boom");

            var row = Assert.Single(Rows<AppErrorEntity>("AppErrorTracking", "RowKey", application));
            Assert.Equal("boom", row.Error);
            Assert.Equal("fabrikam.sharepoint.com", row.TenantDomain);
            Assert.Equal("bob", row.User);

            SharePointCrud.LogAppError(application, "2.0", "Bob", "not a url", "", "", "", "", "", "lost");
            Assert.Single(Rows<AppErrorEntity>("AppErrorTracking", "RowKey", application));
        }

        [Fact]
        public void TheLibrarysOwnFailuresReachTheErrorTable()
        {
            var siteUrl = "https://contoso.sharepoint.com/sites/e" + Guid.NewGuid().ToString("N");
            // With an empty third argument the search is expected to fail with
            // NotAuthenticatedException and return null. The library logs that failure itself
            // under this unique site URL, with the exception's type name as Error and the method
            // name plus that type name as Method.
            var crud = new SharePointCrud(siteUrl, Host.User, "");
            Assert.Null(crud.GetFolderPathsWithSearch(siteUrl + "/Shared Documents"));

            var row = Assert.Single(Rows<AppErrorEntity>("AppErrorTracking", "SharePointUrl", siteUrl));
            Assert.Equal("NotAuthenticatedException", row.Error);
            Assert.Equal("SharePointCrud.GetFolderPathsWithSearch NotAuthenticatedException", row.Method);
        }
    }
}
