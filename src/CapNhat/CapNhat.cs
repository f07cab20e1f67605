using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace WelbeNor
{
    /// <summary>
    /// Cập nhật launcher qua máy chủ: so SHA256 từng tệp, chỉ tải tệp đã đổi.
    /// </summary>
    static class CapNhat
    {
        public const string CoSauCapNhat = "--sau-cap-nhat";

        const string TenExe = "WelbeNor.exe";

        // Dọn tệp cũ do bản trước để lại (*.old).
        public static void DeleteOldFiles(string thuMuc)
        {
            try { File.Delete(Application.ExecutablePath + ".old"); } catch { }

            try
            {
                foreach (var f in Directory.GetFiles(thuMuc, "*.dll.old"))
                    try { File.Delete(f); } catch { }
            }
            catch { }

            foreach (var thuMuc2 in new[] { "ui", "flash" })
                try
                {
                    foreach (var f in Directory.GetFiles(Path.Combine(thuMuc, thuMuc2),
                                                         "*.old", SearchOption.AllDirectories))
                        try { File.Delete(f); } catch { }
                }
                catch { }
        }

        /// <summary>
        /// True nếu đã cập nhật launcher lên phiên bản máy chủ báo và đã chạy lại
        /// bản mới; false nếu không cần hoặc không cập nhật được.
        /// </summary>
        public static bool Chay(string thuMuc, string[] args)
        {
            CauHinh cfg;
            try { cfg = CauHinh.Doc(thuMuc); } catch { return false; }

            Dictionary<string, object> manifest;
            try { manifest = Cong.Get(cfg.Server + "/api/capnhat"); } catch { return false; }
            if (!Cong.IsOk(manifest)) return false;

            Version moi;
            if (!Version.TryParse(Cong.GetString(manifest, "version"), out moi)
                || moi <= Program.PhienBan)
                return false;

            var can = new List<Dictionary<string, object>>();
            object fobj;
            if (!manifest.TryGetValue("files", out fobj) || !(fobj is System.Collections.IEnumerable)) return false;
            foreach (var o in (System.Collections.IEnumerable)fobj)
            {
                var f = (Dictionary<string, object>)o;
                var duong = DuongTrong(thuMuc, Cong.GetString(f, "p"));
                if (duong == null) return false;        // máy chủ đưa đường dẫn lạ
                if (!File.Exists(duong) || Bam(duong) != Cong.GetString(f, "h"))
                    can.Add(f);
            }
            if (can.Count == 0) return false;

            bool xong = false;
            string loi = null;
            using (var man = new ManCapNhat(moi))
            {
                man.Shown += async (s, e) =>
                {
                    try
                    {
                        await System.Threading.Tasks.Task.Factory.StartNew(
                            () => TaiVaThay(thuMuc, cfg.Server, can, man));
                        xong = true;
                    }
                    catch (Exception ex) { loi = ex.Message; }
                    man.Close();
                };
                Application.Run(man);
            }

            if (!xong)
            {
                MessageBox.Show("Không cập nhật được launcher lên " + moi + ": " + loi
                    + "\nVẫn dùng bản " + Program.PhienBan + ".",
                    Program.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Chạy lại bản mới, với nguyên tham số.
            var nhap = new List<string>(args);
            nhap.Add(CoSauCapNhat);
            Process.Start(new ProcessStartInfo(Application.ExecutablePath,
                                               string.Join(" ", nhap.ToArray()))
                                                   { WorkingDirectory = thuMuc });
            return true;
        }

        // Tải hết tệp mới trước, rồi mới thay từng tệp; tệp cũ chuyển sang .old.
        // Lỗi giữa chừng thì lùi những tệp đã thay.
        static void TaiVaThay(string thuMuc, string server,
            List<Dictionary<string, object>> can, ManCapNhat man)
        {
            var tai = new List<string>();
            try
            {
                int dem = 0;
                foreach (var f in can)
                {
                    var p = Cong.GetString(f, "p");
                    var duong = DuongTrong(thuMuc, p);      // đã kiểm một lần ở Chay
                    var tam = duong + ".tai";
                    man.ReportProgress(++dem, can.Count, p);
                    Directory.CreateDirectory(Path.GetDirectoryName(duong));
                    using (var wc = new WebClient())
                        wc.DownloadFile(server + "/capnhat/" + Uri.EscapeUriString(p), tam);
                    tai.Add(tam);

                    if (new FileInfo(tam).Length.ToString() != Cong.GetString(f, "n")
                        || Bam(tam) != Cong.GetString(f, "h"))
                        throw new Exception("tệp " + p + " tải về bị hỏng");
                }

                var xong = new List<string>();
                try
                {
                    foreach (var f in can)
                    {
                        var duong = DuongTrong(thuMuc, Cong.GetString(f, "p"));
                        var cu = duong + ".old";
                        if (File.Exists(cu)) File.Delete(cu);
                        if (File.Exists(duong)) File.Move(duong, cu);
                        xong.Add(duong);
                        File.Move(duong + ".tai", duong);
                    }
                }
                catch
                {
                    // Lùi những tệp đã đổi lại, rồi ném lỗi tiếp.
                    foreach (var duong in xong)
                    {
                        try
                        {
                            File.Delete(duong);
                            if (File.Exists(duong + ".old")) File.Move(duong + ".old", duong);
                        }
                        catch { }
                    }
                    throw;
                }
            }
            finally
            {
                foreach (var t in tai) { try { if (File.Exists(t)) File.Delete(t); } catch { } }
            }
        }

        // Chống path traversal từ danh sách tệp máy chủ gửi.
        static string DuongTrong(string thuMuc, string p)
        {
            if (string.IsNullOrEmpty(p) || p.Contains("..") || Path.IsPathRooted(p)) return null;
            if (string.Equals(p, TenExe, StringComparison.OrdinalIgnoreCase))
                return Application.ExecutablePath;

            var goc = Path.GetFullPath(thuMuc).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var duong = Path.GetFullPath(Path.Combine(goc, p.Replace('/', Path.DirectorySeparatorChar)));
            return duong.StartsWith(goc, StringComparison.OrdinalIgnoreCase) ? duong : null;
        }

        static string Bam(string f)
        {
            using (var fs = File.OpenRead(f))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        class ManCapNhat : Form
        {
            readonly Label chu;

            public ManCapNhat(Version moi)
            {
                Text = Program.Title;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterScreen;
                MaximizeBox = MinimizeBox = false;
                ClientSize = new System.Drawing.Size(420, 90);
                BackColor = System.Drawing.Color.FromArgb(14, 6, 25);
                try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                catch { }

                Controls.Add(new Label
                {
                    Text = "Đang cập nhật launcher lên bản " + moi + "…",
                    ForeColor = System.Drawing.Color.FromArgb(246, 199, 90),
                    Font = new System.Drawing.Font("Segoe UI", 11f),
                    AutoSize = false,
                    Bounds = new System.Drawing.Rectangle(16, 14, 390, 28),
                });
                chu = new Label
                {
                    ForeColor = System.Drawing.Color.FromArgb(200, 186, 214),
                    Font = new System.Drawing.Font("Segoe UI", 9f),
                    AutoSize = false,
                    Bounds = new System.Drawing.Rectangle(16, 48, 390, 24),
                };
                Controls.Add(chu);
            }

            public void ReportProgress(int i, int tong, string tep)
            {
                try
                {
                    BeginInvoke(new Action(() => chu.Text = "Tệp " + i + "/" + tong + ": " + tep));
                }
                catch { }
            }
        }
    }
}
