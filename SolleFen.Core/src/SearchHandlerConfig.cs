using FSS;
using System.Threading;

namespace SolleFen.Core
{
    // Class holds suff that is specific for Config Searches.
    // Also provides ways to handle callbacks from FSS when search on going.
    public class SearchHandlerConfig : ASearchHandler
    {

        /// <summary>
        /// The name "Config Search" is what makes AsyncSearchWorker start a config search.
        /// </summary>
        public SearchHandlerConfig(CancellationToken cancel) : base("Config Search", cancel)
        {
            
        }

        public byte[] ActualSearchResult { get; private set; }

        //Get Search results
        public override void OnResultNotification(SearchResultNotification resultNotification)
        {
            foreach (var result in resultNotification.results)
            {
                // Only the last config result in a notification is kept. Other results leave it as
                // it is.
                if (result is ConfigResult)
                {
                    ActualSearchResult = (result as ConfigResult).searchConfig;
                }
            }
        }
        /// <summary>
        /// A null initial config keeps the current result.
        /// </summary>
        public void InitializeResult(byte[] initialConfig)
        {
            if (initialConfig != null)
            {
                ActualSearchResult = initialConfig;
            }           
        }
    }
}
