using System;

namespace InstallationApp
{
    /// <summary>
    /// ludp 初始化配置（initialize2）
    /// </summary>
    /// <remarks>
    /// Value fields only: Initialize2 marshals it with fDeleteOld set onto fresh memory, so a
    /// field that needs cleanup there would be freed from garbage.
    /// </remarks>
    public struct LUDP_CONFIG
    {
        /// <summary>
        /// 应用标识（BSTR）
        /// </summary>
        public IntPtr AppId;

        /// <summary>
        /// 应用版本（BSTR）
        /// </summary>
        public IntPtr AppVersion;
    }
}
