// Stand-in for the host SDK (VideoOS.Platform): part of the Smart Client's search.
namespace VideoOS.Platform.Search
{
    public abstract class SearchAgentPlugin
    {
    }
}
