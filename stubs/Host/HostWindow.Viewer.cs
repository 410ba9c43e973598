// Stand-in for the Management Client's camera pages and the Smart Client's views: the cameras with
// the plug-ins' camera tabs, and the views of the site file with their view items, live and
// playback, as the host joins them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;
using Message = VideoOS.Platform.Messaging.Message;

namespace Host
{
    public partial class HostWindow
    {
        public const string WindowStateChangedIndication = "SmartClient.WindowStateChangedIndication";
        public const string SelectedViewItemChangedIndication = "SmartClient.SelectedViewItemChangedIndication";

        private readonly List<Action> _viewerClosers = new List<Action>();

        /// <summary>
        /// The camera tabs shown: camera name and tab name.
        /// </summary>
        public List<Tuple<string, string>> CameraTabs { get; } = new List<Tuple<string, string>>();

        /// <summary>
        /// The Smart Client's playback clock.
        /// </summary>
        public PlaybackClock Playback { get; private set; }

        partial void AddCameraNodes(TreeView tree, List<PluginDefinition> definitions)
        {
            List<TabPlugin> tabPlugins = definitions.SelectMany(d => d.TabPlugins).Where(p => p.AssociatedKind == Kind.Camera).ToList();
            foreach (TabPlugin plugin in tabPlugins)
            {
                plugin.Init();
                _viewerClosers.Add(plugin.Close);
            }
            var camerasNode = new TreeNode("Cameras");
            foreach (Item camera in Configuration.Instance.GetItemsByKind(Kind.Camera).SelectMany(folder => folder.GetChildren()))
            {
                var cameraNode = new TreeNode(camera.Name);
                foreach (TabPlugin plugin in tabPlugins.Where(p => p.IsVisible(camera)))
                {
                    TabPlugin shownPlugin = plugin;
                    Item shownCamera = camera;
                    cameraNode.Nodes.Add(new TreeNode(plugin.Name) { Tag = (Func<Control>)(() => shownPlugin.GenerateUserControl(shownCamera)) });
                    CameraTabs.Add(Tuple.Create(camera.Name, plugin.Name));
                }
                camerasNode.Nodes.Add(cameraNode);
            }
            tree.Nodes.Add(camerasNode);
            FormClosed += (s, e) => _viewerClosers.ForEach(close => close());
        }

        partial void AddSmartClientNodes(TreeView tree, List<PluginDefinition> definitions)
        {
            ClientControl.Instance.UiThreadControl = this;
            // Like the Smart Client, the host logs what a plug-in throws on the UI thread and goes on.
            Application.ThreadException += (s, e) => EnvironmentManager.Instance.ExceptionHandler("SmartClient", e.Exception);
            Playback = new PlaybackClock();
            var viewItemPlugins = definitions.SelectMany(d => d.ViewItemPlugins).ToList();
            var toolbarPlugins = definitions.SelectMany(d => d.ViewItemToolbarPlugins).ToList();
            foreach (ViewItemPlugin plugin in viewItemPlugins)
            {
                plugin.Init();
                _viewerClosers.Add(plugin.Close);
            }
            foreach (ViewItemToolbarPlugin plugin in toolbarPlugins)
            {
                plugin.Init();
                _viewerClosers.Add(plugin.Close);
            }
            var viewsNode = new TreeNode("Views");
            // Views come from the site file's SmartClientViews entries in this stub, unlike the
            // Smart Client, which gets the user's views from the server.
            foreach (JObject view in SiteFile.Children(SiteFile.Instance.Root, "SmartClientViews"))
            {
                JObject shownView = view;
                viewsNode.Nodes.Add(new TreeNode((string)view["Name"])
                {
                    Tag = (Func<Control>)(() =>
                    {
                        var control = new SmartClientView(shownView, viewItemPlugins, toolbarPlugins, Playback);
                        ReleaseShown = released => control.CloseView();
                        return control;
                    })
                });
            }
            tree.Nodes.Add(viewsNode);
            if (viewsNode.Nodes.Count > 0)
            {
                // Like the Smart Client, the host opens with the first view.
                Shown += (s, e) => tree.SelectedNode = viewsNode.Nodes[0];
            }
            Resize += (s, e) => EnvironmentManager.Instance.PostMessage(new Message(WindowStateChangedIndication,
                WindowState == FormWindowState.Minimized ? "MinimizeWindow" : WindowState == FormWindowState.Maximized ? "MaximizeWindow" : "RestoreWindow"));
            FormClosed += (s, e) =>
            {
                Show((TreeNode)null);
                Playback.Close();
                _viewerClosers.ForEach(close => close());
            };
        }
    }

