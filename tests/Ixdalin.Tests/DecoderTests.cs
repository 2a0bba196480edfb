/*
 * Exercises CVCDDecoder on packets built with the Vcd helpers. Each test hands a packet to
 * decodePacket, or a rule block to decodeRuleConfig, and then reads the results back through the
 * getters of the same decoder instance. A decode replaces the objects left by the one before it,
 * but a refused input leaves the last good state in place. The object map from getObjects is also
 * tested as a dictionary: missing keys, duplicate adds, pair removal and CopyTo.
 */
using System.Collections.Generic;
using System.Linq;
using ralranex;
using TorviRix;
using Xunit;

namespace Ixdalin.Tests
{
    public class DecoderTests
    {
        /// <summary>
        /// One packet holding object 7 and then object 3, a hand-built block of bytes, one event
        /// and one counter. Because 7 comes first, the key-order checks below show that the map
        /// sorts by id.
        /// </summary>
        static readonly byte[] TwoObjects = Vcd.Packet(
            Vcd.Object(7, 1000, 2000, 3000, 4000, 0b0101, "Person"),
            Vcd.Object(3, 0, 0, 10000, 10000, 0b1000, "Car"),
            new byte[] { 0, 0, 1, 7, 0xFF, 0, 0, 9, 0, 0 },
            Vcd.Event(2, 7, 1, "Door line"),
            Vcd.Counter(4, 12, "Visitors"));

        [Fact]
        public void DecodesAMetadataPacket()
        {
            using (var decoder = new CVCDDecoder())
            {
                Assert.True(decoder.decodePacket(TwoObjects, true));
                // Keys come back in ascending order, 3 then 7, although the packet lists 7 first.
                Assert.Equal(new uint[] { 3, 7 }, decoder.getObjects().Keys.ToArray());
                var person = decoder.getObject(7);
                Assert.Equal("Person", person.m_class);
                // The box values 1000 and 4000 come back as 0.1 and 0.4, which is a division by
                // 10000. Object 3 spans 0 to 10000, the full range.
                Assert.Equal(0.1, person.m_bbLeft, 6);
                Assert.Equal(0.4, person.m_bbBottom, 6);
                // Flags 0b0101 yield tracked and in view but not alarming. Further down, 0b1000
                // yields alarming.
                Assert.True(person.m_isTracked && person.m_isInView && !person.m_isAlarming);
                Assert.Equal(new KeyValuePair<double, double>(0.5, 0.25), person.getShape().Single());
                Assert.True(decoder.getObject(3).m_isAlarming);
                // An unknown id gives null rather than an exception.
                Assert.Null(decoder.getObject(99));
                Assert.Equal(2, decoder.getObjects().Count);

                var e = decoder.getEvents().Single();
                // The decoder names rule type 1 "Crossing line".
                Assert.Equal((2u, 7u, "Door line", "Crossing line"), (e.m_ruleNumber, e.m_Object, e.m_ruleName, e.m_ruleType));
                var counter = decoder.getCounters()[4];
                Assert.Equal((12u, "Visitors", "Counter"), (counter.m_value, counter.m_name, counter.m_type));
                // No config packet has been decoded yet, so there is no current config.
                Assert.Null(decoder.getCurrentConfig());

                var config = Vcd.VcaConfig(Vcd.Rule(0, 1, "Door line", 1));
                // With the flag false, the config packet decodes but is not kept. The objects from
                // the earlier packet are gone, because this packet carries none.
                Assert.True(decoder.decodePacket(Vcd.Packet(Vcd.Config(config)), false));
                Assert.Null(decoder.getCurrentConfig());
                Assert.Empty(decoder.getObjects());
                // With the flag true, the same config is kept byte for byte.
                Assert.True(decoder.decodePacket(Vcd.Packet(Vcd.Config(config)), true));
                Assert.Equal(config, decoder.getCurrentConfig());
            }
        }

        [Fact]
        public void MalformedPacketsAreRefused()
        {
            using (var decoder = new CVCDDecoder())
            {
                Assert.True(decoder.decodePacket(TwoObjects, true));
                // Five arbitrary bytes are refused, and lastError explains why.
                Assert.False(decoder.decodePacket(new byte[] { 1, 2, 3, 4, 5 }, true));
                Assert.NotEmpty(decoder.lastError());
                // The same good packet is cut short by three bytes, which must also be refused.
                var truncated = TwoObjects.Take(TwoObjects.Length - 3).ToArray();
                Assert.False(decoder.decodePacket(truncated, true));
                Assert.NotEmpty(decoder.lastError());
                // Refused packets leave the two objects of the last good packet untouched.
                Assert.Equal(2, decoder.getObjects().Count);
                // A null packet returns false instead of throwing.
                Assert.False(decoder.decodePacket(null, true));
            }
        }

