namespace MELTALIX.Enhancer.Fisheye
{
    /// <summary>
    /// The fisheye lens data of one camera: whether it is a fisheye, how it is mounted, its model
    /// names and the lens circle calibrated on a snapshot of ImageWidth x ImageHeight pixels.
    /// Stored as JSON in the camera's associated properties and in the view item's properties.
    /// </summary>
    public class FisheyeInfo
    {
        public bool IsFisheye { get; set; }

        /// <summary>
        /// "Wall", "Ceiling" or "Floor".
        /// </summary>
        public string MountType { get; set; }

        public string ModelName { get; set; }

        public string ExtendedModelName { get; set; }

        public int FOVCenterX { get; set; }

        public int FOVCenterY { get; set; }

        public int FOVRadius { get; set; }

        public int ImageWidth { get; set; }

        public int ImageHeight { get; set; }
    }
}
