// Stand-in for the host SDK (VideoOS.Platform): a node of the Management Client's tree.
namespace VideoOS.Platform.Admin
{
    public class ItemNode
    {
    }
}
