using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;


namespace msgw
{
public class StdinReader
{
	private static bool run = true;
	private static System.Threading.Mutex _mutex = new System.Threading.Mutex();
	private static string _lastID;
	private static string _startupID;
	private static System.Threading.Thread _readerThread;

	// NOTE: unused, just used to make sure we have no default constructor..
	private StdinReader() { }

	/// <summary>
	/// Initializes a new instance of the <see cref="StdinReader" /> class.
	/// </summary>
	/// <param name="sessionID">The session identifier.</param>
	public StdinReader(string sessionID) {
		_startupID = sessionID;
		_readerThread = new System.Threading.Thread(ThreadProc);
		_readerThread.Start();
	}

	public static void ThreadProc()
	{
		try
		{ 
			while(run)
			{
				// ReadLine returns null at end of input, so Split throws and the catch ends the
				// loop quietly.
				string input = System.Console.ReadLine();
				string[] splitArray = input.Split(':');
				_mutex.WaitOne();
				// Only lines of the form "startupID:value" with exactly one colon update the
				// token; "abc:x:y" splits into three parts and is ignored.
				if (splitArray.Length == 2 && splitArray[0] == _startupID)
				{
					_lastID = splitArray[1];
				}
				// The exit word is matched after the update, so "startupID:--EXIT--" ends the loop
				// after the current line.
				if (_lastID == "--EXIT--")
				{
					run = false;
				}
				_mutex.ReleaseMutex();
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Compares the session identifier.
	/// </summary>
	/// <param name="request">The request.</param>
	/// <returns></returns>
	[return: MarshalAs(UnmanagedType.U1)]
	public bool CompareSessionId(string request)
	{
		_mutex.WaitOne();
		if (request == _lastID)
		{
			_mutex.ReleaseMutex();
			return true;
		}
		_mutex.ReleaseMutex();
		return false;
	}

	public void Stop()
	{
		// ReadLine is blocking, so a reader waiting for input returns only at the next line or the
		// end of input; Join waits for that at most a second and Stop returns either way.
		run = false;
		_readerThread.Join(1000);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool IsRunning()
	{
		// A thread blocked in ReadLine is alive but usually reports WaitSleepJoin, not Running.
		return _readerThread.IsAlive;
	}

}

public class MsDBWrapper
{
	public VideoOS.Platform.Data.MetadataPlaybackSource _mdps;
	public VideoOS.Platform.Data.MetadataPlaybackData _mdpData;
	public static bool _isInit = false;
	public static bool _isLoggedIn = false;
	public static string _item;
	public static DateTime stopFetch = new DateTime(0);

	public static StdinReader reader;

	[return: MarshalAs(UnmanagedType.U1)]
	public bool IsInitialized()
	{
		return _isInit;
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="MsDBWrapper" /> class.
	/// </summary>
	public MsDBWrapper()
	{
		_mdps = null;
		_mdpData = null;
	}

	// IV of the password's encryption, as the Smart Client plug-in sets it.
	private static readonly Guid PasswordIV = new Guid("7E29BB10-0947-4856-9448-C79A3A4680EC");

	private static unsafe string ToManaged(std.basic_string* s)
	{
		return s == null || s->size() == 0 ? "" : new string(s->c_str(), 0, s->size(), System.Text.Encoding.UTF8);
	}

	private static string FromBase64(string value)
	{
		return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value));
	}

	internal static unsafe DateTime ToDateTime(_SYSTEMTIME* t)
	{
		return new DateTime(t->wYear, t->wMonth, t->wDay, t->wHour, t->wMinute, t->wSecond, t->wMilliseconds, DateTimeKind.Utc);
	}

	internal static _SYSTEMTIME ToSystemTime(DateTime t)
	{
		return new _SYSTEMTIME { wYear = (ushort)t.Year, wMonth = (ushort)t.Month, wDayOfWeek = (ushort)t.DayOfWeek, wDay = (ushort)t.Day, wHour = (ushort)t.Hour, wMinute = (ushort)t.Minute, wSecond = (ushort)t.Second, wMilliseconds = (ushort)t.Millisecond };
	}

	/// <summary>
	/// Decodes the user and server URI (base64) and the password (base64, encrypted with the
	/// startup id) that the plug-in passes, logs in to the VMS and starts reading the session ids
	/// written for the startup id.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool Init(MSDBClass* dbAddress, std.basic_string* user, std.basic_string* pwdHash, [MarshalAs(UnmanagedType.U1)] bool type, std.basic_string* uri, std.basic_string* sessionID)
	{
		string startupID = ToManaged(sessionID);
		try
		{
			string password = "";
			if (ToManaged(pwdHash) != "")
			{
				VideoOS.Platform.License.CryptoHelper helper = new VideoOS.Platform.License.CryptoHelper(
					VideoOS.Platform.License.CryptoHelper.CreateSymmetricAlgorithmConfigurationXml(VideoOS.Platform.License.EncryptionAlgorithm.Triplesec,
						new Guid(startupID).ToByteArray(), PasswordIV.ToByteArray(), VideoOS.Platform.License.CompressionType.Default));
				password = helper.DecryptStringData(Convert.FromBase64String(ToManaged(pwdHash)));
			}
			_isLoggedIn = new TorviRix.MilestoneLogin("msgw").EasyLogin(FromBase64(ToManaged(uri)), FromBase64(ToManaged(user)), password, type);
		}
		catch (Exception)
		{
			_isLoggedIn = false;
		}
		if (!_isLoggedIn)
		{
			return false;
		}
		if (reader == null)
		{
			reader = new StdinReader(startupID);
		}
		_isInit = true;
		return true;
	}

	/// <summary>
	/// Accepts a request only after Init, and only when its salt is the session id last written
	/// for the startup id.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool ValidateSearchRequest(MSDBClass* dbAddress, std.basic_string* user, std.basic_string* pwdHash, std.basic_string* salt, std.basic_string* uri)
	{
		return _isInit && reader != null && reader.CompareSessionId(ToManaged(salt));
	}

	public unsafe void* MetadataPlaybackSourceCreate(std.basic_string* item, _SYSTEMTIME* start, _SYSTEMTIME* stop)
	{
		VideoOS.Platform.Item metaItem = VideoOS.Platform.Item.Deserialize(FromBase64(ToManaged(item)));
		_item = metaItem.Name;
		_mdps = new VideoOS.Platform.Data.MetadataPlaybackSource(metaItem);
		_mdps.Init();
		_mdps.GoTo(ToDateTime(start), "Forward");
		stopFetch = ToDateTime(stop);
		return GCHandle.ToIntPtr(GCHandle.Alloc(_mdps)).ToPointer();
	}

	/// <summary>
	/// Hands back the next packet's time and VCD bytes, or sets lastPacket when there is none
	/// left or it lies past stopFetch.
	/// </summary>
	public unsafe void MetadataPlaybackSourceGetNext(VideoOS.Platform.Data.MetadataPlaybackSource source, _SYSTEMTIME* syst, std.basic_string* outvcdData, bool* lastPacket, std.basic_string* itemName)
	{
		_mdps = source;
		_mdpData = source.GetNext();
		if (_mdpData == null || _mdpData.DateTime > stopFetch)
		{
			*lastPacket = true;
			return;
		}
		*syst = ToSystemTime(_mdpData.DateTime);
		byte[] vcd = TorviRix.MetadataExtractor.GetVCData(_mdpData.Content.GetMetadataString()) ?? new byte[0];
		fixed (byte* p = vcd)
		{
			outvcdData->assign((sbyte*)p, vcd.Length);
		}
		byte[] name = System.Text.Encoding.UTF8.GetBytes(_item ?? "");
		fixed (byte* p = name)
		{
			itemName->assign((sbyte*)p, name.Length);
		}
		*lastPacket = false;
	}
}
}
