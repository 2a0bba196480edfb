/*
 * Covers the saved IVA preset file and the two search handlers, with no server involved.
 * IVAConfigFile is written to a fresh folder and read back from its Location, including which
 * config sizes it takes and which file layouts it rejects. SearchHandlerIVA and
 * SearchHandlerConfig get notifications directly through OnNotification, and the tests check how
 * each keeps results and finish state.
 */
using System;
using System.IO;
using System.Threading;
using FSS;
using SolleFen.Core;
using Xunit;

namespace Ixdalin.Tests
{
    public class SearchRulesTests
    {
        /// <summary>
        /// A notification type that neither handler knows.
        /// </summary>
        class OtherNotification : INotification
        {
        }

        [Fact]
        public void IvaPresetsAreWrittenAndReadBack()
        {
            // A unique folder path that ends in a directory separator.
            var folder = Path.Combine(TestData.Folder, "presets" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            var preset = new IVAConfigFile(folder);
            // A new preset starts with an empty config, not null.
            Assert.Empty(preset.Config);
            preset.Name = "Door";
            preset.Description = "Door line";
            preset.Config = new byte[] { 1, 2, 3 };
            // A config of 18 KiB is not taken; the read-back further down still shows 1, 2, 3.
            preset.Config = new byte[18 * 1024];
            Assert.True(preset.write());

            var read = new IVAConfigFile(preset.Location);
            Assert.True(read.IsValid);
            Assert.Equal(("Door", "Door line"), (read.Name, read.Description));
            Assert.Equal(new byte[] { 1, 2, 3 }, read.Config);
            // A config of 17 KiB is accepted and comes back at full length.
            read.Config = new byte[17 * 1024];
            Assert.True(read.write());
            Assert.Equal(17 * 1024, new IVAConfigFile(read.Location).Config.Length);

            // A v2 header is rejected even though the remaining lines are complete.
            File.WriteAllLines(preset.Location, new[] { "IVA-FILE-FORMAT_v2", "Door", "Door line", "AQID" });
            Assert.False(new IVAConfigFile(preset.Location).IsValid);
            // A v1 file missing one line is invalid, and its Name stays "NotSet".
            File.WriteAllLines(preset.Location, new[] { "IVA-FILE-FORMAT_v1", "Door", "AQID" });
            var invalid = new IVAConfigFile(preset.Location);
            Assert.False(invalid.IsValid);
            Assert.Equal("NotSet", invalid.Name);
        }

        [Fact]
        public void NotificationsAreRoutedByType()
        {
            var handler = new SearchHandlerIVA(CancellationToken.None);
            // An unknown notification type throws a plain Exception.
            Assert.Throws<Exception>(() => handler.OnNotification(new OtherNotification()));

            // A non-IVA result becomes a null entry, so each entry keeps its position.
            handler.OnNotification(new SearchResultNotification { results = { new IVAResult { ruleId = 1 }, new ConfigResult() } });
            Assert.Equal(1, handler.ActualSearchResult[0].ruleId);
            Assert.Null(handler.ActualSearchResult[1]);

            // A finish without an error marks the search finished but stores no finish
            // notification.
            handler.OnNotification(new SearchFinishedNotification());
            Assert.True(handler.SearchFinished);
            Assert.Null(handler.ActualSearchFinishedNotificatation);
            var failed = new SearchFinishedNotification { error = "proxy refused" };
            handler.OnNotification(failed);
            // A finish with an error is stored as the same instance.
            Assert.Same(failed, handler.ActualSearchFinishedNotificatation);
        }

        [Fact]
        public void ConfigSearchKeepsTheLastConfig()
        {
            var handler = new SearchHandlerConfig(CancellationToken.None);
            handler.InitializeResult(new byte[] { 9 });
            // A null config does not replace the one already set.
            handler.InitializeResult(null);
            Assert.Equal(new byte[] { 9 }, handler.ActualSearchResult);
            // Of several config results, the last one wins.
            handler.OnNotification(new SearchResultNotification { results = { new ConfigResult { searchConfig = new byte[] { 1 } }, new ConfigResult { searchConfig = new byte[] { 2 } } } });
            Assert.Equal(new byte[] { 2 }, handler.ActualSearchResult);
            // The IVAResult is skipped, so config 3 stays.
            handler.OnNotification(new SearchResultNotification { results = { new ConfigResult { searchConfig = new byte[] { 3 } }, new IVAResult() } });
            Assert.Equal(new byte[] { 3 }, handler.ActualSearchResult);
        }
    }
}
