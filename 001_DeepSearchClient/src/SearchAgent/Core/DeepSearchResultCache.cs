using System;
using System.Collections.Generic;
using MELTALIX.Search.WPF.Models;
using Newtonsoft.Json.Linq;
using VideoOS.Platform.Search;

namespace DeepSearchClient.SearchAgent.Core
{
    /// <summary>
    /// The results of the last search of one kind (normal or re-identification), kept so that the
    /// same search is answered without asking the server again.
    /// </summary>
    internal class DeepSearchResultCache
    {
        private const string ModeProperty = nameof(SearchCriteriaModel.ButtonReSearchMode);

        public DateTime From { get; set; }

        public DateTime To { get; set; }

        public SearchCriteriaModel Criteria { get; set; }

        public List<SearchResultData> Results { get; set; } = new List<SearchResultData>();

        public bool IsResultsCompleted { get; set; }

        /// <summary>
        /// Whether any result of the re-identification search matched by face.
        /// </summary>
        public bool IsFaceReidExist { get; set; }

        /// <summary>
        /// Whether any result of the re-identification search matched by body.
        /// </summary>
        public bool IsBodyReidExist { get; set; }

        /// <summary>
        /// True when a completed search had the same time range and the same criteria.
        /// </summary>
        public bool IsReusable(DateTime from, DateTime to, SearchCriteriaModel criteria)
        {
            return IsResultsCompleted && Criteria != null && criteria != null && From == from && To == to &&
                   JToken.DeepEquals(JObject.FromObject(Criteria), JObject.FromObject(criteria));
        }

        /// <summary>
        /// True when a completed re-identification search looked for the same person in the same
        /// range and cameras, and only the re-search mode (face, body or all) differs.
        /// </summary>
        public bool IsReidReusable(DateTime from, DateTime to, SearchCriteriaModel criteria)
        {
            if (!IsResultsCompleted || Criteria == null || criteria == null || !Criteria.IsReidSearch || !criteria.IsReidSearch || From != from || To != to)
            {
                return false;
            }
            JObject cached = JObject.FromObject(Criteria);
            JObject asked = JObject.FromObject(criteria);
            cached.Remove(ModeProperty);
            asked.Remove(ModeProperty);
            return JToken.DeepEquals(cached, asked);
        }
    }
}
