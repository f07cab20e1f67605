using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace WelbeNor.Tests;

/// <summary>Các việc của launcher, gõ như trang gửi, với launcher thật và máy chủ thay thế.</summary>
public class LauncherTests
{
    static bool Ok(Dictionary<string, object> d) => (bool)d["ok"];

    [Fact]
    public void KhoiDong_CheDoThu_BungGoi_TraInit_VaThongTinMayChu()
    {
        // launcherMin 1.6.0 is above the installed 1.5.3, so info must report old.
        using var m = new May("--launcherMin 1.6.0");
        m.MoLauncher();
        m.Gui("{\"t\":\"san\"}");
        var init = m.Cho(d => May.Chu(d, "t") == "init");
        Assert.Equal("1.5.3", init["version"]);
        Assert.Null(init["loi"]);
        var links = (IDictionary)init["links"];
        Assert.Equal(new[] { "Trang chủ" }, links.Keys.Cast<string>());
        var goi = Directory.GetDirectories(Path.Combine(m.Goc, "data", "WelbeNor", "goi"));
        Assert.StartsWith("1.5.3_", Path.GetFileName(Assert.Single(goi)));
        foreach (var f in new[] { "ui/index.html", "flash/flashplayer.exe", "Microsoft.Web.WebView2.WinForms.dll" })
            Assert.True(File.Exists(Path.Combine(goi[0], f)), f);
        // The WebView2 library must come from the extracted bundle, not the install folder.
        Assert.False(File.Exists(Path.Combine(m.Cai, "Microsoft.Web.WebView2.WinForms.dll")));
        Assert.NotEmpty(May.XDoTool("search --name \"Thi.* \\\\(ch\"")); // tiêu đề "… (chế độ thử)"

        var info = m.Hoi("{\"t\":\"info\",\"id\":1}", 1);
        Assert.True((bool)info["old"]);
        Assert.Equal("1.6.0", ((IDictionary)info["data"])["launcherMin"]);
        var news = m.Hoi("{\"t\":\"news\",\"id\":2}", 2);
        Assert.NotEmpty((IEnumerable)((IDictionary)news["data"])["items"]);
    }

    [Fact]
    public void DangKy_VaTenDaCo()
    {
        using var m = new May();
        m.MoLauncher();
        var d = m.Hoi("{\"t\":\"register\",\"id\":1,\"username\":\"ga\",\"password\":\"1\",\"inviteCode\":\"\",\"contact\":\"z\"}", 1);
        Assert.True(Ok(d));
        Assert.Contains("ga", May.Chu(d, "msg"));
        d = m.Hoi("{\"t\":\"register\",\"id\":2,\"username\":\"ga\",\"password\":\"2\"}", 2);
        Assert.False(Ok(d));
        Assert.Equal("Tên đăng nhập ga đã có người dùng.", d["err"]);
    }

    [Fact]
    public void DangNhap_LuuNhoMk_MoFlash_ChoiLai_VoiMatKhauDaDoi()
    {
        using var m = new May();
        m.MoLauncher();
        m.Hoi("{\"t\":\"register\",\"id\":1,\"username\":\"ga\",\"password\":\"mk1\"}", 1);
        // The username is sent as "Ga" and the account is ga, so the name is matched in lowercase.
        m.Gui("{\"t\":\"login\",\"id\":2,\"username\":\"Ga\",\"password\":\"mk1\",\"luu\":true,\"nhoMk\":true}");
        Assert.Equal(70, m.Cho(d => May.Chu(d, "t") == "buoc")["pct"]);
        May.ChoDen(() => m.CoFlash("ga"), 20, "Flash không mở");
        var tep = File.ReadAllText(Path.Combine(m.DuLieu, "tai_khoan.json"));
        Assert.Contains("\"id\":\"ga\"", tep);
        Assert.Contains("\"mk\":", tep);
        // The remembered password is stored, but not as the plain text mk1.
        Assert.DoesNotContain("mk1", tep);

        // While ga's game is starting, a second login is refused. Clearing the cache is refused
        // while a game window is open.
        Assert.Equal("Đang mở tài khoản khác, chờ chút.", m.Hoi("{\"t\":\"login\",\"id\":3,\"username\":\"vit\",\"password\":\"x\"}", 3)["err"]);
        Assert.StartsWith("Đang mở 1 cửa sổ game", May.Chu(m.Hoi("{\"t\":\"xoaCache\",\"id\":4}", 4), "err"));
        Assert.Equal("Đã đổi mật khẩu.", m.Hoi("{\"t\":\"doiMk\",\"id\":5,\"username\":\"ga\",\"oldPassword\":\"mk1\",\"newPassword\":\"mk2\"}", 5)["msg"]);
        Assert.Equal("Đã cập nhật liên hệ: zalo", m.Hoi("{\"t\":\"capNhatLienHe\",\"id\":6,\"username\":\"ga\",\"password\":\"mk2\",\"contact\":\"zalo\"}", 6)["msg"]);

        // Flash tắt ⇒ vỏ game tắt theo.
        System.Diagnostics.Process.Start("pkill", "-f flashplayer.exe.*" + m.Cong + "/game/ga.swf").WaitForExit();
        // The exit message shows the kill reached the shell. choi must then work with the changed
        // password mk2, so the remembered one was updated.
        m.Cho(d => May.Chu(d, "tin") == "ga đã thoát game.", 10);
        m.Gui("{\"t\":\"choi\",\"id\":7,\"username\":\"ga\"}");
        Assert.Equal(70, m.Cho(d => May.Chu(d, "t") == "buoc" && May.Chu(d, "id") == "7")["pct"]);
    }

