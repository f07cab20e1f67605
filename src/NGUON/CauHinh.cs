/*
 * Loads launcher settings from launcher.json in the given folder, or from an embedded resource of
 * the same name when no such file exists, and parses it with JavaScriptSerializer. "server" is
 * required and must be an absolute http or https address, otherwise Doc throws. "cheDoFlash" is
 * kept only when it is one of three known values. "links" keeps only entries that are web
 * addresses. A relative Flash path is resolved against Bundle.ResolveRoot(thuMuc). LaWeb is the
 * single web-address check used for both the server and the links.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace WelbeNor
{
    // Đọc launcher.json. Bắt buộc: "server" (địa chỉ backend).
    class CauHinh
    {
        /// <summary>
        /// CheDoFlash keeps "nhung" unless the JSON gives one of the three accepted modes.
        /// </summary>
        public string Server;  public string Flash; public string CheDoFlash = "nhung";
        public Dictionary<string, string> Links = new Dictionary<string, string>();

        public static CauHinh Doc(string thuMuc)
        {
            string f = Path.Combine(thuMuc, "launcher.json");
            string text;
            // Có file launcher.json cạnh launcher thì dùng nó; không có thì dùng cấu hình nhúng trong launcher.
            if (File.Exists(f)) text = File.ReadAllText(f, Encoding.UTF8);
            else
                using (var s = typeof(CauHinh).Assembly.GetManifestResourceStream("launcher.json"))
                {
                    // Thrown only when there is neither a file on disk nor an embedded copy.
                    if (s == null) throw new Exception("Không thấy file launcher.json cạnh launcher.");
                    using (var r = new StreamReader(s, Encoding.UTF8)) text = r.ReadToEnd();
                }

            var js = new JavaScriptSerializer();
            var raw = js.Deserialize<Dictionary<string, object>>(text);
            var c = new CauHinh();
            object v;
            c.Server = raw.TryGetValue("server", out v) && v != null ? v.ToString().Trim().TrimEnd('/') : "";
            c.Flash = raw.TryGetValue("flash", out v) && v != null ? v.ToString().Trim() : @"flash\flashplayer.exe";
            if (raw.TryGetValue("cheDoFlash", out v) && v != null)
            {
                // Case-insensitive, so "PHU" is stored as "phu"; any other value is ignored
                // without an error.
                string m = v.ToString().Trim().ToLowerInvariant();
                if (m == "nhung" || m == "phu" || m == "rieng") c.CheDoFlash = m;
            }
            if (raw.TryGetValue("links", out v) && v is Dictionary<string, object>)
                foreach (var kv in (Dictionary<string, object>)v)
                    if (kv.Value != null && LaWeb(kv.Value.ToString()))
                        c.Links[kv.Key] = kv.Value.ToString();

            if (!LaWeb(c.Server)) throw new Exception("Địa chỉ \"server\" trong launcher.json không hợp lệ: " + c.Server);
            // For example, the default flash\flashplayer.exe is combined with the resolved root
            // folder.
            if (!Path.IsPathRooted(c.Flash)) c.Flash = Path.Combine(Bundle.ResolveRoot(thuMuc), c.Flash); // tương đối với thư mục gốc
            return c;
        }

        // Địa chỉ web, không tính đường dẫn file (file:// ⇒ false)
        public static bool LaWeb(string s)
        {
            Uri u;
            return s != null && Uri.TryCreate(s, UriKind.Absolute, out u) && (u.Scheme == "http" || u.Scheme == "https");
        }
    }
}
