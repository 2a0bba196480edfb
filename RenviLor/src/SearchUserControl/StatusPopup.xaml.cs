/*
 * Lists one progress entry per container from the lookup and raises CancelRequest and CloseEvent
 * for its hosting window. An empty lookup hides the list, disables cancel-all and shows a hint.
 * Each cancel button reports a transaction id, with 0 for cancel-all, and then asks to close.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RenviLor.SearchAgent;

namespace RenviLor.SearchUserControl
{
    /// <summary>
    /// Interaction logic for StatusPopup.xaml
    /// </summary>
    public partial class StatusPopup : UserControl
    {
        private Dictionary<string, StatusContainer.ProgressContainer> _progressLookup;

        public StatusPopup()
        {
            InitializeComponent();
        }
        public void Init(Dictionary<string, StatusContainer.ProgressContainer> progressLookup)
        {
            // The dictionary is kept by reference, but only the values present at this call are
            // added to the list box.
            _progressLookup = progressLookup;

            foreach (StatusContainer.ProgressContainer container in _progressLookup.Values)
            {
                _lbProgress.Items.Add(container);
            }

            if (_lbProgress.Items.Count == 0)
            {
                _lbProgress.Visibility = Visibility.Hidden;
                _cancelAllButton.IsEnabled = false;
                _lblHeader2.Content = "Configure a search to enable this Info window.";
            }
        }

        public event Action<ulong> CancelRequest;

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button is null)
            {
                return;
            }
            if (button.Name == "_cancelAllButton")
            {
                // The cancel-all button sends 0 rather than a single transaction id.
                CancelRequest?.Invoke(Convert.ToUInt64(0));
            }
            else
            {
                // Per-item buttons carry their id in ToolTip. A null tooltip converts to 0, the
                // same value cancel-all sends.
                CancelRequest?.Invoke(Convert.ToUInt64(button.ToolTip));
            }
            // Delegate BeginInvoke runs the close handlers asynchronously on a thread-pool thread.
            CloseEvent?.BeginInvoke(null, null);
        }

        public event Action CloseEvent;

        private void OnExitButtonClick(object sender, RoutedEventArgs e)
        {
            // Marks the click handled only when it was raised by the exit button itself, not
            // bubbled up from a child element.
            if (e.Source.Equals(sender))
                e.Handled = true;
            else
                e.Handled = false;

            CloseEvent?.BeginInvoke(null, null);
        }
    }
}
