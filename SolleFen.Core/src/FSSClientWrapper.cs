/*
 * Owns one FSAPI client, created lazily, and runs each search in its own AsyncSearchWorker held in
 * _searchPool. SearchAsync connects when needed, builds a recording URL routed through the proxy,
 * subscribes SearchFinished to the handler's finished event, then pools and starts the worker.
 * WorkDone removes a completed worker, sets Error if it failed, disconnects its client once no
 * pooled worker shares it, and clears _fss so the next SearchAsync connects again. When Error is
 * set, the next SearchAsync first tears down and reconnects. SearchFinished and CancelSearch find
 * pooled workers by transaction id, request cancellation and wake them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Web;
using FSS;

namespace SolleFen.Core
{
    // ReSharper disable once InconsistentNaming
    public class FSSClientWrapper
    {
        /// <summary>
        /// Null means no connection; Init creates the client and both WorkDone and Destroy clear
        /// it.
        /// </summary>
        private FSAPI _fss = null;
        private string _serverString;
        private string _proxyString;
        private Uri _serverUrl;
        private Uri _proxyUrl;
        private bool _isTestMode;

        public string ServerString
        {
            get { return _serverString; }
            set { _serverString = value; _serverUrl = new Uri("wss://" + value + "/ForensicSearch/JSON-RPC/v1");}
        }

        public string ProxyString
        {
            get { return _proxyString; }
            set { _proxyString = value; _proxyUrl = new Uri("rtsp://" + value); }
        }

        /// <summary>
        /// Set by WorkDone when a worker ended in error; SearchAsync reconnects before the next
        /// search while it is set.
        /// </summary>
        public bool Error { get; set; }
        public string ErrorMessage { get; private set; }

        public event Action<string, string> RaiseError;
        
        /// <summary>
        /// Builds a scheme-specific recording URL, changes backslashes to slashes, URL-encodes the
        /// result and appends it as the url query parameter of the proxy Uri. An unrecognised
        /// scheme leaves the recording part empty, so only the proxy and "/?url=" remain.
        /// </summary>
        private Uri CreateRecordingUrl(string Server, string Scheme, long ChannelId, string Username, string EncodedPassword, string Salt = "", string loginUri = "", string item = "")
        {
            var workPath = System.IO.Directory.GetCurrentDirectory();
            var unescapedRecordingUrl = "";
            if (Scheme == "file://")
            {
                // File recordings resolve against the process's current directory, so a relative
                // Server path depends on where the process runs.
                unescapedRecordingUrl = Scheme + workPath + "/" + Server;
            }
            else if (Scheme == "gbf://")
            {
                unescapedRecordingUrl = Scheme + Server + "&globalChannelId=" + ChannelId + "&username=someusername&password=somepassword&salt=pepper";
            }
            else if (Scheme == "gng://")
            {
                unescapedRecordingUrl = Scheme + Server + "&globalChannelId=" + ChannelId + "&username=" + Username +
                "&password=" + EncodedPassword + "&salt=" + Salt;
            }
            else if (Scheme == "msdb://")
            {
                unescapedRecordingUrl = Scheme + Server + "&item=" + item + "&salt=" + Salt;
            }
            // Runs before encoding, so Windows-style paths from the file scheme become
            // slash-separated.
            unescapedRecordingUrl = unescapedRecordingUrl.Replace("\\", "/");
            // UrlEncode escapes the whole URL, including "://" and "&", so the proxy receives it
            // as one query value.
            var recordingUrl = HttpUtility.UrlEncode(unescapedRecordingUrl);
            var completeUri = _proxyUrl + "/?url=" + recordingUrl;
            return new Uri(completeUri);
        }

        private List<AsyncSearchWorker> _searchPool = new List<AsyncSearchWorker>();

        /// <summary>
        /// The parameterless constructor leaves the server and proxy strings and Uris null, so a
        /// subclass must set them before a search.
        /// </summary>
        protected FSSClientWrapper() { }

        public FSSClientWrapper(string serverString, string proxyString, bool testMode = false) 
        {
                ServerString = serverString;
                ProxyString = proxyString;
                _isTestMode = testMode;
                Error = false;
                ErrorMessage = "";
                _fss = null;
        }

        /// <summary>
        /// Connects to _serverUrl; on any exception it raises RaiseError, leaves _fss null and
        /// returns false, so callers only need the bool.
        /// </summary>
        private bool Init()
        {
            try
            {
                _fss = new FSAPI(_serverUrl);
                return true;
            }
            catch (AggregateException exception)
            {
                Console.Error.WriteLine(exception.Message);
                var message = "";
                // Collects the messages of the first inner exception's chain for the error text.
                for (var ex = exception.InnerException; ex != null; ex = ex.InnerException)
                {
                    Console.Error.WriteLine(ex.Message);
                    message += ex.Message + "\n";
                }
                RaiseError?.Invoke("Forensic search service connection not established. \n" + message, "FSS setup");
                _fss = null;
                return false;
            }
            catch (Exception e)
            {
                RaiseError?.Invoke("Forensic search service connection not established. \n" + e.Message, "FSS setup");
                _fss = null;
                return false;
            }
        }

        /// <summary>
        /// Requests cancellation from every pooled worker, empties the pool and disconnects the
        /// client. It returns true only when a client existed and was disconnected, and false when
        /// there was none or an AggregateException occurred.
        /// </summary>
        public bool Destroy()
        {
            try
            {
                foreach (var worker in _searchPool)
                {
                    worker.CancelAsync();
                }
                _searchPool.Clear();
                if (_fss != null)
                {
                    _fss.Disconnect();
                    _fss = null;
                    return true;
                }
            }
            catch (AggregateException exception)
            {
                Console.Error.WriteLine(exception.Message);
                var message = "";
                for (var ex = exception.InnerException; ex != null; ex = ex.InnerException)
                {
                    Console.Error.WriteLine(ex.Message);
                    message += ex.Message + "\n";
                }
                RaiseError?.Invoke("Forensic search disconnection error. \n" + message, "FSS setup");
                _fss = null;
                return false;
            }
            
            return false;
        }

        // Runs exclusive of WorkDone, so no client is disconnected between being handed to a new
        // worker and that worker being pooled.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool SearchAsync(string server, string scheme, long globalCamId, string username, string encodedPassword,
            string salt, string loginUri, string item, DateTimeOffset startTime,
            DateTimeOffset endTime, ASearchHandler searchHandler, byte[] config)
        {
            try
            {
                // Lazy connect: the first search, or the first one after WorkDone has cleared
                // _fss, creates a new client.
                if (_fss == null && !Init())
                {
                    return false;
                }
                if (searchHandler == null)
                {
                    return false;
                }
                // A failed earlier worker marks the connection as suspect, so it is torn down and
                // rebuilt before the new search.
                if (Error)
                {
                    Destroy();
                    if (!Init())
                    {
                        return false;
                    }
                }
                Error = false;
                // Subscribed before the worker starts so the finished notification cannot arrive
                // before SearchFinished is listening.
                searchHandler.SearchHandlerFinishedNotification += SearchFinished;
                var worker = new AsyncSearchWorker(_fss, CreateRecordingUrl(server, scheme, globalCamId, username, encodedPassword, salt, loginUri, item),
                    startTime, endTime, searchHandler, config);
                // The worker is pooled before it is started, and WorkDone is synchronized with
                // this method, so the worker cannot be removed before it is in the pool.
                _searchPool.Add(worker);
                worker.RunWorkerCompleted += WorkDone;
                worker.RunWorkerAsync();
                return true;
            }
            catch (AggregateException exception)
            {
                var message = "";
                for (var ex = exception.InnerException; ex != null; ex = ex.InnerException)
                {
                    Console.Error.WriteLine(ex.Message);
                    message += ex.Message + "\n";
                }
                // This path only records the top-level message in ErrorMessage and raises no
                // RaiseError.
                ErrorMessage = exception.Message;
                return false;
            }
        }

        public event Action<bool> SearchWorkDone;
        /// <summary>
        /// Synchronized on the wrapper instance, the same lock that SearchAsync takes.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void WorkDone(object sender, RunWorkerCompletedEventArgs e)
        {
            var worker = sender as AsyncSearchWorker;
            // A failed worker leaves Error set, so the next SearchAsync reconnects.
            if (worker.IsInErrorState) { Error = true; }
            worker.SearchHandler.SearchHandlerFinishedNotification -= SearchFinished;
            _searchPool.Remove(worker);
            // Every completed worker drops the client reference, so the next search creates a new
            // one. The worker's client is disconnected once no pooled worker uses it.
            if (!_searchPool.Exists(w => w.FssClient == worker.FssClient)) { worker.FssClient.Disconnect(); }
            _fss = null;
        }

        /// <summary>
        /// Finds the pooled worker whose transaction id matches, unsubscribes it, requests
        /// cancellation and wakes its wait loop; it stops at the first match.
        /// </summary>
        private void SearchFinished(SearchFinishedNotification obj)
        {
            foreach (var worker in _searchPool)
            {
                if (worker.TransactionId == obj.transactionID)
                {
                    worker.SearchHandler.SearchHandlerFinishedNotification -= SearchFinished;
                    worker.CancelAsync();
                    worker.SignalResult();
                    return;
                }
            }
        }

        /// <summary>
        /// Id 0 matches the first pooled worker; otherwise the first worker with that transaction
        /// id is cancelled, and setting CancelSearch makes it cancel the search on the server too.
        /// </summary>
        public void CancelSearch(ulong obj)
        {
            foreach (var worker in _searchPool)
            {
                if(worker.TransactionId == obj || obj == 0u)
                {
                    worker.CancelSearch = true;
                    worker.CancelAsync();
                    worker.SignalResult();
                    return;
                }
            }
        }
    }
}
