namespace InstallationApp
{
    /// <summary>
    /// 运行模式值
    /// </summary>
    public class ModelValue
    {
        /// <summary>
        /// 当前模式
        /// </summary>
        public static string modelValue = "uninstall-ui";
    }
}
