/*
 * Code-behind for one progress row; it only loads its XAML, and its cancel click handler has an
 * empty body.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenviLor.SearchUserControl
{
    public partial class ProgressItem : UserControl
    {
        public ProgressItem()
        {
            InitializeComponent();
        }
        private void _cancelButton_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
