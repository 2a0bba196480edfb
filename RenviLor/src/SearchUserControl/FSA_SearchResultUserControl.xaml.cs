/*
 * Shows one search result row. Init reads the result's item and trigger time, queues an
 * asynchronous 200×200 thumbnail request, and sets the type text and icon right away. The
 * thumbnail arrives later through OnThumbnailData, which converts the bitmap and raises a change
 * notification so the bound Image updates. The XAML binds to these properties because DataContext
 * is the control itself.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using RenviLor.SearchAgent;

using VideoOS.Platform.Data;
using VideoOS.Platform.Search;

namespace RenviLor.SearchUserControl
{
    public partial class FSA_SearchResultUserControl : SearchResultUserControl
    {
        public string Type { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource Icon { get; set; }

        public FSA_SearchResultUserControl()
        {
            InitializeComponent();

            // False leaves the platform's default loading visualization enabled while the
            // thumbnail is pending.
            SuppressDefaultLoadingVisualization = false;

            // Type, Image and Icon are plain auto-properties, so bindings only see new values when
            // OnPropertyChanged is raised after each assignment.
            DataContext = this;
        }

        /// <summary>
        /// Assumes the result data is a IxdalinFSAResultData; any other type makes the cast null
        /// and the next line throws.
        /// </summary>
        public override void Init(SearchResultData searchResultData)
        {
            IxdalinFSAResultData fsaSearchResultData = searchResultData as IxdalinFSAResultData;
            DateTime thumbnailTime = fsaSearchResultData.TriggerTime;
            System.Windows.Size size = new System.Windows.Size(200, 200);
            // ExactOrPrevious requests the frame at the trigger time or an earlier one;
            // OnThumbnailData may run after Init has returned.
            ThumbnailQueue.Instance.Enqueue(fsaSearchResultData.Item, thumbnailTime, ThumbnailQueue.ThumbnailGetStrategy.ExactOrPrevious, size, OnThumbnailData);

            Icon = LoadBitmapImageResource(fsaSearchResultData.RType);
            Type = fsaSearchResultData.RType;
            OnPropertyChanged("Type");
            OnPropertyChanged("Icon");
        }
        private void OnThumbnailData(BitmapDataResult dataResult)
        {
            // Without bitmap data, Image stays null and the row shows no thumbnail.
            if (dataResult.BitmapData != null)
            {
                // Conversion runs as a task, and the continuation sets Image and notifies the
                // bindings once the BitmapSource is ready.
                ThumbnailQueue.Instance.ConvertToBitmapSource(dataResult.BitmapData).ContinueWith(task =>
                {
                    Image = task.Result;
                    OnPropertyChanged("Image");
                });
            }
        }
        private static BitmapImage LoadBitmapImageResource(string resourceName)
        {
            try
            {
                // Any exception while building the image from the pack URI is swallowed, and the
                // icon becomes null.
                return new BitmapImage(new System.Uri("pack://application:,,,/RenviLor;component/ResultImages/_sa_icon_32.png"));
            }
            catch
            {
                return null;
            }
        }
    }
}
