/*
 * Runs FSSClientWrapper end to end against two server executables started under mono by a shared
 * fixture: a forensic search server and a stream server that replays recordings from the test data
 * folder. A search is started through the wrapper, and results, status and the finish arrive on a
 * SearchHandlerIVA through its events. Some tests replace one server with a TcpListener of their
 * own and script its side of the protocol: FETCH and PKT lines for the stream server, JSON-RPC
 * lines for the search server. The fixture registers one session with the stream server through
 * its standard input, and searches under any other session are refused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FSS;
using SolleFen.Core;
using VideoOS.Platform;
using Xunit;

namespace Ixdalin.Tests
{
    /// <summary>The FSS and stream server stand-ins as processes, on free ports, with a recording of the tests' own.</summary>
    public sealed class StandInsFixture : IDisposable
    {
        /// <summary>
        /// Each server gets a port that was free when FreePort ran.
        /// </summary>
        public readonly int FssPort = FreePort(), ProxyPort = FreePort();
        /// <summary>
        /// A random session string that only this fixture registers.
        /// </summary>
        public readonly string Session = "session-" + Guid.NewGuid().ToString("N");
        readonly Guid _startup = Guid.NewGuid();
        readonly Process _fss, _streamServer;
        public readonly Item Device = new Item { Name = "Door metadata", FQID = new FQID { Kind = Kind.Metadata, ObjectId = Guid.NewGuid() } };
        public readonly byte[] DoorLineConfig = Vcd.VcaConfig(Vcd.Rule(0, 1, "Door line", 1));

        /// <summary>
        /// Binding to port 0 makes the system choose a free port. Stopping the listener releases it
        /// for a server process.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static Process Start(string exe, string arguments)
        {
            // The executable is started with mono from the test output folder, with stdin and
            // stderr redirected.
            var info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + " " + arguments)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true };
            // VMS_DATA points both servers at the folder where the tests write recordings.
            info.EnvironmentVariables["VMS_DATA"] = TestData.Folder;
            var process = Process.Start(info);
            // The fixture blocks until the first stderr line, which must say "listening", so no
            // test connects before the server is ready.
            Assert.Contains("listening", process.StandardError.ReadLine());
            return process;
        }

        public StandInsFixture()
        {
            // Four packets, one per second from second 0: a config with rules Door line and Lobby,
            // then a Person and a Car with events, then a Door line event for object 2.
            var packets = new[]
            {
                Vcd.Packet(Vcd.Config(Vcd.VcaConfig(Vcd.Rule(0, 1, "Door line", 1), Vcd.Rule(3, 2, "Lobby", 2)))),
                Vcd.Packet(Vcd.Object(1, 0, 0, 10, 10, 4, "Person"), Vcd.Event(0, 1, 1, "Door line")),
                Vcd.Packet(Vcd.Object(2, 0, 0, 10, 10, 4, "Car"), Vcd.Event(3, 2, 2, "Lobby")),
                Vcd.Packet(Vcd.Event(0, 2, 1, "Door line")),
            };
            File.WriteAllText(Path.Combine(TestData.Folder, "metadata-" + Device.FQID.ObjectId + ".xml"), "<Recording>" + string.Concat(packets.Select((p, i) =>
                $"<Packet Time='2026-12-01T10:00:0{i}Z'><m><OriginalData>{Convert.ToBase64String(p)}</OriginalData></m></Packet>")) + "</Recording>");
            _fss = Start("fss.exe", "-f -t " + FssPort);
            // The stream server gets the base64 server address, the startup id and its port.
            _streamServer = Start("vcdssms.exe", "-f -l " + Convert.ToBase64String(Encoding.UTF8.GetBytes(TestData.Server)) + " -x " + _startup + " -t " + ProxyPort);
            // Registers the fixture's session in the same "startupId:session" form the gateway
            // reads.
            _streamServer.StandardInput.WriteLine(_startup + ":" + Session);
            _streamServer.StandardInput.Flush();
        }

        public void Dispose()
        {
            // The session "--EXIT--" under the fixture's startup id asks the stream server to
            // stop, which gets up to 5 seconds.
            _streamServer.StandardInput.WriteLine(_startup + ":--EXIT--");
            _streamServer.WaitForExit(5000);
            _fss.Kill();
        }
    }

    public class SearchClientTests : IClassFixture<StandInsFixture>
    {
        /// <summary>
        /// The first packet of the fixture's recording is at this time.
        /// </summary>
        static readonly DateTime From = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
        readonly StandInsFixture _standIns;

        public SearchClientTests(StandInsFixture standIns)
        {
            _standIns = standIns;
        }

        /// <summary>
        /// The search window runs from From to From plus 3 seconds, and the config carries only the
        /// Door line rule.
        /// </summary>
        bool Search(FSSClientWrapper wrapper, ASearchHandler handler, string session) =>
            wrapper.SearchAsync("localhost", "msdb://", 0, "user", "pw", session, "uri", Convert.ToBase64String(Encoding.UTF8.GetBytes(_standIns.Device.Serialize())),
                From, From.AddSeconds(3), handler, _standIns.DoorLineConfig);

        [Fact]
        public void SearchesARecording()
        {
            var wrapper = new FSSClientWrapper("localhost:" + _standIns.FssPort, "localhost:" + _standIns.ProxyPort);
            var handler = new SearchHandlerIVA(CancellationToken.None);
            var status = new List<SearchStatusNotification>();
            var finished = new ManualResetEventSlim();
            handler.SearchHandlerStatusNotification += status.Add;
            handler.SearchHandlerFinishedNotification += n => finished.Set();

            // SearchAsync returns once the request is sent; results arrive later on the handler.
            Assert.True(Search(wrapper, handler, _standIns.Session));
            Assert.True(finished.Wait(10000));
            // A null finish notification means the search ended without an error.
            Assert.Null(handler.ActualSearchFinishedNotificatation);
            // Only Door line events are reported, at seconds 1 and 3. The Lobby event at second 2
            // is left out by the config, and second 3 is the window end, so the end is included.
            Assert.Equal(new[] { "1 Door line 10:00:01", "1 Door line 10:00:03" }, handler.ActualSearchResult.Select(r => r.ruleId + " " + r.ruleName + " " + r.startTime.ToString("HH:mm:ss")));
            Assert.Equal(1.0, status.Last().progress);
            // The transaction id arrives asynchronously, so it is polled for.
            Assert.True(TestData.Eventually(() => handler.transactionID != 0));

            var refused = new SearchHandlerIVA(CancellationToken.None);
            finished.Reset();
            refused.SearchHandlerFinishedNotification += n => finished.Set();
            // Even with an unregistered session, SearchAsync still returns true; the refusal comes
            // back as the finish notification's error.
            Assert.True(Search(wrapper, refused, "not-the-session"));
            Assert.True(finished.Wait(10000));
            Assert.Contains("refused", refused.ActualSearchFinishedNotificatation.error);
        }

        [Fact]
        public void CancelStopsTheSearchOnTheServer()
        {
            // A stream server of the test's own that sends one packet and then holds the search open.
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            // This listener stands in the stream server's place for the wrapper built below.
            proxy.Start();
            var wrapper = new FSSClientWrapper("localhost:" + _standIns.FssPort, "localhost:" + ((IPEndPoint)proxy.LocalEndpoint).Port);
            foreach (var byTransaction in new[] { true, false })
            {
                var handler = new SearchHandlerIVA(CancellationToken.None);
                var finished = false;
                handler.SearchHandlerFinishedNotification += n => finished = true;
                Assert.True(Search(wrapper, handler, _standIns.Session));
                using (var client = proxy.AcceptTcpClient())
                {
                    client.ReceiveTimeout = 10000;
                    var stream = new StreamReader(client.GetStream());
                    // The first line received is a FETCH request.
                    Assert.StartsWith("FETCH ", stream.ReadLine());
                    // One PKT line: the keyword, an ISO time, the base64 packet and a newline.
                    var packet = Encoding.ASCII.GetBytes("PKT 2026-12-01T10:00:01Z " + Convert.ToBase64String(Vcd.Packet()) + "\n");
                    client.GetStream().Write(packet, 0, packet.Length);
                    // The test waits for the transaction id so the cancel has a search to name.
                    Assert.True(TestData.Eventually(() => handler.transactionID != 0));

                    wrapper.CancelSearch(byTransaction ? handler.transactionID : 0);
                    // Null means the other side closed the connection after the cancel.
                    Assert.Null(stream.ReadLine());
                }
                // Cancelling does not raise the finished event.
                Assert.False(finished);
            }
            proxy.Stop();
        }

        [Fact]
        public void AFinishedSearchClosesItsConnection()
        {
            // A forensic search server of the test's own that starts the search and then finishes it.
            var fss = new TcpListener(IPAddress.Loopback, 0);
            fss.Start();
            var wrapper = new FSSClientWrapper("localhost:" + ((IPEndPoint)fss.LocalEndpoint).Port, "localhost:" + _standIns.ProxyPort);
            var handler = new SearchHandlerIVA(CancellationToken.None);
            Assert.True(Search(wrapper, handler, _standIns.Session));
            using (var client = fss.AcceptTcpClient())
            {
                client.ReceiveTimeout = 10000;
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { NewLine = "\n", AutoFlush = true };
                // The first JSON-RPC line is the startIVASearch call.
                Assert.Contains("startIVASearch", reader.ReadLine());
                // The reply to request id 1 hands out transaction 7, which the handler then
                // adopts.
                writer.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":1,\"result\":{\"transactionID\":7}}");
                Assert.True(TestData.Eventually(() => handler.transactionID == 7));
                // A searchFinished notification for transaction 7, sent without a request id.
                writer.WriteLine("{\"jsonrpc\":\"2.0\",\"method\":\"searchFinished\",\"params\":{\"transactionID\":7}}");
                // After the finish, the client closes its connection.
                Assert.Null(reader.ReadLine());
            }
            fss.Stop();
        }

        [Fact]
        public void AClientThatGoesAwayEndsOnlyItsOwnRequest()
        {
            var longRecording = new Item { Name = "Long recording", FQID = new FQID { Kind = Kind.Metadata, ObjectId = Guid.NewGuid() } };
            var packet = Convert.ToBase64String(Vcd.Packet(Vcd.Object(1, 0, 0, 10, 10, 4, "Person")));
            // 20000 packets one millisecond apart, so serving this recording takes far longer than
            // one read.
            File.WriteAllText(Path.Combine(TestData.Folder, "metadata-" + longRecording.FQID.ObjectId + ".xml"), "<Recording>" + string.Concat(Enumerable.Range(0, 20000).Select(i =>
                $"<Packet Time='{From.AddMilliseconds(i):o}'><m><OriginalData>{packet}</OriginalData></m></Packet>")) + "</Recording>");
            // Long and short requests alternate, each on a new connection.
            foreach (var item in new[] { longRecording, _standIns.Device, longRecording, _standIns.Device })
                using (var client = new TcpClient("localhost", _standIns.ProxyPort))
                {
                    // The URL is escaped whole and carries the base64 Item and the fixture's
                    // session as salt.
                    var url = Uri.EscapeDataString("msdb://localhost&item=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(item.Serialize())) + "&salt=" + _standIns.Session);
                    var request = Encoding.ASCII.GetBytes("FETCH " + url + " " + From.ToString("o") + " " + From.AddMinutes(1).ToString("o") + "\n");
                    client.GetStream().Write(request, 0, request.Length);
                    if (item == longRecording)
                    {
                        // One chunk is read, then the connection is dropped while the server is
                        // still sending.
                        client.GetStream().Read(new byte[1000], 0, 1000);
                        continue;
                    }
                    var lines = new StreamReader(client.GetStream()).ReadToEnd().Split('\n');
                    // The short recording still arrives complete: four PKT lines, then END, and an
                    // empty entry after the last newline.
                    Assert.Equal(new[] { "PKT", "PKT", "PKT", "PKT", "END", "" }, lines.Select(l => l.Split(' ')[0]));
                }
        }

        [Fact]
        public void NoServerRaisesAnError()
        {
            // Nothing listens on this fresh port, so the search server cannot be reached.
            var wrapper = new FSSClientWrapper("localhost:" + StandInsFixture.FreePort(), "localhost:" + _standIns.ProxyPort);
            string error = null;
            wrapper.RaiseError += (message, caption) => error = message;
            var handler = new SearchHandlerIVA(CancellationToken.None);
            Assert.False(Search(wrapper, handler, _standIns.Session));
            Assert.Contains("not established", error);
            // No transaction was ever assigned.
            Assert.Equal(0ul, handler.transactionID);
        }
    }
}