    /// <summary>
    /// The Smart Client's playback time: it answers GetCurrentPlaybackTimeRequest, follows "Goto"
    /// playback commands, and announces each new time with PlaybackCurrentTimeIndication.
    /// </summary>
    public class PlaybackClock
    {
        private readonly List<object> _receivers = new List<object>();
        private readonly Timer _timer = new Timer { Interval = 200 };

        public PlaybackClock()
        {
            Time = DateTime.UtcNow.AddMinutes(-5);
            _receivers.Add(EnvironmentManager.Instance.RegisterReceiver((m, d, s) => Time, new MessageIdFilter(MessageId.SmartClient.GetCurrentPlaybackTimeRequest)));
            _receivers.Add(EnvironmentManager.Instance.RegisterReceiver(OnPlaybackCommand, new MessageIdFilter(MessageId.SmartClient.PlaybackCommand)));
            // Playing only moves forward at normal speed, 200 ms of playback time per 200 ms tick,
            // unlike the Smart Client, which also plays in reverse and at other speeds.
            _timer.Tick += (s, e) => MoveTo(Time.AddMilliseconds(_timer.Interval));
        }

        public DateTime Time { get; private set; }

        public bool Playing
        {
            get { return _timer.Enabled; }
            set { _timer.Enabled = value; }
        }

        public event EventHandler TimeChanged;

        public void MoveTo(DateTime time)
        {
            Time = time > DateTime.UtcNow ? DateTime.UtcNow : time;
            EnvironmentManager.Instance.PostMessage(new Message(MessageId.SmartClient.PlaybackCurrentTimeIndication, Time));
            TimeChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sends a playback command to the selected view item.
        /// </summary>
        public void Command(string command)
        {
            EnvironmentManager.Instance.PostMessage(new Message(MessageId.SmartClient.PlaybackIndication, new PlaybackCommandData { Command = command, DateTime = Time }));
        }

        public void Close()
        {
            _timer.Stop();
            _receivers.ForEach(EnvironmentManager.Instance.UnRegisterReceiver);
            _receivers.Clear();
        }

        private object OnPlaybackCommand(Message message, FQID destination, FQID sender)
        {
            var command = message.Data as PlaybackCommandData;
            // Only Goto moves the clock in this stub; any other command is ignored, unlike the
            // Smart Client, which also acts on commands such as play, stop and frame steps.
            if (command?.Command == "Goto")
            {
                MoveTo(command.DateTime);
            }
            return null;
        }
    }

    /// <summary>
    /// A view of the site file: its view items in a row, each with its toolbar buttons, under the
    /// Smart Client's mode and playback controls.
    /// </summary>
    public class SmartClientView : UserControl
    {
        private readonly List<Action> _closers = new List<Action>();
        private readonly Label _timeLabel = new Label { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        private readonly PlaybackClock _playback;
        private readonly ViewLayoutItem _layout;

        public SmartClientView(JObject view, List<ViewItemPlugin> viewItemPlugins, List<ViewItemToolbarPlugin> toolbarPlugins, PlaybackClock playback)
        {
            _playback = playback;
            ServerId serverId = Configuration.Instance.MasterSite.ServerId;
            Guid viewId = (Guid)view["Id"];
            _layout = new ViewLayoutItem(new FQID(serverId, Guid.Empty, viewId, FolderType.No, Kind.View), (string)view["Name"]);
            Window = new Item(new FQID(serverId, Guid.Empty, viewId, FolderType.No, Kind.Window), "Main window");
            JObject[] viewItems = SiteFile.Children(view, "ViewItems").ToArray();
            foreach (JObject viewItem in viewItems)
            {
                _layout.Instances.Add(new Item(new FQID(serverId, viewId, (Guid)viewItem["Id"], FolderType.No, Kind.View), (string)viewItem["Name"]));
            }
            // Every view item gets an equal column in a single row, unlike the Smart Client, which
            // places items by the view's layout; two items give two 50 percent columns, and a view
            // with no items still gets one column.
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = Math.Max(1, viewItems.Length), RowCount = 1 };
            for (int i = 0; i < grid.ColumnCount; i++)
            {
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / grid.ColumnCount));
            }
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(grid);
            Controls.Add(ModeBar());
            for (int index = 0; index < viewItems.Length; index++)
            {
                JObject viewItem = viewItems[index];
                ViewItemPlugin plugin = viewItemPlugins.FirstOrDefault(p => p.Id == (Guid)viewItem["ViewItemPluginId"]);
                if (plugin != null)
                {
                    grid.Controls.Add(CreateViewItem(plugin, viewItem, index, toolbarPlugins), index, 0);
                }
            }
            _playback.TimeChanged += OnTimeChanged;
            _closers.Add(() => _playback.TimeChanged -= OnTimeChanged);
            OnTimeChanged(this, EventArgs.Empty);
        }

