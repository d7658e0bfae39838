/*
 * Unpacks an embedded zip of web interface files into a target folder and checks whether the
 * current Windows user holds the built-in Administrators role. Extraction runs at most once per
 * folder: if Installer/ready.html already exists under the target, the archive is not opened
 * again. Otherwise every archive entry is written below the target root. Directory entries become
 * folders, and file entries overwrite any file already at their path.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Principal;

namespace InstallationApp.Helper
{
    /// <summary>
    /// Web界面资源解压工具
    /// </summary>
    internal class WebUiExtractorHelper
    {
        /// <summary>
        /// 内嵌界面压缩包资源名称
        /// </summary>
        private const string UiZipResourceName = "InstallationApp.Resources.ui.zip";

        /// <summary>
        /// 确保Web界面已解压到目标目录
        /// </summary>
        /// <param name="targetRoot">目标根目录</param>
        /// <returns>目标根目录</returns>
        public static string EnsureWebUiExtracted(string targetRoot)
        {
            // Only null or empty paths are rejected; a whitespace-only path reaches
            // Directory.CreateDirectory.
            if (string.IsNullOrEmpty(targetRoot))
                throw new ArgumentNullException("targetRoot");

            Directory.CreateDirectory(targetRoot);

            // 已解压过则直接返回
            if (File.Exists(Path.Combine(targetRoot, "Installer", "ready.html")))
                return targetRoot;

            // The name must match the manifest resource name exactly; an unknown name yields null
            // rather than an exception, hence the check below.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(UiZipResourceName))
            {
                if (stream == null)
                    throw new InvalidOperationException("Unable to open the embedded resource stream: " + UiZipResourceName);

                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    foreach (var entry in archive.Entries)
                    {
                        var fullName = entry.FullName;
                        if (string.IsNullOrEmpty(fullName))
                            continue;

                        // Zip entry names use forward slashes, so "Installer/ready.html" becomes
                        // "Installer\ready.html" on Windows before it is joined to targetRoot.
                        var destination = Path.Combine(targetRoot, fullName.Replace('/', Path.DirectorySeparatorChar));

                        // 目录条目
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            // An empty Name means the entry path ends in a slash, so it only
                            // creates the folder.
                            Directory.CreateDirectory(destination);
                            continue;
                        }

                        // The parent folder is created here because an archive need not list
                        // directory entries before the files inside them.
                        var directory = Path.GetDirectoryName(destination);
                        if (!string.IsNullOrEmpty(directory))
                            Directory.CreateDirectory(directory);

                        // FileMode.Create truncates an existing file, so files left by an earlier
                        // extraction that never produced the marker are replaced.
                        using (var entryStream = entry.Open())
                        using (var fileStream = new FileStream(destination, FileMode.Create, FileAccess.Write))
                        {
                            entryStream.CopyTo(fileStream);
                        }
                    }
                }
            }

            return targetRoot;
        }

        /// <summary>
        /// 判断当前用户是否为管理员
        /// </summary>
        /// <returns>是管理员返回true</returns>
        public static bool IsAdministrator()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                // Under UAC a non-elevated token usually reports false here, even for a member of
                // Administrators.
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
