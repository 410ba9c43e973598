// Stand-in for the host SDK (VideoOS.Platform): part of the Smart Client's search.
using System;
using VideoOS.Platform.Search.FilterConfigurations;

namespace VideoOS.Platform.Search
{
    /// <summary>
    /// One filter of a category; the user's value for it is kept in the search scope.
    /// </summary>
    public class SearchFilter
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public FilterConfigurationBase Configuration { get; set; }
    }
}
