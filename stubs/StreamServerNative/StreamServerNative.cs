// Stand-in for the native types that the metadata gateway msgw shares with the stream server
// vcdssms.exe: MSVC's std::basic_string, Win32's SYSTEMTIME and the server's database class, as
// unmanaged C# structs on the native heap.
using System;
using System.Runtime.InteropServices;

namespace std
{
    /// <summary>A byte string on the native heap (char elements), kept null-terminated.</summary>
    public unsafe struct basic_string
    {
        sbyte* _ptr;
        int _size;

        public static basic_string* Create()
        {
            basic_string* s = (basic_string*)Marshal.AllocHGlobal(sizeof(basic_string));
            *s = default(basic_string);
            s->assign(null, 0);
            return s;
        }

        public static void Destroy(basic_string* s)
        {
            Marshal.FreeHGlobal((IntPtr)s->_ptr);
            Marshal.FreeHGlobal((IntPtr)s);
        }

        public sbyte* c_str() => _ptr;

        public int size() => _size;

        public void assign(sbyte* data, int count)
        {
            if (_ptr != null)
                Marshal.FreeHGlobal((IntPtr)_ptr);
            _ptr = (sbyte*)Marshal.AllocHGlobal(count + 1);
            for (int i = 0; i < count; i++)
                _ptr[i] = data[i];
            _ptr[count] = 0;
            _size = count;
        }
    }
}

namespace msgw
{
    /// <summary>The stream server's database connection; msgw only passes its address on.</summary>
    public struct MSDBClass
    {
        public int connection;
    }
}

public struct _SYSTEMTIME
{
    public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
}
