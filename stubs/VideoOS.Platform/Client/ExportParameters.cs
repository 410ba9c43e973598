// Stand-in for the host SDK (VideoOS.Platform): part of the Smart Client's views.
namespace VideoOS.Platform.Client
{
    public class ExportParameters
    {
    }
}
