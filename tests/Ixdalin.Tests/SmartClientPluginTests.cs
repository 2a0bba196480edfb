/*
 * Tests the search filter plug-in types. FilterValue_IVA keeps a SearchToupleContainer for each
 * camera and serializes them. FSA_SearchFilter_IVA.GetMetadataConfig reads a recording from the
 * test data folder, StatusContainer tracks progress per camera, and the filter values follow rules
 * on reset and rule scope. Queued builds a container whose IVA handler is or is not in the search
 * queue, which decides whether the camera counts as selected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RenviLor.SearchAgent;
using SolleFen.Core;
using VideoOS.Platform;
using Xunit;

namespace Ixdalin.Tests
{
    public class SmartClientPluginTests
    {
        static SearchToupleContainer Queued(bool inQueue)
        {
            var container = new SearchToupleContainer(new SearchHandlerConfig(CancellationToken.None), new SearchHandlerIVA(CancellationToken.None), true, "");
            container.IvaSearch.InSearchQueue = inQueue;
            return container;
        }

        [Fact]
        public void SavedSearchFilterIsRestored()
        {
            var camera = TestData.Camera;
            var meta = TestData.FromData(TestData.MetadataId);
            // The status holds characters with meaning in XML, to show they survive serialization.
            var saved = new FilterValue_IVA { Status = "Error: <camera> & more", UseSingleConfig = true, SingleConfig = new byte[] { 7, 8 } };
            var container = Queued(true);
            container.IsActive = true;
            container.IsEnabled = false;
            container.MetaItem = meta.Serialize();
            container.IvaSearch.SearchConfig = new byte[] { 1, 2, 3 };
            saved.AvailableCameras[camera] = container;

            var restored = new FilterValue_IVA();
            Assert.True(restored.Deserialize(saved.Serialize()));
            Assert.Equal(("Error: <camera> & more", (bool?)true), (restored.Status, restored.UseSingleConfig));
            Assert.Equal(new byte[] { 7, 8 }, restored.SingleConfig);
            var pair = restored.AvailableCameras.Single();
            Assert.Equal((camera.FQID.ObjectId, camera.Name), (pair.Key.FQID.ObjectId, pair.Key.Name));
            Assert.Equal(meta.FQID.ObjectId, Item.Deserialize(pair.Value.MetaItem).FQID.ObjectId);
            // Active, enabled and in-queue flags all round-trip separately.
            Assert.Equal((true, false, true), (pair.Value.IsActive, pair.Value.IsEnabled, pair.Value.IvaSearch.InSearchQueue));
            Assert.Equal(new byte[] { 1, 2, 3 }, pair.Value.IvaSearch.SearchConfig);

            // A changed format tag makes Deserialize refuse the text.
            Assert.False(new FilterValue_IVA().Deserialize(saved.Serialize().Replace("IXDALIN-IVA-FILTER1", "OTHER-FILTER")));
        }

        [Fact]
        public void SelectedCamerasAreCounted()
        {
            var value = new FilterValue_IVA();
            var changed = 0;
            value.Changed += (s, e) => changed++;
            value.AvailableCameras[new Item()] = Queued(true);
            value.AvailableCameras[new Item()] = Queued(false);
            value.Value = true;
            // Only containers in the search queue count: one of two.
            Assert.Equal("1 camera selected", value.DisplayValue);
            value.AvailableCameras[new Item()] = Queued(true);
            value.AvailableCameras[new Item()] = Queued(true);
            value.Value = true;
            // Two more queued cameras make three. Each Value set raised Changed once, for two in
            // total.
            Assert.Equal("3 cameras selected", value.DisplayValue);
            Assert.Equal(2, changed);

            value.IsDisabled = true;
            value.Value = false;
            // While disabled, setting false is ignored and the display shows the limit message.
            Assert.True(value.Value);
            Assert.Equal("Only 1 Agent supported.", value.DisplayValue);
        }

        [Fact]
        public void MetadataSpanAndCameraConfig()
        {
            var config = Vcd.VcaConfig(Vcd.Rule(0, 1, "Door line", 1));
            // Packets one minute apart from minute 0: an object, an empty packet, the config, and
            // then another config.
            var packets = new[] { Vcd.Packet(Vcd.Object(1, 0, 0, 9, 9, 4, "Person")), Vcd.Packet(), Vcd.Packet(Vcd.Config(config)), Vcd.Packet(Vcd.Config(new byte[] { 9 })) };
            File.WriteAllText(Path.Combine(TestData.Folder, "metadata-" + TestData.MetadataId + ".xml"), "<Recording>" + string.Concat(packets.Select((p, i) =>
                $"<Packet Time='2026-12-01T10:0{i}:00Z'><m><OriginalData>{Convert.ToBase64String(p)}</OriginalData></m></Packet>")) + "</Recording>");
            var camera = TestData.Camera;
            var t0 = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);

            // With the last argument false, no config is returned even though configs fall in the
            // window. The span is clipped to the first and last packet.
            Assert.Null(FSA_SearchFilter_IVA.GetMetadataConfig(camera, t0.AddHours(-1), t0.AddHours(1), out var first, out var last, false));
            Assert.Equal((t0, t0.AddMinutes(3)), (first, last));
            // Over 30 seconds to 2 minutes, the config at minute 2 is found.
            Assert.Equal(config, FSA_SearchFilter_IVA.GetMetadataConfig(camera, t0.AddSeconds(30), t0.AddMinutes(2), out first, out last));
            // first is the requested start, and last is 20 seconds before the requested end.
            Assert.Equal((t0.AddSeconds(30), t0.AddMinutes(2).AddSeconds(-20)), (first, last));

            FSA_SearchFilter_IVA.GetMetadataConfig(camera, t0.AddMinutes(5), t0.AddMinutes(9), out first, out last, false);
            // A window after the recording's end gives first and last both equal to the start.
            Assert.Equal((t0.AddMinutes(5), t0.AddMinutes(5)), (first, last));

            // A camera without metadata gives no config, and the span is the requested window.
            Assert.Null(FSA_SearchFilter_IVA.GetMetadataConfig(TestData.PlainCamera, t0, t0.AddHours(1), out first, out last));
            Assert.Equal((t0, t0.AddHours(1)), (first, last));
        }

        [Fact]
        public void SearchProgressPerCamera()
        {
            var status = new StatusContainer();
            var changes = new List<string>();
            status.SetCameraStatus(7, 0.42, DateTime.Now, "Entrance");
            // Entries are keyed by camera name.
            var entrance = status.ProgressLookup["Entrance"];
            entrance.PropertyChanged += (s, e) => changes.Add(e.PropertyName);
            // The same name updates the existing entry: progress 1.0 shows as 100, and the
            // transaction id becomes 8.
            status.SetCameraStatus(8, 1.0, DateTime.Now, "Entrance");
            // An empty name adds no entry.
            status.SetCameraStatus(9, 0.5, DateTime.Now, "");
            Assert.Equal((100.0, 8ul), (entrance.Progress, entrance.TransactionId));
            // One update raises these property changes, in this order.
            Assert.Equal(new[] { "Progress", "IsFinished", "StringTimeStamp", "Name" }, changes);
            Assert.Single(status.ProgressLookup);

            // StatusChanged is awaited with a timeout rather than assumed to have fired
            // synchronously.
            var raised = new SemaphoreSlim(0);
            status.StatusChanged += () => raised.Release();
            status.SetStatus("Searching", "tooltip", StatusContainer.GENERAL_STATUS.INFO);
            Assert.True(raised.Wait(5000));
            Assert.Equal(("Searching", StatusContainer.GENERAL_STATUS.INFO), (status.StatusMessage, status.StatusState));
            status.ClearCameraStatus();
            // Clearing camera status also raises StatusChanged.
            Assert.True(raised.Wait(5000));
            Assert.Empty(status.ProgressLookup);
        }

        [Fact]
        public void FilterValuesAndResets()
        {
            // Each filter's ResetValue throws ArgumentException for another filter's value type.
            Assert.Throws<ArgumentException>(() => new FSA_SearchFilter_IVA().ResetValue(new FilterValue_Rule()));
            Assert.Throws<ArgumentException>(() => new FSA_SearchFilter_Rule().ResetValue(new FilterValue_IVA()));
            Assert.False(((FilterValue_IVA)new FSA_SearchFilter_IVA().CreateValue()).Value);
            var statusFilter = new FSA_SearchFilter_Status();
            var status = (FilterValue_Status)statusFilter.CreateValue();
            statusFilter.ResetValue(status);
            // Resetting the status value sets the single-filter message.
            Assert.Equal("Please use only 1 Filter.", status.Value);

            var rules = new FilterValue_Rule();
            rules.AddRuleForFilter("Door line");
            rules.AddRuleForFilter("Door line");
            rules.AddRuleForFilter("Lobby");
            // Duplicates are dropped, and first-seen order is kept.
            Assert.Equal(new[] { "Door line", "Lobby" }, rules.AvailableRules);

            var scopes = new List<bool>();
            rules.RuleScopeChanged += scopes.Add;
            // ExcludeRule is already true, so setting true raises no event and requests no
            // selection.
            rules.SetRuleScope(true);
            Assert.Empty(scopes);
            Assert.False(rules.SelectionRequested);
            Assert.True(rules.ExcludeRule);
            rules.SetRuleScope(false);
            rules.SetRuleScope(true);
            rules.SetRuleScope(true);
            // Only real changes raise the event: the repeated true adds nothing.
            Assert.Equal(new[] { false, true }, scopes);
            Assert.True(rules.ExcludeRule);

            // A reset clears both the available rules and the selected ones.
            new FSA_SearchFilter_Rule().ResetValue(rules);
            Assert.Empty(rules.AvailableRules);
            Assert.Empty(rules.Value);
        }
    }
}
