/*
 * Holds Win32 constants and P/Invoke signatures for window work: restoring a window, dragging a
 * borderless window by its body, asking DWM for rounded corners and reading the DPI of the monitor
 * nearest a window.
 */
using System;
using System.Runtime.InteropServices;

namespace InstallationApp.Device
{
    /// <summary>
    /// 窗口与显示相关的系统调用
    /// </summary>
    public class WindowNativeMethods
    {
        /// <summary>
        /// 还原窗口
        /// </summary>
        public const int SW_RESTORE = 9;

        /// <summary>
        /// 窗口圆角属性
        /// </summary>
        public static int DWMWA_WINDOW_CORNER_PREFERENCE = 33;

        /// <summary>
        /// 圆角样式
        /// </summary>
        public static int DWMWCP_ROUND = 2;

        /// <summary>
        /// 非客户区鼠标左键按下消息
        /// </summary>
        public static int WM_NCLBUTTONDOWN = 161;

        /// <summary>
        /// 标题栏命中区域
        /// </summary>
        public static int HTCAPTION = 2;

        /// <summary>
        /// 取离窗口最近的显示器
        /// </summary>
        public const uint MONITOR_DEFAULTTONEAREST = 2;

        /// <summary>
        /// ReleaseCapture followed by SendMessage(hWnd, WM_NCLBUTTONDOWN, HTCAPTION, 0) makes
        /// Windows treat a click as one on the title bar, so the window can be dragged.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        /// <summary>
        /// Returns an HRESULT, 0 on success; attrValue goes by reference, and attrSize must be its
        /// size in bytes, which is 4 for an int.
        /// </summary>
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        [DllImport("user32.dll")]
        public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        /// <summary>
        /// Returns an HRESULT, 0 on success; hMonitor is a handle such as MonitorFromWindow
        /// returns.
        /// </summary>
        [DllImport("shcore.dll")]
        public static extern int GetDpiForMonitor(IntPtr hMonitor, int dpiType, out uint dpiX, out uint dpiY);
    }
}