        public Item Window { get; }

        /// <summary>
        /// The view items' managers and controls, in view order.
        /// </summary>
        public List<ViewItemManager> Managers { get; } = new List<ViewItemManager>();

        public List<ViewItemUserControl> ViewItemControls { get; } = new List<ViewItemUserControl>();

        public List<ViewItemToolbarPluginInstance> ToolbarInstances { get; } = new List<ViewItemToolbarPluginInstance>();

        /// <summary>
        /// Switches the client's mode and tells the plug-ins.
        /// </summary>
        public void SetMode(Mode mode)
        {
            EnvironmentManager.Instance.Mode = mode;
            _playback.Playing = false;
            EnvironmentManager.Instance.PostMessage(new Message(MessageId.System.ModeChangedIndication, mode));
            if (mode == Mode.ClientPlayback)
            {
                _playback.MoveTo(_playback.Time);
            }
        }

        /// <summary>
        /// Selects a view item, as a click on it does.
        /// </summary>
        public void Select(int index)
        {
            for (int i = 0; i < ViewItemControls.Count; i++)
            {
                ViewItemControls[i].Selected = i == index;
            }
            EnvironmentManager.Instance.PostMessage(new Message(HostWindow.SelectedViewItemChangedIndication, _layout.Instances[index].FQID));
        }

        public void CloseView()
        {
            foreach (ViewItemUserControl control in ViewItemControls)
            {
                control.Close();
            }
            foreach (ViewItemToolbarPluginInstance instance in ToolbarInstances)
            {
                instance.Close();
            }
            _closers.ForEach(close => close());
        }

