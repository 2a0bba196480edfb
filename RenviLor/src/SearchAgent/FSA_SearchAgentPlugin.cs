using System;
using VideoOS.Platform.Client;
using System.Collections.Generic;
using RenviLor.Client;
using TorviRix;
using VideoOS.Platform.Search.FilterValues;
using VideoOS.Platform.Search;
using VideoOS.Platform.Search.FilterCategories;
using SolleFen.Core;
using System.Management;
using VideoOS.Platform;
using System.Windows;
using System.Xml.Serialization;

namespace RenviLor.SearchAgent
{
    /// <summary>
    /// Search agent that registers one filter category holding the IVA filter. Each search gets a
    /// definition built from the shared settings panel.
    /// </summary>
    public class FSA_SearchAgentPlugin : SearchAgentPlugin
    {
        #region Private Fields

        private bool _initialized;
        /// <summary>
        /// Set in the constructor and released in Close. CreateSearchDefinition casts it to
        /// DorreViaPanelPlugin, so a panel of any other type reaches the definition as
        /// null.
        /// </summary>
        private SettingsPanelPlugin settingsPanelPlugin = null;

        #endregion

        #region Public Properties

        /// <summary>
        ///     Gets the search filter category.
        /// </summary>
        /// <value>The search filter category.</value>
        public override SearchFilterCategory SearchFilterCategory { get; protected set; }

        public SearchHandlerConfig SearchConfig { get; protected set; }

        /// <summary>
        ///     Gets the Id.
        /// </summary>
        /// <value>The Id.</value>
        public override Guid Id { get; protected set; }
            = new Guid("8f23394b-f419-4810-8a0b-cd30c420d2c7");

        /// <summary>
        ///     Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public override string Name { get; protected set; }
            = "RenviLorSearchAgentPlugin";

        #endregion

        /// <summary>
        ///     Initializes a new instance of the <see cref="FSA_SearchAgentPlugin" /> class.
        /// </summary>
        public FSA_SearchAgentPlugin(SettingsPanelPlugin settingsPanelPluginIn)
        {
            // Set global setting panel
            settingsPanelPlugin = settingsPanelPluginIn;
            // Get current settings
            settingsPanelPlugin.GetPropertyKeys();
        }

        /// <summary>
        ///     Creates the search definition.
        /// </summary>
        /// <param name="searchScope">The search scope.</param>
        /// <returns>an instance of the search definition class.</returns>
        public override SearchDefinition CreateSearchDefinition(SearchScope searchScope)
        {
            // Pass and activate selected filters
            return new FSA_SearchDefinition(settingsPanelPlugin as DorreViaPanelPlugin, searchScope);
        }

        /// <summary>
        ///     Initializes this instance.
        /// </summary>
        public override void Init()
        {
            // With this guard, repeated Init calls keep the first category instead of building a
            // new one.
            if (!_initialized)
            {
                var icon = Properties.Resource.AgentIcon;

                var iSearchFilter = new List<SearchFilter>
                {
                    FSA_SearchDefinition.IVASearchFilter
                };

                // The category carries only the IVA filter taken from FSA_SearchDefinition. Other
                // filter classes in this project are not registered here.
                SearchFilterCategory = new OtherSearchFilterCategory("Ixdalin Forensic Search", icon, iSearchFilter);

                _initialized = true;
            }
        }

        /// <summary>
        ///     Closes this instance.
        /// </summary>
        public override void Close()
        {
            // Only an initialized agent drops its panel reference. _initialized stays true, so a
            // later Init does not rebuild the category.
            if (_initialized)
            {

                settingsPanelPlugin = null;
            }
        }
    }
}
