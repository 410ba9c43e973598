// Stand-in for the host SDK (VideoOS.Platform): the environment a plug-in is loaded in.
namespace VideoOS.Platform
{
    /// <summary>
    /// The host program that loads the plug-ins.
    /// </summary>
    public enum EnvironmentType
    {
        Service,
        Administration,
        SmartClient,
        Standalone
    }
}