    [Fact]
    public void DangNhap_SaiMatKhau_KhongLuu_ChuyenXepThoat_MatMayChu()
    {
        using var m = new May();
        m.MoLauncher();
        m.Hoi("{\"t\":\"register\",\"id\":1,\"username\":\"ga\",\"password\":\"mk\"}", 1);
        Assert.Equal("Sai tên đăng nhập hoặc mật khẩu.", m.Hoi("{\"t\":\"login\",\"id\":2,\"username\":\"ga\",\"password\":\"sai\",\"luu\":true}", 2)["err"]);
        // A failed login saves nothing, so choi has to ask for the password.
        var choi = m.Hoi("{\"t\":\"choi\",\"id\":3,\"username\":\"ga\"}", 3);
        Assert.True((bool)choi["canMk"]);
        m.Gui("{\"t\":\"login\",\"id\":4,\"username\":\"ga\",\"password\":\"mk\"}");
        m.Cho(d => May.Chu(d, "t") == "buoc");
        // Without luu, even a successful login writes no account file.
        Assert.False(File.Exists(Path.Combine(m.DuLieu, "tai_khoan.json")));
        m.Gui("{\"t\":\"chuyen\",\"username\":\"ga\"}");
        m.Gui("{\"t\":\"xep\"}");
        m.Gui("{\"t\":\"thoat\",\"username\":\"ga\"}");
        m.Cho(d => May.Chu(d, "tin") == "ga đã thoát game.", 10);
        May.ChoDen(() => !m.CoFlash("ga"), 10, "Flash còn chạy");

        // Once the server is stopped, requests fail with a connection error.
        m.DungMayChu();
        Assert.StartsWith("Không kết nối được máy chủ.", May.Chu(m.Hoi("{\"t\":\"news\",\"id\":5}", 5), "err"));
    }

    [Fact]
    public void DangNhap_FlashKhongChayDuoc_TaiKhoanKhongKetODangChoi()
    {
        using var m = new May();
        // A text file stands in for the Flash executable. The login must fail and leave no account
        // listed.
        File.WriteAllText(Path.Combine(m.Cai, "hong.exe"), "không phải chương trình");
        File.WriteAllText(Path.Combine(m.Cai, "launcher.json"), "{\"server\":\"http://localhost:" + m.Cong + "\",\"flash\":\"" + Path.Combine(m.Cai, "hong.exe") + "\"}");
        m.MoLauncher();
        m.Hoi("{\"t\":\"register\",\"id\":1,\"username\":\"ga\",\"password\":\"mk\"}", 1);
        Assert.Equal("Flash Player không hiện cửa sổ.", m.Hoi("{\"t\":\"login\",\"id\":2,\"username\":\"ga\",\"password\":\"mk\"}", 2)["err"]);
        m.Gui("{\"t\":\"san\"}");
        Assert.Empty(Ten(m.Cho(d => May.Chu(d, "t") == "init")));
    }

