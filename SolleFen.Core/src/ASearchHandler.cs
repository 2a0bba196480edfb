/*
 * Receives a forensic search's notifications, sends each by its exact runtime type to an
 * overridable hook and then to the matching public event, and tracks finished and timeout state.
 * The hooks run before the events, so subscribers already see the handler's updated state. A
 * System.Threading.Timer is created with no due time, so it fires only after something calls
 * Change with a due time; when it fires it sets SearchTimeout and disables itself. A finished
 * notification stops the timer, sets SearchFinished, records the duration and keeps the
 * notification when it carries an error. TimeoutLock guards the timeout flag because the timer
 * callback runs on a thread-pool thread.
 */
using FSS;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;

namespace SolleFen.Core
{
    public abstract class ASearchHandler
    {
        /// <summary>
        /// Taken in the constructor, so SearchDurationSeconds counts from the handler's creation
        /// and not from the start of the search.
        /// </summary>
        private DateTime _startTime;
        private Timer _timer;
        private bool _searchTimeout;
        private bool _searchFinished;

        protected ASearchHandler(string name, System.Threading.CancellationToken cancellation)
        {
            Name = name;
            SearchFinished = false;
            SearchTimeout = false;
            InSearchQueue = false;
            CancellationToken = cancellation;
            ActualStatusNotifications = new List<SearchStatusNotification>();
            _startTime = DateTime.Now;
            // A Timer built from only a callback has an infinite due time and period, so TimerProc
            // stays idle until Change is called with a due time.
            _timer = new Timer(TimerProc);
        }

        /// <summary>
        /// Shared by TimerProc and the SearchTimeout accessors so that the flag and the timer stop
        /// change together.
        /// </summary>
        private object TimeoutLock = new object();
        private void TimerProc(object state)
        {
            lock (TimeoutLock)
            {
                SearchTimeout = true;
                // Change(-1, -1) disables the timer, so the timeout is flagged at most once per
                // start.
                _timer.Change(-1, -1);
            }
        }

        /// <summary>
        /// Finalizer: it empties the status list and disposes the timer when the handler is
        /// collected.
        /// </summary>
        ~ASearchHandler()
        {
            ActualStatusNotifications.Clear();
            _timer.Dispose();
            _timer = null;
        }

        /// <summary>
        /// Handle either config or iva search notification event
        /// </summary>
        /// <param name="n">The generic notification</param>
        public virtual void OnNotification(INotification n)
        {
            // The exact GetType comparison means a subclass of a notification type does not match
            // here and ends at the exception below.
            if (n.GetType() == typeof(SearchResultNotification))
            {
                OnResultNotification(n as SearchResultNotification);
                SearchHandlerResultNotification?.Invoke(n as SearchResultNotification);
                return;
            }

            if (n.GetType() == typeof(SearchStatusNotification))
            {
                OnStatusNotification(n as SearchStatusNotification);
                SearchHandlerStatusNotification?.Invoke(n as SearchStatusNotification);
                return;
            }

            if (n.GetType() == typeof(SearchFinishedNotification))
            {
                // The timer is stopped before the hook runs, so the timer gets no new chance to
                // flag a timeout for a search that has reported its end.
                _timer.Change(-1, -1);
                OnFinishedNotification(n as SearchFinishedNotification);
                SearchHandlerFinishedNotification?.Invoke(n as SearchFinishedNotification);
                return;
            }
            // Any other notification type throws, and the message uses the notification's
            // ToString.
            throw new Exception(String.Format("Cannot cast {0} notification ", n));
        }

        public event Action<SearchStatusNotification> SearchHandlerStatusNotification;
        public event Action<SearchResultNotification> SearchHandlerResultNotification;
        public event Action<SearchFinishedNotification> SearchHandlerFinishedNotification;

        /// <summary>
        /// Specific Notification for config search returns the config search results
        /// </summary>
        /// <param name="resultNotification">The result notification for config search</param>
        public abstract void OnResultNotification(SearchResultNotification resultNotification);

        /// <summary>
        /// Specifc notification for status notificaiton 
        /// </summary>
        /// <param name="statusNotification">Search status notification for either search</param>
        public virtual void OnStatusNotification(SearchStatusNotification statusNotification)
        {
        }

        /// <summary>
        /// Specifc notification for finished
        /// </summary>
        /// <param name="finishedNotification">Notificaiton for search on finished will also return err value.</param>
        public virtual void OnFinishedNotification(SearchFinishedNotification finishedNotification)
        {
            // This setter also sets InSearchQueue to the same value.
            SearchFinished = true;
            // The cast truncates: a search that lasted 2.9 seconds records 2.
            SearchDurationSeconds = (long) DateTime.Now.Subtract(_startTime).TotalSeconds;
            // Only a notification with an error is kept; a successful finish leaves
            // ActualSearchFinishedNotificatation as it was.
            if (finishedNotification.error != null)
            {
                ActualSearchFinishedNotificatation = finishedNotification;
            }
        }

        public Int64 SearchDurationSeconds { get; private set; }
        public String Name { get; protected set; }
        /// <summary>
        /// The setter writes InSearchQueue as well, so setting SearchFinished to true also sets
        /// InSearchQueue to true.
        /// </summary>
        public bool SearchFinished
        {
            get
            {
                return _searchFinished;
            }
            internal set
            {
                _searchFinished = value;
                InSearchQueue = value;
            }
        }

        public bool InSearchQueue { get; set; }

        /// <summary>
        /// Read and written under TimeoutLock because TimerProc sets it from the timer's thread.
        /// </summary>
        public bool SearchTimeout
        {
            get
            {
                lock (TimeoutLock) { return _searchTimeout; }
            }
            private set
            {
                lock (TimeoutLock)
                {
                    _searchTimeout = value;
                }
            }
        }

        public UInt64 transactionID { get; set; }
        public List<SearchStatusNotification> ActualStatusNotifications { get; private set; }
        public SearchFinishedNotification ActualSearchFinishedNotificatation { get; private set; }
        public CancellationToken CancellationToken { get; set; }
        public Bitmap Thumbnail { get; set; }
    }
}
