// Stand-in for the host SDK (VideoOS.Platform): part of the Smart Client's search.
namespace VideoOS.Platform.Search.FilterConfigurations
{
    /// <summary>
    /// How a search filter is configured; plug-ins add their own settings.
    /// </summary>
    public class FilterConfigurationBase
    {
    }
}
