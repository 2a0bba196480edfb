/*
 * Lets the user choose cameras and edit a visual search configuration for a forensic search
 * filter, and writes those choices back into ExternalFilterValue. Init builds the hosted
 * SearchConfigControl, fills the camera list from AvailableCameras and starts a BackgroundWorker
 * that loads a thumbnail and metadata for each camera. The selection and check handlers do nothing
 * until that worker completes and sets WorkerFinished. Switching cameras saves the previous
 * camera's editor bytes through StoreConfig and loads the next camera's. The search and exit
 * buttons call WriteSetupToFilter, which copies checked state and configs into each camera's
 * search handler and then disposes the editor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Drawing;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using VideoOS.Platform.Client;
using VideoOS.Platform.Data;
using VideoOS.Platform.Search;
using VideoOS.Platform;
using System.ComponentModel;
using RenviLor.SearchAgent;
using SolleFen.Core;

namespace RenviLor.SearchUserControl
{
    /// <summary>
    /// Interaction logic for FSA_VCDSearchFilterEditControl.xaml
    /// </summary>
    public partial class FSA_VCDSearchFilterEditControl : SearchFilterEditControl
    {
        #region Variables

        /// <summary>
        /// Hosted through _host.Child and marshalled with InvokeRequired/BeginInvoke, so it is a
        /// Windows Forms control; WriteSetupToFilter sets it to null, which is why later handlers
        /// check it before use.
        /// </summary>
        private SearchConfigControl _searchConfigControl;
        /// <summary>
        /// Lives only inside one OpenPlaybackSession call; it is created, read once and closed
        /// there.
        /// </summary>
        private BitmapVideoSource _bitmapVideoSource;
        /// <summary>
        /// Carries the frame fetched by OpenPlaybackSession back to OnDoWork; null means no frame
        /// could be read for that camera.
        /// </summary>
        private BitmapData _bitmapData;
        /// <summary>
        /// Created and wired in Init; OnRunWorkerCompleted detaches all three handlers, so this
        /// instance does one run.
        /// </summary>
        private BackgroundWorker _backgroundWorker;
        /// <summary>
        /// The camera whose config is currently in the editor; OnCameraChanged saves the editor
        /// into this camera before replacing it with the newly selected one.
        /// </summary>
        private Item _lastItem;

        /// <summary>
        /// Must be set before Init, which dereferences it without a null check; it supplies the
        /// cameras and status and receives the finished setup.
        /// </summary>
        public FilterValue_IVA ExternalFilterValue { get; internal set; }

        /// <summary>
        /// Its From time picks the thumbnail frame, and From/To bound the metadata lookup in
        /// OnDoWork.
        /// </summary>
        public SearchScope SearchScopeExternal { get; internal set; }

        /// <summary>
        /// With OK status, 6 or more selected cameras show the warning icon while the start button
        /// stays enabled.
        /// </summary>
        private int _maxParallelSearchesWarning = 6;
        /// <summary>
        /// Upper bound on checked cameras, enforced by OnCollectionItemClick and OnCheckAll; it
        /// also appears in the warning tooltip text.
        /// </summary>
        private int _maxParallelSearches = 10;
        /// <summary>
        /// Starts false and becomes true only in OnRunWorkerCompleted; with an empty camera list
        /// the worker is never started, so it stays false.
        /// </summary>
        public bool WorkerFinished { get; private set; }
        #endregion


        #region init

        /// <summary>
        ///  Constructor
        /// </summary>
        public FSA_VCDSearchFilterEditControl(FSAFilterConfiguration forensicSearchAgentFilterConfiguration)
        {
            InitializeComponent();
            SnapToDefaultWidth = false;
        }

        ~FSA_VCDSearchFilterEditControl()
        {
        }

        public override void Init()
        {
            // Resets the shared status to OK before the camera and display checks below may
            // replace it.
            ExternalFilterValue.StatusContainer.SetStatus("Ready.", "", StatusContainer.GENERAL_STATUS.OK);
            // UpdateStatus tests ServiceStatus before anything else, so the ERROR value here
            // disables the start button whatever else is selected.
            if (ExternalFilterValue.ServicesRunning)
            {
                ExternalFilterValue.StatusContainer.ServiceStatus = StatusContainer.GENERAL_STATUS.OK;
            }
            else
            {
                ExternalFilterValue.StatusContainer.ServiceStatus = StatusContainer.GENERAL_STATUS.ERROR;
            }
            // The light names are the default; the dark theme overrides both the style and the XML
            // file passed to the editor.
            string style = "vca_style_light";
            string xmlName = "lightstyle.xml";
            if (ClientControl.Instance.Theme.ThemeType == ThemeType.Dark)
            {
                style = "vca_style_dark";
                xmlName = "darkstyle.xml";
            }
            _searchConfigControl = new SearchConfigControl(style, xmlName);
            // Starts the editor with a one-byte config; the single config below or the selected
            // camera's config later replaces it.
            _searchConfigControl.CreateVCAConfig(new byte[1]);

            _host.Child = _searchConfigControl;
            _host.Visibility = Visibility.Visible;
            // Shows a theme-matched placeholder image until a camera's thumbnail is loaded into
            // the editor.
            if (ClientControl.Instance.Theme.ThemeType == ThemeType.Dark)
            {
                _searchConfigControl.AddImageToVCA(Properties.Resources.screenDark);
            }
            else
            {
                _searchConfigControl.AddImageToVCA(Properties.Resources.screenLight);
            }

            //init background worker
            _backgroundWorker = new BackgroundWorker();
            // ReportProgress in OnDoWork needs progress reporting on, and Close relies on
            // cancellation support for CancelAsync.
            _backgroundWorker.WorkerReportsProgress = true;
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.ProgressChanged += OnThumbnailProgress;
            _backgroundWorker.DoWork += OnDoWork;
            _backgroundWorker.RunWorkerCompleted += OnRunWorkerCompleted;

            // Stays -1, meaning no selection, when no camera is marked IsActive.
            int activeCamera = -1;

            if (ExternalFilterValue.AvailableCameras.Keys.Count > 0)
            {
                ExternalFilterValue.StatusContainer.SetStatus("Ready.", "", StatusContainer.GENERAL_STATUS.OK);
            }

            PresentationSource source = PresentationSource.FromVisual(_lbCamera);
            // M11 is the horizontal scale of the device transform, so any value other than 1 means
            // display scaling other than 100%; a missing presentation source is treated the same
            // way.
            if (source == null || source.CompositionTarget.TransformToDevice.M11 != 1)
            {
                ExternalFilterValue.StatusContainer.SetStatus("Recommended display scaling is 100%.", "", StatusContainer.GENERAL_STATUS.OK);
            }

            foreach (Item item in ExternalFilterValue.AvailableCameras.Keys)
            {
                // IsChecked comes from the handler's InSearchQueue flag, so the cameras queued by
                // the previous WriteSetupToFilter come back checked.
                this._lbCamera.Items.Add(new CheckedCollectionItem()
                {
                    Name = item.Name,
                    CamItem = item,
                    IsChecked = ((ASearchHandler)ExternalFilterValue.AvailableCameras[item].IvaSearch).InSearchQueue,
                    IsEnabled = ExternalFilterValue.AvailableCameras[item].IsEnabled
                });
                // If several cameras are active, the last one in the list wins the selection.
                if (ExternalFilterValue.AvailableCameras[item].IsActive)
                {
                    activeCamera = this._lbCamera.Items.Count - 1;
                }
            }

            this._lbCamera.SelectedIndex = activeCamera;
            this._cbSingleConfig.IsChecked = ExternalFilterValue.UseSingleConfig;
            // The saved single config is loaded only when the checkbox is on and a config was
            // stored.
            if (this._cbSingleConfig.IsChecked == true && this.ExternalFilterValue.SingleConfig != null)
            {
                _searchConfigControl.CreateVCAConfig(this.ExternalFilterValue.SingleConfig);
            }
            UpdateStatus();
            // Without cameras the worker is not started; the label set here overrides the count
            // text written by UpdateStatus.
            if (this._lbCamera.Items.Count == 0)
            {
                this._lblStatus.Content = "No cameras available for Ixdalin Forensic Search.";
            }
            else
            {
                _backgroundWorker.RunWorkerAsync();
            }
        }


        private void UpdateStatus()
        {
            // Plural handling: 1 gives "Set filter for 1 Camera", 3 gives "Set filter for 3
            // Cameras"; the branches below may replace this text.
            this._btStartSearch.Content = "Set filter for " + (ExternalFilterValue.StatusContainer.NofSelectedCameras) + " Camera" + (ExternalFilterValue.StatusContainer.NofSelectedCameras == 1 ? "" : "s");
            this._lblStatus.Content = (ExternalFilterValue.StatusContainer.NofSelectedCameras) + " Camera" + (ExternalFilterValue.StatusContainer.NofSelectedCameras == 1 ? "" : "s") + " selected.";

            // A backend error overrides every other state and leaves the start button disabled, so
            // the switch is skipped.
            if (ExternalFilterValue.StatusContainer.ServiceStatus != StatusContainer.GENERAL_STATUS.OK)
            {
                this._imageStatus.Source = new BitmapImage(new Uri("pack://application:,,,/RenviLor;component/Resources/_service-error.png", UriKind.Absolute));
                this._lblStatus.Content = "Forensic search backend not available.";
                this._imageStatus.ToolTip = "Check your installation files.";
                this._btStartSearch.IsEnabled = false;
                return;
            }

            switch (ExternalFilterValue.StatusContainer.StatusState)
            {
                case StatusContainer.GENERAL_STATUS.OK:
                    // Example with OK status: 0 cameras disables the button, 1 to 5 show the blue
                    // icon, and 7 reaches the warning branch because 7 is not below 6.
                    if (ExternalFilterValue.StatusContainer.NofSelectedCameras == 0)
                    {
                        this._imageStatus.Source = new BitmapImage(new Uri("pack://application:,,,/RenviLor;component/Resources/_ok-grey.png", UriKind.Absolute));
                        this._imageStatus.ToolTip = "Status: OK - No cameras selected.";
                        this._btStartSearch.IsEnabled = false;
                        this._btStartSearch.Content = "Select at least 1 camera";
                    }
                    else if (ExternalFilterValue.StatusContainer.NofSelectedCameras < _maxParallelSearchesWarning)
                    {
                        this._imageStatus.Source = new BitmapImage(new Uri("pack://application:,,,/RenviLor;component/Resources/_ok-blue.png", UriKind.Absolute));
                        this._btStartSearch.IsEnabled = true;
                        this._imageStatus.ToolTip = "Status: OK.";
                    }
                    else
                    {
                        this._imageStatus.Source = new BitmapImage(new Uri("pack://application:,,,/RenviLor;component/Resources/_warning.png", UriKind.Absolute));
                        this._btStartSearch.IsEnabled = true;
                        this._lblStatus.Content = (ExternalFilterValue.StatusContainer.NofSelectedCameras) + " Camera" + (ExternalFilterValue.StatusContainer.NofSelectedCameras > 1 ? "s" : "") + " selected";
                        this._imageStatus.ToolTip = "A high number of parallel searches may result in poor performance. Please consider a smaller number of selected cameras. The maximum allowed amount of cameras is " + _maxParallelSearches;
                    }
                    break;
                // INFO keeps the button usable when any camera is selected, but replaces the label
                // and tooltip with the stored message, such as the metadata errors collected by
                // OnDoWork.
                case StatusContainer.GENERAL_STATUS.INFO:
                    if (ExternalFilterValue.StatusContainer.NofSelectedCameras == 0)
                    {
                        this._btStartSearch.IsEnabled = false;
                    }
                    else
                    {
                        this._btStartSearch.IsEnabled = true;
                    }
                    this._imageStatus.Source = new BitmapImage(new Uri("pack://application:,,,/RenviLor;component/Resources/_warning.png", UriKind.Absolute));
                    this._lblStatus.Content = ExternalFilterValue.StatusContainer.StatusMessage;
                    this._imageStatus.ToolTip = ExternalFilterValue.StatusContainer.StatusTooltip;
                    break;
                // ERROR always disables the start button regardless of how many cameras are
                // selected.
                case StatusContainer.GENERAL_STATUS.ERROR:
                    this._imageStatus.Source = new BitmapImage(new Uri("pack://application:,,,/RenviLor;component/Resources/_alert.png", UriKind.Absolute));
                    this._lblStatus.Content = ExternalFilterValue.StatusContainer.StatusMessage;
                    this._imageStatus.ToolTip = ExternalFilterValue.StatusContainer.StatusTooltip;
                    this._btStartSearch.IsEnabled = false;
                    break;
                default:
                    break;
            }
        }

        #endregion

        #region close
        public override void Close()
        {
            // The worker sees the cancel request at its next camera; clearing the list also makes
            // its Items.Count checks stop the loop.
            this._backgroundWorker.CancelAsync();
            _lbCamera.Items.Clear();
            base.Close();
        }

        /// <summary>
        /// Fetches the frame nearest SearchScopeExternal.From at 1600x900 with aspect ratio kept,
        /// leaving it in _bitmapData; a null camera, a non-bitmap result or an exception leaves
        /// _bitmapData null.
        /// </summary>
        private void OpenPlaybackSession(Item cam)
        {
            if (ExternalFilterValue == null)
            {
                return;
            }

            try
            {
                _bitmapData = null;

                if (cam != null)
                {
                    _bitmapVideoSource = new BitmapVideoSource(cam);
                    _bitmapVideoSource.Width = 1600;
                    _bitmapVideoSource.Height = 900;

                    _bitmapVideoSource.SetKeepAspectRatio(true, true);
                    _bitmapVideoSource.Init();

                    _bitmapData = _bitmapVideoSource.GetNearest(SearchScopeExternal.From) as BitmapData;

                    // The source is closed right after the one frame is read, so no playback
                    // session stays open between cameras.
                    _bitmapVideoSource?.Close();
                    _bitmapVideoSource = null;
                }
            }
            catch (Exception)
            {
                _bitmapData = null;
                _bitmapVideoSource?.Close();
            }
        }


        private void OnCameraChanged(object sender, EventArgs e)
        {
            if (this._searchConfigControl == null)
            {
                return;
            }

            // Re-runs the whole method on the editor's thread, so all later steps run on one
            // thread.
            if (this._searchConfigControl.InvokeRequired)
            {
                _searchConfigControl.BeginInvoke((System.Windows.Forms.MethodInvoker)delegate
                {
                    OnCameraChanged(sender, e);
                });
                return;
            }

            // While thumbnails are loading, selection changes are ignored and the editor keeps its
            // current config.
            if (this.WorkerFinished == false)
            {
                return;
            }

            if (this.ExternalFilterValue == null)
            {
                return;
            }

            if (this._lbCamera.SelectedItem == null)
            {
                return;
            }

            // A disabled camera cannot be edited: the method returns with the list's SelectedIndex
            // set to -1 and the previous camera's config still in the editor.
            if (!(this._lbCamera.SelectedItem as CheckedCollectionItem).IsEnabled)
            {
                foreach (CheckedCollectionItem o in this._lbCamera.Items)
                {
                    if (o.CamItem == this._lastItem)
                    {
                        this._lbCamera.SelectedItem = o;
                        break;
                    }

                }
                this._lbCamera.SelectedIndex = -1;
                return;
            }

            // Saves the edits for the camera being left before the editor is loaded with the new
            // one; stillActive false clears that camera's active mark.
            if (this._lastItem != null && this._lbCamera.SelectedItem != null)
            {
                StoreConfig(this._lastItem, false);
            }

            _lastItem = (this._lbCamera.SelectedItem as CheckedCollectionItem).CamItem;

            // A camera that was checked only because it was selected is unchecked when the
            // selection moves on; ImplicitCheck is set only below, after this clears it, so at
            // most one row carries it.
            foreach (CheckedCollectionItem item in this._lbCamera.Items)
            {
                if (item.ImplicitCheck)
                {
                    item.IsChecked = false;
                    item.ImplicitCheck = false;
                    break;
                }
            }

            // Selecting a camera checks it too, marking the check implicit so the next switch can
            // undo it.
            if (!(this._lbCamera.SelectedItem as CheckedCollectionItem).IsChecked)
            {
                (this._lbCamera.SelectedItem as CheckedCollectionItem).ImplicitCheck = true;
                (this._lbCamera.SelectedItem as CheckedCollectionItem).IsChecked = true;
            }



            if (this.ExternalFilterValue.AvailableCameras.ContainsKey(_lastItem))
            {
                // With the single config on, the editor keeps the shared config and only the
                // thumbnail changes.
                if (this._cbSingleConfig.IsChecked == false)
                {
                    // A stored config longer than 4 bytes is used; otherwise, as with the one-byte
                    // placeholder, the editor gets the metadata config the worker loaded into
                    // ConfigSearch.
                    if (this.ExternalFilterValue.AvailableCameras[_lastItem].IvaSearch.SearchConfig.Length > 4)
                    {
                        this._searchConfigControl.CreateVCAConfig(this.ExternalFilterValue.AvailableCameras[_lastItem].IvaSearch.SearchConfig);
                    }
                    else
                    {
                        this._searchConfigControl.CreateVCAConfig(this.ExternalFilterValue.AvailableCameras[_lastItem].ConfigSearch.ActualSearchResult);
                    }
                }
                if (((ASearchHandler)this.ExternalFilterValue.AvailableCameras[_lastItem].ConfigSearch).Thumbnail != null)
                {
                    this._searchConfigControl.AddImageToVCA(((ASearchHandler)this.ExternalFilterValue.AvailableCameras[_lastItem].ConfigSearch).Thumbnail);
                }
                else
                {
                    if (ClientControl.Instance.Theme.ThemeType == ThemeType.Dark)
                    {
                        this._searchConfigControl.AddImageToVCA(Properties.Resources.screenDark_noRec);
                    }
                    else
                    {
                        this._searchConfigControl.AddImageToVCA(Properties.Resources.screenLight_roRec);
                    }
                }
                // Marks the camera active so the next Init reselects it.
                this.ExternalFilterValue.AvailableCameras[_lastItem].IsActive = true;
            }
            else
            {
                this._lblStatus.Content = "No information for " + this._lastItem.Name + " found!";
            }

            // The count is rebuilt from the rows because the implicit check above may have changed
            // it.
            int nofSelectedCameras = 0;
            foreach (var item in this._lbCamera.Items)
            {
                if ((item as CheckedCollectionItem).IsChecked)
                {
                    nofSelectedCameras++;
                }
            }
            ExternalFilterValue.StatusContainer.NofSelectedCameras = nofSelectedCameras;
            UpdateStatus();
        }

        #endregion

        #region search


        public event System.Action CloseEvent;

        private void OnForensicSearch(object sender, RoutedEventArgs e)
        {
            // Marks the event handled only when it was raised by this element itself, so events
            // bubbling from child elements keep routing.
            if (e.Source.Equals(sender))
            {
                e.Handled = true;
            }
            else
            {
                e.Handled = false;
            }

            // Writing the setup comes first, because it disposes the editor; Value is set to true
            // only on this search path.
            WriteSetupToFilter();
            this.ExternalFilterValue.Value = true;
            if (CloseEvent != null)
                CloseEvent();
        }

        private void WriteSetupToFilter()
        {
            if (_searchConfigControl == null)
            {
                return;
            }
            // The editor's bytes are always saved as SingleConfig, even when the single config
            // checkbox is off.
            Byte[] v = new byte[1];
            this._searchConfigControl?.RetrieveVCAConfig(ref v);
            this.ExternalFilterValue.SingleConfig = v;
            this.ExternalFilterValue.UseSingleConfig = this._cbSingleConfig.IsChecked;
            this.ExternalFilterValue.Status = this._btStartSearch.Content.ToString();

            // Every camera is taken out of the queue first, so cameras missing from the list end
            // up unqueued.
            foreach (var item in this.ExternalFilterValue.AvailableCameras.Values)
            {
                (item.IvaSearch as ASearchHandler).InSearchQueue = false;
            }

            foreach (var item in this._lbCamera.Items)
            {
                if (this.ExternalFilterValue.AvailableCameras.ContainsKey((item as CheckedCollectionItem).CamItem))
                {
                    (this.ExternalFilterValue.AvailableCameras[(item as CheckedCollectionItem).CamItem].IvaSearch as ASearchHandler).InSearchQueue = (item as CheckedCollectionItem).IsChecked;
                    if (this.ExternalFilterValue.UseSingleConfig == true)
                    {
                        this.ExternalFilterValue.AvailableCameras[(item as CheckedCollectionItem).CamItem].IvaSearch.SearchConfig = this.ExternalFilterValue.SingleConfig;
                    }
                    // A camera whose config is shorter than 10 bytes, for example the one-byte
                    // placeholder, gets the editor's bytes instead.
                    if (this.ExternalFilterValue.AvailableCameras[(item as CheckedCollectionItem).CamItem].IvaSearch.SearchConfig.Length < 10)
                    {
                        this.ExternalFilterValue.AvailableCameras[(item as CheckedCollectionItem).CamItem].IvaSearch.SearchConfig = this.ExternalFilterValue.SingleConfig;
                    }
                }
            }

            // StoreConfig reads the editor, so it must run before the dispose below; stillActive
            // true keeps the selected camera active for the next Init.
            if (this._lbCamera.SelectedItem != null)
            {
                StoreConfig((this._lbCamera.SelectedItem as CheckedCollectionItem).CamItem, true);
            }
            // After this, handlers that check _searchConfigControl for null skip any editor work.
            _searchConfigControl.Dispose();
            _searchConfigControl = null;
        }

        /// <summary>
        /// Copies the editor's bytes into the camera's handler when they are longer than 4 bytes
        /// and the camera is known, and then rebuilds its Ruleset from the decoded rules; shorter
        /// bytes leave the handler unchanged.
        /// </summary>
        private void StoreConfig(Item cam, bool stillActive)
        {
            byte[] v = new byte[1];
            if (cam == null)
            {
                return;
            }

            if (this._searchConfigControl != null)
            {
                this._searchConfigControl.RetrieveVCAConfig(ref v);
                if (v.Length > 4)
                {
                    // The decoder is disposed by the using block even when decoding fails.
                    using (ralranex.CVCDDecoder ruleDecoder = new ralranex.CVCDDecoder())
                    {
                        if (this.ExternalFilterValue.AvailableCameras.ContainsKey(cam))
                        {
                            this.ExternalFilterValue.AvailableCameras[cam].IvaSearch.SearchConfig = v;
                            this.ExternalFilterValue.AvailableCameras[cam].IsActive = stillActive;

                            byte[] vcd_ruleConfig = TorviRix.MetadataExtractor.GetRuleConfig(v);
                            // If the rule config fails to decode, the previous Ruleset is kept
                            // while the new SearchConfig is already stored.
                            if (ruleDecoder.decodeRuleConfig(vcd_ruleConfig) == true)
                            {
                                // The Ruleset is cleared and refilled, keyed by each decoded
                                // rule's key.
                                this.ExternalFilterValue.AvailableCameras[cam].IvaSearch.Ruleset.Clear();
                                foreach (var item in ruleDecoder.getRules())
                                {
                                    this.ExternalFilterValue.AvailableCameras[cam].IvaSearch.Ruleset.Add(item.Key, new SearchHandlerIVA.ConfigContainer() { Type = item.Value.m_ruleType, RuleName = item.Value.m_ruleName, TypeName = item.Value.m_ruleTypeName });
                                }
                            }
                        }
                    }
                }
            }
        }

        private void OnCancelSearch(object sender, RoutedEventArgs e)
        {
            if (e.Source.Equals(sender))
            {
                e.Handled = true;
            }
            else
            {
                e.Handled = false;
            }

            // Only signals the stop and sets the status text; editor content and camera flags are
            // left as they are.
            this.ExternalFilterValue.FireStopRequest();
            this.ExternalFilterValue.Status = "Canceled";
        }
        #endregion

        #region worker
        /// <summary>
        /// Runs on the worker thread: for each enabled, known camera it loads a thumbnail if
        /// missing and reads the metadata config and time range found within the search scope.
        /// </summary>
        private void OnDoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker bw = sender as BackgroundWorker;
            int currentCam = 1;

            // Reports 0% at once, so the label shows progress before the first camera finishes.
            bw.ReportProgress(0);
            WorkerFinished = false;
            try
            {
                string errRead = "";
                foreach (CheckedCollectionItem item in this._lbCamera.Items)
                {
                    try
                    {
                        if (this.ExternalFilterValue.AvailableCameras.ContainsKey(item.CamItem))
                        {
                            // Cancellation is checked before each known camera, so at most one
                            // camera finishes after Close asks to stop.
                            if (bw.CancellationPending)
                            {
                                e.Cancel = true;
                                break;
                            }
                            if (item.IsEnabled)
                            {
                                if (this._lbCamera.Items.Count == 0)
                                    break;
                                // Thumbnails are read once per handler; later runs reuse the
                                // stored one and skip the progress report.
                                if (((ASearchHandler)this.ExternalFilterValue.AvailableCameras[(item as CheckedCollectionItem).CamItem].ConfigSearch).Thumbnail == null)
                                {
                                    this.OpenPlaybackSession((item as CheckedCollectionItem).CamItem);
                                    // Integer percentage of cameras loaded: with 3 cameras it
                                    // reports 33, 66 and 100; cameras that already had a thumbnail
                                    // do not advance the counter.
                                    if (this._lbCamera.Items.Count > 0)
                                        bw.ReportProgress(100 * currentCam++ / this._lbCamera.Items.Count);


                                    if (_bitmapData != null)
                                    {
                                        // The frame is copied into a new Bitmap so the thumbnail
                                        // stays valid after the frame is disposed.
                                        using (System.Drawing.Bitmap frame = _bitmapData.GetBitmap())
                                        {
                                            ((ASearchHandler)this.ExternalFilterValue.AvailableCameras[(item as CheckedCollectionItem).CamItem].ConfigSearch).Thumbnail = new System.Drawing.Bitmap(frame);
                                        }
                                    }
                                    else
                                    {
                                        // Without a frame the theme's no-recording image is stored
                                        // as the thumbnail, so this camera is not read again.
                                        if (ClientControl.Instance.Theme.ThemeType == ThemeType.Dark)
                                        {
                                            ((ASearchHandler)this.ExternalFilterValue.AvailableCameras[(item as CheckedCollectionItem).CamItem].ConfigSearch).Thumbnail = new System.Drawing.Bitmap(Properties.Resources.screenDark_noRec);
                                        }
                                        else
                                        {
                                            ((ASearchHandler)this.ExternalFilterValue.AvailableCameras[(item as CheckedCollectionItem).CamItem].ConfigSearch).Thumbnail = new System.Drawing.Bitmap(Properties.Resources.screenLight_roRec);
                                        }
                                    }
                                }
                                DateTime startFound, stopFound;
                                // The lookup fills ConfigSearch with the metadata config for the
                                // scope and returns the first and last times found, which bound
                                // this camera's search.
                                this.ExternalFilterValue.AvailableCameras[(item as CheckedCollectionItem).CamItem].ConfigSearch.InitializeResult(FSA_SearchFilter_IVA.GetMetadataConfig((item as CheckedCollectionItem).CamItem, this.SearchScopeExternal.From,
                                    this.SearchScopeExternal.To, out startFound, out stopFound, true));
                                this.ExternalFilterValue.AvailableCameras[(item as CheckedCollectionItem).CamItem].IvaSearch.StartTime = startFound;
                                this.ExternalFilterValue.AvailableCameras[(item as CheckedCollectionItem).CamItem].IvaSearch.StopTime = stopFound;
                                (item as CheckedCollectionItem).NoMetadata = "";
                                if (this.ExternalFilterValue.AvailableCameras[(item as CheckedCollectionItem).CamItem].ConfigSearch.ActualSearchResult == null ||
                                    this.ExternalFilterValue.AvailableCameras[(item as CheckedCollectionItem).CamItem].ConfigSearch.ActualSearchResult.Length < 4)
                                {
                                    // Without a usable metadata config, a start of MinValue, a
                                    // stop of MaxValue or a start not before the stop is read as
                                    // no metadata in range.
                                    if (startFound == DateTime.MinValue || stopFound == DateTime.MaxValue || startFound >= stopFound ||
                                        this.ExternalFilterValue.AvailableCameras[(item as CheckedCollectionItem).CamItem].ConfigSearch == null)
                                    {
                                        (item as CheckedCollectionItem).NoMetadata = "No metadata available in the given search scope.";
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A camera that fails is noted and the others are still read.
                        errRead += item.Name + ": " + ex.Message + "\n";
                    }

                }
                // Any per-camera error turns the status into INFO, with the collected lines as
                // tooltip, so UpdateStatus shows the warning icon.
                if (errRead != "")
                {
                    this.ExternalFilterValue.StatusContainer.SetStatus("No metadata found in the current search time.", errRead, StatusContainer.GENERAL_STATUS.INFO);
                }
            }
            catch (Exception)
            {
            }
        }


        private void OnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Cancelled and failed runs only report in the label; the thumbnail is shown only
            // after a normal finish.
            if (e.Cancelled == true)
            {
                this._lblStatus.Content = "Thumbnail process canceled!";
            }
            else if (e.Error != null)
            {
                this._lblStatus.Content = "Error: " + e.Error.Message;
            }
            else
            {
                this._lblStatus.Content = "Ready!";
                if (this._lbCamera.SelectedItem != null)
                {
                    if (this.ExternalFilterValue.AvailableCameras.ContainsKey((this._lbCamera.SelectedItem as CheckedCollectionItem).CamItem))
                    {
                        if (((ASearchHandler)this.ExternalFilterValue.AvailableCameras[(this._lbCamera.SelectedItem as CheckedCollectionItem).CamItem].ConfigSearch).Thumbnail != null)
                            this._searchConfigControl?.AddImageToVCA(((ASearchHandler)this.ExternalFilterValue.AvailableCameras[(this._lbCamera.SelectedItem as CheckedCollectionItem).CamItem].ConfigSearch).Thumbnail);
                    }
                }
            }
            // The flag must be set before OnCameraChanged below, which would otherwise return
            // without loading anything.
            WorkerFinished = true;
            UpdateStatus();
            (sender as BackgroundWorker).DoWork -= this.OnDoWork;
            (sender as BackgroundWorker).ProgressChanged -= this.OnThumbnailProgress;
            (sender as BackgroundWorker).RunWorkerCompleted -= this.OnRunWorkerCompleted;
            // Loads the selected camera's config and thumbnail now that the worker is done; it
            // returns early when nothing is selected, so the last UpdateStatus still refreshes the
            // status.
            OnCameraChanged(null, null);
            UpdateStatus();
        }

        private void OnThumbnailProgress(object sender, ProgressChangedEventArgs e)
        {
            // Shows the percentage from ReportProgress in OnDoWork.
            this._lblStatus.Content = ("Loading thumbanils: " + e.ProgressPercentage + "%");
        }
        #endregion

        #region button click handler
        private void TextBoxFocus(object sender, MouseButtonEventArgs e)
        {
            // The sender must be a Label; the cast gives null for anything else.
            Label target = sender as Label;
            target.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 0, 0));
        }


        /// <summary>
        /// One row in the camera list; the setters raise PropertyChanged so bound checkboxes and
        /// styles update when handlers change them.
        /// </summary>
        public class CheckedCollectionItem : INotifyPropertyChanged
        {
            private string _noMetadata = "";
            private bool _isChecked;
            private bool _isEnabled;

            public Item CamItem { get; set; }
            public string Name { get; set; }
            public bool IsChecked { get { return _isChecked; } set { _isChecked = value; OnPropertyChanged("IsChecked"); } }
            /// <summary>
            /// Changing the message also notifies Styling and LabelVisibility, which are computed
            /// from it.
            /// </summary>
            public string NoMetadata { get { return _noMetadata; } set { _noMetadata = value; OnPropertyChanged("NoMetadata"); OnPropertyChanged("Styling"); OnPropertyChanged("LabelVisibility"); } }
            public Visibility LabelVisibility => NoMetadata == "" ? Visibility.Visible : Visibility.Collapsed;
            /// <summary>
            /// Set and cleared only by OnCameraChanged; it raises no change notification.
            /// </summary>
            public bool ImplicitCheck { get; set; }
            public bool IsEnabled { get { return _isEnabled; } set { _isEnabled = value; OnPropertyChanged("IsEnabled"); OnPropertyChanged("Styling"); } }
            /// <summary>
            /// The row is italic when the camera is disabled or has a no-metadata message.
            /// </summary>
            public System.Windows.FontStyle Styling => (IsEnabled && NoMetadata == "") ? FontStyles.Normal : FontStyles.Italic;
            public event PropertyChangedEventHandler PropertyChanged;

            private void OnPropertyChanged(string property)
            {
                // Copies the handler first, so a subscriber removed after the null check does not
                // cause a null call.
                var propertyChangedHandler = this.PropertyChanged;

                if (propertyChangedHandler != null)
                    propertyChangedHandler(this, new PropertyChangedEventArgs(property));
            }
        }

        /// <summary>
        /// Eventhandler for the close button click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnExitButtonClick(object sender, RoutedEventArgs e)
        {
            if (e.Source.Equals(sender))
            {
                e.Handled = true;
            }
            else
            {
                e.Handled = false;
            }

            // Saves the setup without setting Value, unlike OnForensicSearch, so leaving this way
            // keeps the choices but does not start a search.
            WriteSetupToFilter();

            // CloseEvent is raised through the delegate's BeginInvoke here, where OnForensicSearch
            // calls it directly.
            CloseEvent?.BeginInvoke(null, null);
        }

        /// <summary>
        /// Eventhandler for the single config checkbox state change
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSingleSelectChange(object sender, RoutedEventArgs e)
        {
            if (e.Source.Equals(sender))
            {
                e.Handled = true;
            }
            else
            {
                e.Handled = false;
            }

            // Only the flag changes here; the shared config is applied to the cameras when
            // WriteSetupToFilter runs.
            this.ExternalFilterValue.UseSingleConfig = this._cbSingleConfig.IsChecked;
        }

        /// <summary>
        /// Set/Reset search queue flag
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCollectionItemClick(object sender, RoutedEventArgs e)
        {
            // Checkbox clicks are ignored while thumbnails load, so counts and checked state are
            // not changed mid-run.
            if (!WorkerFinished)
            {
                return;
            }
            if (e.Source.Equals(sender))
            {
                e.Handled = true;
            }
            else
            {
                e.Handled = false;
            }

            CheckBox cb = sender as CheckBox;
            if (cb != null)
            {
                // The stored count is the one from before this click: with 10 counted, checking an
                // 11th box is undone and the count stays 10.
                if (this.ExternalFilterValue.StatusContainer.NofSelectedCameras >= _maxParallelSearches)
                {
                    cb.IsChecked = false;
                }
            }

            // The count is rebuilt from the rows so it matches the checkboxes after any undo
            // above.
            int nofSelectedCameras = 0;
            foreach (var item in this._lbCamera.Items)
            {
                if ((item as CheckedCollectionItem).IsChecked)
                {
                    nofSelectedCameras++;
                }
            }
            ExternalFilterValue.StatusContainer.NofSelectedCameras = nofSelectedCameras;
            UpdateStatus();
        }


        private void OnCheckAll(object sender, RoutedEventArgs e)
        {
            if (!WorkerFinished)
            {
                return;
            }
            if (e.Source.Equals(sender))
            {
                e.Handled = true;
            }
            else
            {
                e.Handled = false;
            }

            if (this._cbAll.IsChecked == true)
            {
                // Room left under the cap, clamped to between 0 and the cap: with 3 selected and a
                // cap of 10, up to 7 more are checked in list order.
                int remainingElements = _maxParallelSearches - ExternalFilterValue.StatusContainer.NofSelectedCameras;
                if (remainingElements < 0)
                {
                    remainingElements = 0;
                }
                if (remainingElements > _maxParallelSearches)
                {
                    remainingElements = _maxParallelSearches;
                }

                foreach (var item in this._lbCamera.Items)
                {
                    if (remainingElements == 0)
                    {
                        break;
                    }
                    // Already checked and disabled cameras are skipped and use none of the
                    // remaining room.
                    if (!(item as CheckedCollectionItem).IsChecked && (item as CheckedCollectionItem).IsEnabled)
                    {
                        (item as CheckedCollectionItem).IsChecked = true;
                        remainingElements--;
                    }
                }
            }
            else
            {
                // Unchecking the box clears every row, disabled cameras included.
                foreach (var item in this._lbCamera.Items)
                {
                    (item as CheckedCollectionItem).IsChecked = false;
                }
            }

            int nofSelectedCameras = 0;
            foreach (var item in this._lbCamera.Items)
            {
                if ((item as CheckedCollectionItem).IsChecked)
                {
                    nofSelectedCameras++;
                }
            }
            ExternalFilterValue.StatusContainer.NofSelectedCameras = nofSelectedCameras;
            UpdateStatus();
        }

        #endregion

        private void _dateTimeConfig_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}
