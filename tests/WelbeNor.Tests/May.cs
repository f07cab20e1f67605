using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelbeNor.Tests;

/// <summary>
/// Một máy thử: máy chủ thay thế trên một cổng trống, launcher thật (mono WelbeNor.exe --thu) cài trong thư mục riêng,
/// với thư mục dữ liệu, gói và tạm riêng. Gõ tin vào đầu vào chuẩn như trang, đọc trả lời ở đầu ra chuẩn.
/// </summary>
sealed class May : IDisposable
{
    static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
    public static string Bin => AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Each machine gets its own root under the temp folder, named from 8 hex digits of a GUID.
    /// Dispose deletes it and kills every process whose command line contains it.
    /// </summary>
    public readonly string Goc = Path.Combine(Path.GetTempPath(), "wn_" + Guid.NewGuid().ToString("N").Substring(0, 8));
    public readonly int Cong;
    public readonly ConcurrentQueue<string> NhatKyMayChu = new ConcurrentQueue<string>();
    /// <summary>
    /// Launcher stdout lines are added here from the output event thread and taken by Cho in
    /// arrival order.
    /// </summary>
    readonly BlockingCollection<string> ra = new BlockingCollection<string>();
    readonly List<Process> tienTrinh = new List<Process>();
    public Process Launcher;
    Process mayChu;

    public string Cai => Path.Combine(Goc, "cai");
    public string DuLieu => Path.Combine(Goc, "config", "WelbeNorTest_thu");
    public string Tam => Path.Combine(Goc, "tmp");

