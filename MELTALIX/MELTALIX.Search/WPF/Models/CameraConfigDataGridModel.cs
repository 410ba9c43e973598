using System.Collections.Generic;

namespace MELTALIX.Search.WPF.Models
{
    /// <summary>
    /// The saved Deep Search camera list, stored as JSON in the client plug-in's item.
    /// </summary>
    public class CameraConfigDataGridModel
    {
        public List<CameraConfigData> Cameras { get; set; } = new List<CameraConfigData>();
    }

    /// <summary>
    /// One saved camera: its ObjectId ("D" format), the features it reported and whether Deep Search records it.
    /// </summary>
    public class CameraConfigData
    {
        public string CameraGuid { get; set; }

        public string Features { get; set; }

        public bool IsRecordingActive { get; set; }
    }
}
