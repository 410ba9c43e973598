/*
 * Plugin export hook that asks for the plugin's files to be included and otherwise does nothing.
 * Every lifecycle callback is empty, the error text is empty and progress always reads 100.
 */
using VideoOS.Platform.Client;

namespace InsightViewer.Client
{
    public class InsightViewerExportManager : ExportManager
    {
        public InsightViewerExportManager(ExportParameters exportParameters) : base(exportParameters) { }

        public override bool IncludePluginFilesInExport => true;

        public override void ExportCancelled() { }

        public override void ExportComplete() { }

        public override void ExportFailed() { }

        public override void ExportStarting() { }

        public override string LastErrorMessage => "";

        public override int Progress => 100;
    }
}
