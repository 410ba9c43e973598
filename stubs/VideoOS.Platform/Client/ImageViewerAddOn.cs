// Stand-in for the host SDK (VideoOS.Platform.Client): a plug-in's hold on one of the Smart
// Client's image viewers, with WPF shape overlays drawn over the picture.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Shapes;

namespace VideoOS.Platform.Client
{
    public enum ImageViewerType
    {
        MainView,
        EmergencyView,
        AlarmView,
        Other
    }

    public class RecordedImageReceivedEventArgs : EventArgs
    {
        public DateTime DateTime { get; set; }
    }

    public class ShapesOverlayRenderParameters
    {
        public int ZOrder { get; set; }
    }

    /// <summary>
    /// An image viewer as the host shows it; the host raises its events.
    /// </summary>
    public class ImageViewerAddOn
    {
        private readonly Dictionary<Guid, IList> _overlays = new Dictionary<Guid, IList>();

        public FQID CameraFQID { get; set; }

        public ImageViewerType ImageViewerType { get; set; }

        public bool InLiveMode { get; set; }

        public bool ShowMetadataOverlay { get; set; } = true;

        public WindowInformation WindowInformation { get; set; }

        public Size PaintSize { get; set; }

        public DateTime PlaybackImageDateTime { get; set; }

        public event EventHandler CloseEvent;

        public event EventHandler<RecordedImageReceivedEventArgs> RecordedImageReceivedEvent;

        /// <summary>
        /// The overlays shown now, by id.
        /// </summary>
        public IDictionary<Guid, IList> Overlays
        {
            get { return _overlays; }
        }

        public Guid ShapesOverlayAdd(List<Shape> shapes, ShapesOverlayRenderParameters parameters)
        {
            Guid id = Guid.NewGuid();
            _overlays[id] = shapes;
            return id;
        }

        public void ShapesOverlayUpdate(Guid id, List<Shape> shapes, ShapesOverlayRenderParameters parameters)
        {
            if (_overlays.ContainsKey(id))
            {
                _overlays[id] = shapes;
            }
        }

        public void ShapesOverlayRemove(Guid id)
        {
            _overlays.Remove(id);
        }

        public void OnRecordedImageReceived(DateTime dateTime)
        {
            PlaybackImageDateTime = dateTime;
            RecordedImageReceivedEvent?.Invoke(this, new RecordedImageReceivedEventArgs { DateTime = dateTime });
        }

        public void OnClose()
        {
            CloseEvent?.Invoke(this, EventArgs.Empty);
        }
    }
}
