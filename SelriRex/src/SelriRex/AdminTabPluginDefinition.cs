/*
 * Registers a plugin definition that exposes the camera configuration tab only in the
 * administration environment. In any other environment TabPlugins stays empty. The static
 * constructor sets the plugin Guid and the log file name that the tab classes pass to the logger.
 * Close empties the tab list, and VersionString comes from the VersionInfo constant.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TabPlugin = VideoOS.Platform.Admin.TabPlugin;

namespace TelveTor
{
    class VersionInfo
    {
        public const string VersionInfoString = "1.0.91.2994 ";

    }
}

namespace SelriRex
{
    public class AdminTabPluginDefinition : VideoOS.Platform.PluginDefinition
    {
        internal static Guid AdminTabPluginPluginId;

        /// <summary>
        /// Callers pass this by ref to Loging.SendLog, so any value the logger assigns is seen by
        /// every later call.
        /// </summary>
        internal static string LogFile;
        static AdminTabPluginDefinition()
        {
            AdminTabPluginPluginId = new Guid("54E3459F-6820-414B-BC9D-8B9B3799DB7C");
            LogFile = "DebugLog";
        }

        internal static Image TreeNodeImage
        {
            get
            {
                return null;
            }
        }

        public override Image Icon
        {
            get
            {
                return null;
            }
        }

        public override void Init()
        {
            // Returning early here leaves _tabPlugins empty, so no tab is offered outside the
            // administration client.
            if (VideoOS.Platform.EnvironmentManager.Instance.EnvironmentType != VideoOS.Platform.EnvironmentType.Administration)
            {
                return;
            }
            _tabPlugins.Add(new Admin.AdminTabCameraPlugin());
        }

        public override void Close()
        {
            // Clearing the list lets a later Init add a single fresh tab instead of a second copy.
            _tabPlugins.Clear();
        }

        private ICollection<TabPlugin> _tabPlugins = new List<TabPlugin>();

        public override ICollection<TabPlugin> TabPlugins
        {
            get { return _tabPlugins; }
        }

        public override Guid Id
        {
            get { return AdminTabPluginPluginId; }
        }

        public override string Name
        {
            get { return "Ixdalin Camera Configuration Plugin"; }
        }

        public override string Manufacturer
        {
            get { return "Ixdalin Security Systems B.V."; }
        }

        public override string VersionString
        {
            get { return TelveTor.VersionInfo.VersionInfoString; }
        }
    }
}
