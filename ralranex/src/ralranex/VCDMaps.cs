/*
 * Declares the dome and tracker states that decodePacket casts raw record fields into, and the
 * sorted dictionaries that hold counters, rules and primitives by byte id. It also builds the
 * table of alarm types by code. TraitsComparer turns a less-than delegate into an IComparer, and
 * every dictionary here, the table included, gets its key order through it.
 */
using System.Collections.Generic;
using cliext.impl;
using Microsoft.VisualC.StlClr;

namespace ralranex
{
    public enum EVCD_DomeStatus
    {
        e_dome_not_available,
        e_dome_stopped,
        e_dome_moving
    }

    public enum EVCD_TrackerState
    {
        e_autotracking_undetermined_mode,
        e_autotracking_off,
        e_autotracking_on,
        e_autotracking_tracking
    }

    /// <summary>Orders keys by a key ordering delegate of the map traits.</summary>
    internal class TraitsComparer<TKey> : IComparer<TKey>
    {
        readonly BinaryDelegate<TKey, TKey, bool> _Comp;

        public TraitsComparer(BinaryDelegate<TKey, TKey, bool> comp)
        {
            _Comp = comp;
        }

        /// <summary>
        /// Two keys are equal when neither precedes the other. With a less-than delegate,
        /// Compare(3, 5) is -1, Compare(5, 3) is 1 and Compare(4, 4) is 0.
        /// </summary>
        public int Compare(TKey x, TKey y) => _Comp(x, y) ? -1 : _Comp(y, x) ? 1 : 0;
    }

    /// <summary>Counters by id, ordered by MapTraits.</summary>
    internal class CounterMap : SortedDictionary<byte, VCDCounter>
    {
        public CounterMap() : base(new TraitsComparer<byte>(new MapTraits().key_comp()))
        {
        }
    }

    /// <summary>Rules by rule number.</summary>
    internal class RuleMap : SortedDictionary<byte, VCDRuleSetup>
    {
        public RuleMap() : base(new TraitsComparer<byte>(Module1.ByteLess))
        {
        }
    }

    /// <summary>Rule primitives by primitive id.</summary>
    internal class PrimitiveMap : SortedDictionary<byte, VCDPrimitives>
    {
        public PrimitiveMap() : base(new TraitsComparer<byte>(Module1.ByteLess))
        {
        }
    }

    /// <summary>
    /// The VCA alarm (rule) types that the decoder names: type code → name and id.
    /// </summary>
    internal static class CVCDAlarmTypeHelper
    {
        static readonly string[] Names =
        {
            "Object in field", "Crossing line", "Loitering", "Condition change", "Following route", "Tampering",
            "Removed object", "Idle object", "Entering field", "Leaving field", "Similarity search", "Crowd detection", "Counter"
        };

        public static IDictionary<uint, CVCDDecoder.CVCDAlarmTypes> getAlarmTypes()
        {
            var types = new SortedDictionary<uint, CVCDDecoder.CVCDAlarmTypes>(new TraitsComparer<uint>(new MapComparer().key_comp()));
            // Codes run from 0 to 12 in the order of Names, so code 1 is Crossing line. Each id
            // Guid differs from the others only in its first field, which holds the code.
            for (uint code = 0; code < Names.Length; code++)
                types.Add(code, new CVCDDecoder.CVCDAlarmTypes(Names[code], new System.Guid((int)code, 0x7c1d, 0x4a52, 0x9e, 0x31, 0x5b, 0x0c, 0x2f, 0x6d, 0x81, 0x44)));
            return types;
        }
    }
}
