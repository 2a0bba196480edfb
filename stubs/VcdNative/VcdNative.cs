// Stand-in for the native VCD library that the decoder linked: unmanaged structs, made and freed
// on the native heap, that parse VCD packets and rule configurations in the byte layouts of
// stubs/README.md. Written from the decoder's use of them, not from the maker's library.
using System.Runtime.InteropServices;

/// <summary>One decoded record, its fields used as the record's kind needs them (stubs/README.md).</summary>
public unsafe struct VCD_Record
{
    public uint id;
    public uint value;
    public ushort left, top, right, bottom, speed;
    public byte flags;
    public byte type;
    public byte* text;
    public int textLength;
    public byte* points;
    public int pointCount;
    public byte* data;
    public int dataLength;
}

/// <summary>Big-endian reader over a byte range; ok turns false once a read runs past the end.</summary>
public unsafe struct VCD_Cursor
{
    public byte* p;
    public int left;
    public bool ok;

    public VCD_Cursor(byte* data, int length)
    {
        p = data;
        left = length;
        ok = length >= 0;
    }

    public byte* Bytes(int n)
    {
        if (!ok || n > left)
        {
            ok = false;
            return null;
        }
        byte* start = p;
        p += n;
        left -= n;
        return start;
    }

    public byte U8()
    {
        byte* b = Bytes(1);
        return ok ? b[0] : (byte)0;
    }

    public ushort U16()
    {
        byte* b = Bytes(2);
        return ok ? (ushort)(b[0] << 8 | b[1]) : (ushort)0;
    }

    public uint U32()
    {
        byte* b = Bytes(4);
        return ok ? (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]) : 0;
    }

    /// <summary>A u8 length, then that many bytes of UTF-8.</summary>
    public void Text(VCD_Record* rec)
    {
        rec->textLength = U8();
        rec->text = Bytes(rec->textLength);
    }

    /// <summary>A u8 count, then count points of u16 x, u16 y.</summary>
    public void Points(VCD_Record* rec)
    {
        rec->pointCount = U8();
        rec->points = Bytes(rec->pointCount * 4);
    }
}

internal static unsafe class NativeHeap
{
    public static T* New<T>() where T : unmanaged
    {
        T* p = (T*)Marshal.AllocHGlobal(sizeof(T));
        *p = default(T);
        return p;
    }

    public static void Delete(void* p)
    {
        if (p != null)
            Marshal.FreeHGlobal((System.IntPtr)p);
    }
}

/// <summary>Splits a VCD packet into its records.</summary>
public unsafe struct C_VCDLayerDecoder_RTP
{
    public const byte TagEnd = 0, TagObject = 1, TagEvent = 2, TagCounter = 3, TagConfig = 4, TagState = 5, TagError = 0xFF;

    VCD_Cursor _cursor;
    public int error;

    public static C_VCDLayerDecoder_RTP* Create() => NativeHeap.New<C_VCDLayerDecoder_RTP>();

    public static void Destroy(C_VCDLayerDecoder_RTP* decoder) => NativeHeap.Delete(decoder);

    /// <summary>Starts on a packet: "VC", version 1, a reserved byte, then records.</summary>
    public bool Open(byte* data, int length)
    {
        _cursor = new VCD_Cursor(data, length);
        error = 0;
        if (_cursor.U8() != 'V' || _cursor.U8() != 'C' || _cursor.U8() != 1 || !_cursor.ok)
            error = 1;
        _cursor.U8();
        if (!_cursor.ok)
            error = 1;
        return error == 0;
    }

