// Stand-in for the host SDK (VideoOS.Platform): part of the Smart Client's search.
using System.Collections.Generic;
using System.Drawing;

namespace VideoOS.Platform.Search
{
    /// <summary>
    /// A named group of search filters shown together in the search workspace.
    /// </summary>
    public abstract class SearchFilterCategory
    {
        protected SearchFilterCategory(string name, Icon icon, List<SearchFilter> filters)
        {
            Name = name;
            Icon = icon;
            Filters = filters ?? new List<SearchFilter>();
        }

        public string Name { get; }

        public Icon Icon { get; }

        public List<SearchFilter> Filters { get; }
    }
}
