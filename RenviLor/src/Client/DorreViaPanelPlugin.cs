/*
 * Keeps the connection settings for a settings panel: a server address and port, a proxy address
 * and port, a certificate string and two flags. Init loads the stored plugin properties over
 * hard-coded defaults and records any load failure in Status. GenerateUserControl hands this
 * object to the panel control, and TrySaveChanges writes every value back as text and saves it.
 * The control copies the values in its constructor, so Init has to run before GenerateUserControl
 * for the control to show the stored settings.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VideoOS.Platform;
using VideoOS.Platform.Client;

namespace RenviLor.Client
{
    public class DorreViaPanelPlugin : SettingsPanelPlugin
    {
        public readonly string PropFSSAdd = "Ixdalin.Property.FSSAddress";
        public readonly string PropFSSPort = "Ixdalin.Property.FSSPort";
        /// <summary>
        /// The VCDSS keys store the RTSPProxy and RTSPProxyPort values, not separate settings.
        /// </summary>
        public readonly string PropVCDSSAdd = "Ixdalin.Property.VCDSSAddress";
        public readonly string PropVCDSSPort = "Ixdalin.Property.VCDSSPort";
        public readonly string PropCert = "Ixdalin.Property.Cert";
        
        public readonly string PropUseCache = "Ixdalin.Property.UseCache";
        public readonly string PropPostSearchFilter = "Ixdalin.Property.PostSearchResults";

        private System.Windows.Controls.UserControl _userControl;

        public string FSSServerAddress { get; set; }
        public int FSSPort { get; set; }
        public string RTSPProxy { get; set; }
        public int RTSPProxyPort { get; set; }
        public string Certificate { get; set; }
        public bool UseCachedResults { get; set; }
        public bool UsePostResultFilter { get; set; }

        public override Guid Id
        {
            get { return FSA_PluginDefinition.DorreViaPanel; }
        }

        public override string Title
        {
            get { return "RenviLor"; }
        }

		/// <summary>
		/// Holds "Ok!" after a clean Init, or the message of the exception that stopped loading.
		/// </summary>
		public string Status { get; private set; }

        public override void Close()
        {
        }

        public override void CloseUserControl()
        {
            // Dropping the reference means the next GenerateUserControl builds a fresh control
            // from the current values.
            _userControl = null;
        }

        public override System.Windows.Controls.UserControl GenerateUserControl()
        {
            _userControl = new DorreVia.Client.DorreViaPanelControl(this);
            return _userControl;
        }

        public override void Init()
        {
            // Stored values must be loaded before the GetProperty reads below; saving passes the
            // same false argument.
            LoadProperties(false);

			// Initialize Status;
			this.Status = "Ok!";

			// These defaults stay for each key whose stored value is null or empty.
			this.FSSServerAddress = "localhost";
			this.FSSPort = 5678;
			this.RTSPProxy = "127.0.0.1";
			this.RTSPProxyPort = 3554;
			this.Certificate = "127.0.0.1";
            this.UseCachedResults = false;
            this.UsePostResultFilter = false;
			

			// One try covers every read, so a bad stored value such as port "abc" makes Convert
			// throw, skips all later keys, leaves them at their defaults and puts the error in
			// Status.
			try
			{
				if (!String.IsNullOrEmpty(GetProperty(this.PropFSSAdd)))
				{
					this.FSSServerAddress = GetProperty(PropFSSAdd);
				}


				if (!String.IsNullOrEmpty(GetProperty(this.PropFSSPort)))
				{
					this.FSSPort = Convert.ToInt32(GetProperty(PropFSSPort));
				}

				if (!String.IsNullOrEmpty(GetProperty(this.PropVCDSSAdd)))
				{
					this.RTSPProxy = GetProperty(PropVCDSSAdd);
				}

				if (!String.IsNullOrEmpty(GetProperty(this.PropVCDSSPort)))
				{
					this.RTSPProxyPort = Convert.ToInt32(GetProperty(PropVCDSSPort));
				}

				if (!String.IsNullOrEmpty(GetProperty(this.PropCert)))
				{
					this.Certificate = GetProperty(PropCert);
				}

                if (!String.IsNullOrEmpty(GetProperty(this.PropUseCache)))
                {
                    // Convert.ToBoolean accepts "True" and "False" in any case, which is what
                    // bool.ToString writes in TrySaveChanges.
                    this.UseCachedResults = Convert.ToBoolean(GetProperty(PropUseCache));
                }

                if (!String.IsNullOrEmpty(GetProperty(this.PropPostSearchFilter)))
                {
                    this.UsePostResultFilter = Convert.ToBoolean(GetProperty(PropPostSearchFilter));
                }

    }
			catch (Exception e)
			{
				this.Status = e.Message;
			}
		
	}

        /// <summary>
        /// Returns false with the exception's message if any write or the save throws; on success
        /// the message is "Properties updated."
        /// </summary>
        public override bool TrySaveChanges(out string errorMessage)
        {
            try
            {
                SetProperty(PropFSSAdd, FSSServerAddress);
                SetProperty(PropFSSPort, FSSPort.ToString());
                SetProperty(PropVCDSSAdd, RTSPProxy);
                SetProperty(PropVCDSSPort, RTSPProxyPort.ToString());
                SetProperty(PropCert, Certificate);
                SetProperty(PropUseCache, UseCachedResults.ToString());
                SetProperty(PropPostSearchFilter, UsePostResultFilter.ToString());

                SaveProperties(false);
            }
            catch (Exception e)
            {
                errorMessage = (e.Message);
                return false;
            }

            errorMessage = "Properties updated.";
            return true;
        }
    }
}
