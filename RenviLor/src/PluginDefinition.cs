/*
 * Registers the plug-in with the VideoOS platform and, only when running inside the Smart Client,
 * builds one settings panel and one search agent that is given that panel. Init fills the two
 * private collections that the SearchAgentPlugins and SettingsPanelPlugins properties expose, and
 * Close empties them again. Outside the Smart Client both collections stay empty. The search
 * user-controls plug-in is created once per definition instance and returned in every environment.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using TorviRix;
using RenviLor.Client;
using RenviLor.SearchAgent;
using RenviLor.SearchUserControl;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Search;

namespace RenviLor
{
    /// <summary>
    /// Versioninfo
    /// </summary>
    class VersionInfo
    {
        /// <summary>
        /// Returned unchanged as VersionString and written into the initialization log line.
        /// </summary>
        public const string VersionInfoString = "1.0.91.2994 ";
    }

    public class FSA_PluginDefinition : PluginDefinition
    {
        internal static Guid DorreViaPanel = new Guid("a315a7d5-be50-45c3-b21b-0119996cd397");
        internal static Guid DorreViaKind = new Guid("7E29BB10-0947-4856-9448-C79A3A4680EC");
        /// <summary>
        /// Passed by ref to each Loging.SendLog call here, so the logging helper receives this
        /// static field itself rather than a copy of its value.
        /// </summary>
        internal static string LogFile = "DebugLog";

        private Collection<SettingsPanelPlugin> _settingsPanelPlugins = new Collection<SettingsPanelPlugin>();
        private Collection<SearchAgentPlugin> _searchAgentPlugins = new Collection<SearchAgentPlugin>();

        public override Guid Id { get { return new Guid("8c15d729-6a2a-484d-82ac-b9cf80d5c99c"); } }
        public override string Name { get { return "RenviLor"; } }
        public override string Manufacturer { get { return "Ixdalin Security Systems B.V."; } }
        public override string VersionString { get { return VersionInfo.VersionInfoString; } }
        public override Image Icon { get { return TorviRix.Properties.Resources.Ixdalin_TopNode_Single; } }

        public override IEnumerable<SearchAgentPlugin> SearchAgentPlugins { get { return _searchAgentPlugins; } }

        /// <summary>
        /// The auto-property initializer builds the array once, when the definition is constructed,
        /// so every get returns the same control plug-in instance.
        /// </summary>
        public override IEnumerable<SearchUserControlsPlugin> SearchUserControlsPlugins { get; } = new[]
        {
            new FSA_SearchUserControlsPlugin()
        };

        public override void Init()
        {
            if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.SmartClient)
            {
                Loging.SendLog(false, "Initializing Plugin: " + Name + " - " + VersionString, ref LogFile, "Main");

                _settingsPanelPlugins.Add(new DorreViaPanelPlugin());
                // Index 0 is the panel added on the previous line, so these two lines must stay in
                // this order; the agent is constructed with that same panel instance.
                _searchAgentPlugins.Add(new FSA_SearchAgentPlugin(_settingsPanelPlugins[0]));
            }
        }

        public override void Close()
        {
            Loging.SendLog(false, "UnInitializing Plugins", ref LogFile, "Main");

            // Clearing before base.Close drops the references Init created, so a later Init adds
            // fresh instances rather than appending to old ones.
            _settingsPanelPlugins.Clear();
            _searchAgentPlugins.Clear();
            base.Close();
        }

        public override Collection<SettingsPanelPlugin> SettingsPanelPlugins { get { return _settingsPanelPlugins; } }
    }
}
