// Stand-in for the host SDK (VideoOS.Platform): part of the Smart Client's search.
using System;
using System.Collections.Generic;

namespace VideoOS.Platform.Search
{
    /// <summary>
    /// Hands the host the user controls that show a plug-in's search results. The plug-in names
    /// them in Init, so that no WPF type is touched before the search workspace opens.
    /// </summary>
    public abstract class SearchUserControlsPlugin
    {
        public abstract Guid Id { get; }

        public abstract string Name { get; }

        public abstract void Init();

        public abstract void Close();

        /// <summary>
        /// Result type (SearchResultData.SearchResultUserControlType) → type of the SearchResultUserControl that shows it.
        /// </summary>
        protected Dictionary<Guid, Type> SearchResultUserControlTypes { get; } = new Dictionary<Guid, Type>();

        /// <summary>
        /// A new control for results of the given type, or null when the plug-in has none.
        /// </summary>
        public SearchResultUserControl GenerateSearchResultUserControl(Guid searchResultUserControlType)
        {
            Type type;
            return SearchResultUserControlTypes.TryGetValue(searchResultUserControlType, out type) ? (SearchResultUserControl)Activator.CreateInstance(type) : null;
        }
    }
}
