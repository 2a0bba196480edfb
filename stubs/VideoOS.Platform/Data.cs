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

        public void Close() => _packets = null;
    }
}

namespace VideoOS.Platform.Data
{
    public class BitmapData
    {
        readonly System.Drawing.Bitmap _bitmap;

        internal BitmapData(System.Drawing.Bitmap bitmap)
        {
            _bitmap = bitmap;
        }

        public System.Drawing.Bitmap GetBitmap() => _bitmap;
    }

    public class BitmapDataResult
    {
        public BitmapData BitmapData { get; set; }
    }

    /// <summary>
    /// Camera images: a plain stand-in for the recording server and its decoder, which hands out a
    /// blank image of the requested size for any time.
    /// </summary>
    public class BitmapVideoSource
    {
        readonly Item _item;
        bool _keepAspectRatio;

        public BitmapVideoSource(Item item)
        {
            _item = item;
        }

        public int Width { get; set; } = 320;
        public int Height { get; set; } = 240;

        public void SetKeepAspectRatio(bool keepAspectRatio, bool fill) => _keepAspectRatio = keepAspectRatio;

        public void Init()
        {
        }

        public object GetNearest(DateTime time)
        {
            int height = _keepAspectRatio ? Width * 3 / 4 : Height;
            return new BitmapData(new System.Drawing.Bitmap(Math.Max(1, Width), Math.Max(1, height)));
        }

        public void Close()
        {
        }
    }
}
