// Stand-in for the VMS SDK's recorded metadata access (VideoOS.Platform.Data): reads the recording of
// a metadata device from metadata-<item id>.xml in the data folder (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace VideoOS.Platform.Data
{
    public class MetadataContent
    {
        readonly string _metadata;

        internal MetadataContent(string metadata)
        {
            _metadata = metadata;
        }

        public string GetMetadataString() => _metadata;
    }

    public class MetadataPlaybackData
    {
        public DateTime DateTime { get; internal set; }
        public MetadataContent Content { get; internal set; }
    }

    /// <summary>
    /// Plays a metadata device's recording: GoTo places the cursor on the first packet at or
    /// after a time (Forward) or at or before it (otherwise), GetNext returns the packet under
    /// the cursor and moves on, null past the end.
    /// </summary>
    public class MetadataPlaybackSource
    {
        readonly Item _item;
        List<MetadataPlaybackData> _packets;
        int _next;

        public MetadataPlaybackSource(Item item)
        {
            _item = item;
        }

        public void Init()
        {
            var file = Path.Combine(DataFolder.Path, "metadata-" + _item.FQID.ObjectId + ".xml");
            _packets = !File.Exists(file) ? new List<MetadataPlaybackData>() : XElement.Load(file).Elements("Packet")
                .Select(p => new MetadataPlaybackData { DateTime = ((DateTime)p.Attribute("Time")).ToUniversalTime(), Content = new MetadataContent(string.Concat(p.Nodes())) })
                .OrderBy(p => p.DateTime).ToList();
            _next = 0;
        }

        public MetadataPlaybackData GetBegin() => _packets.FirstOrDefault();

        public MetadataPlaybackData GetEnd() => _packets.LastOrDefault();

        public void GoTo(DateTime time, string direction)
        {
            time = time.ToUniversalTime();
            _next = direction == "Forward" ? _packets.FindIndex(p => p.DateTime >= time) : _packets.FindLastIndex(p => p.DateTime <= time);
            if (_next < 0)
                _next = _packets.Count;
        }

        public MetadataPlaybackData GetNext() => _next < _packets.Count ? _packets[_next++] : null;
    }
}
