/*
 * Keeps each camera's feature string in memory and in a JSON file in the database folder. Init
 * loads the list and falls back to an empty one when the file is missing or cannot be read.
 * SetData and RemoveData match camera ids ignoring case and rewrite the file at once, and Close
 * writes it once more. Every access holds one lock, and the getter hands out a copy. Before Init
 * no path is set, so Save writes nothing and changes stay in memory only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DeepSearchServer.Background.Core;
using Newtonsoft.Json;

namespace DeepSearchServer.Background.SearchMessage
{
    /// <summary>
    /// The VCA features of one camera.
    /// </summary>
    public class VCACaps
    {
        public string CameraId { get; set; }

        public string Features { get; set; }
    }

    /// <summary>
    /// Keeps the cameras' VCA features across restarts in VCACapabilities.json in the database folder.
    /// </summary>
    public class VCACapsFileHandler
    {
        public const string FileName = "VCACapabilities.json";

        private readonly object _lock = new object();
        /// <summary>
        /// The file content holds at most one entry per camera id, compared ignoring case, because
        /// SetData removes before it adds.
        /// </summary>
        private List<VCACaps> _capabilities = new List<VCACaps>();
        /// <summary>
        /// Stays null until Init runs.
        /// </summary>
        private string _filePath;

        /// <summary>
        /// A snapshot of the stored features.
        /// </summary>
        public IEnumerable<VCACaps> VCACapabilities
        {
            get
            {
                lock (_lock)
                {
                    return _capabilities.ToList();
                }
            }
        }

        public void Init()
        {
            lock (_lock)
            {
                _filePath = Path.Combine(DeepSearchSrvGlobals.GetDatabaseFolder(), FileName);
                try
                {
                    // File content that parses to null, such as the JSON literal null, also
                    // becomes an empty list.
                    _capabilities = File.Exists(_filePath) ? JsonConvert.DeserializeObject<List<VCACaps>>(File.ReadAllText(_filePath)) ?? new List<VCACaps>() : new List<VCACaps>();
                }
                catch (Exception)
                {
                    _capabilities = new List<VCACaps>();
                }
            }
        }

        public void Close()
        {
            lock (_lock)
            {
                Save();
            }
        }

        /// <summary>
        /// The stored features of the camera, or null.
        /// </summary>
        public VCACaps GetData(string cameraId)
        {
            lock (_lock)
            {
                return _capabilities.FirstOrDefault(c => string.Equals(c.CameraId, cameraId, StringComparison.OrdinalIgnoreCase));
            }
        }

        public void SetData(VCACaps vcaCaps)
        {
            lock (_lock)
            {
                // Replacing a camera's entry moves it to the end of the list.
                _capabilities.RemoveAll(c => string.Equals(c.CameraId, vcaCaps.CameraId, StringComparison.OrdinalIgnoreCase));
                _capabilities.Add(vcaCaps);
                Save();
            }
        }

        public void RemoveData(string cameraId)
        {
            lock (_lock)
            {
                _capabilities.RemoveAll(c => string.Equals(c.CameraId, cameraId, StringComparison.OrdinalIgnoreCase));
                Save();
            }
        }

        private void Save()
        {
            if (_filePath == null)
            {
                return;
            }
            // Creates the database folder when it does not exist yet; an I/O error from either
            // call is not caught here.
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            File.WriteAllText(_filePath, JsonConvert.SerializeObject(_capabilities, Formatting.Indented));
        }
    }
}
