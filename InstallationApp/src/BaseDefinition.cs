namespace InstallationApp
{
    /// <summary>
    /// 公共常量与全局设置
    /// </summary>
    public static class BaseDefinition
    {
        /// <summary>
        /// FentaDor 单实例互斥名（Global 表示整机范围）
        /// </summary>
        public const string SingleInstanceMutexName = @"Global\EvritraMagiCenter_FentaDor_SingleInstance";

        /// <summary>
        /// MagiCenter 默认安装路径（安装器默认目录）
        /// </summary>
        public const string MagiCenterInstallPath_Default = @"C:\Program Files\Evritra\MagiCenter\MagiCenter.exe";

        /// <summary>
        /// 当前应用版本号（InstallationApp 启动时从注册表读取）
        /// </summary>
        public static string CurrentAppVersion { get; set; } = "1.0.0";
    }
}
