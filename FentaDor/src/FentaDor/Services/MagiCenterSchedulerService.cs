/*
 * Launches the MagiCenter executable on request and keeps repeated or overlapping calls from
 * starting it more than once. A lazily created singleton reads the system boot time once through
 * WMI when it is constructed. StartMagiCenter then checks, in order, a two-second cooldown, a
 * non-blocking single-slot gate, whether the process is already running, and whether the resolved
 * install path exists. Only after those checks does it build the argument tokens, which may be a
 * delayed-watchdog variant near boot plus optional --sp and --smw flags. RunApp then starts the
 * file through the shell and reports failure as a non-empty message string.
 */
using InstallationApp;
using FentaDor.Tools;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using static detector.DetectorWrap;

namespace FentaDor.Services
{
    internal class MagiCenterSchedulerService
    {
        /// <summary>
        /// 单例实例（懒加载）
        /// </summary>
        public static MagiCenterSchedulerService Instance => _instance.Value;

        // 最后启动时间（Win32_OperatingSystem 的 LastBootUpTime）
        public DateTime WindowLastBootTime { get; private set; } = DateTime.MinValue;

        // 记录上一次启动的“维度时间戳”（使用 Stopwatch.GetTimestamp）
        private long _lastLaunchTs; // 0 表示还没启动过

        /// <summary>
        /// Single-slot gate. Callers try it with Wait(0), so a concurrent attempt returns at once
        /// instead of queuing behind the running launch.
        /// </summary>
        private readonly SemaphoreSlim _launchGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Reachable only through the Lazy instance, so the WMI boot-time query runs once per
        /// process. If that query fails, the value stays DateTime.MinValue.
        /// </summary>
        private MagiCenterSchedulerService()
        {
            // 只跟踪开机时间戳；不会在秒级轮询中改变它
            WindowLastBootTime = GetLastBootTimeFast();
            LogHelper.Debug($"MagiCenterSchedulerService Last Boot Time: {WindowLastBootTime:yyyy-MM-dd HH:mm:ss.fff}");

        }
        public void StartMagiCenter(bool isDevicePlugged = false, bool watcherNullOrInitialScan = true)
        {
            LogHelper.Info($"StartMagiCenter IsDevicePlugged: {isDevicePlugged}");
            //启动节流：最近已经拉起过，就先跳过一次尝试
            long nowTs = Stopwatch.GetTimestamp();
            // Interlocked.Read keeps the 64-bit read atomic even on 32-bit runtimes, matching the
            // Interlocked.Exchange writer.
            long lastTs = Interlocked.Read(ref _lastLaunchTs);
            if (lastTs != 0)
            {
                // Converts the tick difference to milliseconds. For example, at a Frequency of
                // 10,000,000, a gap of 15,000,000 ticks gives 1500 ms, which is below 2000, so the
                // call is skipped.
                long elapsedMs = (long)((nowTs - lastTs) * _tickToMs);
                if (elapsedMs < LaunchCooldownMs)
                {
                    LogHelper.Info("Skipped (cooldown).");
                    return;
                }
            }
            int tid = Thread.CurrentThread.ManagedThreadId;
            LogHelper.Info($"[SMC][GATE] before Wait(0), ts={DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}, tid={tid}");

            // A zero timeout never blocks. A false result means another thread currently holds the
            // gate.
            if (!_launchGate.Wait(0))
            {
                LogHelper.Info($"[SMC][GATE] Wait(0)=false, another launch attempt is in progress, ts={DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}, tid={tid}");
                return;
            }
            LogHelper.Info($"[SMC][GATE] Wait(0)=true, acquired gate, ts={DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}, tid={tid}");

            try
            {
                // Recorded before the running, path and launch checks, so even an attempt that
                // skips or fails starts a new cooldown window.
                Interlocked.Exchange(ref _lastLaunchTs, nowTs);
                if (RegistryHelper.HasProcess("MagiCenter"))
                {
                    LogHelper.Info("MagiCenter already running, skip launch.");
                    return;
                }
                string filename = RegistryHelper.LocalMachine.GetMagiCenterInstallPathFromRegistry();
                if (string.IsNullOrWhiteSpace(filename))
                {
                    LogHelper.Info("Failed to get MagiCenter path from registry, using default path.");
                    filename = BaseDefinition.MagiCenterInstallPath_Default;
                }
                else
                {
                    LogHelper.Info("Got MagiCenter path from registry: " + filename);
                }
                // Removes surrounding whitespace and any quote characters at either end, since
                // File.Exists would not match a quoted path.
                filename = filename.Trim().Trim('"');

                if (!File.Exists(filename))
                {
                    LogHelper.Error("MagiCenter exe does not exist: " + filename);
                    return;
                }
                var tokens = new List<string>();
                // The single word has no spaces or quotes, so SplitArgs yields it as one token.
                tokens.AddRange(SplitArgs("MagiCenterWatchDogServer"));
                //用 WMI 的 LastBootUpTime（最快、最稳）
                if (WindowLastBootTime != DateTime.MinValue)
                {
                    var ms = (DateTime.Now - WindowLastBootTime).TotalMilliseconds;
                    // Within one minute of boot, the normal watchdog token is replaced by the
                    // delayed one. For example, 45,000 ms after boot selects the delayed token,
                    // and 90,000 ms keeps the normal one.
                    if (ms < 60_000)
                    {
                        tokens.Clear();
                        tokens.Add("MagiCenterDealyWatchDogServer");
                    }
                }
                LogHelper.Info($"Launch MagiCenter IsBootStartup/ watcherNullOrInitialScan / isDevicePlugged: " + $"{Service.IsBootStartup} / {watcherNullOrInitialScan} / {isDevicePlugged}");
                //设备插拔参数
                if (isDevicePlugged)
                {
                    tokens.Add("--sp");
                }

                // May append --smw, but only on a boot-startup, initial-scan launch that is not
                // caused by a device plug.
                TryAppendSmwArg(tokens, Service.IsBootStartup, watcherNullOrInitialScan, isDevicePlugged);

                // 安全拼接进程参数
                string arguments = BuildArguments(tokens);
                LogHelper.Info("Launch MagiCenter: " + filename + " " + arguments);
                LogHelper.Info("MagiCenter RunApp Start.");
                // 直接启动进程，而不是调用 cmd.exe
                string runResult = RunApp(filename, arguments, false);
                // RunApp returns an empty string on success and the exception message otherwise.
                if (!string.IsNullOrEmpty(runResult))
                {
                    LogHelper.Error("Launch failed: " + runResult);
                    return;
                }
                LogHelper.Info("Launch command issued.");
            }
            finally
            {
                LogHelper.Info($"[SMC][GATE] releasing gate, ts={DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}, tid={tid}");

                // Released in finally, so every early return inside the try still frees the gate
                // for later calls.
                _launchGate.Release();
                LogHelper.Info($"[SMC][GATE] released gate, ts={DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}, tid={tid}");

            }
        }

