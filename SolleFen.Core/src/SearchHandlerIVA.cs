/*
 * Handles IVA searches: each result notification appends every result to ActualSearchResult, so
 * results build up over the whole search. The base name "IVA Search" makes AsyncSearchWorker start
 * an IVA search with the worker's config bytes. The handler also carries its own time window,
 * config bytes, a new Guid per instance and a Ruleset of rule containers keyed by byte.
 */
using FSS;
using System;
using System.Collections.Generic;
using System.Threading;

namespace SolleFen.Core
{
    public class SearchHandlerIVA : ASearchHandler
    {
        public class ConfigContainer
        {
            public Byte Type { get; set; }
            public String TypeName { get; set; }
            public String RuleName { get; set; }
            /// <summary>
            /// Each inner list is a sequence of number pairs, and the outer list holds one such
            /// sequence per primitive.
            /// </summary>
            public List<List<KeyValuePair<double, double>>> Primitives { get; internal set; } = new List<List<KeyValuePair<double, double>>>();
        }

        public Dictionary<Byte, ConfigContainer> Ruleset { get; internal set; } = new Dictionary<Byte, ConfigContainer>();

        public SearchHandlerIVA(CancellationToken cancellation) : base("IVA Search", cancellation)
        {
            ActualSearchResult = new List<FSS.IVAResult>();
            ID = Guid.NewGuid();
            // MinValue and MaxValue leave the window open; these properties are separate from the
            // times given to AsyncSearchWorker.
            StartTime = DateTime.MinValue;
            StopTime = DateTime.MaxValue;
            Thumbnail = null;
            // Defaults to the same one-byte array that IVAConfigBase.Config returns for an invalid
            // preset.
            SearchConfig = new byte[1];
        }

        public List<FSS.IVAResult> ActualSearchResult { get; private set; }
        public byte[] SearchConfig { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime StopTime { get; set; }
        public Guid ID { get; internal set; }
        public override void OnResultNotification(SearchResultNotification resultNotification)
        {
            //results are add to underlying container.

            foreach (var result in resultNotification.results)
            {
                // The as cast adds null for any result that is not an IVAResult.
                ActualSearchResult.Add(result as IVAResult);
            }
        }

    }
}