    [Fact]
    public void XoaTaiKhoan_QuenMk_VaGopNhoIdCu()
    {
        using var m = new May();
        Directory.CreateDirectory(m.DuLieu);
        File.WriteAllText(Path.Combine(m.DuLieu, "tai_khoan.json"), "[{\"id\":\"ga\",\"mk\":\"AAAA\"},{\"id\":\"vit\"}]");
        File.WriteAllText(Path.Combine(m.DuLieu, "nho_id.txt"), "ngan\n");
        m.MoLauncher();
        m.Gui("{\"t\":\"san\"}");
        // Ids from the old nho_id.txt are merged after the saved accounts, and the file is then
        // removed.
        Assert.Equal(new[] { "ga", "vit", "ngan" }, Ten(m.Cho(d => May.Chu(d, "t") == "init")));
        Assert.False(File.Exists(Path.Combine(m.DuLieu, "nho_id.txt")));
        // The name is given in capitals because matching ignores case. ga's remembered password
        // must be dropped.
        m.Gui("{\"t\":\"quenMk\",\"username\":\"GA\"}");
        var tk = m.Cho(d => May.Chu(d, "t") == "tk");
        Assert.False((bool)((IDictionary)((IList)tk["ds"])[0])["nhoMk"]);
        m.Gui("{\"t\":\"xoa\",\"username\":\"vit\"}");
        Assert.Equal(new[] { "ga", "ngan" }, Ten(m.Cho(d => May.Chu(d, "t") == "tk")));
        Assert.DoesNotContain("vit", File.ReadAllText(Path.Combine(m.DuLieu, "tai_khoan.json")));
    }

    static string[] Ten(Dictionary<string, object> d) => ((IList)d["ds"]).Cast<IDictionary>().Select(t => (string)t["id"]).ToArray();

    [Fact]
    public void XoaCacheFlash_ChiThuMucMayChuGame()
    {
        using var m = new May();
        var kho = Path.Combine(m.Tam, "gnt_thu_flash", "#SharedObjects", "AB12CD");
        Directory.CreateDirectory(Path.Combine(kho, "localhost", "game.swf"));
        Directory.CreateDirectory(Path.Combine(kho, "trang.khac"));
        // 1 << 20 bytes = 1 MiB, so the report is one file and 1 MB. The other site's folder must
        // stay.
        File.WriteAllBytes(Path.Combine(kho, "localhost", "game.swf", "ga.sol"), new byte[1 << 20]);
        File.WriteAllBytes(Path.Combine(kho, "trang.khac", "x.sol"), new byte[10]);
        m.MoLauncher();
        var d = (IDictionary)m.Hoi("{\"t\":\"xoaCache\",\"id\":1}", 1)["data"];
        Assert.Equal(1, d["soFile"]);
        Assert.Equal(1m, Convert.ToDecimal(d["mb"]));
        Assert.False(Directory.Exists(Path.Combine(kho, "localhost")));
        Assert.True(File.Exists(Path.Combine(kho, "trang.khac", "x.sol")));
    }

    [Fact]
    public void KeoThuNho_MoLink_DongKhiDangChoiThiHoi()
    {
        // Mono ở đây không chuyển địa chỉ web cho trình duyệt nào, nên với "mo" chỉ thấy được launcher vẫn chạy tiếp.
        using var m = new May();
        m.MoLauncher();
        m.Hoi("{\"t\":\"register\",\"id\":1,\"username\":\"ga\",\"password\":\"mk\"}", 1);
        m.Gui("{\"t\":\"login\",\"id\":2,\"username\":\"ga\",\"password\":\"mk\"}");
        m.Cho(d => May.Chu(d, "t") == "buoc");
        foreach (var t in new[] { "keo", "min", "mo\",\"url\":\"file:///etc/passwd", "mo\",\"url\":\"http://localhost:" + m.Cong + "/" })
            m.Gui("{\"t\":\"" + t + "\"}");
        m.Gui("{\"t\":\"san\"}");
        m.Cho(d => May.Chu(d, "t") == "init");
        m.Gui("{\"t\":\"dong\"}");
        // Closing while a game runs must ask first. Enter takes the default Yes, after which both
        // the launcher and Flash end.
        May.ChoDen(() => May.XDoTool("search --name \"^No$\"").Length > 0, 10, "không hỏi");
        Assert.False(m.Launcher.HasExited);
        May.BamEnterCuaSoLauncher();
        Assert.True(m.Launcher.WaitForExit(20000));
        May.ChoDen(() => !m.CoFlash("ga"), 10, "Flash còn chạy");
    }

    [Fact]
    public void BaoSong_Moi30Giay_KhiDangChoi()
    {
        // --chanTool makes the server's song reply carry chanTool true.
        using var m = new May("--chanTool");
        m.MoLauncher();
        m.Hoi("{\"t\":\"register\",\"id\":1,\"username\":\"ga\",\"password\":\"mk\"}", 1);
        Thread.Sleep(18000); // nhịp 30 s tính từ lúc mở; game dưới Mono chỉ sống 15 s
        m.Gui("{\"t\":\"login\",\"id\":2,\"username\":\"ga\",\"password\":\"mk\"}");
        May.ChoDen(() => m.NhatKyMayChu.Contains("POST /api/song ga"), 30, "không báo sống");
    }
}
