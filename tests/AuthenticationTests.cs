/*
 * Exercises sign-in for a SharePointCrud built from a site URL and credentials, in online and
 * on-premises modes, and for one built around an existing ClientContext. Each test checks the
 * boolean result together with the IsAuthenticated, HasErrors and Message state the call leaves
 * behind, including the texts for a wrong password, an unknown site, a missing password and calls
 * made without a successful sign-in.
 */
using System.Net;
using Microsoft.SharePoint.Client;
using Xunit;

namespace SharePointCrudLibrary.Tests
{
    public class AuthenticationTests
    {
        readonly Host host = new Host();

        [Fact]
        public void AuthenticatesOnlineOnPremAndWithContext()
        {
            var online = new SharePointCrud(host.SiteUrl, Host.User, Host.Password);
            Assert.True(online.Authenticate());
            Assert.True(online.IsAuthenticated);
            Assert.False(online.HasErrors);

            Assert.True(new SharePointCrud(host.SiteUrl, Host.User, Host.Password, useOnPrem: true).Authenticate());

            // The context already carries its credentials, so AuthenticateWithContext is used
            // instead of Authenticate, and the folder calls after it show that the instance can
            // then do work.
            var context = new ClientContext(host.SiteUrl) { Credentials = new NetworkCredential(Host.User, Host.Password) };
            var withContext = new SharePointCrud(context);
            Assert.True(withContext.AuthenticateWithContext());
            Assert.True(withContext.FolderExists(host.Docs));
            Assert.True(withContext.CreateFolder(host.Docs + "/Ctx"));
            Assert.True(withContext.DeleteFolder(host.Docs + "/Ctx"), withContext.Message);
            Assert.False(withContext.FolderExists(host.Docs + "/Ctx"));
            // Both deleting and recycling take the folder out of view, so FolderExists is false
            // after each.
            Assert.True(withContext.CreateFolderFromFolderArray(new[] { host.Docs + "/Ctx2" }), withContext.Message);
            Assert.True(withContext.RecycleFolder(host.Docs + "/Ctx2"), withContext.Message);
            Assert.False(withContext.FolderExists(host.Docs + "/Ctx2"));
        }

        [Fact]
        public void WrongPasswordGivesTheServersMessage()
        {
            var crud = new SharePointCrud(host.SiteUrl, Host.User, "wrong");
            Assert.False(crud.Authenticate());
            Assert.False(crud.IsAuthenticated);
            Host.Failed(crud, "The sign-in name or password does not match one in the Microsoft account system.");

            var onPrem = new SharePointCrud(host.SiteUrl, Host.User, "wrong", useOnPrem: true);
            Assert.False(onPrem.Authenticate());
            // The on-premises path reports the HTTP status rather than the Microsoft account text,
            // so only the 401 is checked.
            Assert.Contains("(401)", onPrem.Message);
        }

        [Fact]
        public void UnknownSiteFailsSignIn()
        {
            var crud = new SharePointCrud(host.SiteUrl + "x", Host.User, Host.Password);
            Assert.False(crud.Authenticate());
            Assert.Contains("(404)", crud.Message);
        }

        [Fact]
        public void MissingCredentialsAndNoSignIn()
        {
            // An empty password is rejected with the library's own text, and the instance then
            // refuses folder and file calls with Not authenticated!, returning false or null.
            var noPassword = new SharePointCrud(host.SiteUrl, Host.User, "");
            Assert.False(noPassword.Authenticate());
            Host.Failed(noPassword, "Credentials missing!");

            Assert.False(noPassword.FolderExists(host.Docs));
            Host.Failed(noPassword, "Not authenticated!");
            Assert.Null(noPassword.GetFileBytes(host.Docs + "/a.txt"));
            Host.Failed(noPassword, "Not authenticated!");
        }
    }
}
