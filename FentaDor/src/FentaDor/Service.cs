/*
 * Owns the single-instance guard and the background start-up of the watchdog. StartService takes a
 * named mutex, then runs Init on a pool thread with a cancellation token. Init sets up logging,
 * sends a tracking event and throttles the process through EcoQoSHelper. It then either launches
 * MagiCenter directly, when an argument mentions it, or hands over to an AppSchedulerService.
 * StopService undoes this in reverse: cancel the token, dispose the scheduler, wait briefly for
 * Init, dispose the token source and release the mutex. IsBootStartup is a lazily computed, cached
 * static flag judging whether the process started soon after the user's shell or the OS.
 */
using FentaDor.Services;
using FentaDor.Tools;
using InstallationApp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace FentaDor
{
    public class Service : IDisposable
    {
        private Mutex _singleInstanceMutex;
        /// <summary>
        /// Records whether WaitOne succeeded, because ReleaseMutex may only be called by the owning
        /// thread. ReleaseSingleInstance checks this flag before releasing.
        /// </summary>
        private bool _ownsMutex = false;

        private CancellationTokenSource _cts;
        private Task _initTask;

        private AppSchedulerService _watchDogServer;

        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        /// <summary>
        /// Returns false, having started nothing, when another instance is already running.
        /// </summary>
        public bool StartService(string[] args)
        {
            if (!TryAcquireSingleInstance())
            {
                LogHelper.Info("Another instance is already running, exiting.");
                return false;
            }

            _cts = new CancellationTokenSource();
            // The continuation only logs a fault; success or cancellation ends silently. _initTask
            // refers to the continuation, so StopService waits for Init plus this logging step.
            _initTask = Task.Run(() => Init(_cts.Token, args), _cts.Token)
                            .ContinueWith(t =>
                            {
                                if (t.IsFaulted)
                                    LogHelper.Error($"Init task faulted: {t.Exception}");
                            }, TaskScheduler.Default);
            return true;
        }
        

        public void StopService()
        {
            try
            {
                _cts?.Cancel();
            }
            catch { }

            try
            {
                // Disposed before waiting on _initTask, so a scheduler that Init has already
                // created is torn down first.
                _watchDogServer?.Dispose();

            }
            catch { }
            _watchDogServer = null;

            try
            {
                // Bounded wait. If Init is still running after two seconds, shutdown goes on
                // without it, since Init only checks the token between its steps.
                _initTask?.Wait(TimeSpan.FromSeconds(2));

            }
            catch { }

            _initTask = null;

            try
            {
                _cts?.Dispose();
            }
            catch { }

            _cts = null;

            ReleaseSingleInstance();

        }

        private bool TryAcquireSingleInstance()
        {
            try
            {
                _singleInstanceMutex = new Mutex(false, BaseDefinition.SingleInstanceMutexName);
                // A zero timeout makes this return at once, true only if this process now owns the
                // mutex. A mutex abandoned by an exited owner makes WaitOne throw
                // AbandonedMutexException, which ends in the catch below.
                _ownsMutex = _singleInstanceMutex.WaitOne(0, false);
                return _ownsMutex;
            }
            catch(Exception e)
            {
                LogHelper.Error($"TryAcquireSingleInstance error: {e}");
                // On any error the method reports success, so the service still starts without
                // holding the guard.
                return true;
            }
        }

        private void ReleaseSingleInstance()
        {
            try
            {
                if (_singleInstanceMutex != null)
                {
                    if (_ownsMutex)
                    {
                        try { _singleInstanceMutex.ReleaseMutex(); }
                        catch { }
                        _ownsMutex = false;
                    }

                    // Disposed whether or not it was owned, so an instance that lost the race also
                    // closes its handle.
                    _singleInstanceMutex.Dispose();
                    _singleInstanceMutex = null;


                }
            }
            catch { }
        }

        /// <summary>
        /// Runs on a pool thread. Logging is enabled only when the registry flag is set, with a
        /// file name built from the current local time in yyyyMMdd_HHmmss form.
        /// </summary>
        private void Init(CancellationToken token, string[] args)
        {
            LogHelper.InitializeFromRegistry();
            var isLog = LogHelper.ReadLogStatusFromRegistry();
            if (isLog)
            {
                LogHelper.EnableLog("FentaDor" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log");
                LogHelper.Info("Service Init: MagiCenter WatchDog");
            }


            InitializeLudpTracking(token);

            if (!token.IsCancellationRequested)
            {
                LogHelper.Info("EcoQoS Working Set limit: 5MB");
                // Passing true requests execution-speed throttling and idle priority for this
                // whole process. The helper only logs a failure and returns false, which Init
                // ignores.
                EcoQoSHelper.SetProcessEcoQoS(Process.GetCurrentProcess().Handle, true);

            }

            // Launch arguments take precedence. On this path the scheduler is never created, so
            // StopService has only the token and the mutex to clean up.
            if (HasMagiCenterLaunchArgs(args))
            {
                LogHelper.Info("Has launch args, start MagiCenter directly.");
                StartMagiCenterFromArgs(token);
                return;
            }

            if (token.IsCancellationRequested) return;
            LogHelper.Info("No launch args, start device watcher.");
            // Assigned before Run is called, so StopService can dispose it even while Run is still
            // working.
            _watchDogServer = new AppSchedulerService();
            _watchDogServer.Run();
        }

        private void InitializeLudpTracking(CancellationToken token)
        {
            if (token.IsCancellationRequested) return;
            try
            {
                var ludp = Ludp.Instance;

                var dataCenterParams = new List<(string, string)>()
                {
                    ("", ""),
                    ("", ""),
                    ("", ""),
                    ("", ""),
                    ("", ""),
                    ("MTM", ludp.CachedMtmCode),
                };

                // Any exception from tracking is caught below and only logged, so start-up
                // continues either way.
                ludp.TrackEvent("App_detector", "magicenter_detector_selfstartup", "V3_app_detector_01", dataCenterParams);

                ludp.TrackInvalidEvents("invalid01", 9);

                LogHelper.Info("InitializeLudpTracking TrackEvent success");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"InitializeLudpTracking error: {ex}");
            }
        }

        private static bool HasMagiCenterLaunchArgs(string[] args)
        {
            // Case-insensitive substring match on any argument. For example, "--from=magicenter"
            // or "WatchDogServer" counts, while null or empty entries are skipped.
            if (args == null || args.Length == 0) return false;
            return args.Any(arg =>
                !string.IsNullOrEmpty(arg) &&
                (arg.IndexOf("MagiCenter", StringComparison.OrdinalIgnoreCase) >= 0
                 || arg.IndexOf("WatchDogServer", StringComparison.OrdinalIgnoreCase) >= 0));
        }

        private void StartMagiCenterFromArgs(CancellationToken token)
        {
            if (token.IsCancellationRequested) return;
            LogHelper.Info("StartMagiCenterFromArgs isDevicePlugged: False");
            // Passes isDevicePlugged false and watcherNullOrInitialScan true, the same pair
            // AppSchedulerService uses for a registry start without a device.
            MagiCenterSchedulerService.Instance
                .StartMagiCenter(false, true);
        }

        public void Dispose()
        {
            // Delegates to StopService. Each step there can be repeated, because fields are nulled
            // after use and every call is null-conditional or guarded.
            StopService();
        }

        // 开机自启动场景：解析主机启动时间
        private static bool? _isBootStartup;
        /// <summary>
        /// Guards the one-time computation of _isBootStartup, which stays null until the first
        /// IsBootStartup read.
        /// </summary>
        private static readonly object _bootLock = new object();
        /// <summary>
        /// Upper bound of the start-up window. The process counts as boot-started when it begins
        /// between 30 s before and 10 minutes after the anchor time.
        /// </summary>
        private static readonly TimeSpan BootWindow = TimeSpan.FromMinutes(10);

        
        private static bool TryGetExplorerStartTimeUtc(out DateTime explorerStartUtc)
        {
            explorerStartUtc = default;

            try
            {
                var currentSessionId = Process.GetCurrentProcess().SessionId;

                // Only an explorer in this process's session counts, so another user's shell is
                // ignored. With several in the session, the first one returned is used.
                var explorer = Process.GetProcessesByName("explorer")
                                      .FirstOrDefault(p => p.SessionId == currentSessionId);

                if (explorer == null)
                    return false;

                // Reading StartTime can throw for a process that has exited or can't be queried.
                // The catch turns that into false, so the tick-count fallback is used.
                explorerStartUtc = explorer.StartTime.ToUniversalTime();
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static DateTime GetOsSessionStartUtcByTickCount()
        {
            // GetTickCount64 返回自系统启动以来的时间
            TimeSpan uptime = TimeSpan.FromMilliseconds(GetTickCount64());
            // Example: 3,600,000 ms since boot, read at 12:00 UTC, gives an estimated start of
            // 11:00 UTC.
            return DateTime.UtcNow - uptime;    // 近似：OS会话启动时间
        }

        public static bool IsBootStartup
        {
            get
            {
                // Double-checked locking. The outer check skips the lock once a value is cached,
                // and the inner one stops two threads from computing it twice.
                if (_isBootStartup.HasValue) return _isBootStartup.Value;

                lock (_bootLock)
                {
                    if (_isBootStartup.HasValue) return _isBootStartup.Value;

                    try
                    {
                        using (var p = Process.GetCurrentProcess())
                        {
                            // 1) 首选：explorer（可选，用作 shell 启动证据）
                            DateTime anchorStartUtc;
                            string anchorName;

                            if (TryGetExplorerStartTimeUtc(out var explorerStartUtc))
                            {
                                anchorStartUtc = explorerStartUtc;
                                anchorName = "explorer";
                            }
                            else
                            {
                                anchorStartUtc = GetOsSessionStartUtcByTickCount();
                                anchorName = "tickcount";
                            }

                            // Example: explorer started at 08:00:00 UTC and this process at
                            // 08:03:00 gives delta = 180 s, inside [-30 s, 600 s], so the flag is
                            // true. A start at 08:15 gives 900 s and false.
                            TimeSpan delta = p.StartTime.ToUniversalTime() - anchorStartUtc;

                            // 用“锚点时间 + 自启进程启动时间”的差值判断是否在开机窗口内
                            _isBootStartup = delta >= TimeSpan.FromSeconds(-30) && delta <= BootWindow;
                            LogHelper.Info($"IsBootStartup={_isBootStartup.Value}, anchor={anchorName}, deltaSeconds={delta.TotalSeconds:F1}");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"IsBootStartup check failed: {ex}");
                        // Failure caches false for the process lifetime. Later reads don't retry,
                        // and boot-only behaviour such as the registry mini-window start is
                        // skipped.
                        _isBootStartup = false;
                    }

                    return _isBootStartup.Value;
                }
            }
        }
    }
}
