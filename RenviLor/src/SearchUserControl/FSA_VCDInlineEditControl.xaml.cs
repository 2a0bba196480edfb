/*
 * Provides an inline filter control whose two buttons toggle floating windows: one for search
 * configuration and one for per-camera progress. Init hooks the FilterValue_IVA's Updated and
 * StopEvent events, and Close unhooks them. Each window's Closed handler nulls the stored
 * reference, which lets the next click create a new window instead of closing the open one. A
 * reload button appears when a search stops or the scope changes, and clicking it sets the
 * filter's Value back to true.
 */
using System;

using System.Windows;
using System.Windows.Controls;

using VideoOS.Platform.Search;
using VideoOS.Platform;
using RenviLor.SearchAgent;

namespace RenviLor.SearchUserControl
{
    /// <summary>
    /// Interaction logic for FSA_VCDInlineFilterEditControl.xaml
    /// </summary>
    public partial class FSA_VCDInlineEditControl : SearchFilterEditControl
    {
        /// <summary>
        /// Created anew each time the progress window opens; its CancelRequest is routed to the
        /// filter's CancelSearchRequested.
        /// </summary>
        public StatusPopup _statusPopup { get; private set; }

        private WpfSearchConfigWindow _wpfSearchConfigWindow;
        private WpfProgressWindow _wpfProgressgWindow;
        public FSA_VCDInlineEditControl(FSAFilterConfiguration forensicSearchAgentFilterConfiguration)
        {
            InitializeComponent();
        }

        public override void Init()
        {
            base.Init();

            // Here and in each handler below, FilterValue is expected to be a FilterValue_IVA; any
            // other type makes the cast null.
            FilterValue_IVA ivaFilter = FilterValue as FilterValue_IVA;
            ivaFilter.Updated += OnFilterUpdate;
            ivaFilter.StopEvent += OnStopEvent;

            // A disabled filter shows its display value as the button text and disables both
            // buttons, so neither window can be opened.
            if (ivaFilter.IsDisabled)
            {
                _bConfigure.Content = ivaFilter.DisplayValue;
                _bConfigure.IsEnabled = false;
                _bStatusInfo.IsEnabled = false;
            }
            // Reload stays hidden until OnStopEvent or a scope change in OnFilterUpdate makes it
            // visible.
            _bReloadSearch.Visibility = Visibility.Hidden;
        }
        public override void Close()
        {
            base.Close();
            FilterValue_IVA ivaFilter = this.FilterValue as FilterValue_IVA;
            ivaFilter.Updated -= OnFilterUpdate;
            ivaFilter.StopEvent -= OnStopEvent;
        }

        private void OnStopEvent()
        {
            _bReloadSearch.Visibility = Visibility.Visible;
        }

        public void OnConfigure(object sender, RoutedEventArgs e)
        {
            // A null reference means no config window is open; otherwise the click acts as a
            // toggle and asks the open window to close.
            if (_wpfSearchConfigWindow == null)
            {
                // The window gets its own new edit control, and Init then hands it this control's
                // FilterValue and SearchScope, so edits change the same filter.
                _wpfSearchConfigWindow = new WpfSearchConfigWindow(new FSA_VCDSearchFilterEditControl(new FSAFilterConfiguration()));
                _wpfSearchConfigWindow.Closed += OnSearchConfigWindowClosed;
                _wpfSearchConfigWindow.Init(FilterValue, SearchScope);

                // Resize and position Forensic search Config Window
                double scale = System.Windows.PresentationSource.FromVisual((System.Windows.Media.Visual)this).CompositionTarget.TransformToDevice.M11;
                Point p = _bConfigure.PointToScreen(new Point(0, 0));

                // PointToScreen returns device pixels, so each value is divided by scale to get
                // WPF units. At scale 1.5 with the button at device Y 1200, Top = (1200 − 855) /
                // 1.5 = 230, which places the window 570 units above the button, clamped at 0.
                _wpfSearchConfigWindow.Top = Math.Max((p.Y - (570 * scale)) / scale, 0);

                _wpfSearchConfigWindow.Left = p.X / scale;
                _wpfSearchConfigWindow.Topmost = true;

                _wpfSearchConfigWindow.Show();
                _bReloadSearch.Visibility = Visibility.Hidden;
            }
            else _wpfSearchConfigWindow.EditControlCloseEvent();
        }

