/*
 * Writes timestamped trace lines to a daily file, but only when the debug folder already exists.
 * Only calls with prefix "Main" switch the trace listener to today's file, tracked through the
 * caller's ref name, so other prefixes write wherever Main last pointed it.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace TorviRix
{
    public class Loging
    {
        private static string LogFileName()
        {
            return string.Format("{0:yyyy-MM-dd}.log", DateTime.Today);
        }

        public static void SendLog(bool isError, string message, ref string _logfileName, string prefix)
        {
            string logFolder = "c:\\DebugIxdalinMIP";
            if (!Directory.Exists(logFolder)) return;
            Trace.AutoFlush = true;
            if (prefix == "Main" && _logfileName != LogFileName())
            {
                _logfileName = LogFileName();
                // Closing and clearing first stops the previous day's listener from also receiving
                // every later line.
                Trace.Close();
                Trace.Listeners.Clear();
                Trace.Listeners.Add(new TextWriterTraceListener(logFolder + "\\" + _logfileName));
            }
            string showMessage = DateTime.Now.ToLongTimeString() + "; " + prefix + "; " + message;
            if (isError)
                Trace.TraceError(showMessage);
            else
                Trace.TraceInformation(showMessage);
        }
    }
}
