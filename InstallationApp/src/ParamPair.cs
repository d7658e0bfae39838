using System;

namespace InstallationApp
{
    /// <summary>
    /// 键值指针对
    /// </summary>
    public struct ParamPair
    {
        /// <summary>
        /// 键指针
        /// </summary>
        public IntPtr Key;

        /// <summary>
        /// 值指针
        /// </summary>
        public IntPtr Value;
    }
}
