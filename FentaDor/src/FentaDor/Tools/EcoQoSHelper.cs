/*
 * Wraps two kernel32 calls that switch a process into or out of power-saving mode.
 * SetProcessEcoQoS copies a power-throttling state into unmanaged memory and passes it to
 * SetProcessInformation. On success it sets the priority class to idle when enabling, or normal
 * when disabling. It returns false at the first failing call, logging the Win32 error code, and
 * frees the buffer in every case.
 */
using System;
using System.Runtime.InteropServices;
using InstallationApp;

namespace FentaDor.Tools
{
    internal class EcoQoSHelper
    {
        // Win32 声明
        private enum PROCESS_INFORMATION_CLASS
        {
            ProcessPowerThrottling = 4
        }

        /// <summary>
        /// Sequential layout of three 32-bit fields gives a 12-byte block laid out like the native
        /// structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct PROCESS_POWER_THROTTLING_STATE
        {
            public uint Version;
            public uint ControlMask;
            public uint StateMask;
        }

        private const uint PROCESS_POWER_THROTTLING_CURRENT_VERSION = 1;
        private const uint PROCESS_POWER_THROTTLING_EXECUTION_SPEED = 0x1;

        private const uint NORMAL_PRIORITY_CLASS = 0x00000020;
        private const uint IDLE_PRIORITY_CLASS = 0x00000040;

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "SetProcessInformation")]
        private static extern bool SetProcessInformation(
            IntPtr hProcess,
            PROCESS_INFORMATION_CLASS processInformationClass,
            IntPtr processInformation,
            uint processInformationSize);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "SetPriorityClass")]
        private static extern bool SetPriorityClass(IntPtr hProcess, uint dwPriorityClass);
        /// <summary>
        /// 开启/关闭当前进程的 EcoQoS（省能效）：执行速度降低 + Idle 优先级
        /// </summary>
        public static bool SetProcessEcoQoS(IntPtr hProcess, bool enable)
        {
            // A null handle is rejected before any allocation.
            if (hProcess == IntPtr.Zero) return false;

            // ControlMask marks execution speed as the setting being changed. StateMask then turns
            // it on when the bit is set, or explicitly off when it is 0.
            var state = new PROCESS_POWER_THROTTLING_STATE
            {
                Version = PROCESS_POWER_THROTTLING_CURRENT_VERSION,
                ControlMask = PROCESS_POWER_THROTTLING_EXECUTION_SPEED,
                StateMask = enable ? PROCESS_POWER_THROTTLING_EXECUTION_SPEED : 0
            };

            IntPtr ptr = IntPtr.Zero;
            try
            {
                int size = Marshal.SizeOf(typeof(PROCESS_POWER_THROTTLING_STATE));
                ptr = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(state, ptr, false);
                
                // 开关，走执行速度
                bool ok = SetProcessInformation(hProcess,
                    PROCESS_INFORMATION_CLASS.ProcessPowerThrottling,
                    ptr,
                    (uint)size);

                if (!ok)
                {
                    // SetLastError = true on the import makes this the error of the failed call,
                    // not of a later one.
                    int err = Marshal.GetLastWin32Error();
                    LogHelper.Error($"SetProcessInformation failed. err={err}");
                    return false;
                }

                uint prioClass = enable ? IDLE_PRIORITY_CLASS : NORMAL_PRIORITY_CLASS;
                // Reached only after throttling succeeded. A false return here means throttling is
                // applied but the priority is unchanged.
                if (!SetPriorityClass(hProcess, prioClass))
                {
                    int err = Marshal.GetLastWin32Error();
                    LogHelper.Error($"SetPriorityClass failed. err={err}");
                    return false;
                }

                return true;
            }
            finally
            {
                // Frees the buffer on all paths, including early returns. Passing false to
                // StructureToPtr suffices because the struct holds no references needing cleanup.
                if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
