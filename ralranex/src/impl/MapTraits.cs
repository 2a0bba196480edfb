/*
 * Holds the key ordering and a multi-key flag for a tree keyed by byte with VCDCounter values. It
 * also derives, from the key predicate, a comparer over whole pairs. Both constructors leave
 * _Multi false, and the parameterless one falls back to Module1.ByteLess.
 */
namespace cliext.impl
{
    using System.Runtime.InteropServices;
    using Microsoft.VisualC.StlClr;

    internal class MapTraits
    {
        /// <summary>
        /// Key ordering predicate; every pair comparison made by _Value_compare goes through it.
        /// </summary>
        internal BinaryDelegate<byte, byte, bool> comp;
        internal bool _Multi;

        public MapTraits(BinaryDelegate<byte, byte, bool> _Pred)
        {
            this.comp = _Pred;
            this._Multi = false;
        }

        public MapTraits()
        {
            // Without a predicate, Module1.ByteLess is used as the key ordering.
            this.comp = new BinaryDelegate<byte, byte, bool>(Module1.ByteLess);
            this._Multi = false;
        }

        public BinaryDelegate<byte, byte, bool> key_comp() => 
            this.comp;

        public BinaryDelegate<GenericPair<byte, ralranex.VCDCounter>, GenericPair<byte, ralranex.VCDCounter>, bool> value_comp() => 
            new BinaryDelegate<GenericPair<byte, ralranex.VCDCounter>, GenericPair<byte, ralranex.VCDCounter>, bool>(this._Value_compare);

        public static byte get_key(ref GenericPair<byte, ralranex.VCDCounter> _Val) => 
            _Val.first;

        /// <summary>
        /// Hands each half of the pair to its own cleanup routine, the key first and then the
        /// counter.
        /// </summary>
        public static void unmake_value(ref GenericPair<byte, ralranex.VCDCounter> _Val)
        {
            ByteCleanup.unmake_value(ref _Val.first);
            CounterCleanup.unmake_value(ref _Val.second);
        }

        /// <summary>
        /// Orders pairs by key alone, so two pairs with equal keys and different counters compare
        /// the same.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal bool _Value_compare(GenericPair<byte, ralranex.VCDCounter> _Left, GenericPair<byte, ralranex.VCDCounter> _Right) => 
            this.comp.Invoke(_Left.first, _Right.first);
    }
}
