// Stand-in for the host SDK (VideoOS.Platform): part of the Smart Client's search.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VideoOS.Platform.Search.Results;

namespace VideoOS.Platform.Search
{
    /// <summary>
    /// One search result: where and when it was found, and which result control shows it.
    /// </summary>
    public abstract class SearchResultData
    {
        protected SearchResultData(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }

        /// <summary>
        /// Picks the SearchUserControlsPlugin control that shows this result.
        /// </summary>
        public Guid SearchResultUserControlType { get; set; }

        public string Title { get; set; }

        public Item Item { get; set; }

        public DateTime BeginTime { get; set; }

        public DateTime EndTime { get; set; }

        public DateTime TriggerTime { get; set; }

        /// <summary>
        /// The properties the host lists beside the result.
        /// </summary>
        protected virtual Task<ICollection<ResultProperty>> GetPropertiesAsync(CancellationToken token)
        {
            return Task.FromResult<ICollection<ResultProperty>>(new List<ResultProperty>());
        }

        /// <summary>
        /// The shapes the host draws over the result's image at the given time.
        /// </summary>
        protected virtual Task<ICollection<BoundingShape>> GetBoundingShapesAsync(DateTime time, CancellationToken cancellationToken)
        {
            return Task.FromResult<ICollection<BoundingShape>>(new List<BoundingShape>());
        }
    }
}
