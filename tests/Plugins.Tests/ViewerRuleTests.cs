/*
 * Checks the viewer's rules one unit at a time, outside the view. It covers parsing a sample VCA
 * metadata document into projects, rules and frames, and turning that metadata into shapes,
 * including dropping playback objects by age. It also covers merging display settings and saving
 * them as an option, remote-focus visibility and CGI parameters, the background overlay's gate and
 * frame lookup, a border panel's partial repaint, and the renderer's disposal of the buffer it
 * replaces. Private members and internal types are reached through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MELTALIX.Enhancer.Config;
using MELTALIX.Enhancer.XMLParser;
using MELTALIX.MIP.Utils.DriverCommand;
using InsightViewer.Core.ViewItemUserControlManager.Metadata;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Data;
using Xunit;
using static InsightViewer.Core.ViewItemUserControlManager.Video.VideoUtility;
using static Plugins.Tests.ViewerFixture;

namespace Plugins.Tests
{
    /// <summary>
    /// The rules the viewer's jobs rest on: reading VCA metadata, turning it into shapes, the
    /// display settings, the remote-focus answer and the background overlay's gate.
    /// </summary>
    [Collection("Viewer")]
    public class ViewerRuleTests
    {
        /// <summary>
        /// The sample document is read once and shared by every test in the class; tests that need
        /// a variant edit a copy of the string.
        /// </summary>
        private static readonly string Document = File.ReadAllText(SiteFile.Instance.GetPath("data/viewer/vca-parking.xml"));

        [Fact]
        public void MetadataDocument_IsReadAsPluginProjectAndFrames()
        {
            XMLParser header = XMLParser.Parse(Document);
            Assert.Equal(XMLType.PluginType, header.XMLType);
            Assert.Equal(MetaDataJsonTag.FisheyeDewarpTypeV1, header.JsonRawDataTag);
            var hagrid = new Hagrid(Document);
            Assert.True(hagrid.IsValid());
            Project project = hagrid.Events.OfType<Project>().Single();
            // The rules must come out in the document's order. Parsing the project's raw rule XML
            // again must yield the same count.
            Assert.Equal(new[] { "LineDetection", "FieldDetection", "ExclusiveArea" }, project.Rules.Select(r => r.Type));
            Assert.Equal(project.Rules.Count, Project.ParseRules(project.RuleXml).Count);
            MetaDataObject human = hagrid.Events.OfType<MetaData>().First().Frame.Objects.First(o => o.Type == MetaDataObjectType.Human);
            Assert.Equal(1.7, human.Height);

            // Truncated XML gives null, a document with another root is not valid, and rule text
            // that is not XML yields an empty list rather than an exception.
            Assert.Null(XMLParser.Parse("<Hagrid>"));
            Assert.False(new Hagrid("<Other/>").IsValid());
            Assert.Empty(Project.ParseRules("not xml"));
        }

        [Fact]
        public void VcaMetadata_BuildsShapesAndClearsPlaybackObjectsPastOneSecond()
        {
            var metadata = new VCAMetadata();
            metadata.Init();
            VCAShape shapes = null;
            // Every call to ProcessMetadataString and ClearPlaybackMetadata reports the current
            // shapes through this event, and the checks read the latest ones.
            metadata.UpdateVCAShapesEvent += (m, repaint) => shapes = m;
            metadata.ModeChanged(Mode.ClientPlayback);
            metadata.ProcessMetadataString(Document);
            Assert.Single(shapes.LineDetectionShapes);
            Assert.Single(shapes.HumanShapes);
            Assert.Single(shapes.VehicleShapes);
            // Cell motion in the sample frame is checked as 64 cells.
            Assert.Equal(64, shapes.CellMotionShapes.Cells.Count);
            Assert.True(shapes.HumanShapes[0].Box.Width > 0);

            var time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Adds a time to the frame so that clearing can measure each object's age against a
            // frame's time.
            string timed = Document.Replace("<Frame>", "<Frame Time=\"2026-01-01T00:00:00Z\">");
            metadata.ProcessMetadataString(timed);
            // At 800 ms the human is still kept; at exactly one second it is gone. Rule shapes
            // such as the line detection stay, because only objects age out.
            metadata.ClearPlaybackMetadata(Frame(time.AddMilliseconds(800)));
            Assert.Single(shapes.HumanShapes);
            metadata.ClearPlaybackMetadata(Frame(time.AddSeconds(1)));
            Assert.Empty(shapes.HumanShapes);
            Assert.Single(shapes.LineDetectionShapes);
            metadata.Close();
        }

        [Fact]
        public void VcaDisplaySettings_MergeByKeyAndSaveAsDisplayOption()
        {
            var metadata = new VCAMetadata();
            metadata.Init();
            Assert.Equal("Short", metadata.GetVCAProperties().DisplayOption);
            // Unknown keys are dropped. Keys that were not sent keep their values, such as
            // ShowRule staying true. Turning on the speed, duration and cell-motion entries
            // changes the saved option from "Short" to "Full".
            metadata.SetVCADisplayDict(new Dictionary<string, bool> { { "ShowObjectSpeed", true }, { "ShowObjectDuration", true }, { "ShowCellMotion", true }, { "Unknown", false } });
            Assert.True(metadata.GetVCADisplayDict()["ShowRule"]);
            Assert.False(metadata.GetVCADisplayDict().ContainsKey("Unknown"));
            Assert.Equal("Full", metadata.GetVCAProperties().DisplayOption);
            // Disabling the overlay saves the option as "off", and restoring from that saved
            // property brings back Enable as false.
            metadata.SetVCADisplayDict(new Dictionary<string, bool> { { "Enable", false } });
            VCAProperty saved = metadata.GetVCAProperties();
            Assert.Equal("off", saved.DisplayOption);

            var restored = new VCAMetadata();
            restored.Init();
            restored.SetVCAProperties(saved);
            Assert.False(restored.GetVCADisplayDict()["Enable"]);
            // Setting "Short" again turns ShowRule back on and ShowObjectSpeed off, so the option
            // string alone decides these flags.
            restored.SetVCAProperties(new VCAProperty { DisplayOption = "Short", RuleXml = saved.RuleXml });
            Assert.True(restored.GetVCADisplayDict()["ShowRule"]);
            Assert.False(restored.GetVCADisplayDict()["ShowObjectSpeed"]);
        }

        [Fact]
        public void RemoteFocus_HiddenForCamerasWithoutItAndUnknownMotorsSendNothing()
        {
            var answers = new List<bool>();
            var commander = new RemoteFocusCgiDriverCmder();
            commander.OnRemoteFocusVisibilityResponse += (camera, visible) => answers.Add(visible);
            commander.Init();
            commander.Start(Configuration.Instance.GetItem(new Guid("c0000000-0000-4000-8000-00000000000a"), Kind.Camera));
            // Start answers once with the visibility; for this camera the answer is false, so the
            // remote-focus toolbar stays hidden.
            WaitFor(() => answers.Count == 1);
            Assert.False(answers[0]);
            // An unknown motor name returns null, so no CGI command is built; a known one returns
            // the full parameter string.
            Assert.Null(commander.GetRemoteFocusCgiParam(null, "Tilt"));
            Assert.Equal("function=focus&direction=near&speed=6", commander.GetRemoteFocusCgiParam(null, "FocusNear"));
            commander.Close();
        }

        [Fact]
        public void BackgroundOverlay_OnlyForSelectedFiltersAndMeltalixCameras_WithPluginFrames()
        {
            // The client control must have a subscriber for new image viewers, or the calls below
            // would not reach the plug-in.
            Assert.NotNull(typeof(ClientControl).GetField("NewImageViewerControlEvent", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ClientControl.Instance));
            var viewer = new ImageViewerAddOn { CameraFQID = Configuration.Instance.GetItem(new Guid("c0000000-0000-4000-8000-00000000000d"), Kind.Camera).FQID, ImageViewerType = ImageViewerType.AlarmView };
            ClientControl.Instance.OnNewImageViewerControl(viewer);
            // The viewer is offered once without and once with the smart-search filter selected.
            // The static flag is reset in finally so later tests start without it.
            OverlayConfig.SmartSearchFilterSelected = true;
            try
            {
                ClientControl.Instance.OnNewImageViewerControl(viewer);
            }
            finally
            {
                OverlayConfig.SmartSearchFilterSelected = false;
            }
            // No close handler was attached to the viewer, which shows that neither call created
            // an overlay for this camera and viewer type.
            Assert.Null(typeof(ImageViewerAddOn).GetField("CloseEvent", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(viewer));

            Item metadata = Configuration.Instance.GetItem(new Guid("d0000000-0000-4000-8000-00000000000c"), Kind.Metadata);
            var source = new MetadataPlaybackSource(metadata);
            source.Init();
            // The helper type is looked up by name from the plug-in assembly and its static method
            // is called through reflection.
            Type utils = typeof(InsightViewer.InsightViewerDefinition).Assembly.GetType("InsightViewer.Core.Background.MetadataPlaybackSourceUtils");
            DateTime time = DateTime.UtcNow.AddMinutes(-1);
            var found = (MetadataPlaybackData)utils.GetMethod("GetFrameBaseMetadata").Invoke(null, new object[] { source, time });
            // For a time one minute ago, the frame found must be at or after that time and less
            // than 200 ms later. A time in the future finds nothing.
            Assert.True(found.DateTime >= time && found.DateTime < time.AddMilliseconds(200));
            Assert.Null(utils.GetMethod("GetFrameBaseMetadata").Invoke(null, new object[] { source, DateTime.UtcNow.AddMinutes(1) }));
        }

        [Fact]
        public void BorderPanel_PartialRepaint_DrawsTheBorderAtThePanelEdge()
        {
            using (var panel = new BorderPanel { Size = new System.Drawing.Size(120, 120), BorderColor = System.Drawing.Color.White })
            using (var bitmap = new System.Drawing.Bitmap(120, 120))
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                // Only the centre 40×40 area is given as the clip rectangle, yet the border must
                // still appear at the panel's left edge. Inside that area the pixel stays fully
                // transparent, meaning nothing fills the panel there.
                Call(panel, "OnPaint", new System.Windows.Forms.PaintEventArgs(graphics, new System.Drawing.Rectangle(40, 40, 40, 40)));
                Assert.Equal(255, bitmap.GetPixel(0, 60).R);
                Assert.Equal(0, bitmap.GetPixel(40, 60).A);
            }
        }

        [Fact]
        public void NormalRenderer_DisposesTheFrameBufferItReplaces()
        {
            var renderer = new InsightViewer.Core.ViewItemUserControlManager.Video.NormalRenderer();
            renderer.Init(new System.Windows.Forms.Panel { Size = new System.Drawing.Size(64, 48) });
            Func<VideoOS.Platform.Live.LiveSourceBitmapContent> frame = () => new VideoOS.Platform.Live.LiveSourceBitmapContent(new PlanarFrame(new System.Drawing.Size(8, 6), BitmapFormat.BGR24, DateTime.UtcNow));
            // Rendering a second frame replaces the buffer, and reading a property of the first
            // bitmap then throws ArgumentException, which is how a disposed GDI+ bitmap behaves.
            renderer.RenderImage(frame(), true);
            var first = (System.Drawing.Bitmap)Get(renderer, "_bitmapBuffer");
            renderer.RenderImage(frame(), true);
            Assert.Throws<ArgumentException>(() => first.Width);
            renderer.Close();
        }

        /// <summary>
        /// Builds a 2×2 YV12 frame with the given time, through the first constructor of the frame
        /// type and the first non-public constructor of BitmapData. Only its time matters to
        /// ClearPlaybackMetadata here.
        /// </summary>
        private static BitmapData Frame(DateTime time)
        {
            ConstructorInfo frameConstructor = typeof(BitmapData).Assembly.GetType("VideoOS.Platform.Data.PlanarFrame").GetConstructors()[0];
            object planes = frameConstructor.Invoke(new object[] { new System.Drawing.Size(2, 2), BitmapFormat.YV12, time });
            return (BitmapData)typeof(BitmapData).GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic)[0].Invoke(new[] { planes });
        }
    }
}
