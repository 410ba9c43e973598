using System;
using DeepSearchClient.SearchAgent;
using VideoOS.Platform.Search;

namespace DeepSearchClient.SearchUserControl
{
    /// <summary>
    /// Hands the Smart Client the control that shows a Deep Search result, and names the messages
    /// of a re-identification search.
    /// </summary>
    public class DeepSearchClientSearchUserControlsPlugin : SearchUserControlsPlugin
    {
        /// <summary>
        /// Posted by a result control when the user asks to find its person again; the data is the
        /// control's MilestoneSearchResultViewModel.
        /// </summary>
        public static string ReidSearchTriggered = "DeepSearchClient.ReidSearchTriggered";

        /// <summary>
        /// Posted when a re-identification search ends; the data tells whether face and body matches exist.
        /// </summary>
        public static string ReidSearchEnded = "DeepSearchClient.ReidSearchEnded";

        public override Guid Id => new Guid("8F3E2B41-6C7D-4A1E-9B25-3D4C5E6F7A80");

        public override string Name => "DeepSearchClientSearchUserControlsPlugin";

        public override void Init()
        {
            SearchResultUserControlTypes[DeepSearchClientSearchResultData.ResultType] = typeof(DeepSearchClientResultUserControl);
        }

        public override void Close()
        {
            SearchResultUserControlTypes.Clear();
        }
    }
}
