// Stand-in for the host SDK (VideoOS.Platform): a tab the Management Client adds to an item's page.
namespace VideoOS.Platform.Admin
{
    public abstract class TabPlugin
    {
    }
}
