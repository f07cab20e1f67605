using System;
using System.IO;
using System.Linq;
using Xunit;

namespace WelbeNor.Tests;

/// <summary>Tự cập nhật khi mở: máy chủ thay thế phát một thư mục làm bản mới.</summary>
public class CapNhatTests
{
    static string BanMoi(params string[] tep)
    {
        var d = Path.Combine(Path.GetTempPath(), "wn_moi_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(Path.Combine(d, "ui"));
        // The new exe is the current one plus three bytes, so comparing bytes shows which copy
        // ended up installed.
        File.WriteAllBytes(Path.Combine(d, "WelbeNor.exe"), File.ReadAllBytes(Path.Combine(May.Bin, "WelbeNor.exe")).Concat(new byte[] { 1, 2, 3 }).ToArray());
        foreach (var t in tep) File.WriteAllText(Path.Combine(d, t), "mới");
        return d;
    }

    [Fact]
    public void BanMoi_TaiKiemThay_ChayLaiSauCapNhat_DonTepOld()
    {
        var moi = BanMoi("ui/tin.html");
        using var m = new May("--capnhat " + moi + " 1.6.0");
        m.MoLauncher("--a");
        Assert.True(m.Launcher.WaitForExit(60000));
        Assert.Equal(File.ReadAllBytes(Path.Combine(moi, "WelbeNor.exe")), File.ReadAllBytes(Path.Combine(m.Cai, "WelbeNor.exe")));
        Assert.Equal("mới", File.ReadAllText(Path.Combine(m.Cai, "ui", "tin.html")));
        May.ChoDen(() => m.DongLenh().Any(c => c.Contains("WelbeNor.exe --thu --a --sau-cap-nhat")), 20, "không chạy lại");
        May.ChoDen(() => !Directory.GetFiles(m.Cai, "*.old").Any(), 20, "còn tệp .old");
        // There are two update checks: one by the old launcher and one by the restarted copy.
        May.ChoDen(() => m.NhatKyMayChu.Count(d => d.StartsWith("GET /api/capnhat")) == 2, 20, "bản mới không hỏi lại");
        Assert.Single(m.NhatKyMayChu, d => d.StartsWith("GET /capnhat/WelbeNor.exe"));
        Directory.Delete(moi, true);
    }

    [Fact]
    public void TaiVeHong_KhongThayGi_CanhBao_RoiMoLauncher()
    {
        var moi = BanMoi("ui/tin.html");
        using var m = new May("--capnhat " + moi + " 1.6.0");
        // The file changes after the server has hashed it, so the download fails its hash check
        // and nothing may be replaced or left behind.
        File.WriteAllText(Path.Combine(moi, "ui", "tin.html"), "hỏng");
        var cu = File.ReadAllBytes(Path.Combine(m.Cai, "WelbeNor.exe"));
        m.MoLauncher();
        May.ChoDen(() => May.XDoTool("search --name \"^OK$\"").Length > 0, 30, "không cảnh báo"); // nút của hộp cảnh báo
        Assert.Equal(cu, File.ReadAllBytes(Path.Combine(m.Cai, "WelbeNor.exe")));
        Assert.DoesNotContain(Directory.GetFiles(m.Cai, "*.*", SearchOption.AllDirectories), f => f.EndsWith(".tai") || f.EndsWith(".old"));
        Assert.False(File.Exists(Path.Combine(m.Cai, "ui", "tin.html")));
        May.BamEnterCuaSoLauncher();
        m.Gui("{\"t\":\"san\"}");
        Assert.Equal("1.5.3", m.Cho(d => May.Chu(d, "t") == "init")["version"]);
        Directory.Delete(moi, true);
    }

    [Fact]
    public void KhongCapNhat_KhiBanCuHonHayDuongDanLa()
    {
        // An equal version and a path containing ".." must both stop the update before any file is
        // fetched.
        foreach (var (tham, moi) in new[] { ("1.5.3", BanMoi()), ("1.6.0", BanMoi("ui/a..b.html")) })
        {
            using var m = new May("--capnhat " + moi + " " + tham);
            m.MoLauncher();
            m.Gui("{\"t\":\"san\"}");
            m.Cho(d => May.Chu(d, "t") == "init");
            Assert.DoesNotContain(m.NhatKyMayChu, d => d.StartsWith("GET /capnhat/"));
            Assert.False(File.Exists(Path.Combine(m.Cai, "WelbeNor.exe.old")));
            Directory.Delete(moi, true);
        }
    }
}
