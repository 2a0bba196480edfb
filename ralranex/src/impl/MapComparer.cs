using Microsoft.VisualC.StlClr;
using ralranex;

namespace cliext.impl
{
	internal class MapComparer
	{	// class for defining orderings
		internal BinaryDelegate<uint, uint, bool> comp;

		internal bool _Multi;	// whether multiple equivalent keys are permitted

		public MapComparer(BinaryDelegate<uint, uint, bool> _Pred)
		{	// construct with predicate
			comp = _Pred;
			// Unique keys by default: equivalent keys are not allowed unless _Multi is set later.
			_Multi = false;
		}

		public MapComparer()
		{	// construct with default ordering
			// The default ordering comes from Module1.UIntLess, so callers without a predicate all
			// share that one comparison.
			comp = new BinaryDelegate<uint, uint, bool>(Module1.UIntLess);
			_Multi = false;
		}

		public BinaryDelegate<uint, uint, bool> key_comp()
		{	// return key ordering
			return (comp);
		}

		public BinaryDelegate<GenericPair<uint, CVCDDecoder.CVCDAlarmTypes>, GenericPair<uint, CVCDDecoder.CVCDAlarmTypes>, bool> value_comp()
		{	// return value ordering
			// Each call wraps _Value_compare in a new delegate, so it follows whatever comp holds
			// at that time.
			return (new BinaryDelegate<GenericPair<uint, CVCDDecoder.CVCDAlarmTypes>, GenericPair<uint, CVCDDecoder.CVCDAlarmTypes>, bool>(_Value_compare));
		}

		public static uint get_key(ref GenericPair<uint, CVCDDecoder.CVCDAlarmTypes> _Val)
		{	// get key from mapped value
			return (_Val.first);
		}

		public static void unmake_value(ref GenericPair<uint, CVCDDecoder.CVCDAlarmTypes> _Val)
		{	// destroy mapped value
			// Key and value are released separately, each by its own unmaker, so both halves of
			// the pair are handled.
			UintUnmaker.unmake_value(ref _Val.first);
			AlarmTypesUnmaker.unmake_value(ref _Val.second);
		}

		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		internal bool _Value_compare(GenericPair<uint, CVCDDecoder.CVCDAlarmTypes> _Left, GenericPair<uint, CVCDDecoder.CVCDAlarmTypes> _Right)
		{	// test if _Left precedes _Right by comparing just keys
			// Only the keys are compared, so two entries with equal keys but different alarm types
			// count as equivalent in value ordering.
			return (comp.Invoke(_Left.first, _Right.first));
		}
	}
}
