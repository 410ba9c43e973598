/*
 * Remote-focus toolbar control that only loads its XAML layout and holds no logic of its own.
 */
using InsightViewer.Core.RemoteFocus;
using VideoOS.Platform.Client;

namespace InsightViewer.Client
{
    /// <summary>
    /// Interaction logic for InsightViewerRemoteFocusToolbarPluginWpfUserControl.xaml
    /// </summary>
    public partial class InsightViewerRemoteFocusToolbarPluginWpfUserControl : ToolbarPluginWpfUserControl
    {
        public InsightViewerRemoteFocusToolbarPluginWpfUserControl()
        {
            InitializeComponent();
        }
    }
}