        /// <summary>
        /// Show the detailed progress window with one progress bar item per camera inside a list box
        /// </summary>
        public void OnStatusInfo(object sender, RoutedEventArgs e)
        {
            if (_wpfProgressgWindow == null)
            {
                _statusPopup = new StatusPopup();
                _statusPopup.CancelRequest += OnCancelRequest;
                _wpfProgressgWindow = new WpfProgressWindow(_statusPopup);
                _wpfProgressgWindow.Init((FilterValue as FilterValue_IVA).StatusContainer.ProgressLookup);
                _wpfProgressgWindow.Closed += OnProgressWindowClosed;

                // Resize and position Forensic search Progress window
                double scale = System.Windows.PresentationSource.FromVisual((System.Windows.Media.Visual)this).CompositionTarget.TransformToDevice.M11;
                Point p = _bStatusInfo.PointToScreen(new Point(0, 0));

                // Places the window just below the button. At scale 1.5, device Y 300 and
                // ActualHeight 20, Top = (300 + 30) / 1.5 = 220.
                _wpfProgressgWindow.Top = Math.Max((p.Y + _bStatusInfo.ActualHeight * scale) / scale, 0);

                _wpfProgressgWindow.Left = p.X / scale;
                _wpfProgressgWindow.Topmost = true;

                _wpfProgressgWindow.Show();
            }
            else
            {
                // Unsubscribes before closing; removing the handler again in
                // OnProgressWindowClosed has no effect once it is detached.
                _statusPopup.CancelRequest -= OnCancelRequest;
                _wpfProgressgWindow.EditControlCloseEvent();
            }
        }

        private void OnCancelRequest(ulong transactionId)
        {
            (FilterValue as FilterValue_IVA).CancelSearchRequested(transactionId);
        }

        // Notification to delete the reference to the object
        private void OnSearchConfigWindowClosed(object sender, EventArgs e)
        {
            _wpfSearchConfigWindow.Closed -= OnSearchConfigWindowClosed;
            _wpfSearchConfigWindow = null;

            FilterValue_IVA ivaFilter = FilterValue as FilterValue_IVA;
            // If the filter is active after configuring, no reload is offered.
            if (ivaFilter.Value)
            {
                _bReloadSearch.Visibility = Visibility.Hidden;
            }

            _bConfigure.Content = ivaFilter.DisplayValue;
        }

        private void OnProgressWindowClosed(object sender, EventArgs e)
        {
            _statusPopup.CancelRequest -= OnCancelRequest;
            _wpfProgressgWindow.Closed -= OnProgressWindowClosed;
            _wpfProgressgWindow = null;
        }

        private void OnReloadSearch(object sender, RoutedEventArgs e)
        {
            FilterValue_IVA ivaFilter = FilterValue as FilterValue_IVA;
            // Only turns the filter value back on; the reload button stays visible until another
            // path hides it.
            ivaFilter.Value = true;
        }
        private void OnFilterUpdate()
        {
            FilterValue_IVA ivaFilter = FilterValue as FilterValue_IVA;

            // A scope change switches the filter off and offers reload; the flag is reset first so
            // each change is handled once.
            if (ivaFilter.ScopeChanged)
            {
                ivaFilter.ScopeChanged = false;
                ivaFilter.Value = false;
                _bReloadSearch.Visibility = Visibility.Visible;
            }

            _bConfigure.Content = ivaFilter.DisplayValue;
        }
    }
}
