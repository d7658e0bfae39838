/*
 * Static helpers that read and write registry values and check whether a process is running,
 * turning every handled failure into null, false or an empty string instead of an exception.
 * HasProcess counts processes by name, and one name must also pass a process-count and named-pipe
 * check. CurrentUser reads one value name from HKCU and all others from HKLM, and writes to HKCU.
 * LocalMachine finds an install path by trying the 64-bit, 32-bit and default registry views in
 * turn, then confirms the executable exists. SafeToString and TrimPath normalize raw registry
 * values before they are returned or combined into paths.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using InstallationApp;
using System.Security;


namespace FentaDor.Tools
{
    public static class RegistryHelper
    {
        /// <summary>
        /// Keeps null as null so a missing value never becomes text; non-string values such as a
        /// DWORD come back in their ToString form, so 1 becomes "1".
        /// </summary>
        private static string SafeToString(object value) => value?.ToString();

        /// <summary>
        /// Whitespace is trimmed before the quotes, so " \"C:\Apps\Tool\" " becomes C:\Apps\Tool;
        /// blank input gives null, which the caller treats as no path.
        /// </summary>
        private static string TrimPath(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            return s.Trim().Trim('"');
        }

        /// <summary>
        /// 检测进程是否启动
        /// </summary>
        public static bool HasProcess(string exeName)
        {
            LogHelper.Info("HasProcess: exeName=" + exeName);
            // A null or empty name returns false before any process query, though the log line
            // above still records it.
            if (string.IsNullOrEmpty(exeName)) return false;

            // GetProcessesByName expects the name without .exe, so "MagiCenter.exe" becomes
            // "MagiCenter"; the comparison with the literal below is case-sensitive.
            if (exeName.ToLower().EndsWith(".exe"))
                exeName = exeName.Substring(0, exeName.Length - 4);

            try
            {
                
                // Any exception from the lookup falls to the catch below and is reported as not
                // running.
                var procs = Process.GetProcessesByName(exeName);
                var result = procs.Length > 0;

                LogHelper.Info($"HasProcess: exeName={exeName}, count={procs.Length}, result={result}");
                // Only an exact match on the stripped name takes the stricter check; any other
                // name returns the plain count result.
                if (result && exeName == "MagiCenter")
                {
                    // For MagiCenter, fewer than two matching processes counts as not running, so
                    // a launch is allowed.
                    if (procs == null || procs.Length < 2)
                    {
                        LogHelper.Info($"ProcCheckSafe: count<2 treated as zombie, allow launch.");
                        return false; // 残影：计数不足
                    }

                    // With two or more processes, the named pipe decides: if the pipe exists the
                    // app counts as running, and if it is absent a launch is allowed.
                    if (File.Exists(@"\\.\pipe\com-evritra-magicenter-alive"))
                    {
                        LogHelper.Info($"ProcCheckSafe: pipe exists, magicenter process still alive.");
                        return true;
                    }

                    LogHelper.Info($"ProcCheckSafe: pipe not found, magicenter process might be zombie, allow launch.");
                    return false;

                }
                // The MagiCenter branch returns before this loop, so its process objects are not
                // disposed here.
                foreach (var p in procs) { try { p.Dispose(); } catch { } }
                
                return result;
            }
            catch
            {
                return false;
            }

        }

        public static class CurrentUser
        {
            /// <summary>
            /// 读取注册表值：StartMiniWindow 读 HKCU，其余读 HKLM
            /// </summary>
            public static string GetKeyData(string keyPath, string valueName)
            {
                // A blank path or name returns null without touching the registry, the same as a
                // missing key or value, so callers cannot tell absence from failure.
                if (string.IsNullOrWhiteSpace(keyPath) || string.IsNullOrWhiteSpace(valueName))
                    return null;

                try
                {
                    // Only StartMiniWindow is read from HKCU; every other name goes to HKLM
                    // despite the class name, and the log text below says HKCU in both cases.
                    if (valueName == "StartMiniWindow")
                    {

                        // The key is opened read-only and disposed right after the single read.
                        using (var key = Registry.CurrentUser.OpenSubKey(keyPath, false))
                            return key == null ? null : SafeToString(key.GetValue(valueName, null));
                    }
                    else
                    {
                        using (var key = Registry.LocalMachine.OpenSubKey(keyPath, false))
                            return key == null ? null : SafeToString(key.GetValue(valueName, null));
                    }
                }
                catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException || ex is IOException || ex is ArgumentException)
                {
                    // Expected registry failures, such as denied access, I/O errors or invalid
                    // arguments, are logged and returned as null, the same as an absent value.
                    LogHelper.Error($"HKCU GetValue failed. path={keyPath}, name={valueName}, ex={ex}");
                    return null;
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"HKCU GetValue unexpected error. path={keyPath}, name={valueName}, ex={ex}");
                    return null;
                }
            }

            /// <summary>
            /// 当前用户 HKCU 写入
            /// </summary>
            public static bool SetKeyData(string keyPath, string valueName, object value,
               RegistryValueKind kind = RegistryValueKind.None)
            {
                // A blank path or name returns false without writing anything.
                if (string.IsNullOrWhiteSpace(keyPath) || string.IsNullOrWhiteSpace(valueName))
                    return false;

                try
                {
                    // CreateSubKey creates missing keys, so a write succeeds even on first use;
                    // None lets SetValue infer the kind from the value's type.
                    using (var key = Registry.CurrentUser.CreateSubKey(keyPath, true))
                    {
                        if (key == null) return false;

                        if (kind == RegistryValueKind.None)
                            key.SetValue(valueName, value);
                        else
                            key.SetValue(valueName, value, kind);

                        // Flush asks the system to write the key out before the method reports
                        // success; true means SetValue did not throw.
                        key.Flush();
                        return true;
                    }
                }
                catch (Exception ex) when (
                    ex is SecurityException || ex is UnauthorizedAccessException ||
                    ex is IOException || ex is ArgumentException)
                {
                    LogHelper.Error($"HKCU SetValue failed. path={keyPath}, name={valueName}, kind={kind}, ex={ex}");
                    return false;
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"HKCU SetValue unexpected error. path={keyPath}, name={valueName}, kind={kind}, ex={ex}");
                    return false;
                }
            }

        }

        public static class LocalMachine
        {
            /// <summary>
            /// Returns the full executable path, or an empty string (never null) when the value is
            /// missing, blank or names no existing file. Example: an InstallLocation of
            /// "C:\Apps\Tool" is trimmed to C:\Apps\Tool, combined with exeName, and returned only
            /// if that file exists.
            /// </summary>
            public static string GetMagiCenterInstallPathFromRegistry()
            {
                try
                {
                    string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{753D4654-HYBR-IDDC-91EB-AF54DF8CD402}_is1";
                    string valName = "InstallLocation";
                    string exeName = "MagiCenter.exe";

                    // 先 64 再 32 再 Default
                    string raw =
                        GetKeyData(key, valName, RegistryView.Registry64) ??
                        GetKeyData(key, valName, RegistryView.Registry32) ??
                        GetKeyData(key, valName, RegistryView.Default);

                    raw = TrimPath(raw);
                    if (string.IsNullOrWhiteSpace(raw))
                        return string.Empty;

                    // 关键：如果是文件路径 -> 直接用；如果是目录 -> 拼 exeName
                    string exePath = Path.Combine(raw, exeName);

                    // When the value already points at the executable itself, it is used as is
                    // rather than having exeName appended a second time.
                    if (File.Exists(raw) && string.Equals(Path.GetFileName(raw), exeName, StringComparison.OrdinalIgnoreCase))
                        exePath = raw;

                    return File.Exists(exePath) ? exePath : string.Empty;
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"Error: {ex}");
                    return string.Empty;
                }
            }

            /// <summary>
            /// Each view is opened as its own base key, so the same subkey path can land in a
            /// different branch per view; a null result lets the caller fall through to the next
            /// view.
            /// </summary>
            private static string GetKeyData(string keyPath, string valueName, RegistryView view)
            {
                if (string.IsNullOrWhiteSpace(keyPath) || string.IsNullOrWhiteSpace(valueName))
                    return null;

                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = baseKey.OpenSubKey(keyPath, false))
                    {
                        if (key == null) return null;
                        return SafeToString(key.GetValue(valueName, null));
                    }
                }
                catch (Exception ex) when (
                    ex is SecurityException || ex is UnauthorizedAccessException ||
                    ex is IOException || ex is ArgumentException)
                {
                    LogHelper.Error($"HKLM GetValue failed. path={keyPath}, name={valueName}, view={view}, ex={ex}");
                    return null;
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"HKLM GetValue unexpected error. path={keyPath}, name={valueName}, view={view}, ex={ex}");
                    return null;
                }
            }
        }

    }

}
