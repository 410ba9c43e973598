using System;
using VideoOS.Platform.Search;

namespace DeepSearchClient.SearchToolbar
{
    /// <summary>
    /// The plug-in's part of the search toolbar; it offers no action of its own.
    /// </summary>
    public class DeepSearchClientSearchToolbarPlugin : SearchToolbarPlugin
    {
        public override Guid Id => new Guid("5B1C0E6A-3F0D-4C55-9E0B-2D8E4C7A9F31");

        public override string Name => "DeepSearchClientSearchToolbarPlugin";

        public override void Init()
        {
        }

        public override void Close()
        {
        }
    }
}
