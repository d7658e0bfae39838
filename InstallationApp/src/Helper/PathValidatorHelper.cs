using System;
using System.IO;

namespace InstallationApp.Helper
{
    /// <summary>
    /// 安装路径校验工具
    /// </summary>
    internal static class PathValidatorHelper
    {
        /// <summary>
        /// 路径最大长度
        /// </summary>
        private const int MaxPathLength = 260;

        /// <summary>
        /// 校验安装路径
        /// </summary>
        /// <param name="path">安装路径</param>
        /// <param name="message">不合法时的提示，合法时为空</param>
        /// <returns>合法返回true</returns>
        public static bool IsValidPath(string path, out string message)
        {
            message = string.Empty;
            if (string.IsNullOrWhiteSpace(path))
            {
                message = "安装路径不能为空";
                return false;
            }

            if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                message = "安装路径包含非法字符";
                return false;
            }

            if (path.Length > MaxPathLength)
            {
                message = "安装路径过长，不能超过260个字符";
                return false;
            }

            string root;
            try
            {
                // An absolute path keeps its own root when made full: "\dir" and "C:dir" gain the
                // current drive or folder, a relative path gains a root it lacked.
                root = Path.GetPathRoot(path);
                if (string.IsNullOrEmpty(root) ||
                    !string.Equals(Path.GetPathRoot(Path.GetFullPath(path)), root, StringComparison.OrdinalIgnoreCase))
                {
                    message = "请输入完整的绝对路径";
                    return false;
                }
            }
            catch (Exception)
            {
                message = "安装路径格式不正确";
                return false;
            }

            if (!Directory.Exists(root))
            {
                message = "安装路径所在的磁盘不存在";
                return false;
            }

            return true;
        }
    }
}
