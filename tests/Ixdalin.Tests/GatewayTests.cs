/*
 * Drives the native gateway module Module1 in process. A shared class fixture logs in once and
 * replaces standard input with a queue, so tests can feed the module "startupId:session" lines.
 * The static Gateway helpers turn managed strings into native std::string pointers and encode
 * login arguments the way the module expects. The tests check login, which session salt
 * ValidateSearchRequest accepts, and how a recorded metadata file is served through the
 * playback-source calls.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using VideoOS.Platform;
using VideoOS.Platform.License;
using Xunit;

namespace Ixdalin.Tests
{
    /// <summary>Standard input of the stream server: lines the test writes, then the end.</summary>
    public sealed class GatewayFixture : IDisposable
    {
        /// <summary>
        /// Lines written by tests wait here until the module's reader takes them through Feed.
        /// </summary>
        readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        /// <summary>
        /// The startup id is used both in the login and as the prefix of every session line.
        /// </summary>
        public readonly Guid Startup = Guid.NewGuid();
        public readonly bool LoggedIn;

        class Feed : TextReader
        {
            readonly BlockingCollection<string> _lines;
            public Feed(BlockingCollection<string> lines) { _lines = lines; }
            /// <summary>
            /// ReadLine blocks until a line arrives. After CompleteAdding with the queue empty,
            /// TryTake fails and the reader sees null, the end of input.
            /// </summary>
            public override string ReadLine() => _lines.TryTake(out var line, Timeout.Infinite) ? line : null;
        }

        public GatewayFixture()
        {
            Assert.NotNull(TestData.Folder);
            // Console.In is swapped before Init, so the module's input reader reads from the
            // queue.
            Console.SetIn(new Feed(_lines));
            // The login outcome is stored so a test can assert on it; one login serves every test
            // in the class.
            LoggedIn = Gateway.Init(TestData.Server, "operator", "secret", Startup);
        }

        public void Write(string line) => _lines.Add(line);

        /// <summary>Stops the reader as its host would, with no further line on the input, then ends the input.</summary>
        public void Dispose()
        {
            try
            {
                // Stop runs on its own task with a 5-second bound, so a reader that never returns
                // fails the test rather than hanging it.
                Assert.True(System.Threading.Tasks.Task.Run(() => msgw.MsDBWrapper.reader.Stop()).Wait(5000));
            }
            finally
            {
                // This sits in finally, so the input ends even when Stop times out, and any
                // blocked ReadLine then returns null.
                _lines.CompleteAdding();
            }
        }
    }

    static unsafe class Gateway
    {
        /// <summary>
        /// Bytes are pinned only while assign copies them. The explicit UTF-8 byte length means no
        /// terminator is needed.
        /// </summary>
        public static std.basic_string* Native(string value)
        {
            var s = std.basic_string.Create();
            var bytes = Encoding.UTF8.GetBytes(value);
            fixed (byte* p = bytes)
                s->assign((sbyte*)p, bytes.Length);
            return s;
        }

        /// <summary>Module1.Init with the arguments encoded as the Smart Client plug-in encodes them.</summary>
        public static bool Init(string server, string user, string password, Guid startup)
        {
            // The password cipher is keyed by the startup id's bytes plus a fixed GUID, and the
            // same startup id goes to Init as its last argument.
            var crypto = new CryptoHelper(CryptoHelper.CreateSymmetricAlgorithmConfigurationXml(EncryptionAlgorithm.Triplesec, startup.ToByteArray(),
                new Guid("7E29BB10-0947-4856-9448-C79A3A4680EC").ToByteArray(), CompressionType.Default));
            // User and server are base64 of UTF-8, and the password is base64 of the encrypted
            // bytes. The first argument is null.
            return Module1.Init(null, Native(Convert.ToBase64String(Encoding.UTF8.GetBytes(user))), Native(Convert.ToBase64String(crypto.EncryptStringData(password))),
                false, Native(Convert.ToBase64String(Encoding.UTF8.GetBytes(server))), Native(startup.ToString()));
        }

        /// <summary>
        /// Only the salt is passed; every other argument is null.
        /// </summary>
        public static bool Validate(string salt) => Module1.ValidateSearchRequest(null, null, null, Native(salt), null);

        /// <summary>
        /// Every time is on the same day and hour as the recordings the tests write, differing only
        /// in the second.
        /// </summary>
        public static _SYSTEMTIME Time(int second) => new _SYSTEMTIME { wYear = 2026, wMonth = 12, wDay = 1, wHour = 10, wSecond = (ushort)second };
    }

    public unsafe class GatewayTests : IClassFixture<GatewayFixture>
    {
        readonly GatewayFixture _fixture;

        public GatewayTests(GatewayFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void StreamServerLogsIn()
        {
            Assert.True(_fixture.LoggedIn);
            // A fresh startup id and an unreachable server make Init fail.
            Assert.False(Gateway.Init("http://elsewhere.invalid/", "operator", "secret", Guid.NewGuid()));
        }

        [Fact]
        public void SearchRequestsNeedTheLastSessionOfTheStartupId()
        {
            // No session line has been written yet, so no salt is accepted.
            Assert.False(Gateway.Validate("first"));
            _fixture.Write(_fixture.Startup + ":first");
            // The reader takes lines asynchronously, so the check polls until the new session is
            // in place.
            Assert.True(TestData.Eventually(() => Gateway.Validate("first")));
            // This line carries a different startup id and must be ignored.
            _fixture.Write(Guid.NewGuid() + ":other");
            _fixture.Write(_fixture.Startup + ":second");
            Assert.True(TestData.Eventually(() => Gateway.Validate("second")));
            Assert.False(Gateway.Validate("other"));
            // The newer session for this startup id replaces "first", and "other" never counted.
            Assert.False(Gateway.Validate("first"));
        }

        [Fact]
        public void RecordedMetadataIsServedInTimeOrder()
        {
            // A random object id gives this recording a file name of its own.
            var device = new Item { Name = "Lobby metadata", FQID = new FQID { Kind = Kind.Metadata, ObjectId = Guid.NewGuid() } };
            // Packets are out of time order, and the one at second 1 uses the IxdalinOrigData tag
            // instead of OriginalData.
            File.WriteAllText(Path.Combine(TestData.Folder, "metadata-" + device.FQID.ObjectId + ".xml"), "<Recording>" +
                "<Packet Time='2026-12-01T10:00:02Z'><m><OriginalData>AwM=</OriginalData></m></Packet>" +
                "<Packet Time='2026-12-01T10:00:00Z'><m><OriginalData>AQE=</OriginalData></m></Packet>" +
                "<Packet Time='2026-12-01T10:00:01Z'><m><IxdalinOrigData>AgI=</IxdalinOrigData></m></Packet>" +
                "<Packet Time='2026-12-01T10:00:05Z'><m><OriginalData>BQU=</OriginalData></m></Packet></Recording>");

            // The playback window runs from second 1 to second 2.
            var start = Gateway.Time(1);
            var stop = Gateway.Time(2);
            void* handle = Module1.MetadataPlaybackSourceCreate(Gateway.Native(Convert.ToBase64String(Encoding.UTF8.GetBytes(device.Serialize()))), &start, &stop);
            var vcd = std.basic_string.Create();
            var name = std.basic_string.Create();
            _SYSTEMTIME time;
            bool last;
            var served = new StringBuilder();
            // There are at most four calls, fewer if the source reports the last packet first.
            for (int i = 0; i < 4; i++)
            {
                // When last is set, no packet was returned and the loop stops.
                Module1.MetadataPlaybackSourceGetNext(handle, &time, vcd, &last, name);
                if (last)
                    break;
                // Each served packet records its second, its byte count and its first byte.
                served.Append(time.wSecond + ":" + vcd->size() + ":" + vcd->c_str()[0] + " ");
            }
            // Only seconds 1 and 2 are served, in time order: seconds 0 and 5 fall outside the
            // window, and the stop second is included.
            Assert.Equal("1:2:2 2:2:3 ", served.ToString());
            // The source reports the Name of the Item it was created from.
            Assert.Equal("Lobby metadata", new string(name->c_str()));
        }
    }
}
