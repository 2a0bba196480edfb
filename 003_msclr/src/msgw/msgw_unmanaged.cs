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
		// Join blocks until the reader returns, which needs one more line or end of input because
		// ReadLine is blocking.
		run = false;
		_readerThread.Join();
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool IsRunning()
	{
		// A thread blocked in ReadLine usually reports WaitSleepJoin rather than Running, so this
		// can read false while the reader is still alive.
		return _readerThread.ThreadState == System.Threading.ThreadState.Running;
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

	public StdinReader reader;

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
}
}
