// Stand-in for the host SDK (VideoOS.Platform): part of the Smart Client's search.
namespace VideoOS.Platform.Search.Results
{
    /// <summary>
    /// A named value the host lists beside a search result.
    /// </summary>
    public class ResultProperty
    {
        public ResultProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }
}
