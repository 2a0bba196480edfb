/*
 * Shows search status text in a filter control. On Init it subscribes to StatusChanged when the
 * filter value is a FilterValue_Status, and writes each reported string to the label. Any other
 * filter value type leaves the label unchanged.
 */
using System;
using RenviLor.SearchAgent;
using System.Windows.Controls;
using VideoOS.Platform;
using VideoOS.Platform.Search;

namespace RenviLor.SearchUserControl
{
    /// <summary>
    /// Interaction logic for FSA_StatusFilterEditControl.xaml
    /// </summary>
    public partial class FSA_StatusFilterEditControl : SearchFilterEditControl
    {
        public FSA_StatusFilterEditControl(StatusFilterConfiguration filterconfig)
        {
            InitializeComponent();
        }

        public override void Init()
        {
            base.Init();

            FilterValue_Status statusValue = FilterValue as FilterValue_Status;
            if (statusValue != null)
            {
                statusValue.StatusChanged += OnStatusChanged;
            }
        }

        private void OnStatusChanged(string status)
        {
            // The label is a WPF control and must be set on the UI thread, so the update goes
            // through CallOnUiThread whatever thread raised StatusChanged.
            ClientControl.Instance.CallOnUiThread(new Action(() =>
            {
                lock (_statusLabel)
                {
                    _statusLabel.Content = status;
                }
            }));
        }
    }
}
