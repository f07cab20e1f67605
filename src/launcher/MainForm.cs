/*
 * Runs the launcher window: a borderless form filled by a WebView2 that loads a local HTML
 * interface and talks to it only through JSON web messages. Requests arrive in NhanTin, chosen by
 * their "t" field, and most server calls go through GoiCong, which runs the call on a background
 * task and replies through TraLoi on the UI thread, echoing the request's "id". Open game windows
 * live in the game dictionary, keyed by username and compared ignoring case. That dictionary feeds
 * the account list sent to the page, the checks in VaoGame and XoaCache, the heartbeat in BaoSong
 * and the watcher callbacks. The watcher and heartbeat timer start only after web view setup in
 * the Load handler, and closing the form stops both before telling every game window to quit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WelbeNor
{
    // Cửa sổ launcher: không khung, nền giống game (#0E0619)
    // + một WebView2 giao diện (HTML/CSS/JS) + nhiều CuaSoGame.
    class MainForm : Form
    {
        /// <summary>
        /// Limit on game windows open at once; VaoGame refuses a new login once game.Count reaches
        /// it, and the value is sent to the page in the init and list messages.
        /// </summary>
        public const int ToiDa = 4;
        static readonly Color Nen = Color.FromArgb(14, 6, 25);

        readonly string thuMuc;
        readonly JavaScriptSerializer js = new JavaScriptSerializer();
        readonly SoTaiKhoan so = new SoTaiKhoan();
        /// <summary>
        /// An entry is added in VaoGame before the Flash window appears and is removed only by that
        /// window's DaDong handler, so windows that are still starting are counted too.
        /// </summary>
        readonly Dictionary<string, CuaSoGame> game = new Dictionary<string, CuaSoGame>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Screen DPI divided by 96, fixed at construction; at 144 DPI it is 1.5, so S(1100) gives
        /// 1650.
        /// </summary>
        readonly float tiLe;
        CauHinh cfg;
        /// <summary>
        /// Holds the message of the exception thrown while reading configuration; while cfg is
        /// null, this text is returned to the page by GoiCong and VaoGame.
        /// </summary>
        string loiCauHinh;
        WebView2 web;
        /// <summary>
        /// True from the login request until the game reports ready, so VaoGame refuses a second
        /// login in the meantime; every failure path must reset it or logins stay blocked.
        /// </summary>
        bool dangMo;
        GiamSat giamSat;
        /// <summary>
        /// Last chanTool value reported by the heartbeat, starting false; when true, a violation
        /// closes the affected game windows instead of only being reported.
        /// </summary>
        bool chanTool;
        /// <summary>
        /// Time each user|kind|detail report was last sent, used to throttle repeats to one every
        /// ten minutes; entries are overwritten, never removed.
        /// </summary>
        readonly Dictionary<string, DateTime> daBaoViPham = new Dictionary<string, DateTime>();
        /// <summary>
        /// Ticks every 30 seconds on the UI thread to call BaoSong; started in the Load handler.
        /// </summary>
        readonly System.Windows.Forms.Timer dongHoSong = new System.Windows.Forms.Timer { Interval = 30000 };
        /// <summary>
        /// Hosts whose Flash shared-object folders XoaCache deletes; the set starts with localhost
        /// and gains the configured server host and each playUrl host.
        /// </summary>
        readonly HashSet<string> hostGame = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "localhost" };

        public MainForm()
        {
            thuMuc = AppDomain.CurrentDomain.BaseDirectory;
            Text = Program.Title;
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Nen;
            StartPosition = FormStartPosition.CenterScreen;
            // DPI is read before any size is set, because S depends on tiLe.
            using (var g = CreateGraphics()) tiLe = g.DpiX / 96f;
            ClientSize = new Size(S(1100), S(640));
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // A missing or broken configuration does not stop the window from opening; cfg stays
            // null and every request that needs the server is answered with loiCauHinh.
            try { cfg = CauHinh.Doc(thuMuc); } catch (Exception e) { loiCauHinh = e.Message; }

            if (Bundle.ExtractDir != null)
            {
                // Points WebView2 at the extracted folder for its loader DLL; this has to happen
                // before the environment is created in KhoiDongWeb. Failures are ignored.
                try { CoreWebView2Environment.SetLoaderDllFolderPath(Bundle.ExtractDir); } catch { }
            }
            web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Nen };
            Controls.Add(web);

            // The watcher gets DanhSachGame to list games and ViPham to receive findings; both it
            // and the heartbeat start only after the web view setup has been awaited.
            Load += async (s, e) =>
            {
                await KhoiDongWeb();
                giamSat = new GiamSat(this, DanhSachGame, ViPham);
                giamSat.BatDau();
                dongHoSong.Tick += (s2, e2) => BaoSong();
                dongHoSong.Start();
            };

            FormClosing += (s, e) =>
            {
                // Confirmation is asked only when games are open; answering No cancels the close
                // and leaves the watcher, timer and games untouched.
                if (game.Count > 0)
                {
                    if (MessageBox.Show(this, "Đóng launcher sẽ thoát " + game.Count + " tài khoản đang chơi. Đóng?",
                        Program.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    { e.Cancel = true; return; }
                }
                if (giamSat != null) giamSat.Dung();
                dongHoSong.Stop();
                // Loops over a copy so that removals made by the DaDong handler cannot disturb the
                // enumeration.
                foreach (var c2 in new List<CuaSoGame>(game.Values)) c2.Thoat();
            };
        }

        public float TiLe { get { return tiLe; } }
        /// <summary>
        /// Rounds to the nearest pixel; at 125% scaling (tiLe 1.25), S(32) is 40.
        /// </summary>
        int S(int v) { return (int)Math.Round(v * tiLe); }

        // Cửa sổ không khung nhưng vẫn hiện trên thanh taskbar (kèm nút thu nhỏ).
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Adds a drop shadow to the window class, since the borderless style draws no
                // frame of its own.
                cp.ClassStyle |= NativeWindowApi.CS_DROPSHADOW;
                cp.Style |= NativeWindowApi.WS_MINIMIZEBOX;
                return cp;
            }
        }

        void KeoCuaSo()
        {
            // Releases mouse capture and sends a non-client left-button-down on the caption, so
            // Windows runs its own move loop and the borderless window drags like a title bar; the
            // page triggers this with the keo message.
            NativeWindowApi.ReleaseCapture();
            NativeWindowApi.SendMessage(Handle, NativeWindowApi.WM_NCLBUTTONDOWN, (IntPtr)NativeWindowApi.HTCAPTION, IntPtr.Zero);
        }

        // Hiện launcher (bỏ thu nhỏ).
        public void HienLauncher()
        {
            // Restores only from minimized, so a normal or maximized size is kept.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        // ---------- Tải giao diện ----------
        async Task KhoiDongWeb()
        {
            try
            {
                // WebView2 user data goes to a WebView2 folder under Program.DuLieu; a missing
                // runtime or a creation error lands in the catch.
                var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.DuLieu, "WebView2"), null);
                await web.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Máy chưa có Microsoft Edge WebView2 Runtime (Windows 10/11 thường có sẵn).\n"
                    + "Tải bản cài \"Evergreen\" tại https://go.microsoft.com/fwlink/p/?LinkId=2124703 rồi mở lại launcher.\n\n" + ex.Message,
                    Program.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Closes and returns, since the whole interface depends on CoreWebView2, which is
                // not available after this failure.
                Close();
                return;
            }
            var c = web.CoreWebView2;
            // Stops the user from opening dev tools, zooming or using browser shortcut keys, and
            // keeps the browser profile from saving passwords or form data.
            c.Settings.AreDevToolsEnabled = false;
            c.Settings.AreDefaultContextMenusEnabled = false;
            c.Settings.IsZoomControlEnabled = false;
            c.Settings.IsStatusBarEnabled = false;
            c.Settings.AreBrowserAcceleratorKeysEnabled = false;
            c.Settings.IsPasswordAutosaveEnabled = false;
            c.Settings.IsGeneralAutofillEnabled = false;
            c.SetVirtualHostNameToFolderMapping("launcher.local", Path.Combine(Bundle.ResolveRoot(thuMuc), "ui"),
                CoreWebView2HostResourceAccessKind.Deny);
            // Every request to open a new window is marked handled, so the page cannot open
            // popups.
            c.NewWindowRequested += (s2, e2) => e2.Handled = true;
            c.NavigationStarting += (s2, e2) =>
            {
                // Cancels navigation to anything outside the virtual host; outside links can only
                // be opened through the mo message, which hands configured links to the system.
                if (!e2.Uri.StartsWith("https://launcher.local/", StringComparison.OrdinalIgnoreCase)) e2.Cancel = true;
            };
            c.WebMessageReceived += NhanTin;
            // From here on, requests from index.html arrive in NhanTin.
            c.Navigate("https://launcher.local/index.html");
        }

        // ---------- Gửi về giao diện ----------
        void Gui(object o)
        {
            // Messages sent before the web view exists are dropped silently.
            if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(js.Serialize(o));
        }
        void TraLoi(object id, bool ok, object data, string err, Dictionary<string, object> them = null)
        {
            // Reply shape the page expects: the echoed request id, an ok flag, data and error
            // text; keys in them are added or override these, as with old for info.
            var o = new Dictionary<string, object> { { "id", id }, { "ok", ok }, { "data", data }, { "err", err } };
            if (them != null) foreach (var k in them) o[k.Key] = k.Value;
            Gui(o);
        }
        List<Dictionary<string, object>> DanhSach()
        {
            var l = new List<Dictionary<string, object>>();
            // Saved accounts come first, each with whether a password is stored (an mk key is
            // present) and whether a game window is open for it.
            foreach (var t in so.Accounts)
            {
                l.Add(new Dictionary<string, object> {
                    { "id", t["id"] }, { "nhoMk", t.ContainsKey("mk") }, { "dangChoi", game.ContainsKey(t["id"]) } });
            }
            // tài khoản đang chơi chưa lưu vẫn hiện để chuyển/thoát
            foreach (var k in game.Keys)
                if (so.Find(k) == null) l.Add(new Dictionary<string, object> {
                    { "id", k }, { "nhoMk", false }, { "dangChoi", true }, { "tam", true } });
            return l;
        }
        public void BaoDanhSach(string tin = null)
        {
            // Pushes an unsolicited tk message with the current list, the limit and an optional
            // notice; called after changes to accounts or open games.
            Gui(new Dictionary<string, object> { { "t", "tk" }, { "ds", DanhSach() }, { "toiDa", MainForm.ToiDa }, { "tin", tin } });
        }

        // ---------- Yêu cầu từ giao diện ----------
        void NhanTin(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> m;
            object id;
            // Malformed JSON is ignored without a reply; a missing id leaves id null, so the reply
            // carries a null id.
            try { m = js.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); } catch { return; }
            m.TryGetValue("id", out id);
            string t = Cong.GetString(m, "t");
            // Usernames are trimmed and lower-cased here, so saved accounts and the game
            // dictionary see one spelling; register instead sends the username exactly as typed.
            string user = Cong.GetString(m, "username").Trim().ToLowerInvariant();
            switch (t)
            {
                case "keo": KeoCuaSo(); break;
                case "min": WindowState = FormWindowState.Minimized; break;
                case "dong": Close(); break;
                case "mo":
                    {
                        // Chỉ cho mở link có trong cấu hình (chống url lạ)
                        string url = Cong.GetString(m, "url");
                        // The URL must equal one of the configured link values exactly; no reply
                        // is sent either way.
                        if (cfg != null && cfg.Links.ContainsValue(url))
                            try { System.Diagnostics.Process.Start(url); } catch { }
                        break;
                    }
                // Initial handshake with the page: version, account list, limit, links and any
                // configuration error; links is empty when configuration failed.
                case "san":
                    Gui(new Dictionary<string, object> {
                        { "t", "init" },
                        { "version", Program.PhienBan.ToString(3) },
                        { "ds", DanhSach() },
                        { "toiDa", MainForm.ToiDa },
                        { "links", cfg != null ? cfg.Links : new Dictionary<string, string>() },
                        { "loi", loiCauHinh }
                    });
                    break;
                case "info":
                    // old is true only when launcherMin parses as a version above
                    // Program.PhienBan; launcherMin 1.3.0 against 1.2.5 sets it, while an empty or
                    // unparsable value leaves it false.
                    GoiCong(id, () => Cong.Get(cfg.Server + "/api/info"),
                        d => { var cu = Version.TryParse(Cong.GetString(d, "launcherMin"), out Version by) && by > Program.PhienBan;
                               TraLoi(id, true, d, null, new Dictionary<string, object> { { "old", cu } }); });
                    break;
                case "news":
                    GoiCong(id, () => Cong.Get(cfg.Server + "/api/news"), d => TraLoi(id, true, d, null));
                    break;
                case "register":
                    {
                        var body = new Dictionary<string, string> {
                            { "username", Cong.GetString(m, "username") }, { "password", Cong.GetString(m, "password") },
                            { "inviteCode", Cong.GetString(m, "inviteCode") }, { "contact", Cong.GetString(m, "contact") } };
                        GoiCong(id, () => Cong.Post(cfg.Server + "/api/register", body),
                            d => {
                                if (!Cong.IsOk(d)) { TraLoi(id, false, null, LoiTu(d, "Đăng ký không thành công.")); return; }
                                TraLoi(id, true, null, null, new Dictionary<string, object> { { "msg", Cong.GetString(d, "msg") } });
                            });
                        break;
                    }
                case "doiMk":
                    {
                        var body = new Dictionary<string, string> {
                            { "username", user }, { "old_password", Cong.GetString(m, "oldPassword") },
                            { "new_password", Cong.GetString(m, "newPassword") }, { "contact", Cong.GetString(m, "contact") } };
                        GoiCong(id, () => Cong.Post(cfg.Server + "/api/doi_mat_khau", body),
                            d => {
                                if (!Cong.IsOk(d)) { TraLoi(id, false, null, LoiTu(d, "Đổi mật khẩu không thành công.")); return; }
                                // The stored password is replaced only after the server has
                                // accepted the change.
                                so.CapNhatMk(user, Cong.GetString(m, "newPassword"));
                                TraLoi(id, true, null, null, new Dictionary<string, object> { { "msg", Cong.GetString(d, "msg") } });
                                BaoDanhSach();
                            });
                        break;
                    }
                case "capNhatLienHe":
                    {
                        var body = new Dictionary<string, string> {
                            { "username", user }, { "password", Cong.GetString(m, "password") }, { "contact", Cong.GetString(m, "contact") } };
                        GoiCong(id, () => Cong.Post(cfg.Server + "/api/cap_nhat_lien_he", body),
                            d => {
                                if (!Cong.IsOk(d)) { TraLoi(id, false, null, LoiTu(d, "Cập nhật liên hệ không thành công.")); return; }
                                TraLoi(id, true, null, null, new Dictionary<string, object> { { "msg", Cong.GetString(d, "msg") } });
                            });
                        break;
                    }
                case "login":
                    // Co reads the save and remember flags as strict booleans; anything else
                    // counts as false.
                    VaoGame(id, user, Cong.GetString(m, "password"), Co(m, "luu"), Co(m, "nhoMk"));
                    break;
                case "choi":
                    // Plays a saved account with its stored password; if none is stored, the reply
                    // carries canMk so the page can ask for one, and the list is sent again.
                    string mk = so.GetPassword(user);
                    if (mk == null)
                    {
                        TraLoi(id, false, null, "Cần nhập mật khẩu cho " + user + ".", new Dictionary<string, object> { { "canMk", true } });
                        BaoDanhSach(null);
                    }
                    else VaoGame(id, user, mk, true, true);
                    break;
                case "chuyen":
                    CuaSoGame cg;
                    // Switching and exiting act only on open windows; an unknown user is ignored
                    // without a reply.
                    if (game.TryGetValue(user, out cg)) cg.LenTruoc();
                    break;
                case "thoat":
                    if (game.TryGetValue(user, out cg)) cg.Thoat();
                    break;
                case "xoa":
                    // Deleting an account and forgetting its password only change local storage;
                    // an open game for that account keeps running.
                    so.Delete(user);
                    BaoDanhSach();
                    break;
                case "quenMk":
                    so.QuenMatKhau(user);
                    BaoDanhSach();
                    break;
                case "xep":
                    XepCuaSo();
                    break;
                case "xoaCache":
                    XoaCache(id);
                    break;
            }
        }

        List<GiamSat.Game> DanhSachGame()
        {
            // Called by the watcher; only games with a known, positive Flash process id are
            // listed, so windows still starting are left out.
            var ds = new List<GiamSat.Game>();
            foreach (var kv in game)
            {
                var pid = kv.Value.PidFlash;
                if (pid > 0) ds.Add(new GiamSat.Game { User = kv.Key, Pid = pid });
            }
            return ds;
        }

        void ViPham(string user, string loai, string chiTiet)
        {
            var tk = new List<string>();
            // An empty user means the finding applies to every open game; a named user with no
            // open game is ignored.
            if (user.Length > 0) { if (game.ContainsKey(user)) tk.Add(user); }
            else tk.AddRange(game.Keys);

            foreach (var u in tk)
            {
                var khoa = u + "|" + loai + "|" + chiTiet;
                DateTime lan;
                // The same user, kind and detail are reported at most once every ten minutes; a
                // repeat after 4 minutes is skipped, one after 11 is sent.
                if (daBaoViPham.TryGetValue(khoa, out lan) && (DateTime.UtcNow - lan).TotalMinutes < 10) continue;
                daBaoViPham[khoa] = DateTime.UtcNow;
                var body = new Dictionary<string, object> {
                    { "username", u }, { "loai", loai }, { "chiTiet", chiTiet },
                    { "phienBan", Program.PhienBan.ToString(3) }, { "daChan", chanTool }
                };
                // Sent on a background task with errors discarded; daChan tells the server whether
                // blocking was on at the time.
                if (cfg != null)
                    Task.Factory.StartNew(() => {
                        try { Cong.Post(cfg.Server + "/api/bao_tool", body); } catch { }
                    });
            }

            // Games are closed only while the server has asked for blocking; this step ignores the
            // throttle, so throttled repeats still close them.
            if (!chanTool || tk.Count == 0) return;

            foreach (var u in tk)
            {
                CuaSoGame c;
                if (game.TryGetValue(u, out c)) c.Thoat();
            }
            // The launcher is brought up before the warning so the message is visible once the
            // game windows close.
            HienLauncher();
            MessageBox.Show(this, "Phát hiện phần mềm thứ ba can thiệp vào game. Tắt phần mềm đó rồi vào lại.",
                Program.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        void BaoSong()
        {
            // Skipped without configuration or open games; users and server are copied on the UI
            // thread, so the background task reads neither the dictionary nor cfg.
            if (cfg == null || game.Count == 0) return;
            var users = new List<string>(game.Keys);
            var host = cfg.Server;
            Task.Factory.StartNew(() =>
            {
                // Stays null unless some reply carries a boolean chanTool; otherwise the last such
                // reply wins, so true followed by false gives false.
                bool? chan = null;
                foreach (var u in users)
                {
                    try
                    {
                        var kq = Cong.Post(host + "/api/song", new Dictionary<string, object> {
                            { "username", u }, { "phienBan", Program.PhienBan.ToString(3) } });
                        object v;
                        if (kq != null && kq.TryGetValue("chanTool", out v) && v is bool) chan = (bool)v;
                    }
                    catch { }
                }
                // The result is applied on the UI thread and only when a reply gave a value, so a
                // failed heartbeat keeps the previous setting.
                return chan;
            }).ContinueWith(t => { if (t.Result.HasValue) chanTool = t.Result.Value; },
                TaskScheduler.FromCurrentSynchronizationContext());
        }

        // ---------- Xoá cache Flash ----------
        static string KhoCacheFlash()
        {
            // Test mode uses a temp folder instead of the Flash Player shared-object store under
            // the user's roaming application data.
            return Program.IsTestMode ? Path.Combine(Path.GetTempPath(), "gnt_thu_flash", "#SharedObjects")
                               : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                              @"Macromedia\Flash Player\#SharedObjects");
        }

        async void XoaCache(object id)
        {
            // Refuses while any game window is open, then counts processes whose name starts with
            // flashplayer; in test mode, GNT_BO_KIEM_FLASH=1 skips the process count.
            if (game.Count > 0)
            {
                TraLoi(id, false, null, "Đang mở " + game.Count + " cửa sổ game. Đóng game trước rồi bấm Xoá cache.");
                return;
            }
            if (!(Program.IsTestMode && Environment.GetEnvironmentVariable("GNT_BO_KIEM_FLASH") == "1"))
            {
                int chay = 0;
                foreach (var p in System.Diagnostics.Process.GetProcesses())
                    if (p.ProcessName.StartsWith("flashplayer", StringComparison.OrdinalIgnoreCase)) chay++;
                if (chay > 0)
                {
                    TraLoi(id, false, null, "Flash Player đang mở (" + chay + " cửa sổ). Đóng hết game rồi bấm Xoá cache.");
                    return;
                }
            }

            Uri server;
            // Adds the configured server host before the set is copied, so its folders are cleared
            // too.
            if (cfg != null && Uri.TryCreate(cfg.Server, UriKind.Absolute, out server)) hostGame.Add(server.Host);
            var hosts = new List<string>(hostGame);
            var goc = KhoCacheFlash();
            var kq = await Task.Factory.StartNew(() =>
            {
                long soFile = 0, tong = 0;
                var loi = new List<string>();
                // Looks in each subfolder of the store for a folder named after each host; two
                // subfolders and two hosts allow up to four deletions. A host that fails is
                // recorded and the rest continue.
                if (Directory.Exists(goc))
                    foreach (var thuMuc2 in Directory.GetDirectories(goc))
                        foreach (var host in hosts)
                        {
                            var thuMucHost = Path.Combine(thuMuc2, host);
                            if (!Directory.Exists(thuMucHost)) continue;
                            try
                            {
                                foreach (var f in new DirectoryInfo(thuMucHost).GetFiles("*", SearchOption.AllDirectories))
                                { soFile++; tong += f.Length; }
                                Directory.Delete(thuMucHost, true);
                            }
                            catch (Exception e) { loi.Add(host + ": " + e.Message); }
                        }
                // Returns file count, total bytes and the error list in an object array, read back
                // below by index and cast.
                return new object[] { soFile, tong, loi };
            });

            try
            {
                // Also clears the web view's cache storage and disk cache; a failure here does not
                // change the reply.
                await web.CoreWebView2.Profile.ClearBrowsingDataAsync(
                    CoreWebView2BrowsingDataKinds.CacheStorage | CoreWebView2BrowsingDataKinds.DiskCache);
            }
            catch { }

            var loi2 = (List<string>)kq[2];
            // Any folder error turns the whole reply into a failure, even if other folders were
            // deleted.
            if (loi2.Count > 0)
            {
                TraLoi(id, false, null, "Không xoá hết được cache (" + string.Join("; ", loi2) + "). Đóng hết game rồi thử lại.");
                return;
            }
            // Size in MB to one decimal: 3,670,016 bytes / 1,048,576 = 3.5.
            TraLoi(id, true, new Dictionary<string, object> {
                { "soFile", kq[0] },
                { "mb", Math.Round((long)kq[1] / 1048576.0, 1) }
            }, null);
        }

        static bool Co(Dictionary<string, object> m, string k)
        {
            object v;
            return m.TryGetValue(k, out v) && v is bool && (bool)v;
        }

        // Lấy thông báo lỗi từ phản hồi máy chủ để hiện đúng lý do.
        static string LoiTu(Dictionary<string, object> d, string macDinh)
        {
            string s = Cong.GetString(d, "msg");
            return s.Length > 0 ? s : macDinh;
        }

        // Gọi mạng trên luồng nền, trả kết quả về luồng UI.
        void GoiCong(object id, Func<Dictionary<string, object>> viec, Action<Dictionary<string, object>> xong, Action loi = null)
        {
            // Without configuration it replies at once with loiCauHinh and still runs loi, so
            // callers that reset state in loi keep working.
            if (cfg == null) { TraLoi(id, false, null, loiCauHinh); if (loi != null) loi(); return; }
            Task.Factory.StartNew(viec).ContinueWith(t =>
            {
                // Any exception from viec becomes one generic connection message; xong runs on the
                // UI thread and must send its own reply.
                if (t.IsFaulted)
                {
                    TraLoi(id, false, null, "Không kết nối được máy chủ. Máy chủ đang bảo trì hoặc mạng có vấn đề, thử lại sau.");
                    if (loi != null) loi();
                }
                else xong(t.Result);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        void VaoGame(object id, string user, string mk, bool luu, bool nhoMk)
        {
            CuaSoGame cu;
            // An account that is already playing is brought forward and reported as success with
            // daChoi; the limit is checked before dangMo.
            if (game.TryGetValue(user, out cu)) { cu.LenTruoc(); TraLoi(id, true, null, null, new Dictionary<string, object> { { "daChoi", true } }); return; }
            if (game.Count >= MainForm.ToiDa) { TraLoi(id, false, null, "Tối đa " + ToiDa + " tài khoản cùng lúc."); return; }
            if (dangMo) { TraLoi(id, false, null, "Đang mở tài khoản khác, chờ chút."); return; }
            // The configured Flash executable must exist before any server call is made.
            if (cfg == null || !File.Exists(cfg.Flash))
            {
                TraLoi(id, false, null, cfg == null ? loiCauHinh : "Thiếu Flash Player: " + cfg.Flash);
                return;
            }
            // Reset on a rejected login, an invalid playUrl, a network error (through the loi
            // callback), a Flash window failure, or readiness.
            dangMo = true;
            GoiCong(id, () => Cong.Post(cfg.Server + "/api/login",
                    new Dictionary<string, string> { { "username", user }, { "password", mk } }),
                d =>
                {
                    if (!Cong.IsOk(d)) { dangMo = false; TraLoi(id, false, null, LoiTu(d, "Đăng nhập không thành công.")); return; }
                    // Credentials are saved after a successful login, before the play URL is
                    // checked.
                    if (luu) so.Them(user, mk, nhoMk);
                    string playUrl = Cong.GetString(d, "playUrl");
                    if (!UrlHopLe(playUrl)) { dangMo = false; TraLoi(id, false, null, "Máy chủ trả về đường vào game không hợp lệ."); return; }
                    // Records the game host so XoaCache clears its Flash data later.
                    hostGame.Add(new Uri(playUrl).Host);
                    var cg = new CuaSoGame(this, user, cfg.CheDoFlash);
                    // Registered before Chay, so ViTriMoi, which uses game.Count, places this
                    // window as the newest, and a second login for the same user finds it.
                    game[user] = cg;
                    cg.DaDong += (s2, e2) => { game.Remove(user); BaoDanhSach(user + " đã thoát game."); if (game.Count == 0) HienLauncher(); };
                    // Progress messages for the page: 70 percent once the window is created and 88
                    // once it appears.
                    Gui(new Dictionary<string, object> { { "t", "buoc" }, { "id", id }, { "pct", 70 }, { "chu", "Đang mở trò chơi…" } });
                    cg.Chay(cfg.Flash, playUrl, ViTriMoi(), ok =>
                    {
                        if (!ok) { dangMo = false; TraLoi(id, false, null, "Flash Player không hiện cửa sổ."); return; }
                        BaoDanhSach();
                        Gui(new Dictionary<string, object> { { "t", "buoc" }, { "id", id }, { "pct", 88 }, { "chu", "Đang tải dữ liệu game…" } });
                        // The final success reply waits until the game reports ready; the list was
                        // already resent when the window appeared.
                        cg.ChoSanSang(() =>
                        {
                            dangMo = false;
                            TraLoi(id, true, null, null);
                        });
                    });
                },
                () => dangMo = false);
        }

        // Chỉ chấp nhận đường vào game là http(s), kết thúc .swf, không chứa ký tự phá tham số.
        static bool UrlHopLe(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            if (u.Scheme != "http" && u.Scheme != "https") return false;
            if (!u.AbsolutePath.EndsWith(".swf", StringComparison.OrdinalIgnoreCase)) return false;
            return url.IndexOf('"') < 0;
        }

        // ---------- Bố cục nhiều cửa sổ ----------
        Point ViTriMoi()
        {
            // The newest window (index game.Count - 1) is centred, moved 48 up and left, and moved
            // a further 32 down and right for each earlier window, clamped to the work area's
            // top-left. At 96 DPI on a 1920x1040 area, the first window goes to (412, 156).
            var vung = Screen.FromControl(this).WorkingArea;
            int i = game.Count - 1;
            int w = S(1000), h = S(632);
            return new Point(Math.Max(vung.Left, vung.Left + (vung.Width - w) / 2 + i * S(32) - S(48)),
                             Math.Max(vung.Top, vung.Top + (vung.Height - h) / 2 + i * S(32) - S(48)));
        }

        void XepCuaSo()
        {
            var ds = new List<CuaSoGame>(game.Values);
            if (ds.Count == 0) return;
            var vung = Screen.FromControl(this).WorkingArea;
            // One window gets the whole area, two sit side by side, three or four use a 2x2 grid.
            // Each keeps the 1000:632 shape: two windows on 1920x1040 give cells of 960x1040, so
            // windows are 960x606, placed 217 from the top.
            int cot = ds.Count == 1 ? 1 : 2, hang = ds.Count <= 2 ? 1 : 2;
            int oCot = vung.Width / cot, oHang = vung.Height / hang;
            int w = Math.Min(oCot, (int)(oHang * 1000.0 / 632.0));
            int h = (int)(w * 632.0 / 1000.0);
            for (int i = 0; i < ds.Count; i++)
            {
                // Fills row by row, so index 2 goes to column 0 of row 1.
                int c = i % cot, r = i / cot;
                ds[i].DatCho(new Rectangle(vung.Left + c * oCot + (oCot - w) / 2,
                                           vung.Top + r * oHang + (oHang - h) / 2, w, h));
            }
        }
    }
}
