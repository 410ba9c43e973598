// Stand-in for the host SDK (VideoOS.Platform): a page of the Smart Client's options dialog.
namespace VideoOS.Platform.Admin
{
    /// <summary>
    /// A page of the options dialog; none of the plug-ins offers one.
    /// </summary>
    public abstract class ToolsOptionsDialogPlugin
    {
    }
}