        private Control CreateViewItem(ViewItemPlugin plugin, JObject viewItem, int index, List<ViewItemToolbarPlugin> toolbarPlugins)
        {
            Item instance = _layout.Instances[index];
            ViewItemManager manager = plugin.GenerateViewItemManager();
            manager.FQID = new FQID(instance.FQID.ServerId, instance.FQID.ParentId, instance.FQID.ObjectId, FolderType.No, Kind.View) { ObjectIdString = index.ToString() };
            manager.PropertiesKey = instance.FQID.ObjectId.ToString();
            var properties = ((JObject)viewItem["Properties"] ?? new JObject()).Properties().ToDictionary(p => p.Name, p => (string)p.Value);
            Item camera = viewItem["Camera"] == null ? null : Configuration.Instance.GetItem((Guid)viewItem["Camera"], Kind.Camera);
            if (camera != null)
            {
                properties[ClientControl.EmbeddedCameraFQIDProperty] = camera.FQID.ToXmlNode().OuterXml;
            }
            manager.LoadProperties(properties);
            manager.PropertiesLoaded();
            Managers.Add(manager);

            var frame = new Panel { Dock = DockStyle.Fill, Margin = new Padding(2) };
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 28 };
            toolbar.Controls.Add(new Label { Text = plugin.Name, AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            ViewItemUserControl control = manager.GenerateViewItemUserControl();
            control.Dock = DockStyle.Fill;
            control.WindowInformation = new WindowInformation { ViewAndLayoutItem = _layout, Window = Window };
            control.ClickEvent += (s, e) => Select(index);
            frame.Controls.Add(control);
            frame.Controls.Add(toolbar);
            ViewItemControls.Add(control);
            foreach (ViewItemToolbarPlugin toolbarPlugin in toolbarPlugins.Where(t => t.ViewItemToolbarPlaceDefinition.ViewItemIds.Contains(plugin.Id)))
            {
                AddToolbarButton(toolbar, toolbarPlugin, instance);
            }
            control.Init();
            return frame;
        }

        /// <summary>
        /// A button that follows the toolbar instance's Visible; its panel is WPF, which the host
        /// does not show under Mono.
        /// </summary>
        private void AddToolbarButton(FlowLayoutPanel toolbar, ViewItemToolbarPlugin toolbarPlugin, Item instance)
        {
            ViewItemToolbarPluginInstance toolbarInstance;
            try
            {
                toolbarInstance = toolbarPlugin.GenerateViewItemToolbarPluginInstance();
            }
            catch (TypeLoadException ex)
            {
                EnvironmentManager.Instance.Log(true, "Host", toolbarPlugin.Name + " not shown: " + ex.Message);
                return;
            }
            // The button stays disabled and a click never calls the instance's Activate, unlike
            // the Smart Client, whose toolbar button activates the instance when clicked.
            var button = new Button { AutoSize = true, Enabled = false };
            toolbarInstance.VisibleChanged += (s, e) => OnUiThread(button, () => button.Visible = toolbarInstance.Visible);
            toolbarInstance.Init(instance, Window);
            button.Text = toolbarInstance.Title;
            button.Visible = toolbarInstance.Visible;
            toolbar.Controls.Add(button);
            ToolbarInstances.Add(toolbarInstance);
        }

        private Control ModeBar()
        {
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32 };
            foreach (Mode mode in new[] { Mode.ClientLive, Mode.ClientPlayback, Mode.ClientSetup })
            {
                Mode shownMode = mode;
                var button = new Button { Text = mode.ToString().Replace("Client", string.Empty), AutoSize = true };
                button.Click += (s, e) => SetMode(shownMode);
                bar.Controls.Add(button);
            }
            AddPlaybackButton(bar, "-1 min", () => _playback.MoveTo(_playback.Time.AddMinutes(-1)));
            AddPlaybackButton(bar, "Play/Stop", () => _playback.Playing = !_playback.Playing);
            AddPlaybackButton(bar, "+1 min", () => _playback.MoveTo(_playback.Time.AddMinutes(1)));
            AddPlaybackButton(bar, "Next frame", () => _playback.Command("Next"));
            bar.Controls.Add(_timeLabel);
            return bar;
        }

        private static void AddPlaybackButton(FlowLayoutPanel bar, string text, Action action)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) => action();
            bar.Controls.Add(button);
        }

        private void OnTimeChanged(object sender, EventArgs e)
        {
            OnUiThread(_timeLabel, () => _timeLabel.Text = "Playback " + _playback.Time.ToLocalTime().ToString("HH:mm:ss.f"));
        }

        /// <summary>
        /// Runs the action on the UI thread: through the control, or through the host window while
        /// the control has no handle yet.
        /// </summary>
        private static void OnUiThread(Control control, Action action)
        {
            Control uiThread = control.IsHandleCreated ? control : ClientControl.Instance.UiThreadControl;
            if (uiThread != null && uiThread.IsHandleCreated && uiThread.InvokeRequired)
            {
                uiThread.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
    }

    /// <summary>
    /// A view; its children are the view item instances, in view order.
    /// </summary>
    public class ViewLayoutItem : Item
    {
        public ViewLayoutItem(FQID fqid, string name)
            : base(fqid, name)
        {
        }

        public List<Item> Instances { get; } = new List<Item>();

        public override HasChildren HasChildren
        {
            get { return Instances.Count > 0 ? HasChildren.Yes : HasChildren.No; }
        }

        public override List<Item> GetChildren()
        {
            return new List<Item>(Instances);
        }
    }
}
