using System;
using System.Runtime.InteropServices;

namespace WelbeNor
{
    static class NativeHooks
    {
        public delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetWindowsHookEx(int id, HookProc fn, IntPtr mod, int thread);
        [DllImport("user32.dll")]
        public static extern bool UnhookWindowsHookEx(IntPtr h);
        [DllImport("user32.dll")]
        public static extern IntPtr CallNextHookEx(IntPtr h, int code, IntPtr w, IntPtr l);
        [DllImport("user32.dll")]
        public static extern IntPtr WindowFromPoint(POINT p);
        [DllImport("user32.dll")]
        public static extern int GetWindowThreadProcessId(IntPtr h, out int pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr GetModuleHandle(string name);
        [DllImport("kernel32.dll")]
        public static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern bool QueryFullProcessImageName(IntPtr h, int flags,
            System.Text.StringBuilder sb, ref int size);

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)]
        public struct MSLLHOOKSTRUCT
        {
            public int x, y, mouseData, flags, time;
            public IntPtr extra;
        }

        // =================== NtQuerySystemInformation ===================

        /// <summary>Một mục trong bảng handle của hệ thống.</summary>
        public class HandleVao
        {
            public long Object;
            public long Pid;
            public long Handle;
            public int Access;
        }

        [DllImport("ntdll.dll")]
        static extern int NtQuerySystemInformation(int cls, IntPtr buf, int len, out int ret);

        const int SystemHandleInformation = 64;
        const int STATUS_INFO_LEN_MISMATCH = unchecked((int)0xC0000004);

        /// <summary>Snapshot bảng handle hiện nay của mọi tiến trình.</summary>
        public static System.Collections.Generic.List<HandleVao> DocHandle()
        {
            int len = 1 << 22;                                  // khởi 4 MB, tự tăng khi thiếu
            int ret;
            IntPtr buf;
            while (true)
            {
                buf = Marshal.AllocHGlobal(len);
                try
                {
                    int r = NtQuerySystemInformation(SystemHandleInformation, buf, len, out ret);
                    if (r == STATUS_INFO_LEN_MISMATCH)
                    {
                        len = Math.Max(len * 2, ret + (1 << 16));
                        continue;
                    }
                    if (r != 0) return new System.Collections.Generic.List<HandleVao>();

                    int ptr = IntPtr.Size;
                    int entry = IntPtr.Size == 8 ? 40 : 28;
                    int off = ptr * 2;                          // bỏ count (+ padding)
                    long total = Marshal.ReadIntPtr(buf).ToInt64();
                    var list = new System.Collections.Generic.List<HandleVao>((int)Math.Min(total, 1000000));
                    for (long i = 0; i < total; i++)
                    {
                        var e = new IntPtr(buf.ToInt64() + off + i * entry);
                        list.Add(new HandleVao {
                            Object = Marshal.ReadIntPtr(e).ToInt64(),
                            Pid    = Marshal.ReadIntPtr(e, ptr).ToInt64(),
                            Handle = Marshal.ReadIntPtr(e, ptr * 2).ToInt64(),
                            Access = Marshal.ReadInt32(e, ptr * 3),
                        });
                    }
                    return list;
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
        }
    }
}
