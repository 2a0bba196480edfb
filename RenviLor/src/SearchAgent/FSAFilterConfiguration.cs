/*
 * Filter configuration that carries a search handler config and asks the platform to show a custom
 * edit control.
 */
namespace RenviLor.SearchAgent
{
    public class FSAFilterConfiguration : VideoOS.Platform.Search.FilterConfigurations.FilterConfigurationBase
	{
		public SolleFen.Core.SearchHandlerConfig SearchConfig { get; set; }
		#region Constructor
		public FSAFilterConfiguration()
		{
            DisplayMode = VideoOS.Platform.Search.FilterConfigurations.EditControlDisplayMode.Custom;
		}
        #endregion
    }
}
