// Stand-in for the host SDK (VideoOS.Platform): part of the Smart Client's search.
namespace VideoOS.Platform.Search.FilterValues
{
    /// <summary>
    /// The value of a search filter.
    /// </summary>
    public abstract class FilterValue
    {
    }
}
