/*
 * Shows the plugin's settings in text boxes and checkboxes, writes each edit straight back to the
 * plugin and saves all settings through TrySaveChanges on every change. The port boxes accept only
 * typed digits, and three buttons open license text files found beside the executing assembly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using RenviLor.Client;

namespace DorreVia.Client
{
    /// <summary>
    /// Interaction logic for DorreViaPanelControl.xaml
    /// </summary>
    public partial class DorreViaPanelControl : UserControl
    {
        private readonly DorreViaPanelPlugin _plugin;



        public DorreViaPanelControl(DorreViaPanelPlugin plugin)
        {
            _plugin = plugin;
            InitializeComponent();

            // These controls are hidden but still filled below, and their handlers still write to
            // the plugin.
            _lblCert.Visibility = Visibility.Hidden;
            Cert.Visibility = Visibility.Hidden;
            UseCache.Visibility = Visibility.Hidden;
            UsePostFilter.Visibility = Visibility.Hidden;
            _status.Visibility = Visibility.Hidden;
			_status.Content = _plugin.Status;
			VCDSS.Text = _plugin.RTSPProxy;
			VCDSSPort.Text = _plugin.RTSPProxyPort.ToString();
			FSSServer.Text = _plugin.FSSServerAddress;
			FSSPort.Text = _plugin.FSSPort.ToString();
			Cert.Text = _plugin.Certificate;
            UseCache.IsChecked = _plugin.UseCachedResults;
            UsePostFilter.IsChecked = _plugin.UsePostResultFilter;
            UseCache.ToolTip = "Keeps a cache of search results, that are used in case the search scope allowes to use the cache. This is a beta feature!";
        }

		/// <summary>
		/// One handler for all text boxes, picked by control Name; every change saves every
		/// setting. Clearing a port box makes Convert.ToInt32("") throw, so the plugin keeps the
		/// old port, nothing is saved and the message goes to the status label.
		/// </summary>
		void TextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			try
			{
				var s = sender as TextBox;
				switch (s.Name)
				{
					case "FSSServer":
						_plugin.FSSServerAddress = s.Text;
						break;
					case "FSSPort":
						_plugin.FSSPort = Convert.ToInt32(s.Text);
						break;
					case "VCDSS":
						_plugin.RTSPProxy = s.Text;
						break;
					case "VCDSSPort":
						_plugin.RTSPProxyPort = Convert.ToInt32(s.Text);
						break;
					case "Cert":
						_plugin.Certificate = s.Text;
						break;
					default:
						break;
				}
				string message;
				// The success message is not shown here, so the status label only changes on
				// failure.
				if (_plugin.TrySaveChanges(out message) == false)
				{
					_status.Content = message;
				}
			}
			catch (Exception f)
			{
				_status.Content = f.Message;
			}
		}

        void CheckBoxChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            var s = sender as CheckBox;
            switch (s.Name)
            {
                case "UsePostFilter":
                    {
                        _plugin.UsePostResultFilter = s.IsChecked.Value;
                        break;
                    }
                case "UseCache":
                    {
                        _plugin.UseCachedResults = s.IsChecked.Value;
                        break;
                    }
            }
            // Unlike the text handler, this puts the save result in the status label whether it
            // succeeds or fails.
            string message;
            _plugin.TrySaveChanges(out message);
            _status.Content = message;
        }

		/// <summary>
		/// Blocks any typed text that holds a non-digit, so "7" passes while "7a" sets Handled and
		/// is dropped.
		/// </summary>
		private void IntPreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			Regex r = new Regex("[^0-9]+");
			e.Handled = r.IsMatch(e.Text);
		}

		/// <summary>
		/// Builds the path from the executing assembly's folder and passes it to Process.Start; if
		/// the file is missing nothing happens.
		/// </summary>
		private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// Open file
			string myFile =
					   Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)
					   + "\\licenses.txt";
			if (File.Exists(myFile))
			{
				System.Diagnostics.Process.Start(myFile);
			}

		}

		/// <summary>
		/// Same as Button_Click, but for a terms file in the _Ixdalin_FSS_Bin subfolder.
		/// </summary>
		private void Button_MSClick(object sender, System.Windows.RoutedEventArgs e)
		{
			// Open file
			string myFile =
					   Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)
					   + "\\_Ixdalin_FSS_Bin\\3rd_party_software_terms_and_conditions.txt";
			if (File.Exists(myFile))
			{
				System.Diagnostics.Process.Start(myFile);
			}
		}
		
		/// <summary>
		/// Same again, for a license file in the vcs_plugins subfolder.
		/// </summary>
		private void Button_VCAClick(object sender, System.Windows.RoutedEventArgs e)
		{
			// Open file
			string myFile =
					   Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)
					   + "\\vcs_plugins\\open_source_licenses.txt";
			if (File.Exists(myFile))
			{
				System.Diagnostics.Process.Start(myFile);
			}
		}
	} 
}
