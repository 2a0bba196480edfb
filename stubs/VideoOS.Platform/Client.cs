// Stand-in for the VMS SDK's Smart Client settings panel base (VideoOS.Platform.Client): plug-in
// properties kept in settings-<plug-in id>.xml (or settings-<plug-in id>-user.xml) in the data folder.
using System;
using System.Collections.Generic;

namespace VideoOS.Platform.Client
{
    public abstract class SettingsPanelPlugin
    {
        Dictionary<string, string> _properties = new Dictionary<string, string>();

        public abstract Guid Id { get; }
        public abstract string Title { get; }
        public abstract void Init();
        public abstract void Close();
        public abstract void CloseUserControl();
        public abstract System.Windows.Controls.UserControl GenerateUserControl();
        public abstract bool TrySaveChanges(out string errorMessage);

        string FileName(bool userSettings) => "settings-" + Id + (userSettings ? "-user" : "");

        public void LoadProperties(bool userSettings) => _properties = DataFolder.ReadProperties(FileName(userSettings));

        public void SaveProperties(bool userSettings) => DataFolder.WriteProperties(FileName(userSettings), _properties);

        /// <summary>Null when the property is not set.</summary>
        public string GetProperty(string key) => _properties.TryGetValue(key, out var value) ? value : null;

        public void SetProperty(string key, string value) => _properties[key] = value;

        public ICollection<string> GetPropertyKeys() => _properties.Keys;
    }
}
