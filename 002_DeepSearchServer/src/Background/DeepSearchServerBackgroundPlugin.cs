using System;
using System.Collections.Generic;
using System.Threading;
using DeepSearchServer.Background.Core;
using VideoOS.Platform;
using VideoOS.Platform.Background;

namespace DeepSearchServer.Background
{
    /// <summary>
    /// Background plugin that collects object metadata, configuration and camera status
    /// </summary>
    public class DeepSearchServerBackgroundPlugin : BackgroundPlugin
    {
        /// <summary>
        /// Read by three threads and written by Init and Close without a lock or volatile, so a
        /// loop may take up to one extra sleep to see the change.
        /// </summary>
        private bool _stop;
        private Thread _thread;
        private Thread _checkConfigurationThread;
        private Thread _checkCameraStatusThread;

        private DeepSearchSrvAgent _agent = new DeepSearchSrvAgent();

        /// <summary>
        /// Get the plugin's ID.This Guid must be defined in the BackgroundPluginDefinition 
        /// </summary>
        public override Guid Id => DeepSearchServerDefinition.DeepSearchServerBackgroundPlugin;

        /// <summary>
        /// Returns the name of the BackgroundPlugin that could be used in the debug log.
        /// </summary>
        public override string Name => "DeepSearchServer BackgroundPlugin";

        /// <summary>Initialize BackgroundPlugin, start threads.
        /// Called once when background plugin has to be initialized, typically when the application starts.</summary>
        public override void Init()
        {
            EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, "Plugin init.");

            // The agent is initialised before any thread starts, because all three loops call into
            // it at once.
            _agent.Init();

            // Start the background thread
            _stop = false;
            _thread = new Thread(Run);
            _thread.Name = "DeepSearchServer Background Thread";
            _thread.Start();

            _checkConfigurationThread = new Thread(CheckConfiguration);
            _checkConfigurationThread.Name = "DeepSearchServer Configuration Thread";
            _checkConfigurationThread.Start();

            _checkCameraStatusThread = new Thread(CameraStatusThread);
            _checkCameraStatusThread.Name = "DeepSearchServer CameraStatus Thread";
            _checkCameraStatusThread.Start();
        }

        /// <summary>Close plugin, stop threads.
        /// Called once when the background plugin is closed, typically when the application closes</summary>
        public override void Close()
        {
            EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, "Plugin closing...");
            // Only raises the flag; the threads are not joined, so each can still finish its
            // current cycle after the agent below is closed.
            _stop = true;

            _agent.Close();
        }

        /// <summary>
        /// Gets the environments for which the background plugin should be loaded.
        /// </summary>
        public override List<EnvironmentType> TargetEnvironments
        {
            get
            {
                return new List<EnvironmentType>()
                {
                    EnvironmentType.Service,
                };
            }
        }

        // Background thread Main()
        private void Run()
        {
            EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, "Background thread: Now starting...");

            int counter = 0;
            int pollingCycle = 60; // seconds
            DateTimeOffset? lastEndTime = null;

            while (!_stop)
            {
                // The counter starts at 0, so the first collection runs at once and then every 60
                // one-second ticks.
                if (counter % pollingCycle == 0)
                {
                    var hasCreated = _agent.CreateTodayDatabase();
                    // If today's database cannot be created, this cycle asks for nothing and the
                    // next one tries again; its time range then also covers this cycle's.
                    if (hasCreated)
                    {
                        var now = DateTimeOffset.UtcNow;
                        // The first cycle asks for the last minute, e.g. at 12:05:00 UTC it covers
                        // 12:04:00 to 12:05:00; each later one starts where the last one ended, so a
                        // cycle longer than 60 seconds leaves no gap.
                        var startTime = lastEndTime ?? new DateTimeOffset(now.UtcDateTime.AddMinutes(-1));
                        lastEndTime = now;

                        EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, $"Background thread: Get object meta from {startTime} to {now}");
                        _agent.GetObjectMetaFromCamera(startTime, now);
                    }

                    counter = 0;
                }

                counter++;
                Thread.Sleep(1000);// 1 second
            }

            EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, "Background thread: Now stopped.");
            _thread = null;
        }

        private void CheckConfiguration()
        {
            EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, "Config thread: Now starting...");

            int counter = 0;
            int pollingCycle = 60; // seconds

            while (!_stop)
            {
                if (counter % pollingCycle == 0)
                {
                    // Forces a full collection once per minute, ahead of the database deletion and
                    // the config scan.
                    GC.Collect();

                    // Old databases are pruned before sources and capabilities are refreshed, all
                    // on this thread and in this order.
                    _agent.DeleteDatabase();

                    _agent.CollectMetadataSources();

                    _agent.GetCameraVCACapabilityFromCamera();

                    counter = 0;
                }

                counter++;
                Thread.Sleep(1000);// 1 second
            }

            EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, "Config thread: Now stopped.");
            _checkConfigurationThread = null;
        }

        private void CameraStatusThread()
        {
            EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, "CameraStatus thread: Now starting...");

            int counter = 0;
            int pollingCycle = 30; // seconds

            while (!_stop)
            {
                if (counter % pollingCycle == 0)
                {
                    // A failed status collection shortens the next wait to 5 seconds so the check
                    // is retried sooner; a success goes back to 30.
                    var hasCollected = _agent.CollectCameraStatus();
                    if (!hasCollected)
                    {
                        pollingCycle = 5;
                    }
                    else
                    {
                        pollingCycle = 30;
                    }

                    // Resetting to 0 makes the new cycle length apply from this point, e.g. after
                    // a failure the next check runs 5 ticks later.
                    counter = 0;
                }

                counter++;
                Thread.Sleep(1000);// 1 second
            }

            EnvironmentManager.Instance.Log(false, DeepSearchServerDefinition.LOGTAG, "CameraStatus thread: Now stopped.");
            _checkCameraStatusThread = null;
        }
    }
}
