// Stand-in for the host SDK (VideoOS.Platform): part of the Smart Client's search.
namespace VideoOS.Platform.Search.FilterValues
{
    /// <summary>
    /// The text value of a search filter.
    /// </summary>
    public class StringFilterValue : FilterValue
    {
        public StringFilterValue(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }
}
