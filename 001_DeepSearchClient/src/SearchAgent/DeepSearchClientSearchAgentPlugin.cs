/*
 * Registers a deep-search agent with the VideoOS search framework. Init builds the filter category
 * from the shared filter and an icon, then loads a result limit from stored options.
 * CreateSearchDefinition wraps each search scope in a new definition.
 */
using DeepSearchClient.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using VideoOS.Platform;
using VideoOS.Platform.Search;
using VideoOS.Platform.Search.FilterCategories;

namespace DeepSearchClient.SearchAgent
{
    public class DeepSearchClientSearchAgentPlugin : SearchAgentPlugin
    {
        /// <summary>
        /// Fixed identity that the Id property returns.
        /// </summary>
        internal static Guid PluginId = new Guid("63c435bd-1e63-48ca-ba31-ba6025ccbf0b");

        public override Guid Id { get; protected set; } = PluginId;

        public override SearchFilterCategory SearchFilterCategory { get; protected set; }
        public override String Name { get; protected set; } = "DeepSearchClientSearchAgentPlugin";

        public override SearchDefinition CreateSearchDefinition(SearchScope searchScope)
        {
            return new DeepSearchClientSearchDefinition(searchScope);
        }

        public override void Init()
        {
            Icon categoryIcon = Resource.MeltalixDeepSearch;
            List<SearchFilter> searchFilters = new List<SearchFilter>() { DeepSearchClientSearchDefinition.DeepSearchFilter };
            this.SearchFilterCategory = new OtherSearchFilterCategory("VIVOTEK Deep Search", categoryIcon, searchFilters);
            ReadSettingPluginConfiguration();
        }

        public override void Close()
        {
        }

        /// <summary>
        /// Looks up the result limit in the options configuration, which is stored under a GUID
        /// other than PluginId.
        /// </summary>
        private static void ReadSettingPluginConfiguration()
        {
            // A missing "name" or "value" attribute, or a non-numeric value, ends in the empty
            // catch and leaves the current limit unchanged.
            try {
                Guid pluginId = new Guid("74e0a44e-1bf0-43e2-81e9-31250c3bfe4b");
                XmlNode optionsNode = Configuration.Instance.GetOptionsConfiguration(pluginId, true);
                if (optionsNode != null) {
                    foreach (XmlNode n in optionsNode.ChildNodes) {
                        if ((n.Attributes["name"].Value == "DeepSearchResultLimit")) {
                            Int32 val = Int32.Parse(n.Attributes["value"].Value);
                            // Clamps the limit to 100..50000, so 20 becomes 100 and 80000 becomes
                            // 50000.
                            MELTALIX.Enhancer.Config.DeepSearchConfig.ResultLimit = Math.Max(100, Math.Min(val, 50000));
                            // Only the first matching option node is used.
                            break;
                        }
                    }
                }
            }
            catch 
            { 
            }
        }

    }
}
