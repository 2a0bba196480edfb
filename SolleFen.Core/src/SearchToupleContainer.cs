/*
 * Pairs one config-search handler with one IVA-search handler, along with active and enabled flags
 * and a metadata string. Cancel and the finalizer only drop both handler references.
 */
namespace SolleFen.Core
{
    public class SearchToupleContainer
    {
        public SearchHandlerConfig ConfigSearch { get; internal set; }
        public SearchHandlerIVA IvaSearch { get; internal set; }
        public bool IsActive { get; set; }
        public bool IsEnabled { get; set; }
        public string MetaItem { get; set; }

        public SearchToupleContainer(SearchHandlerConfig configSearch, SearchHandlerIVA ivaSearch, bool isEnabled, string meta)
        {
            ConfigSearch = configSearch;
            IvaSearch = ivaSearch;
            IsActive = false;
            IsEnabled = isEnabled;
            MetaItem = meta;
        }

        ~SearchToupleContainer()
        {
            ConfigSearch = null;
            IvaSearch = null;
        }

        /// <summary>
        /// Cancel only releases the references; it neither cancels a running search nor signals a
        /// worker.
        /// </summary>
        public void Cancel()
        {
            ConfigSearch = null;
            IvaSearch = null;
        }
    }


}
