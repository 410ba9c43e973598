/*
 * Runs one deep search per session. It parses the filter value's JSON text into criteria, keeps
 * only the cameras whose object ids the criteria list, and starts the snapshot searcher over them.
 * It then either replays cached results or runs a DeepSearchClientControl that reports results and
 * errors through the two callbacks. One cache holds reid searches and another holds all other
 * searches, and each is replaced after every live search of its kind. Init must connect the shared
 * communication before Search, and Close stops the snapshot searcher and then disconnects. A demo
 * method fires one fixed sample result per camera.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MELTALIX.Search.WPF.Models;
using VideoOS.Platform;
using VideoOS.Platform.Search;
using VideoOS.Platform.Search.Errors;
using VideoOS.Platform.Search.FilterValues;
using VideoOS.Platform.Util;

namespace DeepSearchClient.SearchAgent.Core
{
    internal class DeepSearchAgent
    {
        #region Private fields

        /// <summary>
        /// Created once and shared by every DeepSearchClientControl that SearchDatabase builds, so
        /// all searches use the connection opened in Init until Close.
        /// </summary>
        private readonly DeepSearchMessageCommunication _communication = new DeepSearchMessageCommunication();
        /// <summary>
        /// Started by every Search call with that call's filtered cameras and time range, and
        /// stopped only in Close.
        /// </summary>
        private readonly SnapshotSearcher _snapshotSearcher = new SnapshotSearcher();

        /// <summary>
        /// Not readonly because SearchDatabase swaps in a new cache object after each live search.
        /// Reid and non-reid searches each keep their own cache, so neither kind overwrites the
        /// other's reusable results.
        /// </summary>
        private DeepSearchResultCache _searchResultCache = new DeepSearchResultCache();
        private DeepSearchResultCache _searchResultCacheReid = new DeepSearchResultCache();

        #endregion

        #region Public method

        /// <summary>
        /// Receives the session id and a batch of results. The delegate is copied into each
        /// DeepSearchClientControl when it is created, so changing this property during a running
        /// search does not affect that search.
        /// </summary>
        public Action<Guid, List<SearchResultData>> FireEventCallback { get; set; }

        /// <summary>
        /// Gets a Warning when no devices are selected and an Error when the connection is down.
        /// Both calls are null-conditional, so nothing is reported when the property is unset.
        /// </summary>
        public Action<Guid, SearchError> FireErrorOccurredEventCallback { get; set; }

        /// <summary>
        /// Must run before Search, which otherwise ends with a ConnectionFailed error once the
        /// registration wait returns.
        /// </summary>
        public void Init()
        {
            _communication.Connect();
        }

        /// <summary>
        /// Stops the snapshot searcher before disconnecting the communication that searches share.
        /// </summary>
        public void Close()
        {
            _snapshotSearcher.Stop();
            _communication.Disconnect();
        }

        /// <summary>
        /// Runs synchronously and returns only when SearchDatabase has finished, or has returned
        /// early from cache or on an error. The criteria are parsed once and used both to filter
        /// the cameras and to drive the search.
        /// </summary>
        public void Search(Guid sessionId,
                           DateTime from,
                           DateTime to,
                           IEnumerable<Item> items,
                           StringFilterValue filterValue,
                           bool ascendingSortOrder,
                           CancellationToken cancellationToken)
        {
            var criteria = ConvertFilterValue(filterValue);
            var searchItems = GetSupportedCameraList(items, criteria);

            // Starts before any check in SearchDatabase, so the snapshot searcher runs even when
            // the search later stops on a cache hit, no selected devices or a lost connection.
            _snapshotSearcher.Start(searchItems, from, to);

            SearchDatabase(sessionId, from, to, searchItems, criteria, ascendingSortOrder, cancellationToken);
        }

        #endregion

        #region Private method

        /// <summary>
        /// A null filter value or empty text gives a default-constructed model; any other text is
        /// deserialized as JSON. Malformed JSON makes DeserializeObject throw, and the exception
        /// leaves Search after nothing has started. The cast to object forces a plain reference
        /// null check, which ignores any == operator defined on StringFilterValue.
        /// </summary>
        private SearchCriteriaModel ConvertFilterValue(StringFilterValue filterValue)
        {
            var criteria = new SearchCriteriaModel();
            if ((object)filterValue != null && !string.IsNullOrEmpty(filterValue.Text))
            {
                criteria = JsonConvert.DeserializeObject<SearchCriteriaModel>(filterValue.Text);
            }
            Trace.WriteLine($"DeepSearchCriteria = {criteria}");
            return criteria;
        }

        /// <summary>
        /// Keeps the order of the input items and does an exact string match between each entry in
        /// SelectDevices and ObjectId.ToString(), which is the lowercase hyphenated Guid form. For
        /// example, with SelectDevices ["id-a", "id-b"] and items whose ids are id-a and id-c, the
        /// result is only the id-a item. Ids written in upper case or braces never match.
        /// </summary>
        private static List<Item> GetSupportedCameraList(IEnumerable<Item> items,
                                                         SearchCriteriaModel criteria)
        {
            var results = new List<Item>();

            foreach (var item in items.ToList())
            {
                if (criteria.SelectDevices.Exists(x => x == item.FQID.ObjectId.ToString()))
                {
                    results.Add(item);
                    Trace.WriteLine($"Search device: {item.Name}");
                }
            }

            return results;
        }

        /// <summary>
        /// Search DB from DK Server and fire event callback at the same time.
        /// </summary>
        /// <param name="sessionId">Search session id</param>
        /// <param name="from"> Begin DateTime</param>
        /// <param name="to">End DateTime</param>
        /// <param name="searchInputItems">Search Items</param>
        /// <param name="ascendingSortOrder">Search sort condition</param>
        /// <param name="cancellationToken">if fast search will cancel</param>
        private void SearchDatabase(Guid sessionId,
                                    DateTime from,
                                    DateTime to,
                                    IEnumerable<Item> searchInputItems,
                                    SearchCriteriaModel criteria,
                                    bool ascendingSortOrder,
                                    CancellationToken cancellationToken)
        {
            // The check uses the criteria's device list, not the filtered items. A list whose ids
            // match no camera therefore passes here and searches an empty camera list.
            if (criteria.SelectDevices.Count == 0)
            {
                FireErrorOccurredEventCallback?.Invoke(sessionId, new CustomSearchError(
                DeepSearchErrorMessage.Filter_NoSelectedDevices, SearchErrorType.Warning));
                return;
            }

            // Get cache result first.
            var cachedResult = criteria.IsReidSearch ? _searchResultCacheReid : _searchResultCache;

            // A full cache hit replays the stored results unchanged. For reid searches it also
            // posts the end message with the cached face and body flags, which the live path
            // leaves to the control.
            if (cachedResult.IsReusable(from, to, criteria))
            {
                Trace.WriteLine($"Fire cache results. {from.ToLocalTime()} ~ {to.ToLocalTime()}, result count: {cachedResult.Results.Count}");
                FireEventCallback?.Invoke(sessionId, cachedResult.Results);

                if (criteria.IsReidSearch)
                {
                    DeepSearchClientControl.PostReidSearchEndMessage(cachedResult.IsFaceReidExist, cachedResult.IsBodyReidExist);
                }
                return;
            }
            else if (cachedResult.IsReidReusable(from, to, criteria))
            {
                var filteredResults = DeepSearchClientControl.FilterReidResultsByMode(cachedResult.Results, criteria.ButtonReSearchMode);
                Trace.WriteLine($"Fire cache results (filtered reid results). {from.ToLocalTime()} ~ {to.ToLocalTime()}, result count: {filteredResults.Count}");
                FireEventCallback?.Invoke(sessionId, filteredResults);
                return;
            }
            else
            {
                // wait for communication filter registration
                _communication.WaitForCommunicationFilterRegistration();

                if (!_communication.IsConnected)
                {
                    FireErrorOccurredEventCallback?.Invoke(sessionId,
                        new CustomSearchError(DeepSearchErrorMessage.ConnectionFailed, SearchErrorType.Error));
                    return;
                }
            }

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            // Search video recording.

            var searchItems = searchInputItems.ToList();

            // A fresh, empty and incomplete cache entry. It stays as the saved entry if the
            // control fails to Init or Start returns false, which replaces the earlier cache of
            // that kind.
            cachedResult = new DeepSearchResultCache
            {
                From = from,
                To = to,
                Criteria = criteria,
                Results = new List<SearchResultData>(),
                IsResultsCompleted = false
            };

            // The control shares this agent's connection and gets its own copies of both
            // callbacks, so it reports results straight to the caller while it runs.
            var deepSearchClientControl = new DeepSearchClientControl(sessionId, _communication)
            {
                FireEventCallback = FireEventCallback,
                FireErrorOccurredEventCallback = FireErrorOccurredEventCallback
            };

            if (deepSearchClientControl.Init())
            {
                // Start blocks until the search ends or is cancelled, and its return value tells
                // whether the result set is complete. Close follows only when Init succeeded.
                var isCompleted = deepSearchClientControl.Start(sessionId, from, to, searchItems, criteria, ascendingSortOrder, cancellationToken);
                deepSearchClientControl.Close();

                // Cache results for reuse.
                if (isCompleted)
                {
                    // Only a completed search uses the control's own collected cache, marked
                    // complete so later calls can consider it for reuse.
                    cachedResult = deepSearchClientControl.SearchResultCache;
                    cachedResult.IsResultsCompleted = true;
                }
            }

            // Save last search criteria and results.
            if (criteria.IsReidSearch)
            {
                _searchResultCacheReid = cachedResult;
            }
            else
            {
                _searchResultCache = cachedResult;
            }

            // Timing covers everything from the connection check to the cache swap. For example,
            // an elapsed time of 1 min 5.237 s is written as "00:01:05.23", because milliseconds
            // are divided by 10 to give hundredths. Whole days are not shown.
            stopwatch.Stop();
            //计算出来的才是我们需要的时间
            TimeSpan timespan = stopwatch.Elapsed;

            //打印时间
            string runTime = string.Format("{0:00}:{1:00}:{2:00}.{3:00}", timespan.Hours, timespan.Minutes, timespan.Seconds, timespan.Milliseconds / 10);

            Trace.WriteLine("RunTime " + runTime);
        }

        #endregion

        #region Demo method

        /// <summary>
        /// Fires one fixed sample result per camera, all with the same title, thumbnail, attributes
        /// and trace. The trigger time is the midpoint of the range, so 10:00 to 10:10 gives 10:05.
        /// The vehicle sample is chosen only when objectType contains the case-sensitive text
        /// "Vehicle"; any other value gives the human sample.
        /// </summary>
        private void SearchDemo_CustomResultDataType(Guid sessionId,
                                                 DateTime from,
                                                 DateTime to,
                                                 IEnumerable<Item> items,
                                                 string objectType)
        {
            var timeOfInterest = from.AddTicks((to - from).Ticks / 2);
            foreach (var item in items)
            {
                if (objectType.Contains("Vehicle"))
                {
                    var objectId = "Object 1664597003343";

                    GuidUtil.Create(DeepSearchClientSearchAgentPlugin.PluginId,
                        new string[] { objectId, item.FQID.ObjectId.ToString(), from.ToString() });
                    // Each sample gets a new random Guid, so repeated demo calls never share a
                    // result id.
                    var resultData = new DeepSearchClientSearchResultData(System.Guid.NewGuid())
                    {
                        Title = objectId,
                        Item = item,
                        BeginTime = from,
                        EndTime = to,
                        TriggerTime = timeOfInterest,
                        ObjectThumbnail = "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDABALDA4MChAODQ4SERATGCgaGBYWGDEjJR0oOjM9PDkzODdASFxOQERXRTc4UG1RV19iZ2hnPk1xeXBkeFxlZ2P/2wBDARESEhgVGC8aGi9jQjhCY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2P/wAARCABgAGADASIAAhEBAxEB/8QAHwAAAQUBAQEBAQEAAAAAAAAAAAECAwQFBgcICQoL/8QAtRAAAgEDAwIEAwUFBAQAAAF9AQIDAAQRBRIhMUEGE1FhByJxFDKBkaEII0KxwRVS0fAkM2JyggkKFhcYGRolJicoKSo0NTY3ODk6Q0RFRkdISUpTVFVWV1hZWmNkZWZnaGlqc3R1dnd4eXqDhIWGh4iJipKTlJWWl5iZmqKjpKWmp6ipqrKztLW2t7i5usLDxMXGx8jJytLT1NXW19jZ2uHi4+Tl5ufo6erx8vP09fb3+Pn6/8QAHwEAAwEBAQEBAQEBAQAAAAAAAAECAwQFBgcICQoL/8QAtREAAgECBAQDBAcFBAQAAQJ3AAECAxEEBSExBhJBUQdhcRMiMoEIFEKRobHBCSMzUvAVYnLRChYkNOEl8RcYGRomJygpKjU2Nzg5OkNERUZHSElKU1RVVldYWVpjZGVmZ2hpanN0dXZ3eHl6goOEhYaHiImKkpOUlZaXmJmaoqOkpaanqKmqsrO0tba3uLm6wsPExcbHyMnK0tPU1dbX2Nna4uPk5ebn6Onq8vP09fb3+Pn6/9oADAMBAAIRAxEAPwBjnHNR7s96QSbu9NPJriMBxc03OaTFLQIVabcMUtZSv3tvFOFI43YX1oGtzDRsjNSA+4q3qGlSQOkkAzDJ1PZTWnBY6ebDzPJi8xFO/PX61vdJHUkYJOOlNLmrMcCSJkLjP6U1rEhhiQlfTHNWkFyfSzsd5iM8bF/HrWpG4misp2kHOfSs+C1k8rCnGOme9Itw8OVYYI7GspopM6K4j06dfM3IR13xnFVG07cM20yuPRuDXMqroflJqzBfTQkfMRRypmFkzQaOaNmE0TJg9T3pQPSnW+ttnEoDjpzVnzLG55TMbn0qXAlw7FSkjJM2QuQtXXsCoDCQFO/rUUhjimjhj+ZnODz0oigjHUtlS8ewnIIwR2rMuIza5D/6t+AfX2rWxxnGAehrC1eRn1Boi2UQDA/CjdnQnYcUgVR5bNuP8PakQfOMVCqj72auWSCQkt0HNbrQlloDZDgVUngE4Ix83Y1blkXoo4pbGPzr2NewOT+FSwRlrZ+Y+1OtVJ4CRhOeccVsROIZkk2htjBsEZBqK7uRPdNK8cUWR0QYU/8A16xUjnTMkR/XilWR42yD0q6ZYZZDt6senpUM0cQkClgrN0FXcu4q6lOFK7jgjFVTM4kLbypbjg1Z+zhFJbpW9oulR2tjc6hfQKX2Fo1cZKqB1/GtIxW7LTOes7jUI8GyeRx3Q8j9aVpZbm4aW4Ty5ejLjHSltZ3gtZboSETPwo+rcmlMrXLlmHzSOASPc44qklfQuztcepB4BBq5HPGi+XwHIyPetm8tbFLWXZAnlxKdxx6Dsa4/T7aVrlJZAQsfOSevtTaIubDNkVe0r5PtM7dI4+Kzs561d3GHQiRw1w+PwrGexSKx6VCyq5wy5HvUuaTrXOjlKdoqi2kdhlvMISq8cltPcmS5ZlAHGBS+e1pIwcHAJIz0NQJDJc3IEYUFwT16V1Kz1N1qafheIXeseVdPmKNTIEY/eOeP8a3fE98E06aINy6kHHqegrkon8i9RlbDIcEj9an1e7N3OkUXMUYzn+83rTk76IZHEN0CysBshGAD3NS6JA1zrdqnOAxcgdsA/wBcVWkfFukQOR97HvTra6uLSZbi2bZIARnGeDVR0ZfM3HlOo1uVbbQplj2YciPhs4z/AFrmYrpoIQqkE5zg0+4v7m9t1glESxq+87FwSf8AJqu1s2NwIxSRCL8NwJ0JxtYcEVr6mAkVnbjpGmT9cVz2n5+0Ih53MK17iQzXTMe3FZzV5ItbEeQaVW24I574NRAnNBasDlL2p3w1ARqbaOJEGMLzmsa9gZVSS2Uh1yGKnnFWt3oaUORVRbQ07GIpdGywOfepowzt8xxWpKqXEZR+Pcdap/YxGeZdw9hitlK5qnchniEb4VgeM01GfYQMYqRwpc4GBQSM4AxVXGRhGIx0qSRvl2g8DimueKbnd1oGWdOXE+7+6M1pW43KWPc1Ss+IpG/Cr0AJt2OP4TiktWU9irnmhiaj3NtVh0zhqfn3rCxyiZzR9DSc0wnmnYaJSeKhdsg0peoHarijSKGZy1L1NNUc1P5eULVZZC3Smjg049cU00DL8QIs04++2a0ol2xCqRGxYI/QZNXVJ2ilHYcj/9k=",
                        ObjectAttribute = "{\"Type\":\"Motorcycle\"}",
                        ObjectType = "Vehicle",
                        ObjectTrace = "LINESTRING Z(8834 4916 1662888431932, 8822 5125 1662888432764.999, 8774 5083 1662888433365, 8677 5375 1662888434865.999, 8677 4833 1662888435664.999, 8473 5333 1662888437698, 8449 5291 1662888438231.999, 8401 5333 1662888438465, 8209 5166 1662888438931.999, 8137 5229 1662888439131.999, 8353 4645 1662888439565, 8389 4708 1662888439797.999, 8485 4562 1662888440164.999, 8497 4645 1662888440297.999, 8509 4562 1662888440531.999, 8521 4687 1662888440665, 8593 4791 1662888441131.999, 8593 4729 1662888441231.999, 8617 4770 1662888441431.999, 8653 4729 1662888441565.999, 8653 4750 1662888441665, 8653 4687 1662888441798.999, 8677 4729 1662888441898.999, 8713 4666 1662888442432, 8725 4708 1662888442532, 8750 4604 1662888442799, 8605 4708 1662888443197.999)"
                    };

                    // Each camera's sample is sent in its own one-element list, so the callback
                    // runs once per item.
                    FireEventCallback?.Invoke(sessionId, new List<SearchResultData> { resultData });
                }
                else
                {
                    // Every objectType that does not contain "Vehicle", including an empty one,
                    // gets this human sample with its own fixed id, thumbnail and attributes.
                    var objectId = "Object 1664597373366";

                    GuidUtil.Create(DeepSearchClientSearchAgentPlugin.PluginId,
                        new string[] { objectId, item.FQID.ObjectId.ToString(), from.ToString() });
                    var resultData = new DeepSearchClientSearchResultData(System.Guid.NewGuid())
                    {
                        Title = objectId,
                        Item = item,
                        BeginTime = from,
                        EndTime = to,
                        TriggerTime = timeOfInterest,
                        ObjectThumbnail = "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDABALDA4MChAODQ4SERATGCgaGBYWGDEjJR0oOjM9PDkzODdASFxOQERXRTc4UG1RV19iZ2hnPk1xeXBkeFxlZ2P/2wBDARESEhgVGC8aGi9jQjhCY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2P/wAARCADAAGADASIAAhEBAxEB/8QAHwAAAQUBAQEBAQEAAAAAAAAAAAECAwQFBgcICQoL/8QAtRAAAgEDAwIEAwUFBAQAAAF9AQIDAAQRBRIhMUEGE1FhByJxFDKBkaEII0KxwRVS0fAkM2JyggkKFhcYGRolJicoKSo0NTY3ODk6Q0RFRkdISUpTVFVWV1hZWmNkZWZnaGlqc3R1dnd4eXqDhIWGh4iJipKTlJWWl5iZmqKjpKWmp6ipqrKztLW2t7i5usLDxMXGx8jJytLT1NXW19jZ2uHi4+Tl5ufo6erx8vP09fb3+Pn6/8QAHwEAAwEBAQEBAQEBAQAAAAAAAAECAwQFBgcICQoL/8QAtREAAgECBAQDBAcFBAQAAQJ3AAECAxEEBSExBhJBUQdhcRMiMoEIFEKRobHBCSMzUvAVYnLRChYkNOEl8RcYGRomJygpKjU2Nzg5OkNERUZHSElKU1RVVldYWVpjZGVmZ2hpanN0dXZ3eHl6goOEhYaHiImKkpOUlZaXmJmaoqOkpaanqKmqsrO0tba3uLm6wsPExcbHyMnK0tPU1dbX2Nna4uPk5ebn6Onq8vP09fb3+Pn6/9oADAMBAAIRAxEAPwBoPFFNWnbTXEZCZ5ozQRRjigQueKBSYowaYg4pO9LtNG00hCY5oYfKadt4oxlgPU0yoo19qzBRBIkhCAbM4YYHoahZSrAMCpx0IxUE6Zf1+tIt3NGMMRJGP4JOR+fUUzpKq9akI4pinmnk8VBzDdvPWnYGKQtRnigBQtFJupuSaBEmKOKZuNG6iwCnFLCN1xGvq1MNS2YzeR+2TTRcdyzMMvVdl+XB7mrUn3mNQEZKirRuVQKU9KUUpFQcoyndqDS0CG06jFLigBpFNNPNNNADTwKn04brvPopNQGremDMsp9F/rTLhuTSnhqhOd4+lWJOnHrULfeb6UzoKgYGnZ4qmrkAc1J5+DipOQn706oVlB68VKjAnqKAKV9qq2kxgjhMkijkk4AqK31dZpFSRGjLHAPUVEbW4lupTIhbcSQwq7FpH3TkHvkdquyS1N1TurlkikNOO0HAbd7ioywPQ1JixrGr+lf6qZj1JArOY1fsG22TH1Y0y4blpugqBu/uad5nIBPao9w2j60zcw/MX1pQ5PKqx+grbW2t1OFUZ7HFSBUUEhPrVWRj7Mw185iAsT/lU6RXJAIjatfOMKEGDTo8k9B1xR7o/ZnN315d2F55SbBlA3IzVKW9uplIaVgO4U4qzrEjXGqzOeFU+WoHoKrDOwqABnvVWTLSsaGlafdGASLMiK3IRiea0PsMnO58GqllfxfIjZjcADnoTW0sizWxkzhwcMM9qz5rSsynTTVzNaxk6bx+VTwxvFAIxzz1qbzFCnn86TzMZ4NXeJKjYiZHYkgc4qPEg28cCpvMIIzmjzxjkd+KLoY8yBWGeBjJJ7VX+325jkxNHnPc1gMC3LFmPuSab5YPUChU2FzoTqdqrgmdSAP4QTTU1e3QcGRjnPC1iIgBA6CpwnHrTVMLle6DCbL9Xy3500Grms2Js7S1mdiZJGIOOgGKzlYnpWqgIlIyprV02byJFjlfcjrjPoaylz1q/JGoiBVgeOTjpUyp3Q07El81xbzeX5zGNhuU+1VTPOQf38nP+1WimNQggg6XH3U3dKenhy7I/eXMCeoAJq4U0lqOSMgyTHGJnH/AjSGSbGPNf863R4Zj582+kP8AuJipF8P2K8s08h9C2BVcsESc+BnigrirzWIJB8z8qlW2hQ8nI9agRnIrFumPrVtIiBknOPSr6QW7/wAYGPWpTHEpwMMfbpTuBmavfF7FLaRMkuGVvTFVoreGQAouTTb6QT38isNkcfyir1nbEWocPsZxhSO1XEhshighA34+YH7ueDVhUN5cRW6rjzG5A7DvWdDcNHKUkIDrlTmt3RZbWLUQ0jYMibY2PQGqeiuOL1N0vDG48uNQUG1SF5AqPdubOODT5FKuc4pvXHtXLzXNRDnoBTSM0rkHjd+Rpoxj72aLgcv5xC4oSQ9+atmbTI84heTHTPeozqcat+6tUGOmaXMKwwI0hyFY/QVaiRlUsVICjJz6VXOt3XRfLjHstU9S1Sc2xQO538MwHAFUmxMpxTi5upXIP7xsitzyjDCqDgBe56VjaZbkTrIvITkVZv5ZHfyWDR5O4kn7wrVuyItqa2Io4A8MVt5pIJ83B3j6017db8gNFDCV4DRvkk9qwUkeBgF2SD0NXrO/JkCiJAG4Jz0qLyGbmkagso+xX8hSZDtjcjrjsa0JVRT8mWHfNc1dpum3Buqqcj1xWvpWoG6j+zzsBOo4bH3x/jUNWNLlweXuJKEjHAzUaqockglfTNS4I4xyKMUAccTmmN7U8KacF9qokqOGDYwSPSrEV7LZ2k6i3ASb5CG+6PerMSjg4qHVt72iquT82SPYUWAjtJnRR5Z2gHoKsXVxaSQ7Zy7SnpgdPxrNtZcMA3/6xWg0CTp6VVhFEukVwHXJjz+OK1XsS4EkUimNuQQOorHYqJGTHA6d6uaVJG0/2aYHa33eehqoOzsTNaXROZjauFdN4I7mpRNHKQYkMciHIYGpJLPadpjJxT44nWIgDIXtjtVVIK1xQlfQ2dPvvtsJD7fPThgO49asHntXPRu8MqTw8MvIx3rft5hdQLNEpHHzD0Nc17GpyMMTIgUkk45NTqh9KsiSzjIw+4+wppu4wxEaH6kVdxDBG3HFOe0a4iKBgjHo3pSrMzU8O2Tz0qgOXkSSGRopVw6HBo3Mwxkn2zV3UrcpOzNnDncpqr5TADBpiJ9ykLFDH8wGcj1p9p5TMS7bHJG1vQ1DC+xiCPrUwtkNr58bjgHctSxmk7ysvOoup6Elhj8KgVpnnBivA20/ec4FZsWxJAxHBBBqckoVdTux+opq7ViXZGwHltrYCTZNGvHmRnnn2NT2F7JazedG2Ym4kXH61nRyRS28ixHIdcGJmwVPqPWqzTicwrLlUQYbafvfWolEpMsooIzxSZw3FRNIEwFP1o355FaEljzMDI61HFJP5hLsMelQySMO1NLnGcmlcZbuX+2RiIKAAwyxPSqUlpLJMyoq/LzgHtSgnHXGaj8yWCRZImORU3GTXNmINpUhoyASw6r7GqxCxKV38Oc1oXe26sftkJRJQdsiDoQe9Mt9P+1Io4LKMD0p3Azsbm4pxLjjPGMVZFt5NyIpGChv4uwpLiGJWKxzq1FwsQZG3G3JPSrstoTbRsWjyo+6DzVWISQyBwAxHateNbd5imxlIhBBf5cHvUSbvoXFK2pmN0zTUkwMUSZ6CmhSBk1bIHvJlfeow5p67SM9qY7J/DSADk9DSFjjBpC+aTIPekMmjjaUBF6mr2m3X2C4McuDs5GDWfE208GphEsnzBtr+vrTtcBdUvhcyjYuSPSqyBtu4LzV5LAGPcHy3Y4qKWZrKAwOFJbrjqadrCHbIDHAgz5zuATn1NW/E8nk67L5cbIFjUbT9Pasi3eaWeMRjbg5UgZ6Vdk1CUySy3Qy0zncQMY/D0pjuf/Z",
                        ObjectAttribute = "{\"Age\":\"Adult\",\"Gender\":\"Male\",\"UpperColor\":[\"Black\"],\"LowerColor\":[\"Blue\"],\"Height\":1343}",
                        ObjectType = "Human",
                        ObjectTrace = "LINESTRING Z(8834 4916 1662888431932, 8822 5125 1662888432764.999, 8774 5083 1662888433365, 8677 5375 1662888434865.999, 8677 4833 1662888435664.999, 8473 5333 1662888437698, 8449 5291 1662888438231.999, 8401 5333 1662888438465, 8209 5166 1662888438931.999, 8137 5229 1662888439131.999, 8353 4645 1662888439565, 8389 4708 1662888439797.999, 8485 4562 1662888440164.999, 8497 4645 1662888440297.999, 8509 4562 1662888440531.999, 8521 4687 1662888440665, 8593 4791 1662888441131.999, 8593 4729 1662888441231.999, 8617 4770 1662888441431.999, 8653 4729 1662888441565.999, 8653 4750 1662888441665, 8653 4687 1662888441798.999, 8677 4729 1662888441898.999, 8713 4666 1662888442432, 8725 4708 1662888442532, 8750 4604 1662888442799, 8605 4708 1662888443197.999)"
                    };

                    // Delivered the same way as the vehicle sample: one callback per camera with a
                    // single-item list.
                    FireEventCallback?.Invoke(sessionId, new List<SearchResultData> { resultData });
                }
            }
        }

        #endregion
    }
}
