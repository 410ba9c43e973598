// Stand-in for the host SDK (VideoOS.Platform): part of the Smart Client's search.
namespace VideoOS.Platform.Search.Errors
{
    /// <summary>
    /// Whether a search problem only warns or stops the search.
    /// </summary>
    public enum SearchErrorType
    {
        Warning,
        Error
    }

    /// <summary>
    /// A problem a search reports to the user.
    /// </summary>
    public abstract class SearchError
    {
        protected SearchError(string message, SearchErrorType errorType)
        {
            Message = message;
            ErrorType = errorType;
        }

        public string Message { get; }

        public SearchErrorType ErrorType { get; }
    }

    /// <summary>
    /// A search problem with a plug-in's own text.
    /// </summary>
    public class CustomSearchError : SearchError
    {
        public CustomSearchError(string message, SearchErrorType errorType) : base(message, errorType)
        {
        }
    }
}