        private static void TryAppendSmwArg(List<string> tokens, bool isBootStartup, bool watcherNullOrInitialScan, bool isDevicePlugged)
        {
            if (isDevicePlugged)
            {
                return;
            }
            // Both flags must be true to continue. Any other combination leaves the tokens
            // unchanged.
            if (!isBootStartup || !watcherNullOrInitialScan)
            {
                return;
            }

            try
            {
                const string subKey = @"SOFTWARE\Evritra\EvritraMagiCenter";
                const string valueName = "StartMiniWindow";

                var raw = RegistryHelper.CurrentUser.GetKeyData(subKey, valueName);
                LogHelper.Info($"startMiniWindow：'{raw}'");
                // Only the text "true", ignoring case and surrounding whitespace, enables the
                // flag. A null, empty or other value leaves it off.
                if (!string.IsNullOrEmpty(raw) && string.Equals(raw.Trim(), "true", StringComparison.OrdinalIgnoreCase))
                {
                    // Guards against adding the flag twice if the list already holds it.
                    if (!tokens.Contains("--smw"))
                    {
                        tokens.Add("--smw");
                    }
                    LogHelper.Info("Append arg: --smw");
                }
            }
            catch (Exception ex)
            {
                // A registry read failure is logged and swallowed, so the launch continues without
                // --smw.
                LogHelper.Error($"Read StartMiniWindow registry failed: {ex}");
            }
        }

