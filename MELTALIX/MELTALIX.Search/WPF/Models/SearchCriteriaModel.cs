using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MELTALIX.Search.WPF.Models
{
    /// <summary>
    /// Which re-identification results are shown: face and body scores, or one of them.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ReSearchMode
    {
        All,
        Face,
        Body
    }

    /// <summary>
    /// The object a re-identification search looks for again.
    /// </summary>
    public class ReidSearchCriteriaModel
    {
        public string CameraID { get; set; }

        public string ObjectID { get; set; }

        public string ObjectThumbnail { get; set; }

        public string FaceThumbnail { get; set; }
    }

    /// <summary>
    /// The deep search criteria, shared by the client's filter and the server's query: the cameras,
    /// the object types and attribute values wanted (empty means any), and the re-identification target.
    /// </summary>
    public class SearchCriteriaModel
    {
        /// <summary>
        /// Camera ObjectIds (Guid "D" strings).
        /// </summary>
        public List<string> SelectDevices { get; set; } = new List<string>();

        /// <summary>
        /// Object types, e.g. "Human", "Vehicle"; empty means every type.
        /// </summary>
        public List<string> ObjectTypes { get; set; } = new List<string>();

        /// <summary>
        /// Attribute name → accepted values, e.g. "Gender": ["Male"], "UpperColor": ["Black", "Red"], "Type": ["Car"].
        /// An object matches when, for every name, one of its values is accepted.
        /// </summary>
        public Dictionary<string, List<string>> Attributes { get; set; } = new Dictionary<string, List<string>>();

        public bool IsReidSearch { get; set; }

        public ReSearchMode ButtonReSearchMode { get; set; }

        public ReidSearchCriteriaModel ReidSearchCriteria { get; set; } = new ReidSearchCriteriaModel();

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
