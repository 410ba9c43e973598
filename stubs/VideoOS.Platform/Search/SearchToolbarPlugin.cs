// Stand-in for the host SDK (VideoOS.Platform): part of the Smart Client's search.
using System;

namespace VideoOS.Platform.Search
{
    /// <summary>
    /// A toolbar part of the search workspace; the host calls Init when the workspace opens and
    /// Close when it goes away.
    /// </summary>
    public abstract class SearchToolbarPlugin
    {
        public abstract Guid Id { get; }

        public abstract string Name { get; }

        public abstract void Init();

        public abstract void Close();
    }
}