        /// <summary>
        /// Splits on unquoted whitespace and drops the quote characters themselves. For example, a
        /// "b c" d yields a, b c, d. Runs of whitespace produce no empty tokens.
        /// </summary>
        private static IEnumerable<string> SplitArgs(string commandLine)
        {
            if (string.IsNullOrWhiteSpace(commandLine))
            {
                yield break;
            }
                
            var sb = new StringBuilder();
            bool inQuotes = false;
            foreach (var ch in commandLine)
            {
                if (ch == '"') { inQuotes = !inQuotes; continue; }
                if (!inQuotes && char.IsWhiteSpace(ch))
                {
                    if (sb.Length > 0) { yield return sb.ToString(); sb.Clear(); }
                }
                else sb.Append(ch);
            }
            if (sb.Length > 0) yield return sb.ToString();
        }

        private static string QuoteArg(string arg)
        {
            if (arg == null) return "\"\"";
            arg = arg.Trim();
            if (arg.Length == 0) return "\"\"";
            // Quotes only when the token contains whitespace or a quote. A plain token is returned
            // trimmed as is.
            bool needsQuote = arg.IndexOfAny(new[] { ' ', '\t', '\n', '\r', '"' }) >= 0;
            // Inside quotes, every backslash is doubled and each quote is escaped. For example,
            // C:\my dir becomes "C:\\my dir".
            return needsQuote ? "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" : arg;
        }

        private static string BuildArguments(IEnumerable<string> tokens)
        {
            // Blank tokens are filtered out before quoting, so QuoteArg's empty-string branch is
            // not reached from here.
            if (tokens == null) return string.Empty;
            // 过滤“彻底空”的 token
            return string.Join(" ", tokens.Where(t => !string.IsNullOrWhiteSpace(t)).Select(QuoteArg)).Trim();
        }

        /// <summary>
        /// Milliseconds per Stopwatch tick, which is used to turn timestamp differences into
        /// elapsed milliseconds.
        /// </summary>
        private static readonly double _tickToMs = 1000.0 / Stopwatch.Frequency;
        private static readonly long LaunchCooldownMs = (long)TimeSpan.FromSeconds(2).TotalMilliseconds;

        /// <summary>
        /// 通过 WMI 查询 Win32_OperatingSystem.LastBootUpTime 获取最近的开机时间。
        /// 若查询失败则返回 DateTime.MinValue。
        /// </summary>
        private static DateTime GetLastBootTimeFast()
        {
            try
            {
                // Forward-only, immediately returning enumeration. Only one result is read, so
                // rewinding is not needed.
                var enumOpts = new EnumerationOptions { ReturnImmediately = true, Rewindable = false };
                using (var searcher = new ManagementObjectSearcher(new ManagementScope(@"\\.\root\cimv2"),
                       new ObjectQuery("SELECT LastBootUpTime FROM Win32_OperatingSystem"),
                       enumOpts))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject obj in results)
                    {
                        try
                        {
                            var val = obj["LastBootUpTime"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(val))
                            {
                                // Converts the WMI DMTF datetime string into a local DateTime.
                                return ManagementDateTimeConverter.ToDateTime(val);
                            }
                            // Only the first instance is examined. An empty value falls through to
                            // the MinValue return.
                            break;
                        }
                        finally
                        {
                            obj.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"Error: {ex}");
            }
            // Reached on any exception or when no usable value was found.
            return DateTime.MinValue;
        }

        // ==============================
        // 懒加载单例（线程安全）
        // ==============================
        private static readonly Lazy<MagiCenterSchedulerService> _instance =
            new Lazy<MagiCenterSchedulerService>(() => new MagiCenterSchedulerService(), isThreadSafe: true);

        /// <summary>
        /// Starts the process and optionally waits for it. Disposing the Process object releases
        /// its handle but does not end the started program.
        /// </summary>
        public static string RunApp(string filename, string arguments, bool waitForExit = false)
        {
            try
            {
                using (var process = new Process())
                {
                    process.StartInfo.FileName = filename;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.Arguments = arguments;
                    process.StartInfo.RedirectStandardOutput = false;
                    // Shell execution launches the file like the Windows shell does. It also
                    // requires output redirection to stay off, as set above.
                    process.StartInfo.UseShellExecute = true;

                    process.Start();
                    if (waitForExit)
                    {
                        process.WaitForExit();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are returned as text rather than thrown, and callers treat any non-empty
                // result as failure.
                return ex.Message;
            }
            return "";
        }
    }
}
