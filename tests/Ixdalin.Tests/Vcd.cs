/*
 * Builds binary VCD packets and VCA config blobs for tests, writing every multi-byte number
 * big-endian. Packet puts a fixed four-byte header in front of concatenated records. Each record
 * is a tag byte, a 16-bit payload length and then the payload. Config wraps the output of
 * VcaConfig, which is built from Rule entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ixdalin.Tests
{
    /// <summary>Builds VCD packets and VCA configs in the layouts of stubs/README.md.</summary>
    static class Vcd
    {
        /// <summary>
        /// The high byte comes first and only the low 16 bits are kept, so 300 gives {1, 44}.
        /// </summary>
        public static byte[] U16(int v) => new[] { (byte)(v >> 8), (byte)v };
        public static byte[] U32(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        /// <summary>
        /// The one-byte prefix counts UTF-8 bytes rather than characters, so "é" gets a prefix of
        /// 2.
        /// </summary>
        public static byte[] Text(string s) => new[] { (byte)Encoding.UTF8.GetByteCount(s) }.Concat(Encoding.UTF8.GetBytes(s)).ToArray();
        static byte[] Join(params IEnumerable<byte>[] parts) => parts.SelectMany(p => p).ToArray();

        public static byte[] Packet(params byte[][] records) => Join(new byte[] { (byte)'V', (byte)'C', 1, 0 }, records.SelectMany(r => r));

        /// <summary>
        /// The length counts only the payload, not the tag or the length bytes themselves.
        /// </summary>
        static byte[] Record(byte tag, byte[] payload) => Join(new[] { tag }, U16(payload.Length), payload);

        /// <summary>
        /// The trailing fields are fixed at 150, 1, 5000 and 2500, so tests choose only the id,
        /// box, flags and class.
        /// </summary>
        public static byte[] Object(uint id, int left, int top, int right, int bottom, byte flags, string cls) =>
            Record(1, Join(U32(id), U16(left), U16(top), U16(right), U16(bottom), U16(150), new[] { flags }, Text(cls), new byte[] { 1 }, U16(5000), U16(2500)));

        public static byte[] Event(uint rule, uint obj, byte type, string name) => Record(2, Join(U32(rule), U32(obj), new[] { type }, Text(name)));

        public static byte[] Counter(byte id, uint value, string name) => Record(3, Join(new[] { id }, U32(value), new byte[] { 12 }, Text(name)));

        public static byte[] Config(byte[] vcaConfig) => Record(4, vcaConfig);

        /// <summary>A rule with one primitive of two points per id.</summary>
        public static byte[] Rule(byte number, byte type, string name, params byte[] primitiveIds) =>
            Join(new[] { number, type }, Text(name), new[] { (byte)primitiveIds.Length },
                primitiveIds.SelectMany(id => Join(new byte[] { id, 2 }, Text("line " + id), new byte[] { 2 }, U16(0), U16(0), U16(10000), U16(10000))));

        /// <summary>A VCA config: header, a first block, then the rule configuration as GetRuleConfig finds it.</summary>
        public static byte[] VcaConfig(params byte[][] rules)
        {
            var ruleConfig = Join(new[] { (byte)rules.Length }, rules.SelectMany(r => r));
            // The length field is the rule configuration length plus one, which covers the lone 1
            // byte written just before it; a 21-byte rule configuration gives 22.
            return Join(new byte[] { (byte)'V', (byte)'C', (byte)'A', 1, 0, 0 }, U16(2), new byte[] { 0x11, 0x22 }, new byte[] { 0, 1 }, U16(ruleConfig.Length + 1), new byte[] { 1 }, ruleConfig);
        }
    }
}
