using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DeepSearchClient.SearchAgent.Core;
using DeepSearchClient.SearchUserControl;
using MELTALIX.Search.WPF.Models;
using MELTALIX.Search.WPF.ViewModels;
using Newtonsoft.Json;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.Search;
using VideoOS.Platform.Search.FilterValues;

namespace DeepSearchClient.SearchAgent
{
    /// <summary>
    /// One Deep Search set up in the search workspace: its agent keeps the result caches between
    /// the searches of this definition, and a re-identification request from a result control
    /// searches again for that person.
    /// </summary>
    public class DeepSearchClientSearchDefinition : SearchDefinition
    {
        /// <summary>
        /// The Deep Search filter; its value is the SearchCriteriaModel as JSON text.
        /// </summary>
        public static SearchFilter DeepSearchFilter = new SearchFilter
        {
            Id = new Guid("0E5D4C2B-7A19-4F6E-8C3D-2B1A09F8E7D6"),
            Name = "Deep Search",
            Configuration = new DeepSearchClientFilterConfiguration { ShouldUpdateFilterValueDuringInit = true }
        };

        private readonly DeepSearchAgent _agent = new DeepSearchAgent();
        private readonly object _reidReceiver;
        private DateTime _lastFrom;
        private DateTime _lastTo;
        private List<Item> _lastItems;
        private bool _lastAscendingSortOrder;

        public DeepSearchClientSearchDefinition(SearchScope searchScope) : base(searchScope)
        {
            _agent.FireEventCallback = (sessionId, results) => FireSearchResultsReadyEvent(sessionId, results);
            _agent.FireErrorOccurredEventCallback = (sessionId, error) => FireSearchErrorOccurredEvent(sessionId, error);
            _agent.Init();
            _reidReceiver = EnvironmentManager.Instance.RegisterReceiver(OnReidSearchTriggered, new MessageIdFilter(DeepSearchClientSearchUserControlsPlugin.ReidSearchTriggered));
        }

        public override void Search(Guid sessionId, DateTime from, DateTime to, IEnumerable<Item> items, bool ascendingSortOrder, CancellationToken cancellationToken)
        {
            _lastFrom = from;
            _lastTo = to;
            _lastItems = items.ToList();
            _lastAscendingSortOrder = ascendingSortOrder;
            var filterValue = SearchScope.GetFilterValue(DeepSearchFilter) as StringFilterValue;
            // The image viewers' overlay (InsightViewer) follows the Deep Search filter while it is selected.
            MELTALIX.Enhancer.Config.OverlayConfig.DeepSearchFilterSelected = filterValue != null;
            _agent.Search(sessionId, from, to, _lastItems, filterValue, ascendingSortOrder, cancellationToken);
        }

        public override void Dispose()
        {
            EnvironmentManager.Instance.UnRegisterReceiver(_reidReceiver);
            _agent.Close();
        }

        /// <summary>
        /// Sets the filter to a re-identification of the result's person, in the cameras and time
        /// range of the last search, and runs that search as a new session.
        /// </summary>
        private object OnReidSearchTriggered(Message message, FQID destination, FQID sender)
        {
            var result = message.Data as MilestoneSearchResultViewModel;
            if (result == null || _lastItems == null)
            {
                return null;
            }
            var filterValue = SearchScope.GetFilterValue(DeepSearchFilter) as StringFilterValue;
            SearchCriteriaModel criteria = string.IsNullOrEmpty(filterValue?.Text)
                ? new SearchCriteriaModel()
                : JsonConvert.DeserializeObject<SearchCriteriaModel>(filterValue.Text);
            criteria.IsReidSearch = true;
            criteria.ButtonReSearchMode = ReSearchMode.All;
            criteria.ReidSearchCriteria = result.ReidSearchCriteria;
            SearchScope.SetFilterValue(DeepSearchFilter, new StringFilterValue(JsonConvert.SerializeObject(criteria)));
            Task.Run(() => Search(Guid.NewGuid(), _lastFrom, _lastTo, _lastItems, _lastAscendingSortOrder, CancellationToken.None));
            return null;
        }
    }
}
