// Stand-in for the maker's Forensic Search Server (fss.exe): a plain stand-in that runs searches on
// recorded metadata. It takes JSON-RPC 2.0 requests, one per line, over TCP (stubs/README.md),
// fetches the recording through the stream server named in the recording URL, decodes it with
// ralranex.CVCDDecoder and sends status, result and finished notifications back.
// Usage: fss.exe [-f] [-t <port>]   (port 5678 by default)
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using ralranex;
using TorviRix;

static class Program
{
    static long _lastTransaction;

    static int Main(string[] args)
    {
        int port = 5678;
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "-t")
                port = int.Parse(args[++i]);
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.Error.WriteLine("fss: listening on port " + port);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new Connection(client).Run()) { IsBackground = true }.Start();
        }
    }

    class Connection
    {
        readonly TcpClient _client;
        readonly StreamWriter _writer;
        readonly ConcurrentDictionary<ulong, CancellationTokenSource> _searches = new ConcurrentDictionary<ulong, CancellationTokenSource>();

        public Connection(TcpClient client)
        {
            _client = client;
            _writer = new StreamWriter(client.GetStream()) { NewLine = "\n", AutoFlush = true };
        }

        void Send(JObject message)
        {
            message["jsonrpc"] = "2.0";
            lock (_writer)
                _writer.WriteLine(message.ToString(Newtonsoft.Json.Formatting.None));
        }

        void Notify(string method, ulong transaction, JObject parameters)
        {
            parameters["transactionID"] = transaction;
            Send(new JObject { ["method"] = method, ["params"] = parameters });
        }

        public void Run()
        {
            using (_client)
            {
                var reader = new StreamReader(_client.GetStream());
                string line;
                try
                {
                    while ((line = reader.ReadLine()) != null)
                    {
                        var request = JObject.Parse(line);
                        var p = (JObject)request["params"];
                        string method = (string)request["method"];
                        if (method == "cancel")
                        {
                            if (_searches.TryRemove((ulong)p["transactionID"], out var cancel))
                            {
                                cancel.Cancel();
                                Console.Error.WriteLine("fss: search " + p["transactionID"] + " cancelled");
                            }
                            continue;
                        }
                        if (method != "startIVASearch" && method != "startConfigSearch")
                        {
                            Send(new JObject { ["id"] = request["id"], ["error"] = new JObject { ["code"] = -32601, ["message"] = "Unknown method " + method } });
                            continue;
                        }
                        ulong transaction = (ulong)Interlocked.Increment(ref _lastTransaction);
                        var cancellation = new CancellationTokenSource();
                        _searches[transaction] = cancellation;
                        Send(new JObject { ["id"] = request["id"], ["result"] = new JObject { ["transactionID"] = transaction } });
                        new Thread(() => RunSearch(transaction, method == "startConfigSearch", p, cancellation.Token)) { IsBackground = true }.Start();
                    }
                }
                catch (IOException)
                {
                }
                foreach (var search in _searches.Values)
                    search.Cancel();
            }
        }

        /// <summary>
        /// Streams the recording from the proxy and searches it: an IVA search reports one result per
        /// event whose rule is in the search config; a config search the first VCA config found.
        /// </summary>
        void RunSearch(ulong transaction, bool configSearch, JObject p, CancellationToken cancellation)
        {
            string error = null;
            try
            {
                var recording = new Uri((string)p["recordingUrl"]);
                DateTime start = (DateTime)p["start"], end = (DateTime)p["end"];
                using (var decoder = new CVCDDecoder())
                using (var proxy = new TcpClient(recording.Host, recording.Port))
                using (cancellation.Register(proxy.Close))
                {
                    if (!configSearch && !decoder.decodeRuleConfig(MetadataExtractor.GetRuleConfig(Convert.FromBase64String((string)p["config"] ?? ""))))
                        throw new InvalidDataException("Invalid search configuration");
                    var rules = decoder.getRules();
                    var writer = new StreamWriter(proxy.GetStream()) { NewLine = "\n", AutoFlush = true };
                    var reader = new StreamReader(proxy.GetStream());
                    string url = recording.OriginalString.Substring(recording.OriginalString.IndexOf("?url=", StringComparison.Ordinal) + 5);
                    writer.WriteLine("FETCH " + url + " " + start.ToUniversalTime().ToString("o") + " " + end.ToUniversalTime().ToString("o"));
                    string line;
                    while ((line = reader.ReadLine()) != "END")
                    {
                        if (line == null || line.StartsWith("ERR"))
                            throw new IOException("Stream server: " + (line ?? "connection closed"));
                        string[] packet = line.Split(' ');
                        DateTime time = DateTime.Parse(packet[1], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                        if (!decoder.decodePacket(Convert.FromBase64String(packet[2]), true))
                            continue;
                        var results = new JArray();
                        if (configSearch && decoder.getCurrentConfig() != null)
                        {
                            results.Add(new JObject { ["searchConfig"] = Convert.ToBase64String(decoder.getCurrentConfig()) });
                            Notify("searchResult", transaction, new JObject { ["results"] = results });
                            break;
                        }
                        foreach (VCDEvent e in decoder.getEvents().Where(e => !configSearch && e.m_ruleNumber <= byte.MaxValue && rules.ContainsKey((byte)e.m_ruleNumber)))
                            results.Add(new JObject { ["ruleId"] = e.m_ruleNumber + 1, ["ruleName"] = rules[(byte)e.m_ruleNumber].m_ruleName, ["startTime"] = time, ["endTime"] = time });
                        if (results.Count > 0)
                            Notify("searchResult", transaction, new JObject { ["results"] = results });
                        double progress = end > start ? Math.Min(1, Math.Max(0, (time - start).TotalSeconds / (end - start).TotalSeconds)) : 1;
                        Notify("searchStatus", transaction, new JObject { ["progress"] = progress, ["position"] = time });
                    }
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            if (!cancellation.IsCancellationRequested)
            {
                _searches.TryRemove(transaction, out _);
                Notify("searchFinished", transaction, new JObject { ["error"] = error });
            }
        }
    }
}
