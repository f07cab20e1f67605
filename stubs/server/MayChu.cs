// BẢN THAY THẾ máy chủ game "Gà Nghịch Thiên": chỉ nghe trên localhost, giữ tài khoản trong bộ nhớ, trả JSON
// đúng như launcher đọc (src/launcher/MainForm.cs, src/NGUON/Cong.cs, src/CapNhat/CapNhat.cs).
// mono MayChu.exe [--cong 8765] [--launcherMin 1.5.3] [--chanTool] [--capnhat <thư mục> <phiên bản>]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class MayChu
{
    class TaiKhoan { public string Mk, LienHe; }

    static readonly Dictionary<string, TaiKhoan> Tk = new Dictionary<string, TaiKhoan>();
    static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
    static int Cong = 8765;
    static string LauncherMin = "1.5.3", ThuMucCapNhat, BanCapNhat;
    static bool ChanTool;
    static readonly List<object> DanhSachCapNhat = new List<object>();

    static void Main(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--cong": Cong = int.Parse(args[++i]); break;
                case "--launcherMin": LauncherMin = args[++i]; break;
                case "--chanTool": ChanTool = true; break;
                case "--capnhat": ThuMucCapNhat = Path.GetFullPath(args[++i]).TrimEnd('/', '\\'); BanCapNhat = args[++i]; break;
            }
        // Danh sách tệp của bản cập nhật lập một lần lúc mở, như bản phát hành; tệp thì đọc lại mỗi lần tải.
        if (ThuMucCapNhat != null)
            foreach (var f in Directory.GetFiles(ThuMucCapNhat, "*", SearchOption.AllDirectories))
                using (var sha = SHA256.Create())
                    DanhSachCapNhat.Add(new { p = f.Substring(ThuMucCapNhat.Length + 1).Replace('\\', '/'), n = new FileInfo(f).Length,
                                              h = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(f))).Replace("-", "").ToLowerInvariant() });
        var nghe = new HttpListener();
        nghe.Prefixes.Add("http://localhost:" + Cong + "/");
        nghe.Start();
        Console.WriteLine("Máy chủ thay thế: http://localhost:" + Cong + "/");
        while (true)
        {
            var c = nghe.GetContext();
            try { TraLoi(c); }
            catch (Exception e) { Console.Error.WriteLine(e); c.Response.StatusCode = 500; }
            finally { c.Response.Close(); }
        }
    }

    static void TraLoi(HttpListenerContext c)
    {
        string duong = Uri.UnescapeDataString(c.Request.Url.AbsolutePath);
        var vao = new Dictionary<string, object>();
        if (c.Request.HasEntityBody)
            using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                vao = Js.Deserialize<Dictionary<string, object>>(r.ReadToEnd()) ?? vao;
        string user = Chu(vao, "username").Trim().ToLowerInvariant();
        Console.WriteLine(c.Request.HttpMethod + " " + duong + " " + user);
        Tk.TryGetValue(user, out var tk);
        switch (duong)
        {
            case "/api/info": Json(c, new { ok = true, launcherMin = LauncherMin }); return;
            case "/api/news":
                Json(c, new { ok = true, items = new[] {
                    new { title = "Máy chủ thử đã mở", date = DateTime.Now.ToString("dd/MM/yyyy") },
                    new { title = "Sự kiện gà vàng: đăng nhập mỗi ngày nhận quà", date = DateTime.Now.ToString("dd/MM/yyyy") } } });
                return;
            case "/api/register":
                if (user.Length == 0 || Chu(vao, "password").Length == 0) { Ok(c, false, "Cần tên đăng nhập và mật khẩu."); return; }
                if (tk != null) { Ok(c, false, "Tên đăng nhập " + user + " đã có người dùng."); return; }
                Tk[user] = new TaiKhoan { Mk = Chu(vao, "password"), LienHe = Chu(vao, "contact") };
                Ok(c, true, "Đăng ký thành công tài khoản " + user + ".");
                return;
            case "/api/login":
                if (tk == null || tk.Mk != Chu(vao, "password")) { Ok(c, false, "Sai tên đăng nhập hoặc mật khẩu."); return; }
                Json(c, new { ok = true, playUrl = "http://localhost:" + Cong + "/game/" + Uri.EscapeDataString(user) + ".swf" });
                return;
            case "/api/doi_mat_khau":
                if (tk == null || tk.Mk != Chu(vao, "old_password")) { Ok(c, false, "Mật khẩu cũ không đúng."); return; }
                if (Chu(vao, "new_password").Length == 0) { Ok(c, false, "Mật khẩu mới trống."); return; }
                tk.Mk = Chu(vao, "new_password");
                if (Chu(vao, "contact").Length > 0) tk.LienHe = Chu(vao, "contact");
                Ok(c, true, "Đã đổi mật khẩu.");
                return;
            case "/api/cap_nhat_lien_he":
                if (tk == null || tk.Mk != Chu(vao, "password")) { Ok(c, false, "Sai tên đăng nhập hoặc mật khẩu."); return; }
                tk.LienHe = Chu(vao, "contact");
                Ok(c, true, "Đã cập nhật liên hệ: " + tk.LienHe);
                return;
            case "/api/song": Json(c, new { ok = true, chanTool = ChanTool }); return;
            case "/api/bao_tool":
                Console.WriteLine("Báo tool: " + Js.Serialize(vao));
                Json(c, new { ok = true });
                return;
            case "/api/capnhat":
                if (ThuMucCapNhat == null) { Ok(c, false, "Không có bản cập nhật."); return; }
                Json(c, new { ok = true, version = BanCapNhat, files = DanhSachCapNhat });
                return;
        }
        string tep = ThuMucCapNhat != null && duong.StartsWith("/capnhat/") && !duong.Contains("..")
                     ? Path.Combine(ThuMucCapNhat, duong.Substring(9)) : null;
        if (duong.StartsWith("/game/") && duong.EndsWith(".swf"))
            Gui(c, "application/x-shockwave-flash", Encoding.ASCII.GetBytes("FWS\u000a" + duong));
        else if (tep != null && File.Exists(tep))
            Gui(c, "application/octet-stream", File.ReadAllBytes(tep));
        else
        {
            c.Response.StatusCode = 404;
            Ok(c, false, "Không có " + duong);
        }
    }

    static string Chu(Dictionary<string, object> d, string k) { return d.TryGetValue(k, out var v) && v != null ? v.ToString() : ""; }

    static void Ok(HttpListenerContext c, bool ok, string msg) { Json(c, new { ok, msg }); }

    static void Json(HttpListenerContext c, object o) { Gui(c, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Js.Serialize(o))); }

    static void Gui(HttpListenerContext c, string loai, byte[] b)
    {
        c.Response.ContentType = loai;
        c.Response.ContentLength64 = b.Length;
        c.Response.OutputStream.Write(b, 0, b.Length);
    }
}
