/*
 * Fixed user-facing error texts for deep search, plus a formatter for the over-limit case: a limit
 * of 500 yields "Search query returned over 500 results. Refine your search and try again."
 */
using System.Windows;

namespace DeepSearchClient.SearchAgent.Core
{
    class DeepSearchErrorMessage
    {
        public static string Filter_NoSelectedDevices = "Selected devices do not provide object metadata output.";
        public static string ConnectionFailed = "Connection to server failed.";
        public static string QueryFailed = "Search query timed out, please try again.";
        public static string ServerErrorOccurred_DatabaseFile = "Some video files or object metadata recordings are not found.";
        public static string ServerErrorOccurred_SQLiteEngine = "SQLite engine error.";

        public static string GetOverResultLimitMessage(int resultLimit) => string.Format("Search query returned over {0} results. Refine your search and try again.", resultLimit);
    }
}
