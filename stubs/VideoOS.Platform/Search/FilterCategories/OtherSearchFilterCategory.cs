// Stand-in for the host SDK (VideoOS.Platform): part of the Smart Client's search.
using System.Collections.Generic;
using System.Drawing;

namespace VideoOS.Platform.Search.FilterCategories
{
    /// <summary>
    /// A filter category of a plug-in, listed under its own name.
    /// </summary>
    public class OtherSearchFilterCategory : SearchFilterCategory
    {
        public OtherSearchFilterCategory(string name, Icon icon, List<SearchFilter> filters) : base(name, icon, filters)
        {
        }
    }
}
