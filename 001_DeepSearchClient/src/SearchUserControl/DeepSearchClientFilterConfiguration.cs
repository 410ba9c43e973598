/*
 * Filter configuration for the search user controls, adding a flag about updating filter values
 * during init.
 */
using VideoOS.Platform.Search;
using VideoOS.Platform.Search.FilterConfigurations;

namespace DeepSearchClient.SearchUserControl
{
    public class DeepSearchClientFilterConfiguration : FilterConfigurationBase
    {
        public bool ShouldUpdateFilterValueDuringInit { get; set; }
    }
}
