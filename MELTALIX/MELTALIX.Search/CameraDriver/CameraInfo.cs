namespace MELTALIX.Search.CameraDriver
{
    /// <summary>
    /// The camera a database belongs to: its name and its id (the camera's ObjectId, Guid "D" string).
    /// </summary>
    public class CameraInfo
    {
        public string Name { get; set; }

        public string Id { get; set; }
    }
}
