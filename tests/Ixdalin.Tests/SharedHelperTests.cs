/*
 * Tests the shared helpers. MetadataExtractor pulls base64 VCA data out of metadata XML and the
 * rule block out of a VCA config. The login class stores a connection and logs in with it. Encode,
 * Decode and Hashing round-trip a string under a salt, and Loging.SendLog writes a log file named
 * by date. The login tests need the server from TestData and expect failure against an unreachable
 * address.
 */
using System;
using System.IO;
using System.Text;
using TorviRix;
using Xunit;

namespace Ixdalin.Tests
{
    public class SharedHelperTests
    {
        [Fact]
        public void VcDataComesFromEitherTag()
        {
            var data = new byte[] { 1, 2, 3 };
            Assert.Equal(data, MetadataExtractor.GetVCData("<m><OriginalData>" + Convert.ToBase64String(data) + "</OriginalData></m>"));
            Assert.Equal(data, MetadataExtractor.GetVCData("<m><IxdalinOrigData>" + Convert.ToBase64String(data) + "</IxdalinOrigData></m>"));
            // Neither tag present gives null.
            Assert.Null(MetadataExtractor.GetVCData("<m><Other>AQID</Other></m>"));
            // Text that is not base64 gives null instead of throwing.
            Assert.Null(MetadataExtractor.GetVCData("<OriginalData>not base64!</OriginalData>"));
        }

        [Fact]
        public void RuleConfigFollowsTheFirstBlock()
        {
            // header (6 bytes), u16 BE size of block 1 = 3, block 1, 2 bytes, u16 BE length = 4, 1 byte, 3 bytes of rules
            var config = new byte[] { 0, 0, 0, 0, 0, 0, 0, 3, 9, 9, 9, 7, 7, 0, 4, 5, 0xA, 0xB, 0xC };
            // Bytes 6 and 7 give 3, so the block covers bytes 8 to 10, and bytes 11 and 12 are
            // skipped. Bytes 13 and 14 give 4; one byte is dropped, and the remaining 3 are
            // returned.
            Assert.Equal(new byte[] { 0xA, 0xB, 0xC }, MetadataExtractor.GetRuleConfig(config));
            // A declared first block of 30 bytes runs past the 9-byte array, so the result is
            // null.
            Assert.Null(MetadataExtractor.GetRuleConfig(new byte[] { 0, 0, 0, 0, 0, 0, 0, 30, 1 }));
        }

        [Fact]
        public void StoredConnectionLogsIn()
        {
            Assert.NotNull(TestData.Folder);
            // A unique name means no connection stored by an earlier run is found.
            var login = new MilestoneLogin("Tests" + Guid.NewGuid().ToString("N"));
            Assert.False(login.Login());

            // Login uses the stored connection, and Server reports its address.
            login.StoreConnection("operator", "secret", "Basic", TestData.Server);
            Assert.True(login.Login());
            Assert.Equal(TestData.Server, login.Server());

            // Storing again overwrites the connection, and the unreachable address makes Login
            // fail.
            login.StoreConnection("operator", "secret", "Windows", "http://elsewhere.invalid/");
            Assert.False(login.Login());
        }

        [Fact]
        public void EasyLoginNeedsTheServer()
        {
            Assert.NotNull(TestData.Folder);
            var login = new MilestoneLogin("Tests");
            Assert.False(login.EasyLogin("http://elsewhere.invalid/", "operator", "secret", true));
            Assert.True(login.EasyLogin(TestData.Server, "operator", "secret", false));
        }

        [Fact]
        public void EncodeDecodeRoundTrip()
        {
            // The salt is derived from a session string and the current time.
            var salt = MilestoneLogin.Hashing("session", DateTime.Now);
            var encoded = MilestoneLogin.Encode("operator", salt, "u");
            // Decoding with the same salt and the same third argument returns the original text.
            Assert.Equal("operator", MilestoneLogin.Decode(encoded, salt, "u"));
            Assert.Null(MilestoneLogin.Encode("operator", new byte[3], "u"));
        }

        [Fact]
        public void SendLogWritesOnlyWhenTheFolderExists()
        {
            var previous = Environment.CurrentDirectory;
            // The working folder moves to a log folder under the test data for the duration of the
            // test.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(TestData.Folder, "log")).FullName;
            try
            {
                string logFile = null;
                // This call is made with false and before the debug folder exists; it writes
                // nothing and leaves logFile null.
                Loging.SendLog(false, "not written", ref logFile, "Main");
                Assert.Null(logFile);

                Directory.CreateDirectory("c:\\DebugIxdalinMIP");
                Loging.SendLog(true, "written", ref logFile, "Main");
                // logFile is set to today's date with a .log extension.
                Assert.Equal(string.Format("{0:yyyy-MM-dd}.log", DateTime.Today), logFile);
                // ReadWrite sharing lets the file be read while the logger may still hold it open.
                using (var reader = new StreamReader(new FileStream("c:\\DebugIxdalinMIP\\" + logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    Assert.Contains("; Main; written", reader.ReadToEnd());
            }
            finally
            {
                // Clearing Trace listeners detaches any listener added during the test before the
                // working folder is restored.
                System.Diagnostics.Trace.Listeners.Clear();
                Environment.CurrentDirectory = previous;
            }
        }
    }
}
