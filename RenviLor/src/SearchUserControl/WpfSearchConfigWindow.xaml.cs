/*
 * Hosts the configuration edit control in a window tinted with the client theme colour. Init
 * passes the outer filter value and scope to the child before calling the child's Init, so the
 * child edits the same FilterValue_IVA that the inline control shows. The child's CloseEvent, or a
 * direct call from the inline control, schedules Close on the dispatcher. OnClosing then closes
 * the child before the window's Closed event lets the inline control drop this window.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using RenviLor.SearchAgent;
using VideoOS.Platform;
using VideoOS.Platform.Search;
using VideoOS.Platform.Search.FilterValues;

namespace RenviLor.SearchUserControl
{
    /// <summary>
    /// Interaction logic for WpfSearchConfigWindow.xaml
    /// </summary>
    public partial class WpfSearchConfigWindow : Window
    {
        private FSA_VCDSearchFilterEditControl _fSA_VCDSearch;

        /// <summary>
        /// P/Invoke declarations for the Windows DPI awareness context functions; SetLastError lets
        /// Marshal.GetLastWin32Error read their error codes.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr GetWindowDpiAwarenessContext(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr GetThreadDpiAwarenessContext();

        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetAwarenessFromDpiAwarenessContext(IntPtr DPI_AWARENESS_CONTEXT);

        [DllImport("user32.dll", SetLastError = true)]
        static extern int SetProcessDpiAwarenessContext(ContextDPIAwareness value);

        [DllImport("user32.dll", SetLastError = true)]
        static extern int SetThreadDpiAwarenessContext(ContextDPIAwareness value);

        public WpfSearchConfigWindow(FSA_VCDSearchFilterEditControl child)
        {
            var thread_ctx = GetThreadDpiAwarenessContext();
            var window_ctx = GetThreadDpiAwarenessContext();
            
            // The brush is built from the client theme's ARGB components so the window matches the
            // client's colours.
            this.Background = new SolidColorBrush(Color.FromArgb(ClientControl.Instance.Theme.BackgroundColor.A, ClientControl.Instance.Theme.BackgroundColor.R, ClientControl.Instance.Theme.BackgroundColor.G, ClientControl.Instance.Theme.BackgroundColor.B));

            InitializeComponent();
            _fSA_VCDSearch = child;
            _fSA_VCDSearch.CloseEvent += EditControlCloseEvent;
            _mainPanel.Children.Add(child);
        }

        public void EditControlCloseEvent()
        {
            _fSA_VCDSearch.CloseEvent -= EditControlCloseEvent;
            // Close is posted through the dispatcher instead of being called inline, so it runs on
            // the UI thread after the current handler returns.
            Application.Current.Dispatcher.BeginInvoke(new Action(Close));
        }

        public void Init(FilterValueBase filterValue, VideoOS.Platform.Search.SearchScope searchScope)
        {
            // These must be set before the child's Init on the following line, which works with
            // them.
            _fSA_VCDSearch.ExternalFilterValue = filterValue as FilterValue_IVA;
            _fSA_VCDSearch.SearchScopeExternal = searchScope;
            _fSA_VCDSearch.Init();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            // Closing the child here runs its Close logic whichever way the window was shut.
            _fSA_VCDSearch.Close();
        }
    }
}
