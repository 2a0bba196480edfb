// Stand-in for the VMS SDK's search framework (VideoOS.Platform.Search): the Smart Client hosts search
// agents, their filters, filter values and results through these types.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using VideoOS.Platform.Search.FilterConfigurations;
using VideoOS.Platform.Search.FilterValues;

namespace VideoOS.Platform.Search
{
    public abstract class SearchAgentPlugin
    {
        public abstract SearchFilterCategory SearchFilterCategory { get; protected set; }
        public abstract Guid Id { get; protected set; }
        public abstract string Name { get; protected set; }
        public abstract SearchDefinition CreateSearchDefinition(SearchScope searchScope);
        public abstract void Init();
        public abstract void Close();
    }

    /// <summary>Hands the Smart Client the plug-in's filter edit controls and result controls.</summary>
    public abstract class SearchUserControlsPlugin
    {
        /// <summary>The edit control for a filter configuration of the plug-in's, else null.</summary>
        public abstract SearchFilterEditControl GenerateSearchFilterEditControl(FilterConfigurationBase filterConfiguration);

        /// <summary>The control that shows a result of the plug-in's, else null.</summary>
        public abstract SearchResultUserControl GenerateSearchResultUserControl(SearchResultData searchResultData);
    }

    public class SearchFilterCategory
    {
        public SearchFilterCategory(string name, Icon icon, List<SearchFilter> searchFilters)
        {
            Name = name;
            Icon = icon;
            SearchFilters = searchFilters;
        }

        public string Name { get; }
        public Icon Icon { get; }
        public List<SearchFilter> SearchFilters { get; }
    }

    public class SearchScope
    {
        public List<Item> Items { get; set; } = new List<Item>();
        public DateTime From { get; set; }
        public DateTime To { get; set; }
    }

    public enum SearchCriteriaChangeType { Initial, Added, Set, Removed }

    public class SearchCriteriaChangedEventArgs : EventArgs
    {
        public SearchCriteriaChangeType ChangeType { get; set; }
        public SearchFilter SearchFilter { get; set; }
    }

    /// <summary>The filters the user picked and their values.</summary>
    public class SearchCriteria
    {
        readonly List<KeyValuePair<SearchFilter, FilterValueBase>> _values = new List<KeyValuePair<SearchFilter, FilterValueBase>>();

        public event EventHandler<SearchCriteriaChangedEventArgs> Changed;

        public IEnumerable<FilterValueBase> GetFilterValues(SearchFilter filter)
        {
            lock (_values)
                return _values.FindAll(v => v.Key == filter).ConvertAll(v => v.Value);
        }

        /// <summary>The host's part: a change of the user's, and the event that tells of it.</summary>
        public void Change(SearchCriteriaChangeType changeType, SearchFilter filter, FilterValueBase value)
        {
            lock (_values)
            {
                if (changeType == SearchCriteriaChangeType.Removed || changeType == SearchCriteriaChangeType.Set)
                    _values.RemoveAll(v => v.Key == filter);
                if (changeType != SearchCriteriaChangeType.Removed)
                    _values.Add(new KeyValuePair<SearchFilter, FilterValueBase>(filter, value));
            }
            Changed?.Invoke(this, new SearchCriteriaChangedEventArgs { ChangeType = changeType, SearchFilter = filter });
        }
    }

    public abstract class SearchFilter
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool UseInlineEdit { get; set; }
        public bool UsesScopeItems { get; set; }
        public abstract FilterValueBase CreateValue();
        public abstract void ResetValue(FilterValueBase value);
        public abstract FilterConfigurationBase GetFilterConfiguration();
    }

    public class SearchResultData
    {
        public SearchResultData(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }
        public string Title { get; set; }
        public Item Item { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
        public DateTime TriggerTime { get; set; }
    }

    /// <summary>One search of the user's: the host calls Init, then Search for each session, then Close.</summary>
    public abstract class SearchDefinition
    {
        protected SearchDefinition(SearchScope searchScope)
        {
            SearchScope = searchScope;
        }

        public SearchCriteria SearchCriteria { get; } = new SearchCriteria();
        public SearchScope SearchScope { get; }

        public event Action<Guid, IList<SearchResultData>> SearchResultsReady;
        public event Action<Guid, Errors.SearchError> ErrorOccurred;

        public virtual void Init() { }
        public virtual void Close() { }

        protected abstract void Search(Guid sessionId, DateTime from, DateTime to, IEnumerable<Item> items, CancellationToken cancellationToken);

        /// <summary>The host's part: runs a search session over the scope.</summary>
        public void StartSearch(Guid sessionId, CancellationToken cancellationToken) => Search(sessionId, SearchScope.From, SearchScope.To, SearchScope.Items, cancellationToken);

        protected void FireSearchResultsReadyEvent(Guid sessionId, IList<SearchResultData> results) => SearchResultsReady?.Invoke(sessionId, results);

        protected void FireErrorOccurredEvent(Guid sessionId, Errors.SearchError error) => ErrorOccurred?.Invoke(sessionId, error);
    }
}

namespace VideoOS.Platform.Search.FilterCategories
{
    public class OtherSearchFilterCategory : SearchFilterCategory
    {
        public OtherSearchFilterCategory(string name, Icon icon, List<SearchFilter> searchFilters) : base(name, icon, searchFilters)
        {
        }
    }
}

namespace VideoOS.Platform.Search.FilterValues
{
    public abstract class FilterValueBase
    {
        /// <summary>Raised when the value changes, so the Smart Client updates the search.</summary>
        public event EventHandler Changed;

        public abstract string FallbackDisplayValue();
        public virtual string Serialize() => "";
        public virtual bool Deserialize(string data) => true;

        protected void FireChangedEvent() => Changed?.Invoke(this, EventArgs.Empty);
    }

    public class StringFilterValue : FilterValueBase
    {
        public string Text { get; set; } = "";

        public override string FallbackDisplayValue() => Text;
        public override string Serialize() => Text;

        public override bool Deserialize(string data)
        {
            Text = data;
            return true;
        }
    }
}

namespace VideoOS.Platform.Search.FilterConfigurations
{
    public enum EditControlDisplayMode { Default, Custom }

    public class FilterConfigurationBase
    {
        public EditControlDisplayMode DisplayMode { get; set; }
    }
}

namespace VideoOS.Platform.Search.Errors
{
    public class SearchError
    {
        public SearchError(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class CustomSearchError : SearchError
    {
        public CustomSearchError(string message) : base(message) { }
    }

    public class ServerNotAvailableSearchError : SearchError
    {
        public ServerNotAvailableSearchError(string server) : base("Server not available: " + server) { }
    }

    public class InvalidFilterSearchError : SearchError
    {
        public InvalidFilterSearchError(string filter, string reason) : base("Invalid filter " + filter + ": " + reason) { }
    }
}
