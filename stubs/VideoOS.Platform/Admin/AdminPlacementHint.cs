// Stand-in for the host SDK (VideoOS.Platform): where the Management Client places a plug-in's nodes.
namespace VideoOS.Platform.Admin
{
    public enum AdminPlacementHint
    {
        Management,
        Servers,
        Devices
    }
}
