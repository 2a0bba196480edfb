// Stand-in for the VMS SDK's Management Client plug-in types (VideoOS.Platform.Admin).
using System;
using System.Collections.Generic;
using System.Drawing;

namespace VideoOS.Platform.Admin
{
    public abstract class TabPlugin
    {
        public abstract Guid AssociatedKind { get; }
        public abstract Guid Id { get; }
        public abstract Image Icon { get; }
        public abstract string Name { get; }
        public abstract void Init();
        public abstract void Close();
        public abstract TabUserControl GenerateUserControl(Item item);
        public abstract bool IsVisible(Item associatedItem);
        public abstract Dictionary<string, string> GetConfigurationReportProperties(Item item);
    }

    public class TabUserControl : System.Windows.Forms.UserControl
    {
        /// <summary>The host listens to this to learn that the user changed the configuration.</summary>
        public event EventHandler ConfigurationChangedByUser;

        public virtual void Init() { }
        public virtual void Close() { }
        public virtual bool ValidateAndSave() => true;

        protected void FireConfigurationChanged() => ConfigurationChangedByUser?.Invoke(this, EventArgs.Empty);
    }
}
