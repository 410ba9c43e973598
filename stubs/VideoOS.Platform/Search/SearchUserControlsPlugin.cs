// Stand-in for the host SDK (VideoOS.Platform): part of the Smart Client's search.
using System;

namespace VideoOS.Platform.Search
{
    /// <summary>
    /// Hands the host the user controls that show a plug-in's search results.
    /// </summary>
    public abstract class SearchUserControlsPlugin
    {
        public abstract Guid Id { get; }

        public abstract string Name { get; }

        public abstract void Init();

        public abstract void Close();

        /// <summary>
        /// The control for results whose SearchResultUserControlType is the given id, or null.
        /// </summary>
        public abstract SearchResultUserControl GenerateSearchResultUserControl(Guid searchResultUserControlType);
    }
}