        [Fact]
        public void CounterUpdatesAreReportedUntilReset()
        {
            using (var decoder = new CVCDDecoder())
            {
                decoder.decodePacket(TwoObjects, true);
                // The counter baseline is reset after the first decode of value 12.
                decoder.resetCounterState();
                decoder.decodePacket(TwoObjects, true);
                // Decoding value 12 again reports no update.
                Assert.False(decoder.counterUpdates());
                // Value 13 differs from the last seen 12, so an update is reported.
                decoder.decodePacket(Vcd.Packet(Vcd.Counter(4, 13, "Visitors")), true);
                Assert.True(decoder.counterUpdates());
            }
        }

        [Fact]
        public void DecodesARuleConfiguration()
        {
            var config = Vcd.VcaConfig(Vcd.Rule(0, 1, "Door line", 5), Vcd.Rule(3, 2, "Lobby", 6, 7));
            using (var decoder = new CVCDDecoder())
            {
                // GetRuleConfig cuts the rule block out of the whole VCA config before
                // decodeRuleConfig sees it.
                Assert.True(decoder.decodeRuleConfig(MetadataExtractor.GetRuleConfig(config)));
                // Rules are keyed by rule number in ascending order.
                Assert.Equal(new byte[] { 0, 3 }, decoder.getRules().Keys.ToArray());
                var lobby = decoder.getRules()[3];
                // Rule type 2 is named "Loitering".
                Assert.Equal((3u, (byte)2, "Loitering", "Lobby"), (lobby.m_ruleNumber, lobby.m_ruleType, lobby.m_ruleTypeName, lobby.m_ruleName));
                // Primitives are named after their ids, in the order the rule lists them.
                Assert.Equal(new[] { "line 6", "line 7" }, lobby.getPrmitive().Select(p => p.m_primitiveName));
                var line = lobby.getPrmitive()[0];
                // A line primitive runs from corner (0,0) to corner (1,1).
                Assert.Equal(new[] { new KeyValuePair<double, double>(0, 0), new KeyValuePair<double, double>(1, 1) }, line.getPoints());
                // The primitive map gathers ids from every rule: 5 from Door line, and 6 and 7
                // from Lobby.
                Assert.Equal(new byte[] { 5, 6, 7 }, decoder.getPrimitives().Keys.ToArray());

                // A block that does not decode returns false, and so does null.
                Assert.False(decoder.decodeRuleConfig(new byte[] { 2, 0, 1, 200 }));
                Assert.False(decoder.decodeRuleConfig(null));
                // The rules from the last successful decode are kept.
                Assert.Equal(2, decoder.getRules().Count);
            }
        }

        [Fact]
        public void ObjectMapRules()
        {
            using (var decoder = new CVCDDecoder())
            {
                decoder.decodePacket(TwoObjects, true);
                var map = decoder.getObjects();
                var car = map[3];

                // TryGetValue on a missing key returns false and sets the value to null.
                Assert.False(map.TryGetValue(5, out var none));
                Assert.Null(none);
                Assert.Equal(2, map.Count);
                // Reading a missing key through the indexer gives null, not KeyNotFoundException.
                Assert.Null(map[5]);
                Assert.Equal(new uint[] { 3, 5, 7 }, map.Keys.ToArray());

                // Adding an existing key neither throws nor replaces the stored object.
                map.Add(3, new VCDObject());
                Assert.Same(car, map[3]);
                map[3] = null;
                // Assigning car back makes the indexer return the same instance.
                map[3] = car;
                Assert.Same(car, map[3]);

                // Pair removal needs the stored value too; a different object under key 3 removes
                // nothing.
                Assert.False(map.Remove(new KeyValuePair<uint, VCDObject>(3, new VCDObject())));
                Assert.True(map.Contains(new KeyValuePair<uint, VCDObject>(3, car)));
                Assert.True(map.Remove(new KeyValuePair<uint, VCDObject>(3, car)));
                Assert.False(map.ContainsKey(3));
                // The indexer read of 5 above left 5 among the keys. So the first Remove finds it
                // and the second does not.
                Assert.True(map.Remove(5));
                Assert.False(map.Remove(5));

                map.Add(1, car);
                var copy = new KeyValuePair<uint, VCDObject>[4];
                // CopyTo writes from index 2, so the first two slots keep the default key 0.
                map.CopyTo(copy, 2);
                Assert.Equal(new uint[] { 0, 0, 1, 7 }, copy.Select(p => p.Key).ToArray());
                Assert.Equal(new uint[] { 1, 7 }, map.Select(p => p.Key).ToArray());
                // Values follow key order: car under key 1, then object 7.
                Assert.Equal(new[] { car, decoder.getObject(7) }, map.Values.ToArray());
            }
        }
    }
}