    public May(string thamSoMayChu = "")
    {
        Directory.CreateDirectory(Cai);
        Directory.CreateDirectory(Tam);
        foreach (var f in new[] { "WelbeNor.exe", "libuser32.so", "libkernel32.so", "libntdll.so" })
            File.Copy(Path.Combine(Bin, f), Path.Combine(Cai, f));
        // Port 0 lets the OS pick a free loopback port. The listener is stopped so the server
        // process can bind that same port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Cong = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        File.WriteAllText(Path.Combine(Cai, "launcher.json"), "{\"server\":\"http://localhost:" + Cong + "\",\"flash\":\"flash/flashplayer.exe\","
            + "\"links\":{\"Trang chủ\":\"http://localhost:" + Cong + "/\",\"Tệp\":\"file:///etc/passwd\"}}");
        // The server gets the chosen port plus any extra arguments the test passes.
        mayChu = Chay(Path.Combine(Bin, "MayChu.exe"), "--cong " + Cong + " " + thamSoMayChu, d => NhatKyMayChu.Enqueue(d));
        // Waits up to 20 s for the server's startup line, so the launcher never starts before the
        // server listens.
        ChoDen(() => NhatKyMayChu.Any(d => d.StartsWith("Máy chủ thay thế")), 20, "máy chủ không mở");
    }

    public void MoLauncher(params string[] thamSo)
    {
        // --thu always comes first. Extra arguments are joined with spaces and are not quoted.
        Launcher = Chay(Path.Combine(Cai, "WelbeNor.exe"), string.Join(" ", new[] { "--thu" }.Concat(thamSo)), ra.Add);
    }

    Process Chay(string exe, string thamSo, Action<string> doc)
    {
        // Only the exe path is quoted, so a space in it survives. Arguments are passed as given.
        var si = new ProcessStartInfo("mono", "\"" + exe + "\" " + thamSo)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Path.GetDirectoryName(exe),
        };
        // XDG config, XDG data and TMPDIR all point under Goc, so launcher settings land in DuLieu
        // and nothing touches the real home. Tam is put first on PATH, so a program placed there
        // is found before the system one.
        si.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Goc, "config");
        si.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Goc, "data");
        si.EnvironmentVariables["TMPDIR"] = Tam;
        si.EnvironmentVariables["PATH"] = Tam + ":" + Environment.GetEnvironmentVariable("PATH");
        var p = Process.Start(si);
        // Null Data marks the end of the stream and is dropped.
        p.OutputDataReceived += (s, e) => { if (e.Data != null) doc(e.Data); };
        p.ErrorDataReceived += (s, e) => { if (e.Data != null) Console.Error.WriteLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        tienTrinh.Add(p);
        return p;
    }

    public void DungMayChu()
    {
        mayChu.Kill();
        mayChu.WaitForExit();
    }

    public void Gui(string json)
    {
        Launcher.StandardInput.WriteLine(json);
        Launcher.StandardInput.Flush();
    }

    /// <summary>Tin đầu tiên từ launcher thoả điều kiện (bỏ qua các tin khác).</summary>
    public Dictionary<string, object> Cho(Func<Dictionary<string, object>, bool> dk, int giay = 30)
    {
        var het = DateTime.UtcNow.AddSeconds(giay);
        // The remaining time is recomputed before each wait and clamped at 0. A negative timeout
        // would mean "wait forever" (-1) or throw.
        while (ra.TryTake(out var dong, Math.Max(0, (int)(het - DateTime.UtcNow).TotalMilliseconds)))
        {
            // Every launcher output line must be a JSON object; any other line throws here.
            var d = Js.Deserialize<Dictionary<string, object>>(dong);
            if (dk(d)) return d;
        }
        throw new TimeoutException("launcher không trả lời");
    }

    public Dictionary<string, object> Hoi(string json, object id, int giay = 30)
    {
        Gui(json);
        // Progress messages share the request id but carry "t", so they are skipped. The id is
        // compared as a string, so 5 and "5" match.
        return Cho(d => Equals(Chu(d, "id"), id.ToString()) && !d.ContainsKey("t"), giay); // trả lời, không phải "buoc"
    }

    public static string Chu(Dictionary<string, object> d, string k) => d.TryGetValue(k, out var v) && v != null ? v.ToString() : null;

    public static void ChoDen(Func<bool> dk, int giay, string loi)
    {
        // Polls every 200 ms. The condition is checked before the deadline, so it still passes if
        // it becomes true right at timeout.
        for (var het = DateTime.UtcNow.AddSeconds(giay); !dk(); Thread.Sleep(200))
            if (DateTime.UtcNow > het) throw new TimeoutException(loi);
    }

    /// <summary>Dòng lệnh các tiến trình đang chạy dưới thư mục của máy thử này (launcher, Flash thay thế).</summary>
    public List<string> DongLenh()
    {
        var l = new List<string>();
        foreach (var d in Directory.GetDirectories("/proc"))
            try
            {
                // cmdline arguments are NUL-separated. Processes that exit during the scan throw
                // and are skipped.
                var c = File.ReadAllText(Path.Combine(d, "cmdline")).Replace('\0', ' ');
                if (c.Contains(Goc)) l.Add(c);
            }
            catch { }
        return l;
    }

    /// <summary>Chạy xdotool trên màn hình ảo (tìm cửa sổ, bấm phím); trả về những gì nó in.</summary>
    public static string XDoTool(string thamSo)
    {
        var p = Process.Start(new ProcessStartInfo("xdotool", thamSo) { UseShellExecute = false, RedirectStandardOutput = true });
        var ra = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return ra;
    }

    /// <summary>Bấm Enter vào mọi cửa sổ mang tiêu đề launcher (hộp hỏi, hộp cảnh báo): chọn nút mặc định.</summary>
    public static void BamEnterCuaSoLauncher()
    {
        // xdotool prints one window id per line. With no match, the only entry is empty.
        foreach (var cuaSo in XDoTool("search --name \"Thi\"").Split('\n'))
            XDoTool("key --window " + cuaSo + " Return");
    }

    public bool CoFlash(string user) => DongLenh().Any(c => c.Contains("flashplayer.exe http://localhost:" + Cong + "/game/" + user + ".swf"));

    public void Dispose()
    {
        // Direct children are killed first. pkill then catches grandchildren, such as Flash, whose
        // command line mentions Goc.
        foreach (var p in tienTrinh) try { p.Kill(); } catch { }
        Process.Start("pkill", "-f " + Goc)?.WaitForExit();
        try { Directory.Delete(Goc, true); } catch { }
    }
}
