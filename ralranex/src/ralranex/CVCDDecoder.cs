/*
 * Plain data records for decoded events, counters, tracked objects, rule primitives and rule
 * setups, plus the decoder's state and its accessors. The decoder constructor nulls its native
 * pointers, sets undetermined dome and tracker states and a 320 by 240 size, and creates empty
 * collections. The collection getters hand out the decoder's own instances, so callers see later
 * changes to them. Disposing the decoder runs cleanup and then cleanupVCD, while disposing a
 * VCDObject clears and drops its two point lists.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using cliext;

namespace ralranex
{
	public class VCDEvent
	{
		public string m_ruleName;
		public string m_ruleType;
		public uint m_ruleNumber;
		public uint m_Object;

		public VCDEvent()
		{
			// Name and type start as a readable sentinel, uint.MaxValue in the rule number marks
			// it as unassigned, and a zero object means none is set.
			string notSetString = "Not set";

			m_ruleName = notSetString;
			m_ruleType = notSetString;
			m_ruleNumber = uint.MaxValue;
			m_Object = 0;
		}
	}

	public class VCDCounter
	{
		public string m_name;
		public string m_type;
		public byte m_id;
		public uint m_value;

		public VCDCounter()
		{
			string notSetString = "Not set";

			m_name = notSetString;
			m_type = notSetString;
			// byte.MaxValue marks the id as not yet assigned, and the value starts at zero.
			m_id = byte.MaxValue;
			m_value = 0;
		}
	}

	public class VCDObject : IDisposable
	{
		public uint m_objectId;
		public double m_speed;
		public double m_viewArea;
		public float m_xOrLatitude;
		public float m_yOrLongitude;
		public int position_x;
		public int position_y;
		public int position_z;
		public byte presentFlags;
		public string m_class;
		public bool m_isTracked;
		public bool m_isThermal;
		public bool m_isInView;
		public bool m_isAlarming;
		public double m_bbTop;
		public double m_bbLeft;
		public double m_bbBottom;
		public double m_bbRight;
		public DateTime m_updateTime;
		public List<KeyValuePair<double, double>> m_shape;
		public List<KeyValuePair<double, double>> m_traj;

		/// <summary>
		/// Copies each scalar field, then builds fresh shape and trajectory lists so the copy never
		/// shares list instances with the source; KeyValuePair elements are structs and are copied
		/// by value. AddRange throws ArgumentNullException if the source's lists are null, as they
		/// are after the source was disposed.
		/// </summary>
		public VCDObject(VCDObject copyFrom)
		{
			m_objectId = copyFrom.m_objectId;
			m_speed = copyFrom.m_speed;
			m_class = copyFrom.m_class;
			m_isTracked = copyFrom.m_isTracked;
			m_isThermal = copyFrom.m_isThermal;
			m_isInView = copyFrom.m_isInView;
			m_isAlarming = copyFrom.m_isAlarming;
			m_bbTop = copyFrom.m_bbTop;
			m_bbLeft = copyFrom.m_bbLeft;
			m_bbBottom = copyFrom.m_bbBottom;
			m_bbRight = copyFrom.m_bbRight;
			m_updateTime = copyFrom.m_updateTime;
			m_xOrLatitude = copyFrom.m_xOrLatitude;
			m_yOrLongitude = copyFrom.m_yOrLongitude;
			m_viewArea = copyFrom.m_viewArea;
			position_x = copyFrom.position_x;
			position_y = copyFrom.position_y;
			position_z = copyFrom.position_z;
			presentFlags = copyFrom.presentFlags;
			m_shape = new List<KeyValuePair<double, double>>();
			m_traj = new List<KeyValuePair<double, double>>();
			m_shape.AddRange(copyFrom.m_shape);
			m_traj.AddRange(copyFrom.m_traj);
		}

		/// <summary>
		/// The bounding box fields and m_updateTime keep their type defaults, zero and
		/// DateTime.MinValue.
		/// </summary>
		public VCDObject()
		{
			m_shape = new List<KeyValuePair<double, double>>();
			m_traj = new List<KeyValuePair<double, double>>();
			m_speed = 0;
			m_objectId = 0;
			m_class = "";
			m_isTracked = false;
			m_isThermal = false;
			m_isInView = false;
			m_isAlarming = false;
			m_xOrLatitude = 0;
			m_yOrLongitude = 0;
			m_viewArea = 0;
			position_x = 0;
			position_y = 0;
			position_z = 0;
			presentFlags = 0;
		}

		/// <summary>
		/// The null checks make a second call harmless; afterwards getShape and getTrajectory
		/// return null.
		/// </summary>
		private void releaseLists()
		{
			if (m_shape != null)
			{
				m_shape.Clear();
				m_shape = null;
			}
			if (m_traj != null)
			{
				m_traj.Clear();
				m_traj = null;
			}
		}

		public ICollection<KeyValuePair<double, double>> getShape()
		{
			return (m_shape);
		}

		public ICollection<KeyValuePair<double, double>> getTrajectory()
		{
			return (m_traj);
		}

		/// <summary>
		/// Only the disposing path releases the lists; a false argument leaves them untouched.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
				releaseLists();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	public class VCDPrimitives
	{
		public string m_primitiveName;
		public string m_primitiveDirection;
		public List<string> m_primitiveDistance;
		public List<KeyValuePair<double, double>> m_points;

		public VCDPrimitives()
		{
			m_primitiveName = "No rulename available";
			// Direction defaults to the text "0", not an empty string, and distances and points
			// start empty.
			m_primitiveDirection = "0";
			m_primitiveDistance = new List<string>();
			m_points = new List<KeyValuePair<double, double>>();
		}

		public ICollection<KeyValuePair<double, double>> getPoints()
		{
			return (m_points);
		}
	}

	public class VCDRuleSetup
	{
		public string m_ruleName;
		public string m_ruleTypeName;
		public byte m_ruleType;
		public uint m_ruleNumber;
		public List<VCDPrimitives> m_primitves;

		/// <summary>
		/// m_ruleNumber is not set here and stays 0.
		/// </summary>
		public VCDRuleSetup()
		{
			string notSetString = "notset";
			m_ruleName = notSetString;
			m_ruleTypeName = notSetString;
			m_ruleType = 0;
			m_primitves = new List<VCDPrimitives>();
		}

		public List<VCDPrimitives> getPrmitive()
		{
			return (m_primitves);
		}
	}

	public partial class CVCDDecoder : IDisposable
	{
		public class CVCDAlarmTypes
		{
			public string m_name;
			/// <summary>
			/// Typed as ValueType so it holds a boxed value; the parameterless constructor leaves
			/// it null, so readers must check before unboxing.
			/// </summary>
			public ValueType m_uid;

			public CVCDAlarmTypes(string nameIn, ValueType guidIn)
			{
				m_name = nameIn;
				m_uid = guidIn;
			}

			public CVCDAlarmTypes()
			{
				m_name = "";
				m_uid = null;
			}
		}

		public unsafe CVCDDecoder()
		{	// default constructor
			m_pLayerDecoder = null;
			m_pBSEnc = null;
			m_pVcdInternalBuffer = null;
			m_domeInfo = EVCD_DomeStatus.e_dome_not_available;
			m_trackerState = EVCD_TrackerState.e_autotracking_undetermined_mode;
			m_trackedObjectId = 0;
			m_width = 320;
			m_height = 240;
			// Starts true, so counterUpdates reports true until resetCounterState sets it false.
			m_counterUpdate = true;
			m_shapesEnabled = true;
			m_events = new List<VCDEvent>();
			m_objMap = new ObjectMap();
			m_counterMap = new CounterMap();
			m_rulesMap = new RuleMap();
			m_primitivesMap = new PrimitiveMap();
			// Alarm types are fetched once, when the decoder is built.
			m_alarmTypeDictionary = CVCDAlarmTypeHelper.getAlarmTypes();
			_currentConfig = null;
			_currentRuleEngine = null;
			_currentViprocConfig = null;
		}

		private void cleanup()
		{
			cleanupVCD();
		}

		public EVCD_DomeStatus getDomeStatus()
		{
			return (m_domeInfo);
		}

		public string lastError()
		{
			return (m_lastError);
		}

		public EVCD_TrackerState getAutoTrackerMode()
		{
			return (m_trackerState);
		}

		public uint trackedObject()
		{
			return (m_trackedObjectId);
		}

		/// <summary>
		/// Checks membership by comparing find with end() before using the indexer, so an absent id
		/// yields null rather than an indexer lookup on a missing key; for example, with only id 3
		/// stored, getObject(7) gets end() back and returns null.
		/// </summary>
		public VCDObject getObject(uint id)
		{
			cliext.impl.TreeIterator position = m_objMap.find(id);
			cliext.impl.TreeIterator last = m_objMap.end();
			if (position.op_Inequality(ref last))
			{
				return m_objMap[id];
			}
			return (null);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool counterUpdates()
		{
			return (m_counterUpdate);
		}

		public void resetCounterState()
		{
			m_counterUpdate = false;
		}

		/// <summary>
		/// Only stores the flag.
		/// </summary>
		public void enableShapes([MarshalAs(UnmanagedType.U1)] bool enable)
		{
			m_shapesEnabled = enable;
		}

		/// <summary>
		/// Returns the live list, not a copy, so edits by the caller reach the decoder.
		/// </summary>
		public List<VCDEvent> getEvents()
		{
			return (m_events);
		}

		/// <summary>
		/// Exposes the same ObjectMap instance through IDictionary; getObject offers a lookup that
		/// returns null instead.
		/// </summary>
		public IDictionary<uint, VCDObject> getObjects()
		{
			return (m_objMap);
		}

		public IDictionary<byte, VCDCounter> getCounters()
		{
			return (m_counterMap);
		}

		public IDictionary<byte, VCDRuleSetup> getRules()
		{
			return (m_rulesMap);
		}

		public IDictionary<byte, VCDPrimitives> getPrimitives()
		{
			return (m_primitivesMap);
		}

		/// <summary>
		/// Null from the constructor until assigned.
		/// </summary>
		public byte[] getCurrentConfig()
		{
			return (_currentConfig);
		}

		/// <summary>
		/// The disposing path runs cleanup, which calls cleanupVCD; false does nothing.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
				cleanup();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Raw native pointers; the constructor nulls the layer decoder, encoder and buffer
		/// pointers.
		/// </summary>
		private unsafe C_VCDLayerDecoder_RTP* m_pLayerDecoder;
		private unsafe CVCD_Config* m_pVCDConfig;
		private unsafe C_BitstreamEncoder* m_pBSEnc;
		private unsafe sbyte* m_pVcdInternalBuffer;
		private string m_lastError;
		private EVCD_DomeStatus m_domeInfo;
		private EVCD_TrackerState m_trackerState;
		private uint m_trackedObjectId;
		/// <summary>
		/// Frame size, 320 by 240 as constructed.
		/// </summary>
		private ushort m_width;
		private ushort m_height;
		private bool m_counterUpdate;
		private bool m_shapesEnabled;
		private List<VCDEvent> m_events;
		private ObjectMap m_objMap;
		private CounterMap m_counterMap;
		private RuleMap m_rulesMap;
		private PrimitiveMap m_primitivesMap;
		private byte[] _currentConfig;
		private byte[] _currentRuleEngine;
		private byte[] _currentViprocConfig;
		private IDictionary<uint, CVCDDecoder.CVCDAlarmTypes> m_alarmTypeDictionary;
	}
}
