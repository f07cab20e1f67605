using System;
using System.IO;
using System.Threading;
using Xunit;

namespace WelbeNor.Tests;

/// <summary>Đọc launcher.json, bung gói và mở lần hai, chạy thẳng trong tiến trình thử.</summary>
public class DonViTests : IDisposable
{
    readonly string thuMuc = Path.Combine(Path.GetTempPath(), "wn_" + Guid.NewGuid().ToString("N").Substring(0, 8));

    public DonViTests() { Directory.CreateDirectory(thuMuc); }

    public void Dispose() { try { Directory.Delete(thuMuc, true); } catch { } }

    [Fact]
    public void CauHinh_TepCanhExe_LocLinkKhongPhaiWeb()
    {
        // Spaces and the trailing slash are trimmed from server, the mode is lowercased, and only
        // the web link survives.
        File.WriteAllText(Path.Combine(thuMuc, "launcher.json"), "{\"server\":\" https://ga.vn/ \",\"flash\":\"fp/f.exe\",\"cheDoFlash\":\"PHU\","
            + "\"links\":{\"Web\":\"https://ga.vn/tin\",\"Tệp\":\"file:///C:/a.txt\",\"Mã\":\"javascript:alert(1)\"}}");
        var c = CauHinh.Doc(thuMuc);
        Assert.Equal("https://ga.vn", c.Server);
        Assert.Equal("phu", c.CheDoFlash);
        Assert.Equal(new[] { "Web" }, c.Links.Keys);
        Assert.Equal(Path.Combine(Bundle.ResolveRoot(thuMuc), "fp/f.exe"), c.Flash);
    }

    [Fact]
    public void CauHinh_KhongCoTep_DungBanNhung_DiaChiSaiThiBaoLoi()
    {
        var c = CauHinh.Doc(thuMuc);
        Assert.Equal("http://localhost:8765", c.Server);
        Assert.Equal("nhung", c.CheDoFlash);
        Assert.NotEmpty(c.Links);

        // A non-HTTP server address must throw, with the address in the message.
        File.WriteAllText(Path.Combine(thuMuc, "launcher.json"), "{\"server\":\"ftp://ga.vn\",\"cheDoFlash\":\"la\"}");
        Assert.Contains("không hợp lệ: ftp://ga.vn", Assert.ThrowsAny<Exception>(() => CauHinh.Doc(thuMuc)).Message);
    }

    [Fact]
    public void Bundle_BungMoi_XoaBanCu_LanHaiDungLai()
    {
        Directory.CreateDirectory(Path.Combine(thuMuc, "1.5.0_cu"));
        Bundle.Bung(thuMuc);
        var goi = Bundle.ExtractDir;
        Assert.Equal(thuMuc, Path.GetDirectoryName(goi));
        Assert.StartsWith("1.5.3_", Path.GetFileName(goi));
        Assert.False(Directory.Exists(Path.Combine(thuMuc, "1.5.0_cu")));
        var trang = Path.Combine(goi, "ui", "index.html");
        Assert.Contains("chrome.webview", File.ReadAllText(trang));

        // Lần hai: tệp đã đủ thì giữ nguyên, không ghi gì nên cũng không dọn thư mục nào.
        var cu = new DateTime(2020, 1, 1);
        // An old timestamp shows whether the second run rewrote the file.
        File.SetLastWriteTimeUtc(trang, cu);
        Directory.CreateDirectory(Path.Combine(thuMuc, "khac"));
        Bundle.Bung(thuMuc);
        Assert.Equal(goi, Bundle.ExtractDir);
        Assert.Equal(cu, File.GetLastWriteTimeUtc(trang));
        Assert.True(Directory.Exists(Path.Combine(thuMuc, "khac")));
    }

    [Fact]
    public void MoLanHai_CungCheDo_ThoatNgay()
    {
        // The test thread holds the mutex, so Main on another thread finds it taken. Join proves
        // that Main returned instead of starting a launcher.
        using var dang = new Mutex(true, "Local\\WelbeNorLauncher_thu");
        var main = typeof(CauHinh).Assembly.EntryPoint;
        var t = new Thread(() => main.Invoke(null, new object[] { new[] { "--thu" } }));
        t.Start();
        Assert.True(t.Join(10000));
    }
}
