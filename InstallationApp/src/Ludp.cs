/*
 * Wraps the analytics native library as a lazily created singleton. The first access to Instance
 * reads the MTM code from the BIOS registry key, builds a LUDP_CONFIG from the entry assembly's
 * name and BaseDefinition.CurrentAppVersion as BSTRs, and calls Initialize2 once. IsInitialized
 * records whether that call returned 0, and TrackEvent drops every event while it is false.
 * CurrentAppVersion must be set before Instance is first used, because the version is read only
 * then. Errors in initialization, tracking and the registry read are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace InstallationApp
{
    /// <summary>
    /// 埋点客户端（ludp.dll），每个进程一个实例，首次使用时初始化
    /// </summary>
    public class Ludp
    {
        /// <summary>
        /// With isThreadSafe set, concurrent first accesses still build one instance, so
        /// Initialize2 runs once per process.
        /// </summary>
        private static readonly Lazy<Ludp> _instance = new Lazy<Ludp>(() => new Ludp(), isThreadSafe: true);

        /// <summary>
        /// 单例实例（懒加载，线程安全）
        /// </summary>
        public static Ludp Instance => _instance.Value;

        /// <summary>
        /// initialize2 返回 0 时为 true
        /// </summary>
        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// 本机 MTM 码（BIOS 的 SystemProductName），只读取一次；没有时为空字符串
        /// </summary>
        public string CachedMtmCode { get; }

        private Ludp()
        {
            CachedMtmCode = ReadMtmCode();

            // Both BSTRs are allocated before the try and freed in finally, so they are released
            // whether Initialize2 returns or throws. With no entry assembly the app id is an empty
            // string.
            var config = new LUDP_CONFIG
            {
                AppId = Marshal.StringToBSTR(Assembly.GetEntryAssembly()?.GetName().Name ?? string.Empty),
                AppVersion = Marshal.StringToBSTR(BaseDefinition.CurrentAppVersion)
            };
            try
            {
                // If the call throws, IsInitialized keeps its default false, and every later
                // TrackEvent is skipped.
                IsInitialized = NativeMethods.Initialize2(IntPtr.Zero, config) == 0;
                LogHelper.Info($"Ludp Initialize2 IsInitialized: {IsInitialized}");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"Ludp Initialize2 error: {ex}");
            }
            finally
            {
                Marshal.FreeBSTR(config.AppId);
                Marshal.FreeBSTR(config.AppVersion);
            }
        }

        /// <summary>
        /// 发送一条埋点事件；未初始化时跳过
        /// </summary>
        public void TrackEvent(string category, string action, string label, List<(string, string)> pairs)
        {
            if (!IsInitialized)
            {
                LogHelper.Info($"Ludp not initialized, skip event: {label}");
                return;
            }

            try
            {
                // A nonzero result is only logged; it is not treated as a failure.
                int result = NativeMethods.TrackEvent(category, action, label, 0, pairs);
                LogHelper.Info($"Ludp TrackEvent {category}/{action}/{label} result: {result}");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"Ludp TrackEvent {label} error: {ex}");
            }
        }

        /// <summary>
        /// 发送 count 条无效（空）埋点事件
        /// </summary>
        public void TrackInvalidEvents(string label, int count)
        {
            // One empty list serves all the calls. A count of 0 or less sends nothing; a count of
            // 9 sends nine events with category and action invalid and the given label.
            var emptyParams = new List<(string, string)>();
            for (int i = 0; i < count; i++)
            {
                TrackEvent("invalid", "invalid", label, emptyParams);
            }
        }

        private static string ReadMtmCode()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS", false))
                {
                    // Surrounding spaces are trimmed, and a missing key or value gives an empty
                    // string, so CachedMtmCode is never null.
                    return key?.GetValue("SystemProductName")?.ToString().Trim() ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"Ludp read MTM error: {ex}");
                return string.Empty;
            }
        }
    }
}
