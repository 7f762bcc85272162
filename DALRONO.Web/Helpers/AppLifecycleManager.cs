/*
 * Shuts the host down once browser heartbeats stop arriving. The constructor starts a timer whose
 * first tick is 6 seconds later, and it then ticks every 2 seconds. Each tick checks, under a lock
 * shared with the other members, how long it has been since the last heartbeat. RecordHeartbeat
 * refreshes that time, and ClientDisconnected backdates it so the lapse limit is reached sooner.
 * RequestShutdown acts only once, stopping the application on a background task after a short
 * delay.
 */
using Microsoft.Extensions.Hosting;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DALRONO.Web.Helpers
{
    public class AppLifecycleManager : IAppLifecycleManager, IDisposable
    {
        private readonly IHostApplicationLifetime _lifetime;
        private readonly object _lock = new object();
        /// <summary>
        /// Set when the object is built, so until the first heartbeat the 60-second no-client
        /// window counts from startup.
        /// </summary>
        private DateTime _lastHeartbeat = DateTime.Now;
        private bool _hasClientEverConnected = false;
        private bool _isShuttingDown = false;
        private Timer? _watchdogTimer;

        public AppLifecycleManager(IHostApplicationLifetime lifetime)
        {
            _lifetime = lifetime;
            // Watchdog tick every 2 seconds
            _watchdogTimer = new Timer(WatchdogTick, null, TimeSpan.FromSeconds(6), TimeSpan.FromSeconds(2));
        }

        public void RecordHeartbeat()
        {
            lock (_lock)
            {
                _lastHeartbeat = DateTime.Now;
                _hasClientEverConnected = true;
            }
        }

        public void ClientDisconnected()
        {
            lock (_lock)
            {
                // Backdating by 6 seconds brings the 8-second lapse limit within about 2 seconds,
                // so the next tick or two shuts down unless a heartbeat arrives first.
                _lastHeartbeat = DateTime.Now.AddSeconds(-6);
            }
        }

        public void RequestShutdown(int delayMs = 300)
        {
            lock (_lock)
            {
                // The flag is never reset, so repeated calls, including one from every later
                // watchdog tick, do nothing after the first.
                if (_isShuttingDown) return;
                _isShuttingDown = true;
            }

            Task.Run(async () =>
            {
                await Task.Delay(delayMs);
                try
                {
                    _lifetime.StopApplication();
                }
                catch
                {
                    // Fallback hard exit if stopping the application fails
                    Environment.Exit(0);
                }
            });
        }

        private void WatchdogTick(object? state)
        {
            lock (_lock)
            {
                if (_isShuttingDown) return;

                if (!_hasClientEverConnected)
                {
                    // If no client ever connected within 60s of startup, shutdown to clean up orphaned hosts
                    if ((DateTime.Now - _lastHeartbeat).TotalSeconds > 60)
                    {
                        // This call is made while the lock is held; C# locks are re-entrant on the
                        // same thread, so RequestShutdown taking the lock again does not deadlock.
                        RequestShutdown(100);
                    }
                    return;
                }

                // If client connected before but heartbeat lapses for more than 8s, shutdown silently
                if ((DateTime.Now - _lastHeartbeat).TotalSeconds > 8)
                {
                    RequestShutdown(100);
                }
            }
        }

        public void Dispose()
        {
            _watchdogTimer?.Dispose();
        }
    }
}
