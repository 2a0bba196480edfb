/*
 * Turns raw metadata packets and rule configuration blobs into managed objects through native
 * decoder objects. On the first packet, decodePacket allocates an unmanaged buffer, a bitstream
 * encoder over that buffer and a layer decoder. It then copies each packet into the buffer and
 * walks the records the layer decoder yields, gathering them into local lists. The member
 * collections are updated only after the whole packet has decoded. decodeRuleConfig creates its
 * own config parser on first use. cleanupVCD destroys all three native objects and frees the
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ralranex
{
	/// <summary>
	/// The half of the wrapper that drives the native VCD library: it feeds it the bytes and copies
	/// what it returns into the managed collections.
	/// </summary>
	public partial class CVCDDecoder
	{
		/// <summary>
		/// The size is 0x10000, or 65536 bytes. The same size is handed to the encoder, so a packet
		/// must fit into it.
		/// </summary>
		private const int InternalBufferSize = 0x10000;

		/// <summary>
		/// Decodes one metadata packet: its objects and events replace the previous ones, its
		/// counters and dome/tracker state update the current ones, and with withConfig a VCA
		/// configuration in the packet becomes the current config. A malformed packet changes
		/// nothing, sets lastError and returns false.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool decodePacket(byte[] data, [MarshalAs(UnmanagedType.U1)] bool withConfig)
		{
			if (data == null)
			{
				m_lastError = "No VCD data";
				return false;
			}
			// Only the layer decoder is checked, because the buffer, the encoder and the decoder
			// are created together here and nulled together in cleanupVCD.
			if (m_pLayerDecoder == null)
			{
				m_pVcdInternalBuffer = (sbyte*)Marshal.AllocHGlobal(InternalBufferSize);
				m_pBSEnc = C_BitstreamEncoder.Create(m_pVcdInternalBuffer, InternalBufferSize);
				m_pLayerDecoder = C_VCDLayerDecoder_RTP.Create();
			}
			m_pBSEnc->Reset();
			// The array is pinned only while its bytes are written into the unmanaged buffer. The
			// layer decoder then works on that copy.
			fixed (byte* p = data)
			{
				if (!m_pBSEnc->Write(p, data.Length))
				{
					m_lastError = "VCD packet larger than the decoder's buffer";
					return false;
				}
			}
			if (!m_pLayerDecoder->Open((byte*)m_pVcdInternalBuffer, m_pBSEnc->length))
			{
				m_lastError = C_VCDLayerDecoder_RTP.ErrorText(m_pLayerDecoder->error);
				return false;
			}

			// Records are collected here first. An error tag therefore returns before any member
			// collection is touched.
			List<VCDObject> objects = new List<VCDObject>();
			List<VCDEvent> events = new List<VCDEvent>();
			List<VCDCounter> counters = new List<VCDCounter>();
			byte[] config = null;
			VCD_Record rec;
			// Only the last state record of the packet is kept. hasState tells a missing state
			// record apart from one that is all zeros.
			VCD_Record state = default(VCD_Record);
			bool hasState = false;
			byte tag;
			while ((tag = m_pLayerDecoder->Next(&rec)) != C_VCDLayerDecoder_RTP.TagEnd)
			{
				// Tags not listed below are skipped.
				switch (tag)
				{
					case C_VCDLayerDecoder_RTP.TagError:
						m_lastError = C_VCDLayerDecoder_RTP.ErrorText(m_pLayerDecoder->error);
						return false;
					case C_VCDLayerDecoder_RTP.TagObject:
						objects.Add(toObject(&rec));
						break;
					case C_VCDLayerDecoder_RTP.TagEvent:
						events.Add(new VCDEvent { m_ruleNumber = rec.id, m_Object = rec.value, m_ruleName = toText(&rec), m_ruleType = alarmTypeName(rec.type, "Not set") });
						break;
					case C_VCDLayerDecoder_RTP.TagCounter:
						// Counter ids are cut to a byte, so ids 256 and 0 both land in slot 0 of
						// the counter map.
						counters.Add(new VCDCounter { m_id = (byte)rec.id, m_value = rec.value, m_name = toText(&rec), m_type = alarmTypeName(rec.type, "Not set") });
						break;
					case C_VCDLayerDecoder_RTP.TagConfig:
						// A later config record in the same packet replaces an earlier one.
						config = new byte[rec.dataLength];
						Marshal.Copy((IntPtr)rec.data, config, 0, rec.dataLength);
						break;
					case C_VCDLayerDecoder_RTP.TagState:
						state = rec;
						hasState = true;
						break;
				}
			}

			m_objMap.clear();
			foreach (VCDObject obj in objects)
				m_objMap[obj.m_objectId] = obj;
			m_events.Clear();
			m_events.AddRange(events);
			// Counters missing from this packet keep their old entries. m_counterUpdate is set
			// when an id is new or its value changed, and this method never clears it.
			foreach (VCDCounter counter in counters)
			{
				VCDCounter old;
				if (!m_counterMap.TryGetValue(counter.m_id, out old) || old.m_value != counter.m_value)
					m_counterUpdate = true;
				m_counterMap[counter.m_id] = counter;
			}
			// Without withConfig, a config record is still copied out but then dropped.
			if (withConfig && config != null)
				_currentConfig = config;
			if (hasState)
			{
				// The state record carries the dome status in type, the tracker state in flags and
				// the tracked object's id in id.
				m_domeInfo = (EVCD_DomeStatus)state.type;
				m_trackerState = (EVCD_TrackerState)state.flags;
				m_trackedObjectId = state.id;
			}
			// Success also clears the error text left by an earlier failure.
			m_lastError = null;
			return true;
		}

		/// <summary>
		/// Decodes a rule configuration (MetadataExtractor.GetRuleConfig of a VCA config) into the
		/// rules and primitives; garbage sets lastError and returns false, leaving them as they were.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool decodeRuleConfig(byte[] ruleConfig)
		{
			// The config parser is created on its own first use, independently of the packet
			// decoder.
			if (m_pVCDConfig == null)
				m_pVCDConfig = CVCD_Config.Create();
			fixed (byte* p = ruleConfig)
			{
				// fixed on a null array yields a null pointer, so the null check can sit inside
				// the block. Length is read only once the array is known to be non-null.
				if (ruleConfig == null || !m_pVCDConfig->Open(p, ruleConfig.Length))
				{
					m_lastError = "Invalid rule configuration";
					return false;
				}
				m_rulesMap.Clear();
				m_primitivesMap.Clear();
				VCD_Record rule, primitive;
				// Records are read strictly in sequence: each rule is followed by its rule.value
				// primitives.
				for (int r = 0; r < m_pVCDConfig->ruleCount; r++)
				{
					m_pVCDConfig->NextRule(&rule);
					VCDRuleSetup setup = new VCDRuleSetup { m_ruleNumber = rule.id, m_ruleType = rule.type, m_ruleName = toText(&rule), m_ruleTypeName = alarmTypeName(rule.type, "notset") };
					for (uint i = 0; i < rule.value; i++)
					{
						m_pVCDConfig->NextPrimitive(&primitive);
						VCDPrimitives prim = new VCDPrimitives { m_primitiveName = toText(&primitive), m_primitiveDirection = primitive.flags.ToString() };
						prim.m_points.AddRange(toPoints(&primitive));
						setup.m_primitves.Add(prim);
						// Primitives are also indexed across all rules by their byte id. A later
						// primitive with the same id replaces the earlier one in this map, while
						// each rule keeps its own list.
						m_primitivesMap[(byte)primitive.id] = prim;
					}
					m_rulesMap[(byte)rule.id] = setup;
				}
			}
			m_lastError = null;
			return true;
		}

		/// <summary>
		/// Releases the native decoder objects and the internal buffer.
		/// </summary>
		private unsafe void cleanupVCD()
		{
			C_VCDLayerDecoder_RTP.Destroy(m_pLayerDecoder);
			C_BitstreamEncoder.Destroy(m_pBSEnc);
			CVCD_Config.Destroy(m_pVCDConfig);
			if (m_pVcdInternalBuffer != null)
				Marshal.FreeHGlobal((IntPtr)m_pVcdInternalBuffer);
			// Nulling the pointers lets the next decodePacket or decodeRuleConfig create fresh
			// objects.
			m_pLayerDecoder = null;
			m_pBSEnc = null;
			m_pVCDConfig = null;
			m_pVcdInternalBuffer = null;
		}

		private unsafe VCDObject toObject(VCD_Record* rec)
		{
			VCDObject obj = new VCDObject
			{
				m_objectId = rec->id,
				m_bbLeft = rec->left / 10000.0,
				m_bbTop = rec->top / 10000.0,
				m_bbRight = rec->right / 10000.0,
				m_bbBottom = rec->bottom / 10000.0,
				m_speed = rec->speed / 100.0,
				m_isTracked = (rec->flags & 1) != 0,
				m_isThermal = (rec->flags & 2) != 0,
				m_isInView = (rec->flags & 4) != 0,
				m_isAlarming = (rec->flags & 8) != 0,
				m_class = toText(rec),
				m_updateTime = DateTime.UtcNow
			};
			if (m_shapesEnabled)
				obj.m_shape.AddRange(toPoints(rec));
			return obj;
		}

		private static unsafe string toText(VCD_Record* rec)
		{
			// The text is read as textLength bytes of UTF-8. A zero length gives an empty string
			// without touching the text pointer.
			return rec->textLength == 0 ? "" : Encoding.UTF8.GetString(rec->text, rec->textLength);
		}

		private static unsafe List<KeyValuePair<double, double>> toPoints(VCD_Record* rec)
		{
			List<KeyValuePair<double, double>> points = new List<KeyValuePair<double, double>>();
			for (int i = 0; i < rec->pointCount; i++)
			{
				// Each point takes four bytes: big-endian 16-bit x, then y, each divided by 10000.
				// The hex bytes 13 88 27 10 give x 0.5 and y 1.0.
				byte* p = rec->points + 4 * i;
				points.Add(new KeyValuePair<double, double>((p[0] << 8 | p[1]) / 10000.0, (p[2] << 8 | p[3]) / 10000.0));
			}
			return points;
		}

		private string alarmTypeName(byte type, string unknown)
		{
			CVCDAlarmTypes alarmType;
			// Unknown codes fall back to the caller's text, which differs between callers: "Not
			// set" for packets and "notset" for rule configs.
			return m_alarmTypeDictionary.TryGetValue(type, out alarmType) ? alarmType.m_name : unknown;
		}
	}
}
