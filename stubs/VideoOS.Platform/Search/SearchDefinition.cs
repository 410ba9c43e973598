// Stand-in for the host SDK (VideoOS.Platform): part of the Smart Client's search.
using System;
using System.Collections.Generic;
using System.Threading;
using VideoOS.Platform.Search.Errors;

namespace VideoOS.Platform.Search
{
    /// <summary>
    /// One search set up by the user; the host calls Search and listens to the two events.
    /// </summary>
    public abstract class SearchDefinition : IDisposable
    {
        protected SearchDefinition(SearchScope searchScope)
        {
            SearchScope = searchScope ?? new SearchScope();
        }

        public SearchScope SearchScope { get; }

        /// <summary>
        /// Raised with each batch of results of a search session.
        /// </summary>
        public event EventHandler<SearchResultsReadyEventArgs> SearchResultsReady;

        /// <summary>
        /// Raised when a search session meets a problem.
        /// </summary>
        public event EventHandler<SearchErrorEventArgs> SearchErrorOccurred;

        /// <summary>
        /// Searches the items between from and to; returns when the search is over or cancelled.
        /// </summary>
        public abstract void Search(Guid sessionId, DateTime from, DateTime to, IEnumerable<Item> items, bool ascendingSortOrder, CancellationToken cancellationToken);

        protected void FireSearchResultsReadyEvent(Guid sessionId, IEnumerable<SearchResultData> results)
        {
            SearchResultsReady?.Invoke(this, new SearchResultsReadyEventArgs(sessionId, new List<SearchResultData>(results)));
        }

        protected void FireSearchErrorOccurredEvent(Guid sessionId, SearchError error)
        {
            SearchErrorOccurred?.Invoke(this, new SearchErrorEventArgs(sessionId, error));
        }

        public virtual void Dispose()
        {
        }
    }

    public class SearchResultsReadyEventArgs : EventArgs
    {
        public SearchResultsReadyEventArgs(Guid sessionId, List<SearchResultData> results)
        {
            SessionId = sessionId;
            Results = results;
        }

        public Guid SessionId { get; }

        public List<SearchResultData> Results { get; }
    }

    public class SearchErrorEventArgs : EventArgs
    {
        public SearchErrorEventArgs(Guid sessionId, SearchError error)
        {
            SessionId = sessionId;
            Error = error;
        }

        public Guid SessionId { get; }

        public SearchError Error { get; }
    }
}
