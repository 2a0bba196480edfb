// Stand-in for the VMS SDK's WPF search controls and thumbnail service (VideoOS.Platform.Search):
// the Smart Client hosts the plug-in's controls in its search view.
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VideoOS.Platform.Data;
using VideoOS.Platform.Search.FilterValues;

namespace VideoOS.Platform.Search
{
    /// <summary>Edits a filter value; the host sets FilterValue and SearchScope, then calls Init.</summary>
    public class SearchFilterEditControl : System.Windows.Controls.UserControl
    {
        public FilterValueBase FilterValue { get; set; }
        public SearchScope SearchScope { get; set; }
        public bool SnapToDefaultWidth { get; set; } = true;

        public virtual void Init() { }
        public virtual void Close() { }
    }

    /// <summary>Shows one search result; the host calls Init with it.</summary>
    public class SearchResultUserControl : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        public bool SuppressDefaultLoadingVisualization { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void Init(SearchResultData searchResultData) { }

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>Fetches camera images in the background for result thumbnails.</summary>
    public class ThumbnailQueue
    {
        public enum ThumbnailGetStrategy { ExactOrPrevious }

        public static ThumbnailQueue Instance { get; } = new ThumbnailQueue();

        public void Enqueue(Item item, DateTime time, ThumbnailGetStrategy strategy, System.Windows.Size size, Action<BitmapDataResult> callback)
        {
            Task.Run(() =>
            {
                var source = new BitmapVideoSource(item) { Width = (int)size.Width, Height = (int)size.Height };
                source.Init();
                var data = source.GetNearest(time) as BitmapData;
                source.Close();
                callback(new BitmapDataResult { BitmapData = data });
            });
        }

        public Task<BitmapSource> ConvertToBitmapSource(BitmapData data)
        {
            return Task.Run(() =>
            {
                var stream = new MemoryStream();
                data.GetBitmap().Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Position = 0;
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return (BitmapSource)image;
            });
        }
    }
}
