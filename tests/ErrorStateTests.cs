/*
 * Checks how SharePointCrud records each call's outcome in HasErrors, Message and InnerException,
 * and how retrying behaves under throttling. Each call replaces the state left by the one before
 * it, and server texts are either mapped to the library's own messages or passed through
 * unchanged. Losing credentials is reported as Not authenticated!. The retry test sends each
 * attempt through a local HTTP listener that answers with queued status codes, so the attempts
 * made by ExecuteQueryWithIncrementalRetry can be counted.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.SharePoint.Client;
using Xunit;

namespace SharePointCrudLibrary.Tests
{
    public class ErrorStateTests
    {
        readonly Host host = new Host();
        SharePointCrud Crud => host.Crud;

        [Fact]
        public void EveryCallLeavesItsOwnOutcome()
        {
            Assert.True(Crud.CreateFolder(host.Docs + "/A"));
            Assert.False(Crud.HasErrors);
            Assert.Equal("Folder successfully created!", Crud.Message);
            Assert.Null(Crud.InnerException);

            // A failed read sets InnerException to the text of a plain System.Exception, while the
            // successful call before it left it null.
            Assert.Null(Crud.GetFile(host.Docs + "/A/none.txt"));
            Host.Failed(Crud, "File not found!");
            Assert.Equal("Exception of type 'System.Exception' was thrown.", Crud.InnerException);

            // A successful call after a failure clears HasErrors again.
            Assert.NotNull(Crud.GetFolder(host.Docs + "/A"));
            Assert.False(Crud.HasErrors);

            // A server text that maps to none of the custom errors is reported as it is.
            Assert.Null(Crud.GetListItems(Crud.GetListByName("Documents").Id, "<View><Query><Where><Gt><FieldRef Name='ID' /><Value Type='Counter'>1</Value></Gt></Where></Query></View>"));
            Assert.True(Crud.HasErrors);
            Assert.StartsWith("Cannot complete this action.", Crud.Message);
            Assert.Null(Crud.InnerException);
        }

        [Fact]
        public void ServerTextsAreMappedToTheLibrarysErrors()
        {
            Assert.Null(Crud.GetColumn("No Such Column"));
            Host.Failed(Crud, "Column 'No Such Column' does not exist. It may have been deleted by another user.");

            Assert.True(Crud.CreateWeb(new WebCreationInformation { Url = "w", Title = "W" }));
            // Creating the same web URL a second time maps the server's refusal to Site already in
            // use!.
            Assert.False(Crud.CreateWeb(new WebCreationInformation { Url = "w", Title = "W" }));
            Host.Failed(Crud, "Site already in use!");
        }

        [Fact]
        public void AccessDeniedIsReportedAsNotAuthenticated()
        {
            Assert.True(Crud.CreateFile(host.Docs + "/a.txt", new byte[] { 1 }));
            // Clearing the context's credentials after a successful write makes later requests
            // fail, and the library reports that as Not authenticated! rather than as access
            // denied.
            Crud.Context.Credentials = null;
            Assert.Null(Crud.GetFileBytes(host.Docs + "/a.txt"));
            Host.Failed(Crud, "Not authenticated!");
            Assert.False(Crud.FileExists(host.Docs + "/a.txt"));
            Host.Failed(Crud, "Not authenticated!");
        }

        [Fact]
        public void RetryWaitsOutThrottlingAndPassesOtherFailuresOn()
        {
            // Binding to port 0 lets the operating system pick a free port, which is released and
            // then reused for the HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var answers = new System.Collections.Concurrent.ConcurrentQueue<int>();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var request = listener.GetContext();
                    // Each incoming request is answered with the next queued status code, in the
                    // order they were enqueued.
                    answers.TryDequeue(out var status);
                    request.Response.StatusCode = status;
                    request.Response.Close();
                }
            });
            var calls = 0;
            var context = new ClientContext(host.SiteUrl) { Credentials = new NetworkCredential(Host.User, Host.Password) };
            // The hook runs once per attempt, and GetResponse throws a WebException for the 429,
            // 503 and 404 answers, which is the failure the retry logic sees.
            context.ExecutingWebRequest += (sender, e) =>
            {
                calls++;
                ((HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/")).GetResponse().Close();
            };
            try
            {
                // The 429 and 503 answers are retried, so the third attempt gets 200 and succeeds
                // after 3 calls.
                foreach (var status in new[] { 429, 503, 200 }) answers.Enqueue(status);
                context.ExecuteQueryWithIncrementalRetry(5, 1);
                Assert.Equal(3, calls);

                calls = 0;
                foreach (var status in new[] { 429, 429, 429 }) answers.Enqueue(status);
                // With 3 attempts allowed and 3 throttled answers, the retry gives up with
                // MaximumRetryAttemptedException.
                Assert.Throws<MaximumRetryAttemptedException>(() => context.ExecuteQueryWithIncrementalRetry(3, 1));
                Assert.Equal(3, calls);

                calls = 0;
                answers.Enqueue(404);
                // A 404 is not throttling, so its WebException comes straight through after a
                // single call.
                Assert.Throws<WebException>(() => context.ExecuteQueryWithIncrementalRetry(3, 1));
                Assert.Equal(1, calls);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
