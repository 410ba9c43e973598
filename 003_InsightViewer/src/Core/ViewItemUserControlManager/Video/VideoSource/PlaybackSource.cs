/*
 * Keeps a playback video source for one camera and reads frames from it on a worker thread,
 * handing each new frame to VideoPlaybackContent. Init registers two Smart Client message
 * receivers and starts the loop, and Close stops the loop and unregisters them. The receivers and
 * public methods only set shared fields: the pending source, the queued command, the mode, the
 * fetch time and the flags. The loop reads these fields on each pass. It first swaps in a pending
 * source, then runs one navigation command, then shows the frame at or before the requested time.
 * Only the swap of the pending source is guarded by a lock, and after an error the active source
 * is queued again as pending so that a later pass can re-initialise it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;

namespace InsightViewer.Core.ViewItemUserControlManager.Video.VideoSource
{
    #region PlaybackSource
    /// <summary>
    /// 回溯影像來源
    /// </summary>
    /// <remarks>
    /// 使用情境：
    /// 開啟鏡頭影像
    /// 廣播回溯訊息
    /// -----------------
    /// 關閉鏡頭影像
    /// 停止回溯執行緒
    /// 設定事件
    /// </remarks>
    internal class PlaybackSource
    {
        #region Private Fields

        /// <summary>
        /// 當前影像來源
        /// </summary>
        private BitmapVideoSource _bitmapVideoSource;

        /// <summary>
        /// 下一個影像來源
        /// </summary>
        private BitmapVideoSource _bitmapVideoSourceNext;

        /// <summary>
        /// 下一個影像來源的線程同步鎖
        /// </summary>
        private readonly object _bitmapVideoSourceNextLock = new object();

        /// <summary>
        /// 當前來源的鏡頭
        /// </summary>
        private Item _selectedCamera;

        /// <summary>
        /// 當前來源的鏡頭是否被選取
        /// </summary>
        private bool _isSelected;

        /// <summary>
        /// 回溯指令（正放\倒轉\靜止）
        /// </summary>
        private string _videoPlaybackMode = "Stop";

        /// <summary>
        /// 回溯影像的取得時間
        /// </summary>
        private DateTime _videoPlaybackFetchTime = DateTime.MinValue;

        /// <summary>
        /// 回溯影像當前顯示的時間
        /// </summary>
        private DateTime _currentShownTime = DateTime.MinValue;

        /// <summary>
        /// 是否已停止回溯執行緒
        /// </summary>
        private bool _stop;

        /// <summary>
        /// 是否已停止回溯功能
        /// </summary>
        private bool _stopPlayback = true;

        /// <summary>
        /// 回溯執行緒
        /// </summary>
        private Thread _fetchThread;

        /// <summary>
        /// 回溯的下一個指令
        /// </summary>
        private PlaybackCommand _nextCommand = PlaybackCommand.None;

        /// <summary>
        /// 訂閱訊息的物件集合
        /// </summary>
        private List<object> _messageReceivers = new List<object>();

        #endregion Private Fields

        #region Public Events

        /// <summary>
        /// 設定影像（回溯）
        /// </summary>
        public Action<BitmapData> VideoPlaybackContent;

        #endregion Public Events

        #region Public Methods

        /// <summary>
        /// 初始化（回溯影像來源）
        /// </summary>
        public void Init()
        {
            // Each handle is kept so that Close can unregister it. PlaybackIndication messages set
            // the queued command or the mode. PlaybackCurrentTimeIndication messages set the time
            // that UpdateFrameIfNecessary fetches.
            _messageReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(OnPlaybackIndication, new MessageIdFilter(MessageId.SmartClient.PlaybackIndication)));
            _messageReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(OnPlaybackCurrentTimeIndication, new MessageIdFilter(MessageId.SmartClient.PlaybackCurrentTimeIndication)));

            // The thread is not marked as a background thread, so it keeps running until Close
            // sets _stop.
            _fetchThread = new Thread(PlayBackFetchThread);
            _fetchThread.Start();
        }

        /// <summary>
        /// 關閉
        /// </summary>
        /// <remarks>
        /// 停止執行緒並清除訂閱訊息
        /// </remarks>
        public void Close()
        {
            // The loop checks _stop only at the top of each pass, so it may finish the current
            // pass first, which can include a 3-second recovery wait. Close does not wait for it,
            // and the loop closes the active source itself when it exits.
            _stop = true;

            // Setting _stopPlayback makes any later pass close its source instead of adopting a
            // pending one.
            CloseVideoPlayback();

            foreach (var messageReceiver in _messageReceivers)
            {
                EnvironmentManager.Instance.UnRegisterReceiver(messageReceiver);
            }

            // The pending source is closed under the same lock the loop holds while adopting it,
            // so the two cannot handle the same source at once.
            lock (_bitmapVideoSourceNextLock)
            {
                _bitmapVideoSourceNext?.Close();
                _bitmapVideoSourceNext = null;
            }
        }

        /// <summary>
        /// 開啟回溯
        /// </summary>
        /// <param name="camera">選擇的鏡頭</param>
        public void OpenVideoPlayback(Item camera)
        {
            // This mode is short-lived, because adopting the new source resets it to Stop.
            _videoPlaybackMode = "Forward";

            try
            {
                // A null camera leaves any pending source queued and only refreshes the fetch
                // time.
                _selectedCamera = camera;
                if (_selectedCamera != null)
                {
                    // The pending source is created under the lock, closing one still pending. The
                    // loop adopts it on its next pass and closes the active one.
                    lock (_bitmapVideoSourceNextLock)
                    {
                        _bitmapVideoSourceNext?.Close();
                        _bitmapVideoSourceNext = new BitmapVideoSource(_selectedCamera);
                        _bitmapVideoSourceNext.SetKeepAspectRatio(true, true);
                    }
                }

                // When a source is adopted, the fetch time is replaced with the Smart Client's
                // current playback time.
                _videoPlaybackFetchTime = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                EnvironmentManager.Instance.ExceptionHandler("PlaybackSource.OpenVideoPlayback Exception", ex);
            }
        }

        /// <summary>
        /// 開始回溯
        /// </summary>
        public void StartVideoPlayback()
        {
            // Reopens the camera last given to OpenVideoPlayback, which queues a fresh pending
            // source. The flag is cleared only after the source is queued, so the loop does not
            // adopt the pending source on a pass before the fresh one is in place.
            OpenVideoPlayback(_selectedCamera);
            _stopPlayback = false;
        }

        /// <summary>
        /// 關閉回溯
        /// </summary>
        public void CloseVideoPlayback()
        {
            // Resetting the shown time lets the first frame after a restart reach
            // VideoPlaybackContent, even when its timestamp equals the last frame shown. The
            // active source is closed by the loop's next pass.
            _stopPlayback = true;
            _currentShownTime = DateTime.MinValue;
        }

        /// <summary>
        /// 改變是否被選擇
        /// </summary>
        /// <param name="isSelected">是否被選擇</param>
        public void ChangeSelected(bool isSelected)
        {
            _isSelected = isSelected;
        }
        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// 回溯影像來源發生錯誤
        /// </summary>
        /// <param name="ex">Exception</param>
        /// <param name="errorRecovery">是否出現錯誤後回復過</param>
        private void PlayBackVideoSourceError(Exception ex, out bool errorRecovery)
        {
            // The exception is not logged. The active source becomes the pending one, so the next
            // HandleVideoSource pass calls Init and GoTo on it again. If no source was active,
            // this clears the pending one.
            errorRecovery = true; // Wait a while, the creation of the video source will most likely go well

            _bitmapVideoSourceNext = _bitmapVideoSource;
            _bitmapVideoSource = null;
        }

        /// <summary>
        /// 取得回溯中的當前時間
        /// </summary>
        /// <returns>回溯中的當前時間</returns>
        private DateTime GetCurrentPlaybackTime()
        {
            // UTC now is kept when no response carries a DateTime.
            var ret = DateTime.UtcNow; // Just something close to the current time, this one is supported by all cameras,
                                       // important that we do not go to far outside database range
            var requestMessage = new Message(MessageId.SmartClient.GetCurrentPlaybackTimeRequest, (FQID)null);
            // Sent synchronously with no destination, and only the first response is used.
            var responseCollection = EnvironmentManager.Instance.SendMessage(requestMessage);
            if (responseCollection != null && responseCollection.Count > 0)
            {
                var commandResponse = responseCollection[0];
                if (commandResponse is DateTime)
                {
                    ret = (DateTime)commandResponse;
                }
            }

            return ret;
        }

        /// <summary>
        /// 關閉影像來源
        /// </summary>
        private void CloseVideoSource()
        {
            // Clearing the field makes the command and update steps skip their work until a new
            // source is adopted.
            if (_bitmapVideoSource != null)
            {
                _bitmapVideoSource.Close();
                _bitmapVideoSource = null;
            }
        }

        /// <summary>
        /// 處理影像來源
        /// </summary>
        /// <param name="errorRecovery">當前的回溯執行緒遇到錯誤，是否將要進行recovery嘗試</param>
        private void HandleVideoSource(ref bool errorRecovery)
        {
            try
            {
                // 關閉播放模式
                if (_stopPlayback)
                {
                    // While playback is stopped, each pass closes the active source and drops any
                    // queued command and fetch time. A pending source stays queued until playback
                    // restarts.
                    CloseVideoSource();
                    _nextCommand = PlaybackCommand.None;
                    _videoPlaybackFetchTime = DateTime.MinValue;
                }
                // 處理來源
                else if (_bitmapVideoSourceNext != null)
                {
                    //處理影像來源
                    lock (_bitmapVideoSourceNextLock)
                    {
                        // Closing the old source, taking the pending one and calling Init(0, 0)
                        // all happen under the lock, so OpenVideoPlayback cannot replace or close
                        // the pending source in the middle of the swap.
                        CloseVideoSource();
                        _bitmapVideoSource = _bitmapVideoSourceNext;
                        _bitmapVideoSourceNext = null;
                        _bitmapVideoSource.Init(0, 0);
                    }

                    // Only a successful adoption ends a recovery wait.
                    errorRecovery = false;

                    // 取得影像播放位置
                    _videoPlaybackFetchTime = GetCurrentPlaybackTime();
                    // The new source is positioned at the Smart Client's playback time in Stop
                    // mode, which overrides any mode set before. The fetch time is left set, so
                    // UpdateFrameIfNecessary draws that frame on the same pass.
                    _videoPlaybackMode = "Stop";
                    _bitmapVideoSource.GoTo(_videoPlaybackFetchTime, _videoPlaybackMode);
                }
            }
            catch (Exception ex)
            {
                // A failure anywhere, including in Init, GoTo or the time request, queues the
                // source again as pending. The loop then waits 3 seconds before retrying.
                PlayBackVideoSourceError(ex, out errorRecovery);

                // The fetch time is cleared, so the frame shown after recovery comes from the time
                // read during the next adoption.
                _nextCommand = PlaybackCommand.None;
                _videoPlaybackFetchTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// 處理影像來源指令
        /// </summary>
        /// <param name="isFrameUpdated">影像是否已更新</param>
        /// <param name="errorRecovery">是否進行recovery嘗試</param>
        private void ProcessVideoSourceCommand(ref bool isFrameUpdated, ref bool errorRecovery)
        {
            // Commands run only while this view item is selected. The command is taken and
            // cleared before each attempt, so a failed one is never retried and one that arrives
            // during the fetch is kept for the next pass.
            if (_isSelected && _nextCommand != PlaybackCommand.None && _bitmapVideoSource != null)
            {
                var command = _nextCommand;
                _nextCommand = PlaybackCommand.None;
                try
                {
                    BitmapData bitmapData = null;
                    switch (command)
                    {
                        case PlaybackCommand.Start:
                            bitmapData = _bitmapVideoSource.GetBegin();
                            break;
                        case PlaybackCommand.End:
                            bitmapData = _bitmapVideoSource.GetEnd();
                            break;
                        case PlaybackCommand.PrevSequence:
                            bitmapData = _bitmapVideoSource.GetPreviousSequence();
                            break;
                        case PlaybackCommand.NextSequence:
                            bitmapData = _bitmapVideoSource.GetNextSequence();
                            break;
                        case PlaybackCommand.PrevFrame:
                            bitmapData = _bitmapVideoSource.GetPrevious();
                            break;
                        case PlaybackCommand.NextFrame:
                            // GetNext's result is cast with as, so a result that is not a
                            // BitmapData counts as no frame.
                            bitmapData = _bitmapVideoSource.GetNext() as BitmapData;
                            break;
                    }

                    // A null result leaves both the display and the Smart Client timeline
                    // unchanged.
                    if (bitmapData != null)
                    {
                        PlaybackShowBitmap(bitmapData);
                        isFrameUpdated = true;

                        //更新播放時間
                        var playbackCommandData = new PlaybackCommandData() { Command = "Goto", DateTime = bitmapData.DateTime };
                        // A Goto is posted so that the Smart Client's playback time follows the
                        // frame shown here. Because isFrameUpdated is set, UpdateFrameIfNecessary
                        // does not fetch over this frame in the same pass.
                        EnvironmentManager.Instance.PostMessage(new Message(MessageId.SmartClient.PlaybackCommand, playbackCommandData));
                        
                        //清空data
                        bitmapData.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    // The loop skips the update step and goes straight to the next pass, where
                    // HandleVideoSource initialises the source again.
                    PlayBackVideoSourceError(ex, out errorRecovery);
                }
            }
        }

        /// <summary>
        /// 如有需要更新影像
        /// </summary>
        /// <param name="isFrameUpdated">影像是否已更新</param>
        /// <param name="errorRecovery">是否進行recovery嘗試</param>
        private void UpdateFrameIfNecessary(bool isFrameUpdated, ref bool errorRecovery)
        {
            // A fetch happens only when a time is requested, that time differs from the one
            // already shown, and no command has drawn a frame on this pass. For example, a time
            // indication of 10:00:05 while 10:00:05 is already on screen does nothing.
            if (!isFrameUpdated && _videoPlaybackFetchTime != DateTime.MinValue && _videoPlaybackFetchTime != _currentShownTime && _bitmapVideoSource != null)
            {
                var fetchTime = _videoPlaybackFetchTime;
                // Local times are converted to UTC, while Utc and Unspecified values pass through
                // unchanged.
                var playTime = fetchTime.Kind == DateTimeKind.Local ? fetchTime.ToUniversalTime() : fetchTime;
                // The fetch time is cleared before the fetch, so a time that fails is not retried
                // on every pass.
                _videoPlaybackFetchTime = DateTime.MinValue;
                try
                {
                    if (_videoPlaybackMode == "Stop")
                    {
                        // In Stop mode the source is repositioned with Reverse before the lookup.
                        // In Forward or Reverse mode, GetAtOrBefore runs without repositioning.
                        _bitmapVideoSource.GoTo(playTime, "Reverse");
                    }

                    // A direct cast is used here, so a result that is not a BitmapData throws and
                    // is handled as a source error.
                    var bitmapData = (BitmapData)_bitmapVideoSource.GetAtOrBefore(playTime);
                    if (bitmapData != null)
                    {
                        PlaybackShowBitmap(bitmapData);
                        bitmapData.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    PlayBackVideoSourceError(ex, out errorRecovery);
                }
            }
        }

        /// <summary>
        /// 回溯的執行緒
        /// </summary>
        private void PlayBackFetchThread()
        {
            // The flag carries over between passes, and HandleVideoSource clears it only when it
            // adopts a source.
            bool errorRecovery = false;
            try
            {
                while (!_stop)
                {
                    //1.影像處理
                    HandleVideoSource(ref errorRecovery);
                    // While the flag stays true, every pass waits 3 seconds and skips commands and
                    // updates. This also happens while playback is stopped, because only an
                    // adoption clears the flag.
                    if (errorRecovery)
                    {
                        // Wait a while to give the object time to recover
                        Thread.Sleep(3000);
                        continue;
                    }

                    //2.指令管理
                    var isFrameUpdated = false;
                    ProcessVideoSourceCommand(ref isFrameUpdated, ref errorRecovery);
                    if (errorRecovery)
                    {
                        // Skipping the update keeps the failed source from being queried before it
                        // is adopted again.
                        continue;
                    }

                    //3.影像更新
                    UpdateFrameIfNecessary(isFrameUpdated, ref errorRecovery);
                    
                    //4.線程等待
                    Thread.Sleep(10);
                }
            }
            catch (Exception ex)
            {
                // An exception that escapes a pass ends the loop for good, because the thread is
                // not restarted.
                EnvironmentManager.Instance.ExceptionHandler("PlaybackSource.PlayBackFetchThread Exception", ex);
            }

            // Runs after both a normal exit and an exception, closing the active source on this
            // thread.
            CloseVideoSource();
            _fetchThread = null;
        }

        /// <summary>
        /// 設定回溯影像內容
        /// </summary>
        /// <param name="bitmapData">影像資訊</param>
        private void PlaybackShowBitmap(BitmapData bitmapData)
        {
            // The handler is raised only for a new timestamp, but the shown time is updated either
            // way. For example, two NextFrame results stamped 10:00:00.000 raise it only once.
            if (bitmapData.DateTime != _currentShownTime)
            {
                // Runs on the fetch thread. Callers dispose bitmapData as soon as this returns, so
                // a handler must copy anything it keeps.
                VideoPlaybackContent?.Invoke(bitmapData);
            }

            _currentShownTime = bitmapData.DateTime;
        }

        /// <summary>
        /// 回溯指令的訊息委派
        /// </summary>
        /// <param name="message">訊息</param>
        /// <param name="dest">目的地</param>
        /// <param name="sender">發送器</param>
        /// <returns></returns>
        private object OnPlaybackIndication(Message message, FQID dest, FQID sender)
        {
            // Messages that arrive while the item is not selected are dropped, including mode
            // changes.
            if (_isSelected)
            {
                var commandData = message.Data as PlaybackCommandData;
                if (commandData != null)
                {
                    try
                    {
                        // A navigation command replaces any command not yet processed. The play
                        // commands only change the mode, and UpdateFrameIfNecessary checks only
                        // for "Stop". Any other command text is ignored.
                        switch (commandData.Command)
                        {
                            case("Begin"):
                            _nextCommand = PlaybackCommand.Start;
                            break;
                            case("End"):
                            _nextCommand = PlaybackCommand.End;
                            break;
                            case("Previous"):
                            _nextCommand = PlaybackCommand.PrevFrame;
                            break;
                            case("Next"):
                            _nextCommand = PlaybackCommand.NextFrame;
                            break;
                            case("PreviousSequence"):
                            _nextCommand = PlaybackCommand.PrevSequence;
                            break;
                            case("NextSequence"):
                            _nextCommand = PlaybackCommand.NextSequence;
                            break;
                            case("PlayForward"):
                            case("Play"):
                            _videoPlaybackMode = "Forward";
                            break;
                            case("PlayReverse"):
                            _videoPlaybackMode = "Reverse";
                            break;
                            case("PlayStop"):
                            _videoPlaybackMode = "Stop";
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        // Ignore the message
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// 回溯當前時間的訊息委派
        /// </summary>
        /// <param name="message">訊息</param>
        /// <param name="dest">目的地</param>
        /// <param name="sender">發送器</param>
        /// <returns></returns>
        private object OnPlaybackCurrentTimeIndication(Message message, FQID dest, FQID sender)
        {
            // Unlike OnPlaybackIndication, this runs whether or not the item is selected. The loop
            // picks up the time on its next pass.
            _videoPlaybackFetchTime = (DateTime)message.Data;
            return null;
        }
        #endregion Private Methods

        /// <summary>
        /// 回溯指令
        /// </summary>
        private enum PlaybackCommand
        {
            /// <summary>
            /// None means no command is queued, and ProcessVideoSourceCommand skips its work.
            /// </summary>
            None,

            /// <summary>
            /// 開始時間
            /// </summary>
            Start,

            /// <summary>
            /// 結束時間
            /// </summary>
            End,

            /// <summary>
            /// 下一個序列
            /// </summary>
            NextSequence,

            /// <summary>
            /// 上一個序列
            /// </summary>
            PrevSequence,

            /// <summary>
            /// 下一幀
            /// </summary>
            NextFrame,

            /// <summary>
            /// 上一幀
            /// </summary>
            PrevFrame,
        }
    }
    #endregion PlaybackSource
}
