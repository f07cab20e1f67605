using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace WelbeNor
{
    // Sổ các ID đã lưu, có thể kèm mật khẩu.
    // Mật khẩu KHÔNG lưu rõ ràng ⇒ mã hoá bằng DPAPI (chỉ đọc lại được trên chính máy + tài khoản Windows này).
    class SoTaiKhoan
    {
        readonly string file = Path.Combine(Program.DuLieu, "tai_khoan.json");
        readonly JavaScriptSerializer js = new JavaScriptSerializer();

        public readonly List<Dictionary<string, string>> Accounts = new List<Dictionary<string, string>>();

        /// <summary>
        /// Fixed DPAPI entropy. Changing it makes every stored password unreadable, and GetPassword
        /// then deletes each one.
        /// </summary>
        static readonly byte[] Muoi = Encoding.UTF8.GetBytes("WelbeNor.launcher.v1");

        public SoTaiKhoan()
        {
            // Any failure, such as corrupt JSON or denied access, is swallowed. The list keeps
            // what was read so far, and the next save overwrites the file.
            try
            {
                // Entries without "id" are skipped because Find reads d["id"] directly.
                if (File.Exists(file))
                    foreach (var d in js.Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(file, Encoding.UTF8)))
                        if (d != null && d.ContainsKey("id")) Accounts.Add(d);
                // Bản cũ lưu ID trong nho_id.txt ⇒ gộp lại rồi bỏ file
                string cu = Path.Combine(Program.DuLieu, "nho_id.txt");
                if (File.Exists(cu))
                {
                    string id = File.ReadAllText(cu, Encoding.UTF8).Trim();
                    if (id.Length > 0 && Find(id) == null) Accounts.Add(new Dictionary<string, string> { { "id", id } });
                    // Deleting the old file and saving at once makes this migration run only once.
                    File.Delete(cu); Luu();
                }
            }
            catch { }
        }

        public Dictionary<string, string> Find(string id)
        {
            // IDs match case-insensitively, so "Abc" and "abc" are the same account.
            foreach (var d in Accounts) if (string.Equals(d["id"], id, StringComparison.OrdinalIgnoreCase)) return d;
            return null;
        }

        public void Them(string id, string mk, bool nhoMk)
        {
            var d = Find(id);
            // An existing ID is updated in place and keeps its position in the list.
            if (d == null) { d = new Dictionary<string, string> { { "id", id } }; Accounts.Add(d); }
            if (nhoMk) d["mk"] = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(mk), Muoi, DataProtectionScope.CurrentUser));
            else d.Remove("mk");
            Luu();
        }

        public string GetPassword(string id)
        {
            var d = Find(id); string m;
            if (d == null || !d.TryGetValue("mk", out m)) return null;
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(m), Muoi, DataProtectionScope.CurrentUser)); }
            catch { d.Remove("mk"); Luu(); return null; } // Không giải mã được (máy/tài khoản khác) ⇒ bỏ
        }

        // Chỉ cập nhật mật khẩu cho ID đang được nhớ mật khẩu
        public void CapNhatMk(string id, string mk) { var d = Find(id); if (d != null && d.ContainsKey("mk")) Them(id, mk, true); }

        /// <summary>
        /// Saves only when a password was actually removed.
        /// </summary>
        public void QuenMatKhau(string id) { var d = Find(id); if (d != null && d.Remove("mk")) Luu(); }

        public void Delete(string id) { var d = Find(id); if (d != null) { Accounts.Remove(d); Luu(); } }

        /// <summary>
        /// Write errors are swallowed, so the in-memory list can differ from the file.
        /// </summary>
        void Luu()
        {
            try { Directory.CreateDirectory(Program.DuLieu); File.WriteAllText(file, js.Serialize(Accounts), Encoding.UTF8); }
            catch { }
        }
    }
}
