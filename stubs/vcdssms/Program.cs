// Stand-in for the maker's stream server vcdssms.exe, which hosts the metadata gateway msgw: it does
// the host's part and no more. It takes the command line the Smart Client plug-in passes, logs in
// through Module1.Init and serves recorded metadata over TCP (protocol in stubs/README.md) to
// requests that Module1.ValidateSearchRequest accepts. It ends on "<startup guid>:--EXIT--" or at
// the end of its input, when msgw's StdinReader stops.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;

static unsafe class Program
{
    static readonly object Serving = new object();

    static std.basic_string* NativeString(string value)
    {
        std.basic_string* s = std.basic_string.Create();
        byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
        fixed (byte* p = bytes)
            s->assign((sbyte*)p, bytes.Length);
        return s;
    }

    static int Main(string[] args)
    {
        string user = "", password = "", uri = "", startup = "";
        bool basic = false;
        int port = 3554;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "-b": basic = true; break;
                case "-u": user = args[++i]; break;
                case "-p": password = args[++i]; break;
                case "-l": uri = args[++i]; break;
                case "-x": startup = args[++i]; break;
                case "-t": port = int.Parse(args[++i]); break;
            }
        }
        msgw.MSDBClass* db = (msgw.MSDBClass*)Marshal.AllocHGlobal(sizeof(msgw.MSDBClass));
        if (!Module1.Init(db, NativeString(user), NativeString(password), basic, NativeString(uri), NativeString(startup)))
        {
            Console.Error.WriteLine("vcdssms: no login to the VMS");
            return 1;
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        Serve(db, client);
                    }
                    catch (IOException)
                    {
                        // The client went away: only its own request ends.
                    }
                });
            }
        }) { IsBackground = true }.Start();
        Console.Error.WriteLine("vcdssms: listening on port " + port);
        return 0;
    }

    /// <summary>One request: "FETCH &lt;url-encoded msdb URL&gt; &lt;start&gt; &lt;stop&gt;".</summary>
    static void Serve(msgw.MSDBClass* db, TcpClient client)
    {
        using (client)
        using (var reader = new StreamReader(client.GetStream()))
        using (var writer = new StreamWriter(client.GetStream()) { NewLine = "\n" })
        {
            try
            {
                string[] request = (reader.ReadLine() ?? "").Split(' ');
                string url = HttpUtility.UrlDecode(request[1]);
                string item = url.Split(new[] { "&item=" }, StringSplitOptions.None)[1].Split(new[] { "&salt=" }, StringSplitOptions.None)[0];
                string salt = url.Split(new[] { "&salt=" }, StringSplitOptions.None)[1];
                _SYSTEMTIME start = msgw.MsDBWrapper.ToSystemTime(DateTime.Parse(request[2], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal));
                _SYSTEMTIME stop = msgw.MsDBWrapper.ToSystemTime(DateTime.Parse(request[3], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal));
                lock (Serving)
                {
                    if (!Module1.ValidateSearchRequest(db, null, null, NativeString(salt), NativeString(url)))
                    {
                        writer.WriteLine("ERR request refused");
                        return;
                    }
                    void* handle = Module1.MetadataPlaybackSourceCreate(NativeString(item), &start, &stop);
                    std.basic_string* vcd = std.basic_string.Create();
                    std.basic_string* name = std.basic_string.Create();
                    _SYSTEMTIME time;
                    bool last = false;
                    while (true)
                    {
                        Module1.MetadataPlaybackSourceGetNext(handle, &time, vcd, &last, name);
                        if (last)
                            break;
                        byte[] data = new byte[vcd->size()];
                        Marshal.Copy((IntPtr)vcd->c_str(), data, 0, data.Length);
                        writer.WriteLine("PKT " + msgw.MsDBWrapper.ToDateTime(&time).ToString("o") + " " + Convert.ToBase64String(data));
                    }
                    GCHandle.FromIntPtr((IntPtr)handle).Free();
                    std.basic_string.Destroy(vcd);
                    std.basic_string.Destroy(name);
                    writer.WriteLine("END");
                }
            }
            catch (Exception e)
            {
                writer.WriteLine("ERR " + e.Message);
            }
        }
    }
}
