/*
 * Hosts a StatusPopup in a window tinted with the client theme's background colour. The popup's
 * CloseEvent, or a direct call from the inline control, closes the window through the application
 * dispatcher. Init only forwards the progress lookup to the popup.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using RenviLor.SearchAgent;
using VideoOS.Platform;
using static RenviLor.SearchAgent.StatusContainer;

namespace RenviLor.SearchUserControl
{
    /// <summary>
    /// Interaction logic for WpfProgressWindow.xaml
    /// </summary>
    public partial class WpfProgressWindow : Window
    {
        StatusPopup _fSA_Progress;

        public WpfProgressWindow(StatusPopup child)
        {

            // Set before InitializeComponent, so a Background set in the XAML would replace it.
            this.Background = new SolidColorBrush(Color.FromArgb(ClientControl.Instance.Theme.BackgroundColor.A, ClientControl.Instance.Theme.BackgroundColor.R, ClientControl.Instance.Theme.BackgroundColor.G, ClientControl.Instance.Theme.BackgroundColor.B));

            InitializeComponent();
            _fSA_Progress = child;
            _fSA_Progress.CloseEvent += EditControlCloseEvent;
            _mainPanel.Children.Add(_fSA_Progress);
        }

        public void EditControlCloseEvent()
        {
            _fSA_Progress.CloseEvent -= EditControlCloseEvent;
            // Close is queued on the dispatcher because CloseEvent arrives through delegate
            // BeginInvoke on a pool thread.
            Application.Current.Dispatcher.BeginInvoke(new Action(Close));
        }
        public void Init(Dictionary<string, ProgressContainer> progressLookup)
        {
            _fSA_Progress.Init(progressLookup);
        }
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            // Releases the popup once the window starts closing.
            _fSA_Progress = null;
        }

        private void Window_LostFocus(object sender, RoutedEventArgs e) { }
    }
}
