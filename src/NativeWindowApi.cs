using System;
using System.Runtime.InteropServices;

namespace WelbeNor
{
    static class NativeWindowApi
    {
        /// <summary>
        /// GWL_HWNDPARENT used with SetWindowLong changes a window's owner rather than its parent.
        /// </summary>
        public const int GWL_STYLE = -16, GWL_HWNDPARENT = -8;
        /// <summary>
        /// 0x80000000 exceeds int.MaxValue, so it needs unchecked to be stored as an int style bit.
        /// </summary>
        public const int WS_CHILD = 0x40000000, WS_POPUP = unchecked((int)0x80000000);
        public const int WS_CAPTION = 0x00C00000, WS_THICKFRAME = 0x00040000, WS_SYSMENU = 0x00080000;
        public const int WS_MINIMIZEBOX = 0x00020000, WS_MAXIMIZEBOX = 0x00010000;
        public const int WM_NCLBUTTONDOWN = 0x00A1, WM_NCHITTEST = 0x0084, HTCAPTION = 2;
        public const int CS_DROPSHADOW = 0x00020000;
        public const int SW_SHOW = 5, SW_RESTORE = 9;

        [DllImport("user32.dll")] public static extern IntPtr SetParent(IntPtr child, IntPtr parent);
        [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll")] public static extern int SetWindowLong(IntPtr h, int i, int v);
        [DllImport("user32.dll")] public static extern bool SetMenu(IntPtr h, IntPtr menu);
        [DllImport("user32.dll")] public static extern bool MoveWindow(IntPtr h, int x, int y, int w, int hh, bool repaint);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] public static extern IntPtr SetFocus(IntPtr h);
        [DllImport("user32.dll")] public static extern bool ReleaseCapture();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
    }
}
