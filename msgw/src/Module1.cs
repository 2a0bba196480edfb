/*
 * Static entry points that forward native calls to a new MsDBWrapper each time. Shared state lives
 * in the wrapper's static fields, so Init must succeed before search validation or packet fetching
 * does anything. A playback source reaches the caller as a GCHandle pointer:
 * MetadataPlaybackSourceCreate makes it and MetadataPlaybackSourceGetNext resolves it again.
 */
using System;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Xml.Serialization; 
using System.Security.Principal;
using System.Security.Cryptography;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Login;

internal class Module1
{
		[return: MarshalAs(UnmanagedType.U1)]
		internal static unsafe bool Init(msgw.MSDBClass* dbAddress, std.basic_string* user, std.basic_string* pwdHash, [MarshalAs(UnmanagedType.U1)] bool type, std.basic_string* uri, std.basic_string* sessionID)
		{
			return new msgw.MsDBWrapper().Init(dbAddress, user, pwdHash, type, uri, sessionID);
		}
		
		[return: MarshalAs(UnmanagedType.U1)]
		internal static unsafe bool ValidateSearchRequest(msgw.MSDBClass* dbAddress, std.basic_string* user, std.basic_string* pwdHash, std.basic_string* salt, std.basic_string* uri)
		{
			return new msgw.MsDBWrapper().ValidateSearchRequest(dbAddress, user, pwdHash, salt, uri);
		}
		
		/// <summary>
		/// Opens the recording of a metadata item (base64 of its serialized form) for the range
		/// [start, stop]; the handle is what MetadataPlaybackSourceGetNext takes.
		/// </summary>
		internal static unsafe void* MetadataPlaybackSourceCreate(std.basic_string* item, _SYSTEMTIME* start, _SYSTEMTIME* stop)
		{
			return new msgw.MsDBWrapper().MetadataPlaybackSourceCreate(item, start, stop);
		}

		internal static unsafe void MetadataPlaybackSourceGetNext(void* mdps, _SYSTEMTIME* syst, std.basic_string* outvcdData, bool* lastPacket, std.basic_string* itemName)
		{
			// mdps must be a pointer returned by MetadataPlaybackSourceCreate, and FromIntPtr
			// turns it back into the handle allocated there.
			GCHandle handle = GCHandle.FromIntPtr(new IntPtr(mdps));
			VideoOS.Platform.Data.MetadataPlaybackSource source = (VideoOS.Platform.Data.MetadataPlaybackSource)handle.Target;
			if (source != null && msgw.MsDBWrapper._isInit)
			{
				new msgw.MsDBWrapper().MetadataPlaybackSourceGetNext(source, syst, outvcdData, lastPacket, itemName);
			}
			else
			{
				// The handle is released only on this branch, when the source is gone or Init has
				// not succeeded. After that the pointer must not be passed in again.
				handle.Free();
			}
		}
}
