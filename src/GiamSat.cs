/*
 * Watches the game processes and reports findings through a callback without acting on them. A UI
 * timer refreshes the game list into ds every 2 seconds. A background thread reads ds every 10
 * seconds to find other processes holding memory read/write handles to a Flash process, and checks
 * running drivers against a name pattern on passes whose counter is a multiple of three. A
 * low-level mouse hook counts injected clicks landing on game windows. Reports are posted to the
 * main form's thread, and BatDau must run on a thread with a message loop for the timer and hook.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace WelbeNor;

/// <summary>
/// GIÁM SÁT BẢO MẬT: phát hiện tiến trình lạ giữ quyền đọc/ghi bộ nhớ Flash,
/// driver lạ và click giả (auto-click). Chỉ báo cáo, không gỡ gì.
/// </summary>
internal class GiamSat
{
    /// <summary>
    /// One user's name and the pid of that user's Flash process.
    /// </summary>
    public class Game { public string User; public int Pid; }

    private const int PROCESS_VM_READ = 0x10;
    private const int PROCESS_VM_WRITE = 0x20;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_RBUTTONDOWN = 0x0204;
    private const int LLMHF_INJECTED = 1;
    /// <summary>
    /// A report needs ClickToiThieu injected clicks in CoO-pixel cells, covering DiemToiThieu
    /// distinct cells, within CuaSoGiay seconds.
    /// </summary>
    private const int CuaSoGiay = 60;
    private const int CoO = 32;
    private const int DiemToiThieu = 5;
    private const int ClickToiThieu = 8;

    private readonly MainForm chu;
    private readonly Func<List<Game>> layDs;
    private readonly Action<string, string, string> viPham;
    private Thread? luong;
    private volatile bool dung;
    /// <summary>
    /// Replaced as a whole by the timer and read by the scan thread and the hook; this class never
    /// changes a list in place.
    /// </summary>
    private volatile List<Game> ds = new();

    // Hook chuột toàn cục
    private NativeHooks.HookProc? giuHook;
    private IntPtr hookChuot = IntPtr.Zero;
    private readonly System.Windows.Forms.Timer dongHo = new() { Interval = 2000 };

    private readonly int toi = Process.GetCurrentProcess().Id;
    /// <summary>
    /// Driver names are reported once per instance, compared case-insensitively.
    /// </summary>
    private readonly HashSet<string> driverDaBao = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// For each Flash pid, a queue of injected-click times and packed cell keys; only the hook
    /// callback touches it.
    /// </summary>
    private readonly Dictionary<int, Queue<KeyValuePair<DateTime, long>>> clickGia = new();

    /// <summary>
    /// The single trailing backslash keeps the prefix test from matching sibling folders whose
    /// names merely start with "Windows".
    /// </summary>
    private static readonly string ThuMucWin =
        Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";
    private static readonly string[] ChuaDuongDan =
    {
        @"\Windows Defender\", @"\Microsoft\Edge", @"\Microsoft\EdgeWebView"
    };
    private static readonly HashSet<string> HeThongTheoPhien =
        new(new[] { "csrss", "winlogon", "dwm", "fontdrvhost" }, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Anchored and case-insensitive, so the whole service name must match one alternative.
    /// </summary>
    private static readonly Regex DriverLa = new(@"^(WinDivert\w*|keyboard|mouse|interception\w*|dbk(32|64)|kprocesshacker\w*|ksdumper\w*)$",
        RegexOptions.IgnoreCase);

    public GiamSat(MainForm chu, Func<List<Game>> layDs, Action<string, string, string> viPham)
    {
        this.chu = chu;
        this.layDs = layDs;
        this.viPham = viPham;
    }

    public void BatDau()
    {
        dongHo.Tick += (s, e) => ds = layDs();
        dongHo.Start();

        giuHook = MouseHook;
        using (Process p = Process.GetCurrentProcess())
            hookChuot = NativeHooks.SetWindowsHookEx(14 /* WH_MOUSE_LL */, giuHook, NativeHooks.GetModuleHandle(p.MainModule.ModuleName), 0);

        luong = new Thread(VongQuet) { IsBackground = true, Name = "GiamSat" };
        luong.Start();
    }

    public void Dung()
    {
        // The scan thread notices dung only after its current sleep of up to 10 seconds; it is not
        // joined.
        dung = true;
        dongHo.Stop();
        if (hookChuot != IntPtr.Zero)
        {
            NativeHooks.UnhookWindowsHookEx(hookChuot);
            hookChuot = IntPtr.Zero;
        }
    }

    private void Bao(string user, string loai, string chiTiet)
    {
        // Failures to post, such as a closed main form, are dropped.
        try { chu.BeginInvoke(viPham, user, loai, chiTiet); } catch { }
    }

    // ------------------------------------------------------- vòng quét

    private void VongQuet()
    {
        int dem = 0;
        while (!dung)
        {
            var cac = ds;
            if (cac.Count > 0)
            {
                try { QuetBoNho(cac); } catch { }
                if (dem % 3 == 0) try { QuetDriver(); } catch { }
            }
            dem++;
            Thread.Sleep(10000);
        }
    }

    /// <summary>
    /// Ai đang CẦM handle đọc/ghi bộ nhớ vào một tiến trình Flash của ta?
    /// Phần mềm bình thường không xin VM_READ/VM_WRITE vào Flash.
    /// </summary>
    private void QuetBoNho(List<Game> games)
    {
        // Opens this process's own query handle to each Flash pid, then uses the system handle
        // table to learn each Flash process's kernel Object address from those handles. Any other
        // process's handle with the same Object refers to that Flash process. Handles with VM_READ
        // or VM_WRITE are reported after filtering out this process, the Flash processes, pids
        // 0–4, binaries under the Windows folder or exempt paths, and unreadable system processes.
        // The finally block closes every opened handle.
        var laFlash = new Dictionary<int, Game>();
        var theoHandle = new Dictionary<long, Game>();
        var handleDaMo = new List<IntPtr>();
        try
        {
            foreach (var g in games)
            {
                IntPtr h = NativeHooks.OpenProcess(0x1000 /* PROCESS_QUERY_LIMITED_INFORMATION */, false, g.Pid);
                if (h == IntPtr.Zero) continue;
                handleDaMo.Add(h);
                laFlash[g.Pid] = g;
                theoHandle[h.ToInt64()] = g;
            }
            if (theoHandle.Count == 0) return;

            // Object (địa chỉ kernel) là mã định danh ổn định của một
            // mục xử lý dùng chung: mở nhiều lần cũng ra cùng Object.
            var gameTheoObject = new Dictionary<long, Game>();
            var cacHandle = NativeHooks.DocHandle();
            foreach (var hv in cacHandle)
            {
                // Only entries owned by this process and matching one of the handles just opened
                // map an Object to a game.
                if (hv.Pid == toi && theoHandle.ContainsKey(hv.Handle) && hv.Object != 0)
                    gameTheoObject[hv.Object] = theoHandle[hv.Handle];
            }

            var daBao = new HashSet<string>();
            foreach (var hv in cacHandle)
            {
                Game g;
                if (hv.Object == 0 || !gameTheoObject.TryGetValue(hv.Object, out g)) continue;
                if ((hv.Access & (PROCESS_VM_READ | PROCESS_VM_WRITE)) == 0) continue;
                if (hv.Pid == toi || hv.Pid == g.Pid || hv.Pid <= 4 || laFlash.ContainsKey((int)hv.Pid)) continue;
                var duongDan = DuongDan((int)hv.Pid);
                if (duongDan != null && (duongDan.StartsWith(ThuMucWin, StringComparison.OrdinalIgnoreCase) || Chua(duongDan))) continue;
                var ten = TenTienTrinh((int)hv.Pid);
                // A process whose path cannot be read is skipped only when it runs in session 0 or
                // has a listed per-session system name.
                if (duongDan == null && LaHeThong((int)hv.Pid, ten)) continue;

                // Duplicates are removed only within one scan, so a process holding several
                // handles is reported once per game per pass and again on later passes.
                string khoa = g.User + "|" + hv.Pid;
                if (daBao.Add(khoa))
                    Bao(g.User, "doc_bo_nho", ten + " (pid " + hv.Pid + ", quyền 0x" + hv.Access.ToString("X") + ")" + (duongDan != null ? " " + duongDan : " [không đọc được đường dẫn]"));
            }
        }
        finally
        {
            foreach (var h in handleDaMo) NativeHooks.CloseHandle(h);
        }
    }

    private static bool Chua(string duongDan)
    {
        foreach (var m in ChuaDuongDan)
            if (duongDan.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <summary>
    /// Đường dẫn thực thi của tiến trình; null khi không mở được tiến trình
    /// hoặc không đọc được đường dẫn.
    /// </summary>
    private static string? DuongDan(int pid)
    {
        IntPtr h = NativeHooks.OpenProcess(0x1000 /* PROCESS_QUERY_LIMITED_INFORMATION */, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            var sb = new StringBuilder(1024);
            int n = sb.Capacity;
            // n is the buffer size in characters on input and receives the path length.
            return NativeHooks.QueryFullProcessImageName(h, 0, sb, ref n) ? sb.ToString() : null;
        }
        finally { NativeHooks.CloseHandle(h); }
    }

    /// <summary>
    /// Tiến trình hệ thống: chạy ở session 0, hoặc là tiến trình hệ thống
    /// theo phiên (csrss, winlogon, dwm, fontdrvhost).
    /// </summary>
    private static bool LaHeThong(int pid, string ten)
    {
        try
        {
            using (Process p = Process.GetProcessById(pid))
                if (p.SessionId == 0) return true;
        }
        catch { }
        // Falls back to the name list when the process cannot be opened or has gone.
        return HeThongTheoPhien.Contains(ten);
    }

    private static string TenTienTrinh(int pid)
    {
        try { using (Process p = Process.GetProcessById(pid)) return p.ProcessName; }
        catch { return "?"; }
    }

    private void QuetDriver()
    {
        foreach (var dr in ServiceController.GetDevices())
        {
            using (dr)
            {
                // Only running driver services are checked; each controller is disposed after use.
                if (dr.Status != ServiceControllerStatus.Running || !DriverLa.IsMatch(dr.ServiceName)) continue;
                if (driverDaBao.Add(dr.ServiceName))
                    Bao("", "driver_la", dr.ServiceName + " (" + dr.DisplayName + ")");
            }
        }
    }

    // ------------------------------------------------- hook chuột

    private IntPtr MouseHook(int code, IntPtr wParam, IntPtr lParam)
    {
        try
        {
            int msg = wParam.ToInt32();
            // Only button-down messages with a non-negative code are checked; LLMHF_INJECTED marks
            // synthesized input.
            if (code >= 0 && (msg == WM_LBUTTONDOWN || msg == WM_RBUTTONDOWN))
            {
                var info = (NativeHooks.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(NativeHooks.MSLLHOOKSTRUCT));
                if ((info.flags & LLMHF_INJECTED) != 0)
                    GhiClick(info.x, info.y);
            }
        }
        catch { }
        // Exceptions are swallowed so the hook chain always continues.
        return NativeHooks.CallNextHookEx(hookChuot, code, wParam, lParam);
    }

    /// <summary>
    /// Đếm click giả vào cửa sổ Flash: đủ nhiều click ở đủ nhiều ô khác nhau
    /// trong một khoảng thời gian là báo auto-click.
    /// </summary>
    private void GhiClick(int x, int y)
    {
        // Finds the window under the click's screen point and its owning pid; clicks on anything
        // other than a tracked Flash process are ignored.
        IntPtr cuaSo = NativeHooks.WindowFromPoint(new NativeHooks.POINT { X = x, Y = y });
        if (cuaSo == IntPtr.Zero) return;
        int pid;
        NativeHooks.GetWindowThreadProcessId(cuaSo, out pid);
        Game? g = null;
        foreach (var z in ds)
            if (z.Pid == pid) { g = z; break; }
        if (g == null) return;
        if (!clickGia.TryGetValue(pid, out var hang))
            clickGia[pid] = hang = new Queue<KeyValuePair<DateTime, long>>();
        var nay = DateTime.UtcNow;
        // Packs the cell column into the high 32 bits and the row into the low 32; a click at
        // (100, 70) becomes cell (3, 2), that is 3<<32 | 2.
        hang.Enqueue(new KeyValuePair<DateTime, long>(nay, (long)(x / CoO) << 32 | (uint)(y / CoO)));
        while (hang.Count > 0 && (nay - hang.Peek().Key).TotalSeconds > CuaSoGiay) hang.Dequeue();
        var cacDiem = new HashSet<long>();
        foreach (var d in hang) cacDiem.Add(d.Value);
        // For example, eight clicks over five distinct cells within a minute are reported, while
        // twenty clicks in one cell are not. Clearing the queue means the next report needs a
        // fresh set of clicks.
        if (hang.Count >= ClickToiThieu && cacDiem.Count >= DiemToiThieu)
        {
            Bao(g.User, "click_da_diem", hang.Count + " click giả ở " + cacDiem.Count + " điểm khác nhau trong " + CuaSoGiay + " giây");
            hang.Clear();
        }
    }
}
