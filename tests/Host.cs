/*
 * Gives each test a new, randomly named site and a signed-in SharePointCrud, and provides a shared
 * check for reported failures. The static constructor registers both accounts once, before any
 * instance provisions a site, so SignIn can authenticate as either user.
 */
using System;
using SharePointCrudLibrary;
using SharePointStandIn;
using Xunit;

namespace SharePointCrudLibrary.Tests
{
    /// <summary>The host's part for the tests: a registered user and a new stand-in site per test.</summary>
    public class Host
    {
        public const string User = "alice@contoso.com", Password = "Alice-Pa55";
        public const string OtherUser = "bob@contoso.com", OtherPassword = "Bob-Pa55";

        static Host()
        {
            Tenant.RegisterUser(User, Password);
            Tenant.RegisterUser(OtherUser, OtherPassword);
        }

        public Host()
        {
            // Ten hex characters of a GUID give each instance a distinct site path, so tests never
            // share lists or files.
            SiteUrl = "https://contoso.sharepoint.com/sites/t" + Guid.NewGuid().ToString("N").Substring(0, 10);
            Tenant.ProvisionSite(SiteUrl, 1L << 20);
            // Server-relative: the site URL's path plus the library's URL segment, which differs
            // from the title "Documents" that the title-based calls take.
            Docs = new Uri(SiteUrl).AbsolutePath + "/Shared Documents";
            Crud = SignIn();
        }

        public string SiteUrl { get; }
        /// <summary>The server-relative URL of the site's "Documents" library.</summary>
        public string Docs { get; }
        public SharePointCrud Crud { get; }

        public SharePointCrud SignIn(string user = User, string password = Password)
        {
            var crud = new SharePointCrud(SiteUrl, user, password);
            // Fails at construction if sign-in fails, with the library's message as the assertion
            // text.
            Assert.True(crud.Authenticate(), crud.Message);
            return crud;
        }

        /// <summary>
        /// Checks the error state that the given Crud holds from its most recent call, so call it
        /// directly after the call expected to fail.
        /// </summary>
        public static void Failed(SharePointCrud crud, string message)
        {
            Assert.True(crud.HasErrors);
            Assert.Equal(message, crud.Message);
        }
    }
}
