using Microsoft.SharePoint.Client;
using System;
using System.Net;
using System.Threading;

namespace SharePointCrudLibrary
{
    public static class ClientContextExtensions
    {
        /// <summary>
        /// Runs ExecuteQuery. When the server answers that it is throttling (HTTP 429 or 503), waits delay
        /// ms, doubles the wait and tries again, up to retryCount tries, then throws
        /// MaximumRetryAttemptedException. Any other failure goes to the caller unchanged.
        /// </summary>
        public static void ExecuteQueryWithIncrementalRetry(this ClientContext clientContext, int retryCount, int delay)
        {
            int retryAttempts = 0;
            int backoffInterval = delay;

            while (retryAttempts < retryCount)
            {
                try
                {
                    clientContext.ExecuteQuery();
                    return;
                }
                catch (WebException wex)
                {
                    var response = wex.Response as HttpWebResponse;
                    if (response == null || (response.StatusCode != (HttpStatusCode)429 && response.StatusCode != HttpStatusCode.ServiceUnavailable))
                    {
                        throw;
                    }

                    Thread.Sleep(backoffInterval);
                    retryAttempts++;
                    backoffInterval *= 2;
                }
            }

            throw new MaximumRetryAttemptedException(string.Format("Maximum retry attempts {0} have been attempted.", retryCount));
        }
    }

    public class MaximumRetryAttemptedException : Exception
    {
        public MaximumRetryAttemptedException(string message) : base(message)
        {
        }
    }
}
