using System.Runtime.InteropServices;
using Microsoft.VisualC.StlClr;
using ralranex;

namespace cliext.impl
{
	// calculate compare delegate for map
	internal class MapComparerTraits
	{	// wrap key comparison as value comparison
		internal BinaryDelegate<uint, uint, bool> comp;
		/// <summary>
		/// False means keys are unique, as in a map rather than a multimap.
		/// </summary>
		internal bool _Multi;

		public MapComparerTraits(BinaryDelegate<uint,
			uint, bool> _Pred)
		{	// construct with binary predicate
			comp = _Pred;
			_Multi = false;
		}

		/// <summary>
		/// Without a predicate the default key comparison from Module1 is used.
		/// </summary>
		public MapComparerTraits()
		{	// construct with default binary predicate
			comp = new BinaryDelegate<uint, uint, bool>(
				Module1.UIntLess);
			_Multi = false;
		}

		public BinaryDelegate<uint, uint, bool> key_comp()
		{	// return key comparator
			return (comp);
		}

		public BinaryDelegate<GenericPair<uint,
			VCDObject>, GenericPair<uint, VCDObject>, bool> value_comp()
		{	// return value comparator
			return (new BinaryDelegate<GenericPair<uint, VCDObject>,
				GenericPair<uint, VCDObject>, bool>(_Value_compare));
		}

		public static uint get_key(ref GenericPair<uint, VCDObject> _Val)
		{	// get key from value
			return (_Val.first);
		}

		/// <summary>
		/// Releases the key and then the value through their traits before the entry is discarded.
		/// </summary>
		public static void unmake_value(ref GenericPair<uint, VCDObject>
			_Val)
		{	// destroy
			KeyTraits.unmake_value(ref _Val.first);
			ValueTraits.unmake_value(ref _Val.second);
		}

		/// <summary>
		/// Only the keys are compared; the attached objects do not affect ordering.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		internal bool _Value_compare(GenericPair<uint, VCDObject> _Left,
			GenericPair<uint, VCDObject> _Right)
		{	// compare the keys of _Left and _Right
			return (comp.Invoke(_Left.first, _Right.first));
		}
	}
}
