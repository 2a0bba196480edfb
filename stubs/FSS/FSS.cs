// Stand-in for the maker's Forensic Search Server client library (namespace FSS): the members that
// SolleFen.Core and the Smart Client plug-in use, written from their calls. It speaks JSON-RPC 2.0,
// one message per line, over TCP to the host and port of the server URL (stubs/README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace FSS
{
    public interface INotification
    {
    }

    public class SearchStatusNotification : INotification
    {
        public ulong transactionID;
        /// <summary>Share of the searched range done, 0..1.</summary>
        public double progress;
        /// <summary>Recording time the search has reached.</summary>
        public DateTime position;
    }

    public class SearchResultNotification : INotification
    {
        public ulong transactionID;
        public List<object> results = new List<object>();
    }

    public class SearchFinishedNotification : INotification
    {
        public ulong transactionID;
        /// <summary>Null when the search ended without error.</summary>
        public string error;
    }

    public class IVAResult
    {
        public int ruleId;
        public string ruleName;
        public DateTime startTime;
        public DateTime endTime;
    }

    public class ConfigResult
    {
        public byte[] searchConfig;
    }

    public class Search
    {
        readonly FSAPI _api;
        public ulong m_transactionID;

        internal Search(FSAPI api, ulong transactionID)
        {
            _api = api;
            m_transactionID = transactionID;
        }

        /// <summary>Asks the server to stop the search.</summary>
        public void Cancel() => _api.Send("cancel", new JObject { ["transactionID"] = m_transactionID });
    }

    public class FSAPI
    {
        readonly TcpClient _client;
        readonly StreamWriter _writer;
        readonly object _lock = new object();
        readonly Dictionary<long, Tuple<TaskCompletionSource<Search>, Action<INotification>>> _pending = new Dictionary<long, Tuple<TaskCompletionSource<Search>, Action<INotification>>>();
        readonly Dictionary<ulong, Action<INotification>> _searches = new Dictionary<ulong, Action<INotification>>();
        long _nextId;

        /// <summary>Connects to the server at the URL's host and port; a SocketException when nobody listens.</summary>
        public FSAPI(Uri serverUrl)
        {
            _client = new TcpClient(serverUrl.Host, serverUrl.Port);
            _writer = new StreamWriter(_client.GetStream()) { NewLine = "\n", AutoFlush = true };
            new Thread(Receive) { IsBackground = true }.Start();
        }

        public Task<Search> StartConfigSearch(Uri recordingUrl, DateTime start, DateTime end, CancellationToken cancellation, Action<INotification> onNotification)
            => Start("startConfigSearch", recordingUrl, start, end, null, cancellation, onNotification);

        public Task<Search> StartIVASearch(Uri recordingUrl, DateTime start, DateTime end, byte[] config, CancellationToken cancellation, Action<INotification> onNotification)
            => Start("startIVASearch", recordingUrl, start, end, config, cancellation, onNotification);

        public void Disconnect() => _client.Close();

        Task<Search> Start(string method, Uri recordingUrl, DateTime start, DateTime end, byte[] config, CancellationToken cancellation, Action<INotification> onNotification)
        {
            var started = new TaskCompletionSource<Search>();
            long id = Interlocked.Increment(ref _nextId);
            lock (_lock)
                _pending[id] = Tuple.Create(started, onNotification);
            var parameters = new JObject { ["recordingUrl"] = recordingUrl.OriginalString, ["start"] = start.ToUniversalTime(), ["end"] = end.ToUniversalTime() };
            if (config != null)
                parameters["config"] = Convert.ToBase64String(config);
            Send(method, parameters, id);
            return started.Task.ContinueWith(t =>
            {
                cancellation.Register(t.Result.Cancel);
                return t.Result;
            }, TaskContinuationOptions.ExecuteSynchronously);
        }

        internal void Send(string method, JObject parameters, long? id = null)
        {
            var message = new JObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters };
            if (id != null)
                message["id"] = id;
            lock (_writer)
                _writer.WriteLine(message.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>Reads responses and notifications until the connection ends; then fails what still waits.</summary>
        void Receive()
        {
            try
            {
                var reader = new StreamReader(_client.GetStream());
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var message = JObject.Parse(line);
                    if (message["id"] != null)
                        Answer(message);
                    else
                        Notify(message);
                }
            }
            catch (Exception)
            {
            }
            lock (_lock)
            {
                foreach (var waiting in _pending.Values)
                    waiting.Item1.TrySetException(new IOException("Forensic search server closed the connection"));
                _pending.Clear();
            }
        }

        void Answer(JObject message)
        {
            Tuple<TaskCompletionSource<Search>, Action<INotification>> waiting;
            lock (_lock)
            {
                long id = (long)message["id"];
                if (!_pending.TryGetValue(id, out waiting))
                    return;
                _pending.Remove(id);
                if (message["error"] != null)
                {
                    waiting.Item1.SetException(new InvalidOperationException((string)message["error"]["message"]));
                    return;
                }
                _searches[(ulong)message["result"]["transactionID"]] = waiting.Item2;
            }
            waiting.Item1.SetResult(new Search(this, (ulong)message["result"]["transactionID"]));
        }

        void Notify(JObject message)
        {
            var p = (JObject)message["params"];
            ulong transactionID = (ulong)p["transactionID"];
            INotification notification;
            switch ((string)message["method"])
            {
                case "searchStatus":
                    notification = new SearchStatusNotification { transactionID = transactionID, progress = (double)p["progress"], position = (DateTime)p["position"] };
                    break;
                case "searchResult":
                    var result = new SearchResultNotification { transactionID = transactionID };
                    foreach (JObject r in p["results"])
                    {
                        if (r["searchConfig"] != null)
                            result.results.Add(new ConfigResult { searchConfig = Convert.FromBase64String((string)r["searchConfig"]) });
                        else
                            result.results.Add(new IVAResult { ruleId = (int)r["ruleId"], ruleName = (string)r["ruleName"], startTime = (DateTime)r["startTime"], endTime = (DateTime)r["endTime"] });
                    }
                    notification = result;
                    break;
                case "searchFinished":
                    notification = new SearchFinishedNotification { transactionID = transactionID, error = (string)p["error"] };
                    break;
                default:
                    return;
            }
            Action<INotification> onNotification;
            lock (_lock)
                _searches.TryGetValue(transactionID, out onNotification);
            onNotification?.Invoke(notification);
        }
    }
}
