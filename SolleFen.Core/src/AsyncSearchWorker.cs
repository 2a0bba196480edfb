/*
 * Runs one forensic search on a BackgroundWorker thread and blocks that thread until the search
 * finishes, is cancelled or the handler times out. WorkOnSearch starts a config search or an IVA
 * search depending on the handler's Name, and it routes the client's notifications through
 * OnNotification to the handler. SignalResult wakes the wait loop; the worker calls it on a
 * finished notification, and FSSClientWrapper calls it after CancelAsync. Failures that reach the
 * worker as AggregateException are reported through RaiseError and mark IsInErrorState, which the
 * wrapper reads when the worker completes.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace SolleFen.Core
{
    public class AsyncSearchWorker : BackgroundWorker
    {
        public FSS.Search SearchResult { get; private set; }
        /// <summary>
        /// Stays 0 until the start task has returned a Search; FSSClientWrapper matches workers by
        /// this value.
        /// </summary>
        public ulong TransactionId
        {
            get
            {
                return SearchResult != null? SearchResult.m_transactionID : 0u;
            }
        }

        public FSS.FSAPI FssClient { get; }
        public Uri SearchUrl { get; }
        public DateTimeOffset StartTime { get; }
        public DateTimeOffset EndTime { get; }
        public ASearchHandler SearchHandler { get; }
        public byte[] Config { get; }
        public bool CancelSearch { get; internal set; }
        public bool IsInErrorState { get; private set; }

        /// <summary>
        /// Auto-reset: each Set releases a single WaitOne and then the event resets itself.
        /// </summary>
        private AutoResetEvent _waitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Volatile because the notification callback writes it while the worker thread reads it in
        /// the wait loop.
        /// </summary>
        private volatile bool _finished;

        public AsyncSearchWorker(FSS.FSAPI fssClient, Uri searchUrl, DateTimeOffset startTime, DateTimeOffset endTime, ASearchHandler searchHandler, byte[] config = null)
        {
            WorkerSupportsCancellation = true;
            DoWork += WorkOnSearch;
            CancelSearch = false;
            FssClient = fssClient;
            SearchUrl = searchUrl;
            StartTime = startTime;
            EndTime = endTime;
            SearchHandler = searchHandler;
            Config = config;
            SearchResult = null;
            IsInErrorState = false;
        }

        ~AsyncSearchWorker()
        {
            SearchResult = null;
        }

        public event Action<string, string> RaiseError;
        private void WorkOnSearch(object sender, DoWorkEventArgs e)
        {
            // Setting e.Cancel makes RunWorkerCompleted report the run as cancelled, and no search
            // is started.
            if (FssClient == null) { e.Cancel = true; return; }
            if (SearchHandler == null) { e.Cancel = true; return; }

            Task<FSS.Search> task;
            // An exact match on the name that SearchHandlerConfig passes to its base; any other
            // name, such as "IVA Search", starts an IVA search with Config.
            if (SearchHandler.Name == "Config Search")
            {
                task = FssClient.StartConfigSearch(SearchUrl, StartTime.UtcDateTime, EndTime.UtcDateTime, SearchHandler.CancellationToken, OnNotification);
            }
            else 
            {
                task = FssClient.StartIVASearch(SearchUrl, StartTime.UtcDateTime, EndTime.UtcDateTime, Config, SearchHandler.CancellationToken, OnNotification);
            }
            try
            {
                // A cancel that arrives after the start call waits for the started search and
                // cancels it on the server, without setting SearchResult.
                if (CancellationPending) { e.Cancel = true; task.Result.Cancel(); return; }
                // Wait throws an AggregateException if the start call failed, and the catch below
                // handles it.
                task.Wait();
                SearchResult = task.Result;
                // The transaction id is copied into the handler so the handler also carries the
                // server-side id.
                SearchHandler.transactionID = SearchResult.m_transactionID;
                // Polls once a second and is woken early by SignalResult; the loop ends on
                // CancelAsync, on a finished notification, or on the handler's timeout.
                while (!CancellationPending && !_finished)
                {
                    _waitHandle.WaitOne(1000);
                    if (SearchHandler.SearchTimeout)
                    {
                        // A timeout is treated like an explicit cancel, so the search is also
                        // cancelled on the server below.
                        CancelSearch = true;
                        break;
                    }
                }

                // A bare CancelAsync, as sent by Destroy or SearchFinished, only ends the wait;
                // the server-side cancel happens only when CancelSearch is set.
                if (CancelSearch)
                {
                    SearchResult.Cancel();
                }
            }
            catch (AggregateException exception)
            {
                var message = "";
                // Walks the chain of InnerException from the first inner exception, one message
                // per line.
                for (var ex = exception.InnerException; ex != null; ex = ex.InnerException)
                {
                    Console.Error.WriteLine(ex.Message);
                    message += (ex.Message + "\n");
                }
                RaiseError?.Invoke("Can not execute forensic search.\n" + message, "Forensic search");
                // Set after RaiseError has been raised; WorkDone in FSSClientWrapper turns it into
                // the wrapper's Error flag.
                IsInErrorState = true;
            }
        }

        /// <summary>
        /// Hands the search's notifications to the handler. Its finished notification also ends the
        /// wait, since it can come before SearchResult holds the transaction id that
        /// FSSClientWrapper matches it by.
        /// </summary>
        private void OnNotification(FSS.INotification notification)
        {
            SearchHandler.OnNotification(notification);
            if (notification is FSS.SearchFinishedNotification)
            {
                _finished = true;
                SignalResult();
            }
        }

        /// <summary>
        /// Internal so that FSSClientWrapper can wake the wait loop after it has requested
        /// cancellation.
        /// </summary>
        internal void SignalResult()
        {
            _waitHandle.Set();
        }
    }
}
