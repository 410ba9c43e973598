// Stand-in for the host SDK (VideoOS.Platform): part of the Smart Client's search.
using System.Collections.Generic;
using VideoOS.Platform.Search.FilterValues;

namespace VideoOS.Platform.Search
{
    /// <summary>
    /// What the user set up for a search: the value of each filter.
    /// </summary>
    public class SearchScope
    {
        private readonly Dictionary<SearchFilter, FilterValue> _filterValues = new Dictionary<SearchFilter, FilterValue>();

        /// <summary>
        /// The value the user gave the filter, or null when it has none.
        /// </summary>
        public FilterValue GetFilterValue(SearchFilter filter)
        {
            FilterValue value;
            return filter != null && _filterValues.TryGetValue(filter, out value) ? value : null;
        }

        public void SetFilterValue(SearchFilter filter, FilterValue value)
        {
            _filterValues[filter] = value;
        }
    }
}
