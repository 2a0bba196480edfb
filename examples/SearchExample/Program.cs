// Runs one forensic search with SolleFen.Core against the FSS and stream server stand-ins.
// Usage: SearchExample.exe <preset.iva> <metadata item id> <session id> <start> <end> [fss host:port] [stream server host:port]
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using SolleFen.Core;

static class Program
{
    static int Main(string[] args)
    {
        var preset = new IVAConfigFile(args[0]);
        if (!File.Exists(args[0]) || !preset.IsValid)
        {
            Console.WriteLine("Not an IVA preset: " + args[0]);
            return 1;
        }
        Console.WriteLine("Preset: " + preset.Name + " - " + preset.Description);
        var items = XElement.Load(Path.Combine(Environment.GetEnvironmentVariable("VMS_DATA") ?? "vms-data", "items.xml"));
        // Single throws when no item, or more than one, has this Id, so the id must be unique in
        // items.xml.
        var item = items.Elements("Item").Single(e => (string)e.Attribute("Id") == args[1]);

        // The optional sixth and seventh arguments override the two server addresses. Without
        // them, both servers are expected on localhost.
        var wrapper = new FSSClientWrapper(args.Length > 5 ? args[5] : "localhost:5678", args.Length > 6 ? args[6] : "localhost:3554");
        wrapper.RaiseError += (message, caption) => Console.WriteLine(caption + ": " + message);
        // Start and end are parsed as local time and turned into UTC. The handler keeps them
        // together with the preset's config for the call below.
        var handler = new SearchHandlerIVA(CancellationToken.None) { SearchConfig = preset.Config, StartTime = DateTime.Parse(args[3]).ToUniversalTime(), StopTime = DateTime.Parse(args[4]).ToUniversalTime() };
        var finished = new ManualResetEvent(false);
        handler.SearchHandlerStatusNotification += n => Console.WriteLine("Status {0}: {1:P0} at {2:o}", n.transactionID, n.progress, n.position);
        // The finished notification releases the wait on the main thread.
        handler.SearchHandlerFinishedNotification += n => finished.Set();
        // The metadata item's XML is sent as base64 of its UTF-8 bytes. A false return means the
        // search never started, and the program exits with 1.
        if (!wrapper.SearchAsync("localhost", "msdb://", 0, "user", "pw", args[2], "uri", Convert.ToBase64String(Encoding.UTF8.GetBytes(item.ToString())),
            handler.StartTime, handler.StopTime, handler, handler.SearchConfig))
            return 1;
        // The wait lasts at most five minutes. After a timeout, the results gathered so far are
        // still printed.
        finished.WaitOne(TimeSpan.FromMinutes(5));
        foreach (var result in handler.ActualSearchResult)
            Console.WriteLine("Result #{0} {1}: {2:o} - {3:o}", result.ruleId, result.ruleName, result.startTime, result.endTime);
        // A non-null finished notification is treated as failure: its error is printed, and the
        // exit code becomes 1.
        if (handler.ActualSearchFinishedNotificatation != null)
            Console.WriteLine("Search failed: " + handler.ActualSearchFinishedNotificatation.error);
        wrapper.Destroy();
        return handler.ActualSearchFinishedNotificatation == null ? 0 : 1;
    }
}
