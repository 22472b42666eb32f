/*
 * Throttles outgoing requests through a process-wide table that holds one event per URL. Check
 * blocks while the same URL is in flight or too many are, Request registers the URL, and Dispose
 * removes it and signals its event to wake waiters. The expected order is Check, then Request,
 * then Dispose. Only requests whose next-level body is empty or "{}" take part.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using log4net;
using GalleVan.ImagesService.App_Start;

namespace GalleVan.ImagesService.Services.Cache
{
    public class OutboundRequestsController : IDisposable
    {
        private static readonly ILog Log = IoC.Get<ILog>();
        public static readonly ConcurrentDictionary<string, ManualResetEvent> OngoingRequests =
                    new ConcurrentDictionary<string, ManualResetEvent>();
        private const int Threshold = 10;
        private const int SecondsToWaitBeforeRequestingTheSameUrl = 50;
        private readonly string nextLevelBody;
        private readonly string nextLevelUrl;

        public OutboundRequestsController(Dictionary<string, object> dict)
        {
            // Both keys must exist in the dictionary, or the indexer throws; a null value becomes
            // an empty string.
            this.nextLevelBody = (dict["NextLevelBody"] ?? string.Empty).ToString();
            this.nextLevelUrl = (dict["NextLevelUrl"] ?? string.Empty).ToString();
        }

        private bool IsRequestControlled
        {
            get
            {
                // Example: a body of " {} " trims to "{}", so it is controlled.
                return this.nextLevelBody == string.Empty ||
                        this.nextLevelBody.Trim() == "{}";
            }
        }

        // if it's being request, go sleep a while (in any case, blocking a thread is better than sending a request)
        // otherwise go request
        public void Check()
        {
            if (!this.IsRequestControlled)
                return;

            ManualResetEvent ongoingRequest;
            if (OngoingRequests.TryGetValue(nextLevelUrl, out ongoingRequest))
            {
                // Waits at most 50 seconds for the in-flight request to finish, then proceeds
                // either way.
                ongoingRequest.WaitOne(TimeSpan.FromSeconds(SecondsToWaitBeforeRequestingTheSameUrl));
            }
            else if (OngoingRequests.Count >= Threshold)
            {
                // With 10 or more URLs in flight, waits with no timeout on whichever entry
                // enumerates first. If entries vanish between the count and this line, the default
                // pair's null Value makes the ?. skip the wait.
                OngoingRequests.FirstOrDefault().Value?.WaitOne();
            }
        }

        public void Request()
        {
            if (!this.IsRequestControlled)
                return;

             // TryAdd leaves an existing entry for the URL untouched.
             OngoingRequests.TryAdd(nextLevelUrl, new ManualResetEvent(false));
        }

        public void Dispose()
        {
            ReleaseControl();
        }

        private void ReleaseControl()
        {
            if (!this.IsRequestControlled)
                return;

            ManualResetEvent ongoingRequest;
            if (OngoingRequests.TryRemove(nextLevelUrl, out ongoingRequest))
            {
                ongoingRequest.Set();
            }
        }
    }
}
