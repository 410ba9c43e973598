using System;
using System.Collections.Generic;
using MELTALIX.Search.WPF.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MELTALIX.Search.QueryMessage
{
    /// <summary>
    /// Ids of the messages between the deep search client and the event server plug-in.
    /// </summary>
    public static class QueryMessageId
    {
        public const string VCACapabilityRequest = "MELTALIX.DeepSearch.VCACapabilityRequest";
        public const string VCACapabilityResponse = "MELTALIX.DeepSearch.VCACapabilityResponse";
        public const string CameraConfigsChangedIndication = "MELTALIX.DeepSearch.CameraConfigsChangedIndication";
        public const string QueryRequest = "MELTALIX.DeepSearch.QueryRequest";
        public const string QueryResponse = "MELTALIX.DeepSearch.QueryResponse";
        public const string StartSearchRequest = "MELTALIX.DeepSearch.StartSearchRequest";
        public const string StopSearchRequest = "MELTALIX.DeepSearch.StopSearchRequest";
        public const string SearchCompletedResponse = "MELTALIX.DeepSearch.SearchCompletedResponse";
    }

    /// <summary>
    /// Asks the event server for the VCA features of cameras.
    /// </summary>
    public class VCACapsRequestData
    {
        public List<string> CameraIds { get; set; } = new List<string>();
    }

    /// <summary>
    /// One {"CameraId", "Features"} entry per asked camera; Features is "Invalid" when unknown.
    /// </summary>
    public class VCACapsResponseData
    {
        public List<Dictionary<string, string>> Results { get; set; } = new List<Dictionary<string, string>>();
    }

    /// <summary>
    /// A search of the stored object metadata: the cameras, the time range (UTC), the criteria, the
    /// order and the most results wanted. QueryRequest carries the same data.
    /// </summary>
    public class StartSearchRequestData
    {
        public string SearchRequestId { get; set; }

        public List<string> CameraIds { get; set; } = new List<string>();

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public SearchCriteriaModel Criteria { get; set; } = new SearchCriteriaModel();

        public bool IsAscending { get; set; } = true;

        public int ResultLimit { get; set; } = 500;
    }

    /// <summary>
    /// Stops the search with this id (of the same client end point).
    /// </summary>
    public class StopSearchRequestData
    {
        public string SearchRequestId { get; set; }
    }

    /// <summary>
    /// The kinds of error a search reports.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum QueryErrorType
    {
        None,
        DatabaseFile,
        SQLiteEngine,
        OverResultLimit
    }

    /// <summary>
    /// One found object, with the fields the client's search result holds.
    /// </summary>
    public class QueryResultData
    {
        public string CameraID { get; set; }

        public string ObjectID { get; set; }

        public string ObjectType { get; set; }

        /// <summary>
        /// The attributes as JSON text, e.g. {"Age":"Adult","Gender":"Male","UpperColor":["Black"]}.
        /// </summary>
        public string ObjectAttribute { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public string ObjectThumbnail { get; set; }

        public string FaceThumbnail { get; set; }

        /// <summary>
        /// The trace as WKT "LINESTRING Z(x y epochMs, ...)", x and y in 0..10000.
        /// </summary>
        public string ObjectTrace { get; set; }

        public bool SupportReid { get; set; }

        public string ReidBodyScore { get; set; } = "0";

        public string ReidFaceScore { get; set; } = "0";
    }

    /// <summary>
    /// A batch of results (QueryResponse).
    /// </summary>
    public class QueryResponseData
    {
        public string SearchRequestId { get; set; }

        public QueryErrorType ErrorType { get; set; }

        public List<QueryResultData> Results { get; set; } = new List<QueryResultData>();
    }

    /// <summary>
    /// The end of a search (SearchCompletedResponse).
    /// </summary>
    public class SearchCompletedResponseData
    {
        public const string Completed = "Completed";
        public const string Cancelled = "Cancelled";
        public const string Error = "Error";

        public string SearchRequestId { get; set; }

        public string Status { get; set; }

        public QueryErrorType ErrorType { get; set; }

        public int ResultCount { get; set; }

        public bool IsOverResultLimit { get; set; }

        public bool IsFaceReidExist { get; set; }

        public bool IsBodyReidExist { get; set; }
    }
}