    /// <summary>Reads the next record (tag u8, length u16, payload) into rec; TagEnd at the end, TagError when malformed.</summary>
    public byte Next(VCD_Record* rec)
    {
        if (error != 0)
            return TagError;
        if (_cursor.left == 0)
            return TagEnd;
        byte tag = _cursor.U8();
        int length = _cursor.U16();
        var payload = new VCD_Cursor(_cursor.Bytes(length), length);
        if (!_cursor.ok)
        {
            error = 2;
            return TagError;
        }
        if (tag == TagEnd || tag == TagError)
            return Next(rec);
        *rec = default(VCD_Record);
        switch (tag)
        {
            case TagObject:
                rec->id = payload.U32();
                rec->left = payload.U16();
                rec->top = payload.U16();
                rec->right = payload.U16();
                rec->bottom = payload.U16();
                rec->speed = payload.U16();
                rec->flags = payload.U8();
                payload.Text(rec);
                payload.Points(rec);
                break;
            case TagEvent:
                rec->id = payload.U32();
                rec->value = payload.U32();
                rec->type = payload.U8();
                payload.Text(rec);
                break;
            case TagCounter:
                rec->id = payload.U8();
                rec->value = payload.U32();
                rec->type = payload.U8();
                payload.Text(rec);
                break;
            case TagConfig:
                rec->dataLength = length;
                rec->data = payload.Bytes(length);
                break;
            case TagState:
                rec->type = payload.U8();
                rec->flags = payload.U8();
                rec->id = payload.U32();
                break;
        }
        if (!payload.ok)
        {
            error = 3;
            return TagError;
        }
        return tag;
    }

    public static string ErrorText(int error)
    {
        switch (error)
        {
            case 1: return "Not a VCD packet";
            case 2: return "VCD record runs past the end of the packet";
            case 3: return "VCD record too short for its kind";
            default: return "";
        }
    }
}

/// <summary>Reads a rule configuration: u8 rule count, then per rule u8 number, u8 type, text name,
/// u8 primitive count, and per primitive u8 id, u8 direction, text name, points.</summary>
public unsafe struct CVCD_Config
{
    VCD_Cursor _cursor;
    public int ruleCount;

    public static CVCD_Config* Create() => NativeHeap.New<CVCD_Config>();

    public static void Destroy(CVCD_Config* config) => NativeHeap.Delete(config);

    /// <summary>Checks the whole configuration, then stands before its first rule.</summary>
    public bool Open(byte* data, int length)
    {
        _cursor = new VCD_Cursor(data, length);
        ruleCount = _cursor.U8();
        VCD_Record rule, primitive;
        for (int r = 0; r < ruleCount && _cursor.ok; r++)
        {
            NextRule(&rule);
            for (uint p = 0; p < rule.value && _cursor.ok; p++)
                NextPrimitive(&primitive);
        }
        bool ok = _cursor.ok && _cursor.left == 0 && data != null;
        _cursor = new VCD_Cursor(data, length);
        _cursor.U8();
        return ok;
    }

    /// <summary>id = rule number, type = rule type, text = name, value = number of primitives that follow.</summary>
    public bool NextRule(VCD_Record* rule)
    {
        *rule = default(VCD_Record);
        rule->id = _cursor.U8();
        rule->type = _cursor.U8();
        _cursor.Text(rule);
        rule->value = _cursor.U8();
        return _cursor.ok;
    }

    /// <summary>id = primitive id, flags = direction, text = name, points.</summary>
    public bool NextPrimitive(VCD_Record* primitive)
    {
        *primitive = default(VCD_Record);
        primitive->id = _cursor.U8();
        primitive->flags = _cursor.U8();
        _cursor.Text(primitive);
        _cursor.Points(primitive);
        return _cursor.ok;
    }
}

/// <summary>Writes bytes into a buffer that the decoder owns.</summary>
public unsafe struct C_BitstreamEncoder
{
    sbyte* _buffer;
    int _capacity;
    public int length;

    public static C_BitstreamEncoder* Create(sbyte* buffer, int capacity)
    {
        C_BitstreamEncoder* encoder = NativeHeap.New<C_BitstreamEncoder>();
        encoder->_buffer = buffer;
        encoder->_capacity = capacity;
        return encoder;
    }

    public static void Destroy(C_BitstreamEncoder* encoder) => NativeHeap.Delete(encoder);

    public void Reset() => length = 0;

    public bool Write(byte* data, int count)
    {
        if (count > _capacity - length)
            return false;
        for (int i = 0; i < count; i++)
            _buffer[length + i] = (sbyte)data[i];
        length += count;
        return true;
    }
}
