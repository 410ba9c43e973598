/*
 * Drives the viewer plug-in end to end through the shared ViewerFixture, which exposes the client
 * and admin windows, the open view, its renderers and toolbars. Each test acts the way a user or
 * the host would, by setting the mode, moving playback time, clicking, dragging or posting
 * messages. It then polls with WaitFor until the effect reaches the renderer's options, a private
 * field read by reflection, or the pixels of the presented frame. Pixel checks map the 0–10000
 * metadata space onto the centred square the picture is drawn in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Host;
using InsightViewer.Core;
using MELTALIX.Enhancer.DllLoader;
using MELTALIX.Enhancer.Fisheye;
using Newtonsoft.Json.Linq;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;
using Xunit;
using static Plugins.Tests.ViewerFixture;
using Message = VideoOS.Platform.Messaging.Message;

namespace Plugins.Tests
{
    /// <summary>
    /// One test a job of 003, through the plug-in as the stand-in hosts join it.
    /// </summary>
    [Collection("Viewer")]
    public class ViewerJobTests
    {
        private readonly ViewerFixture _fixture;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts in live mode even when
        /// an earlier test in the shared fixture left the client in playback.
        /// </summary>
        public ViewerJobTests(ViewerFixture fixture)
        {
            _fixture = fixture;
            _fixture.SetMode(Mode.ClientLive);
        }

        /// <summary>
        /// Reads the first child of the first view item's layout item; toolbar messages below use
        /// its FQID to target that view item.
        /// </summary>
        private Item Instance
        {
            get { return _fixture.View.ViewItemControls[0].WindowInformation.ViewAndLayoutItem.GetChildren()[0]; }
        }

        /// <summary>
        /// Finds the toolbar by its composed type name; Single throws if there is no match or more
        /// than one.
        /// </summary>
        private ViewItemToolbarPluginInstance Toolbar(string name)
        {
            return _fixture.View.ToolbarInstances.Single(t => t.GetType().Name == "InsightViewerViewItem" + name + "ToolbarPluginInstance");
        }

        [Fact]
        public void ViewItem_ShowsLiveFramesWithStatusTextAndVcaOverlay()
        {
            Renderer renderer = _fixture.Renderer(0);
            WaitFor(() => (string)Get(renderer, "_statusText") == "Recording");
            // Checks that the renderer's input picture is 1024 pixels wide.
            Assert.Equal(1024u, renderer.Option.InVPicture.Width);
            WaitFor(() =>
            {
                Size size = renderer.Option.OutRoi.Size;
                // The picture is drawn as a centred square whose side is the shorter output edge;
                // for a 1280×720 output, side is 720, x0 is 280 and y0 is 0.
                int side = Math.Min(size.Width, size.Height);
                int x0 = (size.Width - side) / 2;
                int y0 = (size.Height - side) / 2;
                using (Bitmap frame = _fixture.PresentedFrame(0))
                {
                    // The placeholder picture, and the rule "Gate line" (x = 5000 of 10000) over it.
                    Color picture = frame.GetPixel(x0 + side / 10, y0 + side * 8 / 10);
                    // Checks five pixels from −2 to +2 around the horizontal centre so a line that
                    // is off by a pixel or two still counts; the colour test asks for high red and
                    // green with little blue.
                    bool gateLine = Enumerable.Range(-2, 5).Select(d => frame.GetPixel(x0 + side / 2 + d, y0 + side * 8 / 10)).Any(c => c.R > 200 && c.G > 200 && c.B < 80);
                    // The picture sample must be grey (equal red and green, above 60). The pixel
                    // near the left edge at mid height must have zero red.
                    return picture.R > 60 && picture.R == picture.G && gateLine && frame.GetPixel(2, size.Height / 2).R == 0;
                }
            });

            // Properties loaded after the control is made but before the host's Init wait for Init.
            var manager = new InsightViewer.Client.InsightViewerViewItemManager(null);
            manager.SetProperty(ClientControl.EmbeddedCameraFQIDProperty, Configuration.Instance.GetItem(new Guid(ParkingCamera), Kind.Camera).FQID.ToXmlNode().OuterXml);
            manager.GenerateViewItemUserControl();
            manager.PropertiesLoaded();
            Assert.True(manager.IsPropertiesLoaded);
        }

        [Fact]
        public void ViewItem_InPlayback_ShowsFrameAndMetadataAtClientTime()
        {
            // Drops the fraction of a second from three minutes ago; for example, 12:00:05.734
            // becomes 12:00:05. The checks below compare the shown time and the metadata time with
            // == against this value.
            var time = new DateTime(DateTime.UtcNow.AddMinutes(-3).Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, DateTimeKind.Utc);
            _fixture.SetMode(Mode.ClientPlayback);
            _fixture.ClientWindow.Playback.MoveTo(time);
            object manager = _fixture.Manager(0);
            // Reaches the playback source through two private fields, since the test has no public
            // route to it.
            object playback = Get(Get(manager, "_videoSourceController"), "_playbackSource");
            WaitFor(() => (DateTime)Get(playback, "_currentShownTime") == time);
            Func<DateTime> metadataTime = () => ((InsightViewer.Core.ViewItemUserControlManager.Metadata.VCAShape)Get(Get(manager, "_vcaMetadata"), "_vcaShape")).MetaDataTime;
            WaitFor(() => metadataTime() == time);
            // In playback the renderer has no status text, unlike the "Recording" text shown live.
            Assert.Null(Get(_fixture.Renderer(0), "_statusText"));

            // "Next frame" on the selected view item moves the client's time, and the metadata follows.
            _fixture.Ui(() => _fixture.View.Select(0));
            WaitFor(() => (bool)Get(playback, "_isSelected"));
            _fixture.Ui(() => _fixture.ClientWindow.Playback.Command("Next"));
            // The metadata time must match the client's new time, not just move past the old one.
            WaitFor(() => _fixture.ClientWindow.Playback.Time > time && metadataTime() == _fixture.ClientWindow.Playback.Time);

            // The stopped client sends no other frame: what is painted shows the human's box (green, red when
            // alarmed) at its new place.
            WaitFor(() =>
            {
                Rectangle box = ((List<RendererVCAObject>)Get(_fixture.Renderer(0), "_humans"))[0].Box;
                using (Bitmap frame = _fixture.PresentedFrame(0))
                {
                    int side = Math.Min(frame.Width, frame.Height);
                    // Converts the box's 0–10000 coordinates to pixels inside the centred square;
                    // with a side of 720 and box.X of 5000, x is the left offset plus 360. y is
                    // taken at the box's vertical middle.
                    int x = (frame.Width - side) / 2 + box.X * side / 10000;
                    int y = (frame.Height - side) / 2 + (box.Y + box.Height / 2) * side / 10000;
                    // Accepts green (G above 150, R below 100) or red (R above 200, G below 80),
                    // each with blue below 100, over five pixels around the left edge.
                    return Enumerable.Range(-2, 5).Select(d => frame.GetPixel(x + d, y)).Any(c => c.B < 100 && (c.G > 150 && c.R < 100 || c.R > 200 && c.G < 80));
                }
            });
        }

        [Fact]
        public void ViewItem_RegionDewarpWheelAndDrag_ShowPipAndPtzIsSavedAndRestored()
        {
            Renderer renderer = _fixture.Renderer(0);
            // Waits until the fisheye toolbar has its private info set, because a dewarp change
            // sent before that point is not being tested here.
            WaitFor(() => Toolbar("Fisheye").GetType().GetField("_fisheyeToolbarInfo", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Toolbar("Fisheye")) != null);
            Call(Toolbar("Fisheye"), "NotifyDewarpTypeChanged", DewarpTypeStr.DewarpTypeRegion);
            WaitFor(() => renderer.Option.FisheyeOption.PresentType == 0 && renderer.Option.FisheyeOption.bEnable == 1);
            ViewItemUserControl control = _fixture.View.ViewItemControls[0];
            var panel = (Panel)Get(control, "panel");
            var pip = (Panel)Get(control, "panelPIP");
            _fixture.Ui(() =>
            {
                // A wheel delta of 240 is two standard notches of 120, which zooms in before the
                // drag.
                Call(control, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 40, 40, 240));
                panel.Capture = true;
                // The drag moves 60 pixels to the right at a fixed height; together with the zoom
                // it should change tilt.
                Call(panel, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 100, 100, 0));
                Call(panel, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 160, 100, 0));
                Call(panel, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 160, 100, 0));
            });
            RendererFisheyePTZ ptz = renderer.GetPanTiltZoom();
            Assert.True(ptz.Zoom > 1.5f, "zoom " + ptz.Zoom);
            Assert.True(ptz.Tilt > 0, "tilt " + ptz.Tilt);
            Assert.True(_fixture.Ui(() => pip.Visible));
            // The picture-in-picture image is sampled at the same relative spot as the main
            // picture and must show the grey placeholder.
            WaitFor(() => _fixture.Ui(() => ((Bitmap)pip.BackgroundImage).GetPixel(pip.BackgroundImage.Width / 10, pip.BackgroundImage.Height * 8 / 10).R > 60));

            // Opening the view again restores the saved view item with its PTZ.
            _fixture.Ui(() => _fixture.ClientWindow.Show(_fixture.ClientWindow.Tree.Nodes.Cast<TreeNode>().Single(n => n.Text == "Views").Nodes[0]));
            // Reopening the view builds a new renderer, so the test waits for a different instance
            // before comparing PTZ.
            WaitFor(() => _fixture.Renderer(0) != renderer && _fixture.Renderer(0).Option.FisheyeOption.PresentType == 0);
            RendererFisheyePTZ restored = _fixture.Renderer(0).GetPanTiltZoom();
            // Compares to three decimal places, so small float rounding from saving and loading
            // still passes.
            Assert.Equal(ptz.Zoom, restored.Zoom, 3);
            Assert.Equal(ptz.Pan, restored.Pan, 3);
            Assert.Equal(ptz.Tilt, restored.Tilt, 3);
        }

        [Fact]
        public void CameraTab_OnMeltalixCamerasOnly_SavesFisheyeInfoThatOpenViewItemPicksUp()
        {
            // CameraTabs holds pairs of camera name and tab title. The camera of another model
            // must get no tab at all.
            Assert.Contains(Tuple.Create("Parking (no deep search)", "MELTALIX Vision Enhancer"), _fixture.AdminWindow.CameraTabs);
            Assert.DoesNotContain(_fixture.AdminWindow.CameraTabs, t => t.Item1 == "Yard (other model)");
            Control tab = null;
            _fixture.Ui(() =>
            {
                HostWindow admin = _fixture.AdminWindow;
                admin.Show(admin.Tree.Nodes.Cast<TreeNode>().Single(n => n.Text == "Cameras").Nodes.Cast<TreeNode>().Single(n => n.Text.StartsWith("Parking")).Nodes[0]);
                tab = Find<TabUserControl>(admin);
                // Gives the tab a blank 1024×1024 snapshot so the calibration picture has a size
                // that the drag below can map.
                Call(tab, "SetSnapshot", new Bitmap(1024, 1024));
                ((CheckBox)Get(tab, "_isFisheyeCheckBox")).Checked = true;
                var picture = (PictureBox)Get(Get(tab, "_dewarpingControl"), "calibrationImage");
                Call(picture, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 240, 240, 0));
                Call(picture, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 260, 240, 0));
                Call(picture, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 260, 240, 0));
            });
            Item camera = Configuration.Instance.GetItem(new Guid(ParkingCamera), Kind.Camera);
            // The saved fisheye info is stored as JSON in the camera's associated properties under
            // the plug-in's property key.
            var saved = JObject.Parse(Configuration.Instance.GetAssociatedProperties(camera, new Guid("40931348-1033-426b-9437-fe805c269893")).Properties[InsightViewerCommon.FisheyeInfoProperty]);
            Assert.True((bool)saved["IsFisheye"]);
            // Dragging the calibration picture to the right should put the saved centre right of
            // the middle of the 1024-pixel picture, that is, above 512.
            Assert.True((int)saved["FOVCenterX"] > 512);
            Renderer renderer = _fixture.Renderer(0);
            // The open view item picks up the saved centre and mount type without being reopened.
            WaitFor(() => renderer.ModelName == "MELTALIX IB9387-EHT" && renderer.Option.FisheyeOption.FOVCenter.X == (int)saved["FOVCenterX"] && renderer.Option.FisheyeOption.MountType == 1);
            WaitFor(() => Toolbar("Fisheye").Visible);

            // A new mount type reaches the renderer, and the view goes back to the original picture.
            Call(Toolbar("Fisheye"), "NotifyDewarpTypeChanged", DewarpTypeStr.DewarpTypeRegion);
            WaitFor(() => renderer.Option.FisheyeOption.PresentType == 0);
            _fixture.Ui(() => ((RadioButton)Get(Get(tab, "_dewarpingControl"), "mountTypeFloor")).Checked = true);
            // Changing the mount type on the admin tab also resets the present type in the
            // renderer.
            WaitFor(() => renderer.Option.FisheyeOption.MountType == 2 && renderer.Option.FisheyeOption.PresentType == 6);

            // A view-item plug-in's indication filter stays when another one unregisters its own.
            var first = new InsightViewer.Client.InsightViewerViewItemCommunication();
            var second = new InsightViewer.Client.InsightViewerViewItemCommunication();
            int received = 0;
            second.FisheyeInfoChangedEvent = m => received++;
            first.Connect();
            second.Connect();
            first.Register();
            second.Register();
            first.UnRegister();
            Item yard = Configuration.Instance.GetItem(new Guid(ServerFixture.CameraD), Kind.Camera);
            MessageCommunicationManager.Get(EnvironmentManager.Instance.MasterSite.ServerId).TransmitMessage(new Message(InsightViewerMessageId.FisheyeInfoChangedIndication, yard.FQID), null, null, null);
            WaitFor(() => received > 0);
            second.UnRegister();
        }

        [Fact]
        public void Toolbars_MessagesReachTheViewItemAndBack()
        {
            Renderer renderer = _fixture.Renderer(0);
            WaitFor(() => Toolbar("RemoteFocus").Visible);
            Call(Toolbar("Fisheye"), "NotifyDewarpTypeChanged", DewarpTypeStr.DewarpTypeDualPanorama);
            WaitFor(() => renderer.Option.FisheyeOption.PresentType == 2 && !Toolbar("VCA").Visible);
            Call(Toolbar("Fisheye"), "NotifyDewarpTypeChanged", DewarpTypeStr.DewarpTypeOriginal);
            WaitFor(() => renderer.Option.FisheyeOption.PresentType == 6 && Toolbar("VCA").Visible);

            // The VCA panel sends only the keys that changed; the view item merges them.
            var settings = new Dictionary<string, bool> { { "ShowObjectSpeed", true }, { "ShowObjectDuration", true } };
            EnvironmentManager.Instance.PostMessage(new Message(InsightViewerMessageId.VCADisplaySettingsChanged) { Data = new InsightViewerCommon.VCASettingsMessageData { Settings = settings, ViewItemInstanceFQID = Instance.FQID, WindowFQID = _fixture.View.Window.FQID } });
            // Only speed and duration were sent, yet ShowRule stays true, which shows the sent
            // keys are merged into the existing settings rather than replacing them.
            WaitFor(() => ((RendererVCAOption)Get(renderer, "_vcaOption")).ShowObjectSpeed && ((RendererVCAOption)Get(renderer, "_vcaOption")).ShowRule);

            // The remote-focus panel's speed and motor reach the camera.
            EnvironmentManager.Instance.PostMessage(new Message(InsightViewerMessageId.RemoteFocusZoomSpeedChanged, Instance.FQID) { Data = 7 });
            // Reads the zoom speed held by the view item's remote-focus commander.
            WaitFor(() => (int)Get(Get(_fixture.View.ViewItemControls[0], "_remoteFocusCgiDriverCmder"), "<ZoomSpeed>k__BackingField") == 7);
            string before = LensPositions();
            EnvironmentManager.Instance.PostMessage(new Message(InsightViewerMessageId.RemoteFocusMotorChanged, Instance.FQID) { Data = "ZoomIn" });
            // ZoomIn must advance the camera's zoom position by exactly 70 from the value read
            // just before.
            WaitFor(() => Zoom(LensPositions()) == Zoom(before) + 70);

            // A dewarp-type broadcast, naming no view item, reaches the VCA toolbar as well.
            EnvironmentManager.Instance.PostMessage(new Message(InsightViewerMessageId.UpdateVCADewarpType) { Data = new InsightViewerCommon.VCADewarpTypeMessageData { DewarpType = DewarpTypeStr.DewarpTypeRegion } });
            WaitFor(() => !Toolbar("VCA").Visible);
            EnvironmentManager.Instance.PostMessage(new Message(InsightViewerMessageId.UpdateVCADewarpType) { Data = new InsightViewerCommon.VCADewarpTypeMessageData { DewarpType = DewarpTypeStr.DewarpTypeOriginal } });
            WaitFor(() => Toolbar("VCA").Visible);
        }

        [Fact]
        public void ExportManager_ComesFromTheDefinition()
        {
            // The export manager comes from the first plug-in definition and is expected to report
            // full progress and an empty error message.
            ExportManager export = _fixture.SmartClient.Definitions[0].GenerateExportManager(new ExportParameters());
            Assert.True(export.IncludePluginFilesInExport);
            Assert.Equal(100, export.Progress);
            Assert.Equal(string.Empty, export.LastErrorMessage);
        }

        /// <summary>
        /// Sends a remote-focus CGI "stop" command to the parking camera through the driver-command
        /// message and returns the first reply's response text.
        /// </summary>
        private static string LensPositions()
        {
            var command = new DriverCommandData { Command = "RemoteFocusCgi", Parameters = { ["Cgi"] = "function=stop" } };
            var camera = Configuration.Instance.GetItem(new Guid(ParkingCamera), Kind.Camera);
            return ((DriverCommandResponseData)EnvironmentManager.Instance.SendMessage(new Message(MessageId.Control.DriverCommand, camera.FQID, command))[0]).Response;
        }

        private static int Zoom(string positions)
        {
            // Takes the value of the first key in a query-style string; for "a=12&b=3" it returns
            // 12. It throws if that value is not an integer.
            return int.Parse(positions.Split('&')[0].Split('=')[1]);
        }
    }
}
