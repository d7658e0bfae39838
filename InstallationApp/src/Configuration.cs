using System;
using System.IO;

namespace Magicenter.Collection.MidToolhost
{
    /// <summary>
    /// 程序路径配置
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// 全局实例
        /// </summary>
        public static Configuration Instance { get; } = new Configuration();

        /// <summary>
        /// 卸载程序路径（程序目录下的 unins000.exe）
        /// </summary>
        public string UninstallPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "unins000.exe");

        /// <summary>
        /// 用户在“浏览”中选择的安装目录
        /// </summary>
        public string AppdataPath { get; set; }
    }
}
