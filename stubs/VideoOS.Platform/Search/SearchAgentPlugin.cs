// Stand-in for the host SDK (VideoOS.Platform): part of the Smart Client's search.
using System;

namespace VideoOS.Platform.Search
{
    /// <summary>
    /// A search agent: offers a filter category and creates a search definition for each search.
    /// </summary>
    public abstract class SearchAgentPlugin
    {
        public abstract Guid Id { get; protected set; }

        public abstract string Name { get; protected set; }

        public abstract SearchFilterCategory SearchFilterCategory { get; protected set; }

        public abstract SearchDefinition CreateSearchDefinition(SearchScope searchScope);

        public abstract void Init();

        public abstract void Close();
    }
}
