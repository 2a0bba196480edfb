/*
 * Picks the control for each search filter configuration, and for each search result, by its
 * runtime type.
 */
using RenviLor.SearchAgent;
using VideoOS.Platform.Search;
using VideoOS.Platform.Search.FilterConfigurations;

namespace RenviLor.SearchUserControl
{
    /// <summary>
    /// Hands the Smart Client the plug-in's controls: the inline IVA editor, the status control and
    /// the result control.
    /// </summary>
    public class FSA_SearchUserControlsPlugin : SearchUserControlsPlugin
    {
        public override SearchFilterEditControl GenerateSearchFilterEditControl(FilterConfigurationBase filterConfiguration)
        {
            if (filterConfiguration is FSAFilterConfiguration)
            {
                return new FSA_VCDInlineEditControl((FSAFilterConfiguration)filterConfiguration);
            }
            if (filterConfiguration is StatusFilterConfiguration)
            {
                return new FSA_StatusFilterEditControl((StatusFilterConfiguration)filterConfiguration);
            }
            // Any other configuration, or a null one, gets null, because an is check fails on
            // null.
            return null;
        }

        public override SearchResultUserControl GenerateSearchResultUserControl(SearchResultData searchResultData)
        {
            // A result of any other type, or a null result, gets no control.
            return searchResultData is IxdalinFSAResultData ? new FSA_SearchResultUserControl() : null;
        }
    }
}
