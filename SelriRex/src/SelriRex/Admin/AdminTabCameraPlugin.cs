/*
 * Adds a configuration tab to camera items in the administration client. The plugin shows the tab
 * only for matching cameras and builds one control per item. The control loads that item's
 * associated properties under the same Guid that Id returns and mirrors the EnableFS entry into a
 * checkbox. When the user toggles the checkbox, the control writes the value back into the same
 * dictionary and raises a configuration change; ValidateAndSave then persists the dictionary.
 * GetConfigurationReportProperties reads properties keyed by that same Guid.
 */
using TorviRix.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using TorviRix;

namespace SelriRex.Admin
{
    public class AdminTabCameraPlugin : VideoOS.Platform.Admin.TabPlugin
    {
        Item _associatedItem;

        public override Guid AssociatedKind
        {
            get { return Kind.Camera; }
        }

        public override Guid Id
        {
            get { return SolreNia.IxdalinCommons.AdminTabPluginTabPlugin; }
        }

        public override Image Icon
        {
            get { return TorviRix.Properties.Resources.Ixdalin_TopNode_Single_Small; }
        }

        public override string Name
        {
            get { return "Ixdalin Configuration"; }
        }

        public override void Close()
        {
            
        }

        /// <summary>
        /// Each call creates a new control bound to the given item, and the field keeps only the
        /// most recent item.
        /// </summary>
        public override TabUserControl GenerateUserControl(Item item)
        {
            _associatedItem = item;
            return new AdminTabCameraUserControl(item);
        }

        public override void Init()
        {
            Loging.SendLog(false, "Init AdminTab Plugin with associatedProp: " + SolreNia.IxdalinCommons.AdminTabPluginTabPlugin.ToString(), ref AdminTabPluginDefinition.LogFile, "Main");
        }

        /// <summary>
        /// Shown only when the camera has a ProductID containing "IXDALIN" in any letter case;
        /// cameras without that property never get the tab.
        /// </summary>
        public override bool IsVisible(Item associatedItem)
        {
            // ContainsKey is checked first so that cameras without a ProductID return false
            // instead of throwing on the indexer.
            if (associatedItem.Properties.ContainsKey("ProductID") && associatedItem.Properties["ProductID"].ToUpper().Contains("IXDALIN"))
            {
                return true;
            }
            return false;
        }

        public override Dictionary<string, string> GetConfigurationReportProperties(Item item)
        {
            // A new AssociatedProperties is built for the report, keyed by Id, which is the Guid
            // the control loads and saves under.
            AssociatedProperties associatedProperties = new AssociatedProperties(item, Id);

            return associatedProperties.Properties;
        }
    }

    public class AdminTabCameraUserControl : TabUserControl
    {
        Item _associatedItem;

        public AdminTabCameraUserControl(Item item)
        {
            InitializeComponent();
            _associatedItem = item;
        }

        /// <summary>
        /// This flag is true while Init sets the checkbox from code, so OnCheckedChanged neither
        /// writes EnableFS back nor reports a change during loading.
        /// </summary>
        bool _ignoreChanged;

        AssociatedProperties _associatedProperties;

        public override void Init()
        {
            base.Init();

            _ignoreChanged = true;
            // The checkbox starts unchecked, so a camera with no EnableFS key shows as disabled.
            // The dictionary gets no key until the user toggles the box.
            this._cbEnableFS.Checked = false;
            _associatedProperties = Configuration.Instance.GetAssociatedProperties(_associatedItem, SolreNia.IxdalinCommons.AdminTabPluginTabPlugin);

            Loging.SendLog(false, "Init AdminTab Plugin with associatedProp: " + SolreNia.IxdalinCommons.AdminTabPluginTabPlugin.ToString() 
                + " on: " + _associatedItem.Name, ref AdminTabPluginDefinition.LogFile, "AdminTab");

            // A value that fails to parse leaves enableFS false, because TryParse always assigns its
            // output.
            bool enableFS = true;
            // bool.TryParse ignores case, so a stored "True" or "true" checks the box and "False"
            // clears it.
            if (_associatedProperties.Properties.ContainsKey("EnableFS"))
            {
                bool.TryParse(_associatedProperties.Properties["EnableFS"], out enableFS);
                this._cbEnableFS.Checked = enableFS;

                Loging.SendLog(false, "  - has EnableFS Key: " + enableFS +
                    " on: " + _associatedItem.Name, ref AdminTabPluginDefinition.LogFile, "AdminTab");
            }
            else
            {
                Loging.SendLog(false, "  - EnableFS Key not found on: " + _associatedItem.Name, ref AdminTabPluginDefinition.LogFile, "AdminTab");
            }

            // The flag is cleared only after the checkbox holds its loaded value, so later clicks
            // by the user are recorded.
            _ignoreChanged = false;
        }

        public override void Close()
        {
            base.Close();
        }

        public override bool ValidateAndSave()
        {
            // The whole dictionary is saved, including any EnableFS value set by OnCheckedChanged.
            // Because the method always returns true, the save is never rejected.
            Configuration.Instance.SaveAssociatedProperties(_associatedProperties);
            Loging.SendLog(false, "  - Saving Associated Props on: " + _associatedItem.Name, ref AdminTabPluginDefinition.LogFile, "AdminTab");
            return true;
        }

        private void OnCheckedChanged(object sender, EventArgs e)
        {
            if (!_ignoreChanged)
            {
                Loging.SendLog(false, "  - Changing EnableFS Prop to: " +this._cbEnableFS.Checked + " on: " + _associatedItem.Name, ref AdminTabPluginDefinition.LogFile, "AdminTab");
                // bool.ToString stores "True" or "False", which bool.TryParse in Init reads back.
                _associatedProperties.Properties["EnableFS"] = this._cbEnableFS.Checked.ToString();
                // This notifies the hosting admin client that the tab's configuration has changed.
                FireConfigurationChanged();
            }
        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.CheckBox _cbEnableFS;
        private System.Windows.Forms.TextBox textBox1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this._cbEnableFS = new System.Windows.Forms.CheckBox();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.textBox1);
            this.groupBox1.Controls.Add(this._cbEnableFS);
            this.groupBox1.Location = new System.Drawing.Point(3, 3);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(509, 87);
            this.groupBox1.TabIndex = 6;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Forensic Search Settings";
            // 
            // textBox1
            // 
            this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox1.Location = new System.Drawing.Point(6, 30);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.Size = new System.Drawing.Size(423, 28);
            this.textBox1.TabIndex = 5;
            this.textBox1.Text = "Make sure to enable cameras with Edge Analytics.\r\nIn best case the metadata stream is constantly recorded.";
            // 
            // _cbEnableFS
            // 
            this._cbEnableFS.AutoSize = true;
            this._cbEnableFS.Location = new System.Drawing.Point(6, 64);
            this._cbEnableFS.Name = "_cbEnableFS";
            this._cbEnableFS.Size = new System.Drawing.Size(253, 17);
            this._cbEnableFS.TabIndex = 4;
            this._cbEnableFS.Text = "Enable Camera in Ixdalin Forensic Search Agent";
            this._cbEnableFS.UseVisualStyleBackColor = true;
            this._cbEnableFS.CheckedChanged += new System.EventHandler(this.OnCheckedChanged);
            // 
            // AdminTabCameraUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox1);
            this.Name = "AdminTabCameraUserControl";
            this.Size = new System.Drawing.Size(527, 364);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
