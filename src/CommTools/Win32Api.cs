/*
 * Declares the Windows interop that CommUtils calls: a COM interface that reports launcher
 * visibility and app visibility per monitor; kernel32 entry points for opening a device, sending
 * it a control code and closing the handle; and user32 calls for the foreground window, finding a
 * window by class or title, the monitor of a window, and sending window messages.
 */
using System;
using System.Runtime.InteropServices;

namespace CommTools
{
    /// <summary>
    /// Windows API declarations used by CommUtils.
    /// </summary>
    public static class Win32Api
    {
        public enum HRESULT : int
        {
            S_OK = 0,
        }

        public enum MONITOR_APP_VISIBILITY
        {
            MAV_APP_VISIBLE = 2,
        }

        [ComImport, Guid("2246EA2D-CAEA-4444-A3C4-6DE827E44313"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IAppVisibility
        {
            /// <summary>
            /// PreserveSig makes each method return the HRESULT as its value instead of throwing on
            /// failure, so callers compare the result with S_OK themselves.
            /// </summary>
            [PreserveSig]
            HRESULT GetAppVisibilityOnMonitor(IntPtr hMonitor, out MONITOR_APP_VISIBILITY pMode);

            [PreserveSig]
            HRESULT IsLauncherVisible([MarshalAs(UnmanagedType.Bool)] out bool pfVisible);
        }

        /// <summary>
        /// SetLastError = true lets a caller read the Win32 error through Marshal.GetLastWin32Error
        /// after a failed call; the raw handle returned here has to be released with CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes,
            uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// Both buffers are raw pointers, so the caller allocates, sizes and frees any unmanaged
        /// memory, and the BOOL result is marshalled to a .NET bool.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize,
            IntPtr lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("user32.dll")]
        public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
    }
}
