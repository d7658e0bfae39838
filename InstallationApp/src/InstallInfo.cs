namespace InstallationApp
{
    /// <summary>
    /// 待执行的安装请求（等待 installing 页面就绪后开始）
    /// </summary>
    public struct InstallInfo
    {
        /// <summary>
        /// 安装参数（如 /DIR="..."）
        /// </summary>
        public string Dir;

        /// <summary>
        /// 安装组件
        /// </summary>
        public string[] Comps;

        /// <summary>
        /// 安装包路径
        /// </summary>
        public string MagiExePath;
    }
}
