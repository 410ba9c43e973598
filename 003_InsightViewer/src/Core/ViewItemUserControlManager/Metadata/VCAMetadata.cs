/*
 * Builds the renderer's VCA shapes for one view item. VCAShape holds the current rules, objects
 * and display option, plus change flags. VCAMetadata updates that single instance under _sync from
 * metadata XML, saved VCA properties and toolbar display settings. It then raises delegates
 * through Raise, which clears the flags after the handlers have run. Every event receives the same
 * VCAShape instance, not a copy. In live mode, a one-shot 1.5 s timer is restarted by each
 * non-empty document and empties the objects when it expires. In playback, ClearPlaybackMetadata
 * compares the shown frame's time with the metadata frame's time. Init and Close attach and detach
 * the timer handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using MELTALIX.Enhancer.DllLoader;
using MELTALIX.Enhancer.Shapes.Shapes;
using MELTALIX.Enhancer.XMLParser;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using static InsightViewer.Core.ViewItemUserControlManager.Video.VideoUtility;
using Polygon = MELTALIX.Enhancer.Shapes.Shapes.Polygon;

namespace InsightViewer.Core.ViewItemUserControlManager.Metadata
{
    /// <summary>
    /// The VCA shapes of one view item and what of them changed since they were last handed on:
    /// rules (lines, fields, exclusive areas), the objects of the latest metadata frame and the
    /// display options.
    /// </summary>
    public class VCAShape
    {
        /// <summary>
        /// Set when the display option is rebuilt and cleared by VCAMetadata.Raise after any event.
        /// </summary>
        public bool VCAOptionChanged { get; set; }

        /// <summary>
        /// Set when the rule XML actually changes; handlers read it to decide whether to redraw
        /// rules.
        /// </summary>
        public bool RuleChanged { get; set; }

        /// <summary>
        /// Set whenever the object lists are replaced, including when they are emptied.
        /// </summary>
        public bool MetaDataChanged { get; set; }

        /// <summary>
        /// True once a whole metadata frame has been read.
        /// </summary>
        public bool IsMetaDataCompleted { get; set; }

        public RendererVCAOption VCAOption { get; set; } = new RendererVCAOption();

        public List<LineDetection> LineDetectionShapes { get; set; } = new List<LineDetection>();

        public List<FieldDetection> FieldDetectionShapes { get; set; } = new List<FieldDetection>();

        public List<Polygon> ExclusiveAreaShapes { get; set; } = new List<Polygon>();

        public List<Human> HumanShapes { get; set; } = new List<Human>();

        public List<Face> FaceShapes { get; set; } = new List<Face>();

        public List<Vehicle> VehicleShapes { get; set; } = new List<Vehicle>();

        /// <summary>
        /// Rows and Columns are 0 and Cells is empty when no metadata frame is held.
        /// </summary>
        public CellMotion CellMotionShapes { get; set; } = new CellMotion();

        /// <summary>
        /// The time of the metadata frame the objects come from.
        /// </summary>
        public DateTime MetaDataTime { get; set; }
    }

    /// <summary>
    /// Turns the camera's VCA metadata documents, the saved VCA property and the display settings
    /// into shapes for the renderer. In live the objects are cleared when no frame came for 1.5 s;
    /// in playback when the shown picture is more than 1 s from the metadata frame.
    /// </summary>
    public class VCAMetadata
    {
        private static readonly TimeSpan MaxPlaybackGap = TimeSpan.FromSeconds(1);
        private const string DisplayOff = "off";
        private const string DisplayShort = "Short";
        private const string DisplayFull = "Full";
        private readonly object _sync = new object();
        private readonly VCAShape _vcaShape = new VCAShape();
        /// <summary>
        /// The key set is fixed by DefaultDisplay, since SetVCADisplayDict ignores unknown keys;
        /// BuildOption's indexers therefore never miss a key.
        /// </summary>
        private readonly Dictionary<string, bool> _displayDict = DefaultDisplay();
        /// <summary>
        /// AutoReset false makes it one-shot. Elapsed runs on a thread-pool thread, which is why
        /// its handler takes _sync.
        /// </summary>
        private readonly System.Timers.Timer _liveClearTimer = new System.Timers.Timer(1500) { AutoReset = false };
        /// <summary>
        /// Last rule and project XML applied; SetRules compares against them to skip reparsing
        /// identical rules.
        /// </summary>
        private string _ruleXml;
        private string _projectXml;
        private Mode _mode = Mode.ClientLive;

        public Action<VCAShape> UpdateVCAOptionEvent;

        public Action<VCAShape, bool> UpdateVCAShapesEvent;

        public Action<VCAShape> RepaintVCATimeoutEvent;

        public void Init()
        {
            _liveClearTimer.Elapsed += OnLiveClearTimeout;
            // Gives VCAOption the default display values before any settings arrive.
            _vcaShape.VCAOption = BuildOption(_displayDict);
        }

        public void Close()
        {
            _liveClearTimer.Stop();
            _liveClearTimer.Elapsed -= OnLiveClearTimeout;
        }

        public void ModeChanged(Mode mode)
        {
            _mode = mode;
            // Changing mode drops the objects but keeps the rules. No event is raised here, so the
            // renderer keeps its old objects until the next update.
            ClearMetadataAll();
        }

        /// <summary>
        /// Reads one metadata document: a project brings the rules, a metadata frame the objects.
        /// An empty document hands on an empty set of objects. The shapes are repainted in live
        /// and in playback, where a stopped client sends no other frame to draw them on.
        /// </summary>
        public void ProcessMetadataString(string xml)
        {
            // Captures the shared VCAShape so the handlers can run outside the lock.
            VCAShape raised;
            lock (_sync)
            {
                if (string.IsNullOrEmpty(xml))
                {
                    // An empty document clears the objects and sets MetaDataTime to MinValue; it
                    // does not restart the live timer below.
                    SetObjects(new List<MetaDataObject>(), null, DateTime.MinValue);
                }
                else
                {
                    var hagrid = new Hagrid(xml);
                    if (!hagrid.IsValid())
                    {
                        // An invalid document is ignored entirely: no state changes, no event and
                        // no timer restart.
                        return;
                    }
                    // One document can carry several events; when there are several metadata
                    // frames, each replaces the objects of the previous one, so only the last
                    // frame survives.
                    foreach (VCAContent content in hagrid.Events)
                    {
                        if (content is Project project)
                        {
                            SetRules(project.RuleXml, project.ProjectXml);
                        }
                        else if (content is MetaData metadata)
                        {
                            SetObjects(metadata.Frame.Objects, metadata.Frame, metadata.Frame.Time);
                        }
                    }
                }
                raised = _vcaShape;
            }
            // Flags left set by an earlier SetVCARule or SetVCAProperties also cause this event;
            // Raise then clears all of them, including VCAOptionChanged.
            if (raised.RuleChanged || raised.MetaDataChanged)
            {
                if (_mode == Mode.ClientLive && !string.IsNullOrEmpty(xml))
                {
                    // Stopping before starting resets the countdown to the full 1.5 s, so objects
                    // are cleared only after 1.5 s with no non-empty document.
                    _liveClearTimer.Stop();
                    _liveClearTimer.Start();
                }
                Raise(() => UpdateVCAShapesEvent?.Invoke(raised, true));
            }
        }

        /// <summary>
        /// Drops the objects when the shown playback picture is more than a second from their frame.
        /// </summary>
        public void ClearPlaybackMetadata(BitmapData frame)
        {
            bool cleared = false;
            lock (_sync)
            {
                if (frame == null || _vcaShape.MetaDataTime == DateTime.MinValue)
                {
                    return;
                }
                TimeSpan gap = frame.DateTime - _vcaShape.MetaDataTime;
                // The gap counts in both directions and includes exactly 1 s. With metadata at
                // 12.0 s, pictures at 13.2 s or 10.9 s clear the objects, while 12.9 s keeps them.
                if (gap >= MaxPlaybackGap || gap <= -MaxPlaybackGap)
                {
                    SetObjects(new List<MetaDataObject>(), null, DateTime.MinValue);
                    cleared = true;
                }
            }
            if (cleared)
            {
                // Passes repaint false, unlike ProcessMetadataString.
                Raise(() => UpdateVCAShapesEvent?.Invoke(_vcaShape, false));
            }
        }

        /// <summary>
        /// In live the objects are cleared when the metadata stops; in playback they stay.
        /// </summary>
        public void ChangeLiveMetadataClearTimerMode(bool isLive)
        {
            // Switching back to live does not start the timer; it starts with the next non-empty
            // live document.
            if (!isLive)
            {
                _liveClearTimer.Stop();
            }
        }

        /// <summary>
        /// Takes the saved rules and display option.
        /// </summary>
        public void SetVCAProperties(VCAProperty vcaProperty)
        {
            SetVCARule(vcaProperty);
            if (vcaProperty?.DisplayOption != null)
            {
                lock (_sync)
                {
                    foreach (string key in _displayDict.Keys.ToList())
                    {
                        // The three keys named here are excluded from Short: "Short" turns
                        // ShowObjectSpeed, ShowObjectDuration and ShowCellMotion off and the rest,
                        // including Enable, on. "Full" turns every key on, and any other value,
                        // "off" included, turns every key off.
                        bool shortDisplay = key != "ShowObjectSpeed" && key != "ShowObjectDuration" && key != "ShowCellMotion";
                        _displayDict[key] = vcaProperty.DisplayOption == DisplayFull || (vcaProperty.DisplayOption == DisplayShort && shortDisplay);
                    }
                    _vcaShape.VCAOption = BuildOption(_displayDict);
                    // Only the flag is set; no event is raised until UpdateVCAOptionToRenderer or
                    // another update runs.
                    _vcaShape.VCAOptionChanged = true;
                }
            }
        }

        /// <summary>
        /// Takes the saved rules only.
        /// </summary>
        public void SetVCARule(VCAProperty vcaProperty)
        {
            if (vcaProperty == null)
            {
                return;
            }
            lock (_sync)
            {
                // The same XML already applied changes nothing, because SetRules returns early.
                SetRules(vcaProperty.RuleXml, vcaProperty.ProjectXml);
            }
        }

        /// <summary>
        /// The rules and display option to save with the view item.
        /// </summary>
        public VCAProperty GetVCAProperties()
        {
            lock (_sync)
            {
                // Enable false gives "off", every key true gives "Full", and any other mix gives
                // "Short". For example, all defaults give "Short", and SetVCAProperties expands
                // that back to the Short set.
                string display = !_displayDict["Enable"] ? DisplayOff : _displayDict.Values.All(v => v) ? DisplayFull : DisplayShort;
                return new VCAProperty { RuleXml = _ruleXml, ProjectXml = _projectXml, DisplayOption = display };
            }
        }

        /// <summary>
        /// Merges display settings by key; a toolbar sends only the keys that changed.
        /// </summary>
        public void SetVCADisplayDict(Dictionary<string, bool> settings)
        {
            if (settings == null)
            {
                return;
            }
            lock (_sync)
            {
                foreach (KeyValuePair<string, bool> pair in settings)
                {
                    // Unknown keys are skipped so the dictionary keeps exactly the keys
                    // BuildOption reads.
                    if (_displayDict.ContainsKey(pair.Key))
                    {
                        _displayDict[pair.Key] = pair.Value;
                    }
                }
                _vcaShape.VCAOption = BuildOption(_displayDict);
                _vcaShape.VCAOptionChanged = true;
            }
        }

        public Dictionary<string, bool> GetVCADisplayDict()
        {
            lock (_sync)
            {
                // Returns a copy, so callers cannot change the settings without going through the
                // lock.
                return new Dictionary<string, bool>(_displayDict);
            }
        }

        public void UpdateVCAOptionToRenderer()
        {
            lock (_sync)
            {
                // Forces the flag so handlers apply the option even when nothing changed since the
                // last event.
                _vcaShape.VCAOptionChanged = true;
            }
            Raise(() => UpdateVCAOptionEvent?.Invoke(_vcaShape));
        }

        public void UpdateShapesToRenderer(bool repaint)
        {
            lock (_sync)
            {
                _vcaShape.RuleChanged = true;
                _vcaShape.MetaDataChanged = true;
                // Marks rules and objects changed and the frame complete, so handlers redraw the
                // full state whatever the earlier flags were.
                _vcaShape.IsMetaDataCompleted = true;
            }
            Raise(() => UpdateVCAShapesEvent?.Invoke(_vcaShape, repaint));
        }

        /// <summary>
        /// Forgets the objects; the rules stay.
        /// </summary>
        public void ClearMetadataAll()
        {
            lock (_sync)
            {
                _liveClearTimer.Stop();
                SetObjects(new List<MetaDataObject>(), null, DateTime.MinValue);
                // Needed because SetObjects with a null frame keeps the previous
                // IsMetaDataCompleted value.
                _vcaShape.IsMetaDataCompleted = false;
            }
        }

        /// <summary>
        /// Forgets rules and objects, for a new camera.
        /// </summary>
        public void ResetParameters()
        {
            lock (_sync)
            {
                SetRules(null, null);
                SetObjects(new List<MetaDataObject>(), null, DateTime.MinValue);
                _vcaShape.IsMetaDataCompleted = false;
            }
        }

        private static Dictionary<string, bool> DefaultDisplay()
        {
            return new Dictionary<string, bool>
            {
                { "Enable", true },
                { "ShowRule", true },
                { "ShowRuleName", true },
                { "ShowTrackingBlock", true },
                { "ShowTrackingPosition", true },
                { "ShowObjectID", true },
                { "ShowObjectSpeed", false },
                { "ShowObjectDuration", false },
                { "ShowExclusiveArea", true },
                { "ShowCellMotion", false },
            };
        }

        private static RendererVCAOption BuildOption(Dictionary<string, bool> display)
        {
            return new RendererVCAOption
            {
                Enable = display["Enable"],
                ShowRule = display["ShowRule"],
                ShowRuleName = display["ShowRuleName"],
                ShowTrackingBlock = display["ShowTrackingBlock"],
                ShowTrackingPosition = display["ShowTrackingPosition"],
                ShowObjectID = display["ShowObjectID"],
                ShowObjectSpeed = display["ShowObjectSpeed"],
                ShowObjectDuration = display["ShowObjectDuration"],
                ShowExclusiveArea = display["ShowExclusiveArea"],
                ShowCellMotion = display["ShowCellMotion"],
            };
        }

        /// <summary>
        /// Raises one event after the flags it reports; the flags are cleared once it has run.
        /// </summary>
        private void Raise(Action raise)
        {
            // The handler runs before the flags are cleared so that it can still read them.
            raise();
            lock (_sync)
            {
                _vcaShape.RuleChanged = false;
                _vcaShape.MetaDataChanged = false;
                _vcaShape.VCAOptionChanged = false;
            }
        }

        private void SetRules(string ruleXml, string projectXml)
        {
            // String equality is by value, so identical XML skips reparsing and leaves RuleChanged
            // unchanged.
            if (ruleXml == _ruleXml && projectXml == _projectXml)
            {
                return;
            }
            _ruleXml = ruleXml;
            _projectXml = projectXml;
            // Only the three rule types matched below are kept; rules of any other type are
            // dropped.
            List<VCARule> rules = Project.ParseRules(ruleXml);
            _vcaShape.LineDetectionShapes = rules.Where(r => r.Type == "LineDetection").Select(r => new LineDetection { Name = r.Name, Points = ToPoints(r.Points) }).ToList();
            _vcaShape.FieldDetectionShapes = rules.Where(r => r.Type == "FieldDetection").Select(r => new FieldDetection { Name = r.Name, Points = ToPoints(r.Points) }).ToList();
            _vcaShape.ExclusiveAreaShapes = rules.Where(r => r.Type == "ExclusiveArea").Select(r => new Polygon { Name = r.Name, Points = ToPoints(r.Points) }).ToList();
            _vcaShape.RuleChanged = true;
        }

        private void SetObjects(List<MetaDataObject> objects, MetaDataFrame frame, DateTime time)
        {
            // Only Human, Vehicle and Face objects are kept; objects of any other type are not
            // drawn.
            _vcaShape.HumanShapes = objects.Where(o => o.Type == MetaDataObjectType.Human).Select(o => Track(new Human(), o)).ToList();
            _vcaShape.VehicleShapes = objects.Where(o => o.Type == MetaDataObjectType.Vehicle).Select(o => Track(new Vehicle(), o)).ToList();
            _vcaShape.FaceShapes = objects.Where(o => o.Type == MetaDataObjectType.Face).Select(o => Track(new Face(), o)).ToList();
            _vcaShape.CellMotionShapes = new CellMotion
            {
                Rows = frame?.CellRows ?? 0,
                Columns = frame?.CellColumns ?? 0,
                Cells = (frame?.Cells ?? string.Empty).Select(c => c == '1').ToList(),
            };
            _vcaShape.MetaDataTime = time;
            _vcaShape.MetaDataChanged = true;
            // Once set, this stays true through empty updates until ClearMetadataAll or
            // ResetParameters clears it.
            _vcaShape.IsMetaDataCompleted = frame != null || _vcaShape.IsMetaDataCompleted;
        }

        private static T Track<T>(T shape, MetaDataObject item) where T : TrackedObject
        {
            shape.Id = item.Id;
            // Points 0 and 2 are taken as opposite corners and ordered with Min and Max, so
            // (300,800) and (100,200) give left 100, top 200, right 300, bottom 800. With fewer
            // than three points, Box stays empty.
            if (item.Pos2Ds.Count > 2)
            {
                shape.Box = Rectangle.FromLTRB((int)Math.Min(item.Pos2Ds[0].X, item.Pos2Ds[2].X), (int)Math.Min(item.Pos2Ds[0].Y, item.Pos2Ds[2].Y),
                                               (int)Math.Max(item.Pos2Ds[0].X, item.Pos2Ds[2].X), (int)Math.Max(item.Pos2Ds[0].Y, item.Pos2Ds[2].Y));
            }
            // The casts truncate toward zero, so 120.9 becomes 120.
            shape.Position = new Point((int)item.Centroid.X, (int)item.Centroid.Y);
            shape.Speed = item.SpeedLevel ?? 0;
            shape.Duration = item.Duration;
            // Any rule attribute on the object marks it as having triggered a rule.
            shape.Alarmed = item.RuleAttributes.Count > 0;
            return shape;
        }

        private static List<Point> ToPoints(List<System.Windows.Point> points)
        {
            return points.Select(p => new Point((int)p.X, (int)p.Y)).ToList();
        }

        private void OnLiveClearTimeout(object sender, System.Timers.ElapsedEventArgs e)
        {
            VCAShape raised;
            lock (_sync)
            {
                // The check runs under the lock, so a timer that expires after the mode has
                // changed does nothing.
                if (_mode != Mode.ClientLive)
                {
                    return;
                }
                SetObjects(new List<MetaDataObject>(), null, DateTime.MinValue);
                raised = _vcaShape;
            }
            // Both events run before the flags are cleared; the second lets the view repaint even
            // when no new frame arrives.
            Raise(() =>
            {
                UpdateVCAShapesEvent?.Invoke(raised, false);
                RepaintVCATimeoutEvent?.Invoke(raised);
            });
        }
    }
}
