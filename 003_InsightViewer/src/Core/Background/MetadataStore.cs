/*
 * Background consumer that turns queued metadata samples into overlay shapes on an image viewer.
 * Producers call SetMetadata, which enqueues under _lock and pulses. Start runs Run on a pool
 * thread, which takes one sample at a time and releases the lock while it parses the sample into
 * events. Project events are stored, and MetaData events are drawn as 3D or 2D boxes; the search
 * criteria are then redrawn. Shapes are built on the UI thread and pushed into three overlays,
 * each created on first use and then updated. In live mode a one-shot 1.5 s timer blanks the
 * object shapes when no metadata arrives, and in playback they are blanked when metadata time
 * drifts a second or more from image time.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Shapes;
using System.Threading;
using System.Threading.Tasks;

using MELTALIX.Enhancer;
using MELTALIX.Enhancer.XMLParser;
using MELTALIX.Enhancer.Shapes;
using MELTALIX.Enhancer.DllLoader;
using MELTALIX.Enhancer.Config;
using MELTALIX.Enhancer.SmartSearch;

using VideoOS.Platform;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.Client;
using VideoOS.Platform.Data;
using VideoOS.Platform.Metadata;
using VideoOS.Platform.Background;

namespace InsightViewer.Core.Background
{
    internal class MetadataStore
    {
        /// <summary>
        /// FIFO of pending samples, guarded by _lock. Within this class SetMetadata is its only
        /// producer and Run its only consumer.
        /// </summary>
        private readonly Queue<MetadataContent> _metadatas = new Queue<MetadataContent>();
        /// <summary>
        /// Only a Dictionary&lt;string, object&gt; carrying a SmartSearchRuleType under "ruleType"
        /// draws anything. The default plain object and null both draw nothing.
        /// </summary>
        public object SearchCriteria { get; set; } = new object();
        /// <summary>
        /// Used both as the queue lock and as the Monitor wait/pulse signal. Run holds it at all
        /// times except while it handles a dequeued sample.
        /// </summary>
        private readonly object _lock = new object();
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// The three overlay ids treat Guid.Empty as "no overlay yet", so UpdateShapesOverlay adds
        /// an overlay and returns the new id. Stop resets them to Empty after removal.
        /// </summary>
        private Guid _metadataObjectsShapeId;
        private Guid _criteriaLineShapeId;
        private Guid _criteriaFieldShapeId;
        /// <summary>
        /// When true, humans are drawn as 2D boxes even when a 3D box could be built.
        /// </summary>
        private readonly bool _bIsHumanBBox2D;
        public ImageViewerAddOn AddOn { get; set; }
        public MetadataPlaybackSource PlaybackSource { get; set; }
        /// <summary>
        /// Replaced by each Project event. Its JSON feeds every 3D builder, and when that JSON is
        /// null or empty humans fall back to 2D boxes.
        /// </summary>
        private Project m_project = new Project("Project", DateTime.UtcNow.ToString("u"));
        /// <summary>
        /// These builder lists are rebuilt for each MetaData event on the worker thread and then
        /// read on the UI thread by DrawMetadataObjectShapes.
        /// </summary>
        private readonly List<BoundingBox3DBuilder> _human3DBuilders = new List<BoundingBox3DBuilder>();
        private readonly List<BoundingBox2DBuilder> _human2DBuilders = new List<BoundingBox2DBuilder>();
        private readonly List<BoundingBox2DBuilder> _vehicle2DBuilders = new List<BoundingBox2DBuilder>();
        /// <summary>
        /// One wrapper instance is shared by every 3D builder and released in the finalizer.
        /// </summary>
        private LibvcaWrapper _libvca = new LibvcaWrapper();
        /// <summary>
        /// 1500 ms timer, armed as one-shot after each live frame is drawn and stopped when the
        /// next frame arrives.
        /// </summary>
        private readonly System.Timers.Timer m_metadataClearTimer = new System.Timers.Timer(1500);
        /// <summary>
        /// Image time recorded when metadata was last drawn; DateTime.MinValue means none has been
        /// drawn yet.
        /// </summary>
        private DateTime m_playbackMetadataDateTime;
        /// <summary>
        /// Image time recorded when the latest sample was dequeued; DateTime.MinValue means not yet
        /// read.
        /// </summary>
        private DateTime m_playbackImageDateTime;

        /// <summary>
        /// Finalizer cleanup: it cancels the worker, drops queued samples and releases the libvca
        /// wrapper; it calls neither the UI nor AddOn, whose overlays Stop removed at close.
        /// </summary>
        ~MetadataStore()
        {
            _cancellationTokenSource.Cancel();
            lock (_lock)
            {
                _metadatas.Clear();
            }
            _libvca.Dispose();
            _libvca = null;
        }

        /// <summary>
        /// Read without _lock, so the value is only a momentary snapshot.
        /// </summary>
        public int Count
        {
            get { return _metadatas.Count; }
        }
        public PlaybackTimeInformationData PlaybackMetadataTimeInfo { get; set; }

        /// <summary>
        /// A null value enqueues nothing but still pulses. Stop relies on this to wake a waiting
        /// Run so that it sees the cancellation.
        /// </summary>
        public void SetMetadata(MetadataContent value)
        {
            lock (_lock)
            {
                if (value != null)
                {
                    _metadatas.Enqueue(value);
                }

                // Pulse wakes at most one waiter, which is enough for the single worker that Start
                // creates.
                Monitor.Pulse(_lock);
            }
        }

        /// <summary>
        /// AddOn must be set first, because each processed sample reads and draws through it. After
        /// Stop the token is already cancelled, so a later Start makes Run exit at once.
        /// </summary>
        public void Start()
        {
            Task.Run(() =>
            {
                Run(_cancellationTokenSource.Token);
            });
        }

        /// <summary>
        /// The timer is stopped first so it cannot redraw after shutdown. The worker is then
        /// cancelled and woken, and the overlays are removed on the UI thread. Resetting the ids
        /// makes any later draw add new overlays instead of updating removed ones.
        /// </summary>
        public void Stop()
        {
            StopMetadataLiveClearTimer();
            _cancellationTokenSource.Cancel();
            SetMetadata(null);
            ClientControl.Instance.CallOnUiThread(() =>
            {
                AddOn.ShapesOverlayRemove(_metadataObjectsShapeId);
                AddOn.ShapesOverlayRemove(_criteriaLineShapeId);
                AddOn.ShapesOverlayRemove(_criteriaFieldShapeId);
            });
            _metadataObjectsShapeId = Guid.Empty;
            _criteriaLineShapeId = Guid.Empty;
            _criteriaFieldShapeId = Guid.Empty;
        }

        private void ProcProject(VCAContent vcaData)
        {
            // The whole project is replaced, so later 3D builders see only the newest JSON.
            m_project = (Project)vcaData;
        }

        private void ProcMetaData(VCAContent vcaData)
        {
            // The pending live timeout is stopped before drawing so it cannot blank the new frame,
            // and rearmed afterwards so it counts 1.5 s from this frame.
            StopMetadataLiveClearTimer();
            var md = (MetaData)vcaData;
            UpdateMetadataObjectBuilders(md.Frame.Objects);
            DrawMetadataObjectShapes();
            StartMetadataLiveClearTimer();
            // Recording the image time here marks when metadata was last shown, which
            // ClearMetadataOnPlaybackMode compares against.
            SetPlaybackMetadataDateTime();
        }

        private void Proc(VCAContent vcaData)
        {
            // Null events and types other than Project and MetaData are ignored.
            if (vcaData == null)
            {
                return;
            }

            switch (vcaData.Type)
            {
                case ContentType.Project:
                    ProcProject(vcaData);
                    break;
                case ContentType.MetaData:
                    ProcMetaData(vcaData);
                    break;
                default:
                    break;
            }
        }

        private void Run(CancellationToken cancellationToken)
        {
            lock (_lock)
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (_metadatas.Count == 0)
                    {
                        // Wait releases _lock and takes it back before returning. A wake from
                        // Stop's null pulse leaves the queue empty, and the Dequeue below then
                        // throws.
                        Monitor.Wait(_lock);
                    }

                    // Image time is sampled at dequeue time, before parsing, and then compared
                    // with the last metadata draw time.
                    SetPlaybackImageDateTime();
                    MetadataContent sample;
                    try
                    {
                        sample = _metadatas.Dequeue();
                    }
                    catch (Exception)
                    {
                        // An empty queue lands here; the lock is still held and the loop re-checks
                        // cancellation, then waits again.
                        continue;
                    }

                    // The lock is released while one sample is handled, so producers can keep
                    // enqueueing during parsing and UI calls.
                    Monitor.Exit(_lock);

                    try
                    {
                        // An unreadable sample, bad XML or an invalid parse drops only this sample;
                        // the loop moves on to the next one.
                        string xml = sample.GetMetadataString();
                        // The parsed result must pass IsValid before its events are passed to Proc
                        // in list order.
                        Hagrid metadata = new Hagrid(xml);
                        if (!metadata.IsValid())
                        {
                            throw new ArgumentException("no correlated data");
                        }
                        metadata.Events.ForEach(Proc);
                    }
                    catch (Exception)
                    {

                    }

                    // These run after each sample even when parsing failed, so drift clearing and
                    // the criteria overlay still refresh; a failure there, too, drops only this
                    // sample, so the lock is always taken back.
                    try
                    {
                        ClearMetadataOnPlaybackMode();
                        DrawSearchCriteria();
                    }
                    catch (Exception)
                    {

                    }
                    // The lock is taken back before the loop test, which matches the release done
                    // by the enclosing lock statement on exit.
                    Monitor.Enter(_lock);
                }
            }
        }

        private Guid UpdateShapesOverlay(Guid shapeId, List<Shape> shapes)
        {
            // The returned id is what callers store. An Empty id adds an overlay at ZOrder 100 and
            // yields the new id, while any other id is updated in place. An empty list clears the
            // shapes but keeps the overlay.
            Guid overlayShapesId = shapeId;

            ClientControl.Instance.CallOnUiThread(() =>
            {
                if (overlayShapesId.Equals(Guid.Empty))
                {
                    var renderParam = new ShapesOverlayRenderParameters
                    {
                        ZOrder = 100
                    };
                    overlayShapesId = AddOn.ShapesOverlayAdd(shapes, renderParam);
                }
                else
                {
                    var renderParam = new ShapesOverlayRenderParameters
                    {
                        ZOrder = 100
                    };
                    AddOn.ShapesOverlayUpdate(overlayShapesId, shapes, renderParam);
                }
            });

            return overlayShapesId;
        }

        private void DrawSearchCriteria()
        {
            // Return if filter out is disable
            if (!OverlayConfig.SmartSearchFilterSelected)
            {
                return;
            }

            // Return if no search criteria
            if (SearchCriteria == null)
            {
                return;
            }

            // Line_Detection draws the line overlay, while Intrusion, Loitering and Unknown draw
            // the field overlay. Any other rule type leaves both overlays as they were.
            if (SearchCriteria is Dictionary<string, object> criteria)
            {
                if (criteria.TryGetValue("ruleType", out object ruleType))
                {
                    if (ruleType is SmartSearchRuleType searchRuleType)
                    {
                        if (searchRuleType == SmartSearchRuleType.Line_Detection)
                        {
                            DrawSearchCriteriaLine(criteria);
                        }
                        else if (searchRuleType == SmartSearchRuleType.Intrusion_Detection ||
                            searchRuleType == SmartSearchRuleType.Loitering_Detection ||
                            searchRuleType == SmartSearchRuleType.Unknown)
                        {
                            DrawSearchCriteriaField(criteria);
                        }
                    }
                }
            }
        }

        private void DrawSearchCriteriaLine(Dictionary<string, object> criteria)
        {
            List<Shape> shapes = new List<Shape>();

            // If "ptPoints" is missing or is not a LibvcaPoint2I[], the overlay is updated with an
            // empty list, which clears the line.
            if (criteria.TryGetValue("ptPoints", out object ptPoints))
            {
                if (ptPoints is LibvcaPoint2I[] points)
                {
                    List<Point> line = new List<Point>();
                    foreach (LibvcaPoint2I point in points)
                    {
                        line.Add(new Point(point.x, point.y));
                    }

                    LineDetectionBuilder lines = new LineDetectionBuilder();
                    lines.DisplayColor = System.Windows.Media.Color.FromRgb( 32, 244, 212 );
                    // Points are scaled to the current paint size. Build runs on the worker
                    // thread, while BuildShapes creates WPF shapes and so runs on the UI thread.
                    lines.DisplaySize = new System.Drawing.Size(AddOn.PaintSize.Width, AddOn.PaintSize.Height);
                    lines.Line = line;

                    if (lines.Build())
                    {
                        ClientControl.Instance.CallOnUiThread(() =>
                        {
                            lines.BuildShapes();
                        });
                    }
                    if (lines.Shapes.Count != 0)
                    {
                        shapes.AddRange(lines.Shapes);
                    }
                }
            }

            _criteriaLineShapeId = UpdateShapesOverlay(_criteriaLineShapeId, shapes);
        }

        private void DrawSearchCriteriaField(Dictionary<string, object> criteria)
        {
            List<Shape> shapes = new List<Shape>();

            // Same flow as the line case, but the points form a polygon drawn by a field builder;
            // a missing or mistyped key clears the field overlay.
            if (criteria.TryGetValue("ptPoints", out object ptPoints))
            {
                if (ptPoints is LibvcaPoint2I[] points)
                {
                    List<Point> field = new List<Point>();
                    foreach (LibvcaPoint2I point in points)
                    {
                        field.Add(new Point(point.x, point.y));
                    }

                    FieldDetectionBuilder fields = new FieldDetectionBuilder();
                    fields.DisplayColor = System.Windows.Media.Color.FromRgb(32, 244, 212);
                    fields.DisplaySize = new System.Drawing.Size(AddOn.PaintSize.Width, AddOn.PaintSize.Height);
                    fields.Field = field;

                    if (fields.Build())
                    {
                        ClientControl.Instance.CallOnUiThread(() =>
                        {
                            fields.BuildShapes();
                        });
                    }
                    if (fields.Shapes.Count != 0)
                    {
                        shapes.AddRange(fields.Shapes);
                    }
                }
            }

            _criteriaFieldShapeId = UpdateShapesOverlay(_criteriaFieldShapeId, shapes);
        }

        /// <summary>
        /// Update _human3DBuilders, _human2DBuilders, and _vehicle2DBuilders list when handling metadata object
        /// </summary>
        /// <param name="metadataObjects"> metadata objects </param>
        private void UpdateMetadataObjectBuilders(List<MetaDataObject> metadataObjects)
        {
            _human2DBuilders.Clear();
            _human3DBuilders.Clear();
            _vehicle2DBuilders.Clear();

            foreach (MetaDataObject objectInfo in metadataObjects)
            {
                if (objectInfo.Type == MetaDataObjectType.Human)
                {
                    BoundingBox3DBuilder human3DBuilder = new BoundingBox3DBuilder
                    {
                        DisplaySize = AddOn.PaintSize,
                        DisplayColor = System.Windows.Media.Color.FromRgb(102, 204, 153),
                        JSON = m_project.JSON,
                        Libvca = _libvca,
                        ID = objectInfo.Id,
                        Centroid = objectInfo.Centroid,
                        Height = objectInfo.Height,
                        Speed = objectInfo.SpeedLevel ?? -1,
                        Attributes = objectInfo.RuleAttributes,
                        Origin = objectInfo.Origin,
                    };
                    // The 3D box is used only when this Build succeeds, the project JSON is
                    // non-empty and 2D is not forced. Otherwise a green 2D box replaces it.
                    bool bDrawHumanBBox3D = human3DBuilder.Build();
                    if (string.IsNullOrEmpty(m_project.JSON) || !bDrawHumanBBox3D || _bIsHumanBBox2D)
                    {
                        BoundingBox2DBuilder human2DBuilder = new BoundingBox2DBuilder
                        {
                            DisplaySize = AddOn.PaintSize,
                            DisplayColor = System.Windows.Media.Color.FromRgb(0, 255, 0),
                            Rectangle = new Rect(objectInfo.Pos2Ds[0], objectInfo.Pos2Ds[2]),
                            Pos2Ds = objectInfo.Pos2Ds,
                            BasePoint = objectInfo.BasePoint,
                            OriginBasePoint = objectInfo.OriginBasePoint,
                        };
                        _human2DBuilders.Add(human2DBuilder);
                    }
                    else
                    {
                        _human3DBuilders.Add(human3DBuilder);
                    }
                }
                else if (objectInfo.Type == MetaDataObjectType.Vehicle)
                {
                    // Vehicles always get a 2D box, drawn in magenta (255, 0, 255).
                    BoundingBox2DBuilder vehicle2DBuilder = new BoundingBox2DBuilder
                    {
                        DisplaySize = AddOn.PaintSize,
                        DisplayColor = System.Windows.Media.Color.FromRgb(255, 0, 255),
                        Rectangle = new Rect(objectInfo.Pos2Ds[0], objectInfo.Pos2Ds[2]),
                        Pos2Ds = objectInfo.Pos2Ds,
                        BasePoint = objectInfo.BasePoint,
                        OriginBasePoint = objectInfo.OriginBasePoint,
                    };
                    _vehicle2DBuilders.Add(vehicle2DBuilder);
                }
            }
        }

        /// <summary>
        /// Create and get all hagrid objects(Human and Vehicle) shapes
        /// </summary>
        private void DrawMetadataObjectShapes()
        {
            // Shapes are collected in the order 3D humans, 2D humans, vehicles into one overlay.
            // All builders run on the UI thread before the overlay is updated.
            List<Shape> shapes = new List<Shape>();

            ClientControl.Instance.CallOnUiThread(() =>
            {
                foreach (BoundingBox3DBuilder builder in _human3DBuilders)
                {
                    if (builder.Build())
                    {
                        builder.BuildShapes();
                    }
                    if (builder.Shapes.Count != 0)
                    {
                        shapes.AddRange(builder.Shapes);
                    }
                }

                foreach (BoundingBox2DBuilder builder in _human2DBuilders)
                {
                    if (builder.Build())
                    { 
                        builder.BuildShapes();
                    }
                    if (builder.Shapes.Count != 0)
                    {
                        shapes.AddRange(builder.Shapes);
                    }
                }

                foreach (BoundingBox2DBuilder builder in _vehicle2DBuilders)
                {
                    if (builder.Build())
                    {
                        builder.BuildShapes();
                    }
                    if (builder.Shapes.Count != 0)
                    {
                        shapes.AddRange(builder.Shapes);
                    }
                }
            });

            _metadataObjectsShapeId = UpdateShapesOverlay(_metadataObjectsShapeId, shapes);
        }

        /// <summary>
        /// Live mode only. The timer is one-shot, and the handler is added here and removed in
        /// StopMetadataLiveClearTimer, so ProcMetaData's stop-then-start keeps exactly one
        /// subscription.
        /// </summary>
        private void StartMetadataLiveClearTimer()
        {
            if (EnvironmentManager.Instance.Mode == Mode.ClientLive)
            {
                m_metadataClearTimer.Enabled = true;
                m_metadataClearTimer.AutoReset = false;
                m_metadataClearTimer.Elapsed += OnMetadataLiveClearTimeout;
                m_metadataClearTimer.Start();
            }
        }

        private void StopMetadataLiveClearTimer()
        {
            if (EnvironmentManager.Instance.Mode == Mode.ClientLive)
            {
                m_metadataClearTimer.Stop();
                m_metadataClearTimer.Enabled = false;
                m_metadataClearTimer.Elapsed -= OnMetadataLiveClearTimeout;
            }
        }

        private void OnMetadataLiveClearTimeout(object source, System.Timers.ElapsedEventArgs e)
        {
            // Raised on a timer thread; it blanks only the object shapes and leaves the criteria
            // overlays as they are. UpdateShapesOverlay moves the work to the UI thread.
            if (EnvironmentManager.Instance.Mode == Mode.ClientLive)
            {
                List<Shape> emptyList = new List<Shape>();
                _metadataObjectsShapeId = UpdateShapesOverlay(_metadataObjectsShapeId, emptyList);
            }
        }

        private void SetPlaybackImageDateTime()
        {
            if (EnvironmentManager.Instance.Mode == Mode.ClientPlayback)
            {
                m_playbackImageDateTime = AddOn.PlaybackImageDateTime;
            }
        }

        private void SetPlaybackMetadataDateTime()
        {
            if (EnvironmentManager.Instance.Mode == Mode.ClientPlayback)
            {
                m_playbackMetadataDateTime = AddOn.PlaybackImageDateTime;
            }
        }

        private void ClearMetadataOnPlaybackMode()
        {
            // With image time at 5.0 s and metadata last drawn at 3.8 s, the gap is 1.2 s, which
            // is at least 1 s, so the boxes are cleared. If metadata was never drawn, it is seeded
            // with the image time, giving a zero gap.
            if (EnvironmentManager.Instance.Mode == Mode.ClientPlayback)
            {
                if (m_playbackImageDateTime != DateTime.MinValue)
                {
                    if (m_playbackMetadataDateTime == DateTime.MinValue)
                    {
                        m_playbackMetadataDateTime = m_playbackImageDateTime;
                    }

                    // The check uses both signs, so drift in either direction, such as seeking
                    // backward, also clears the boxes.
                    TimeSpan maxMetadataGap = new TimeSpan(0, 0, 0, 1, 0);
                    TimeSpan metadataGap = m_playbackImageDateTime - m_playbackMetadataDateTime;
                    /* Clear metadata if gap between metadata and image is greater than 1 second */
                    if (metadataGap >= maxMetadataGap || metadataGap <= -maxMetadataGap)
                    {
                        List<Shape> emptyList = new List<Shape>();
                        _metadataObjectsShapeId = UpdateShapesOverlay(_metadataObjectsShapeId, emptyList);
                    }
                }
            }
        }
    }
}
