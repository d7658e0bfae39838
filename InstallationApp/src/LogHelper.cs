/*
 * Appends timestamped, levelled lines to a log file. The folder defaults to
 * Evritra\MagiCenter\Logs under the common application data folder, and a LogPath value in the
 * HKLM settings key replaces it. Nothing is written until EnableLog names the file, and
 * InitializeFromRegistry must run before EnableLog for a registry folder to take effect. The
 * caller decides whether to enable, for example from ReadLogStatusFromRegistry. Registry and file
 * errors are swallowed in each method, so logging does not throw.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace InstallationApp
{
    /// <summary>
    /// 日志工具（InstallationApp 中以 Logs 之名使用）
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// 日志设置所在的注册表项（HKLM）
        /// </summary>
        private const string SettingsKeyPath = @"SOFTWARE\Evritra\EvritraMagiCenter";

        /// <summary>
        /// One lock guards both the file name and the appends, so lines written from different
        /// threads of this process do not interleave.
        /// </summary>
        private static readonly object _lock = new object();

        private static string _logFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Evritra", "MagiCenter", "Logs");

        /// <summary>
        /// Null until EnableLog succeeds, so nothing is written before it.
        /// </summary>
        private static string _logFile;

        /// <summary>
        /// 从注册表读取日志目录（LogPath），没有时保留默认目录
        /// </summary>
        public static void InitializeFromRegistry()
        {
            var logPath = ReadSetting("LogPath");
            if (!string.IsNullOrWhiteSpace(logPath))
            {
                // The path is not checked here; a bad one only shows when EnableLog cannot create
                // it and logging stays off.
                _logFolder = logPath.Trim();
            }
        }

        /// <summary>
        /// 读取注册表中的日志开关（EnableLog）："1" 或 "true" 视为开启
        /// </summary>
        public static bool ReadLogStatusFromRegistry()
        {
            // A DWORD 1 reads as "1" through ToString and turns logging on, as does " TRUE " after
            // trimming; 0, "yes" or a missing value give false.
            var value = ReadSetting("EnableLog")?.Trim();
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 开启日志：创建日志目录，此后的日志追加到该目录下的 fileName
        /// </summary>
        public static void EnableLog(string fileName)
        {
            try
            {
                // The folder is created before the name is set, so a folder that can't be made
                // leaves _logFile null and Write returns early.
                Directory.CreateDirectory(_logFolder);
                lock (_lock)
                {
                    _logFile = Path.Combine(_logFolder, fileName);
                }
            }
            catch
            {
                // 日志不可用时静默忽略
            }
        }

        public static void Info(string message) => Write("INFO", message);

        public static void Error(string message) => Write("ERROR", message);

        public static void Debug(string message) => Write("DEBUG", message);

        private static void Write(string level, string message)
        {
            try
            {
                lock (_lock)
                {
                    if (_logFile == null)
                        return;

                    // Each call opens, appends and closes the file, so nothing stays buffered or
                    // held open between lines.
                    File.AppendAllText(_logFile,
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // 写日志失败不影响程序运行
            }
        }

        private static string ReadSetting(string valueName)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(SettingsKeyPath, false))
                {
                    // A missing key gives null through key?, a missing value gives null from
                    // GetValue, and a DWORD becomes its decimal text.
                    return key?.GetValue(valueName)?.ToString();
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
