/*
 * Transport contract for deep search: start and stop requests report success as a bool, while
 * result batches and completion arrive as string events.
 */
using System;
using MELTALIX.Search.QueryMessage;

namespace DeepSearchClient.SearchAgent.Core
{
    interface IDeepSearchCommunication
    {
        event Action<string> SearchBatchResultEvent;
        event Action<string> SearchCompletedEvent;
        bool SendStartSearchRequest(StartSearchRequestData requestData);
        bool SendStopSearchRequest(StopSearchRequestData requestData);
    }
}
