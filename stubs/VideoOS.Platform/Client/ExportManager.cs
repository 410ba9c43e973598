// Stand-in for the host SDK (VideoOS.Platform.Client): a plug-in's part in the Smart Client's export.
namespace VideoOS.Platform.Client
{
    /// <summary>
    /// The host calls the hooks as an export starts and ends, and reads progress and errors.
    /// </summary>
    public abstract class ExportManager
    {
        protected ExportManager(ExportParameters exportParameters)
        {
            ExportParameters = exportParameters;
        }

        public ExportParameters ExportParameters { get; }

        public virtual bool IncludePluginFilesInExport
        {
            get { return false; }
        }

        public abstract string LastErrorMessage { get; }

        public abstract int Progress { get; }

        public abstract void ExportStarting();

        public abstract void ExportComplete();

        public abstract void ExportFailed();

        public abstract void ExportCancelled();
    }
}
