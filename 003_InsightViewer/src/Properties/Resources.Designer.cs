namespace InsightViewer.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("InsightViewer.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static global::System.Drawing.Bitmap btn_cell_remoteFocus_opticalZoom_selected
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("btn_cell_remoteFocus_opticalZoom_selected", resourceCulture); }
        }

        internal static global::System.Drawing.Bitmap ButtonRefresh
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("ButtonRefresh", resourceCulture); }
        }

        internal static global::System.Drawing.Bitmap ConnectingToServer
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("ConnectingToServer", resourceCulture); }
        }

        internal static global::System.Drawing.Bitmap FisheyeToolBar
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("FisheyeToolBar", resourceCulture); }
        }

        internal static global::System.Drawing.Bitmap NoVideo
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("NoVideo", resourceCulture); }
        }

        internal static global::System.Drawing.Bitmap Server
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("Server", resourceCulture); }
        }

        internal static global::System.Drawing.Bitmap VCA
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("VCA", resourceCulture); }
        }

        internal static global::System.Drawing.Bitmap VCAToolBar
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("VCAToolBar", resourceCulture); }
        }
    }
}
