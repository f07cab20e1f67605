/*
 * Hosts one user's separately launched Flash process in a borderless window that draws its own
 * title bar. Chay starts the process and polls a worker task for its main window. Back on the UI
 * thread, the window is handled by mode: left standalone in "rieng", made a child of the black
 * panel in "nhung", or made an owned popup kept over that panel in "phu". The handle in hFlash is
 * shared by DatFlash, LenTruoc and DatCho, which place or focus Flash according to the mode.
 * Closing kills the process and raises DaDong once, and Flash exiting closes the shell unless
 * shutdown is already under way.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelbeNor;

/// <summary>
/// Vỏ cửa sổ game của một USER: game Flash được chạy RIÊNG, rồi được nhúng,
/// phủ lên vỏ hoặc để nguyên cửa sổ riêng tùy chế độ.
/// </summary>
internal class CuaSoGame : Form
{
    /// <summary>
    /// Used for the title bar, the buttons and the form background, which shows through the scaled
    /// 3-pixel padding as a frame on the left, right and bottom.
    /// </summary>
    private static readonly Color Thanh = Color.FromArgb(28, 12, 46);
    /// <summary>
    /// Scale factor copied from the owning form; S multiplies every pixel size by it.
    /// </summary>
    private readonly float tiLe;
    private readonly Panel vung;
    private readonly MainForm chu;
    private readonly string user;
    private readonly string cheDo;
    /// <summary>
    /// Stays Zero until Chay has found the Flash main window; DatFlash, LenTruoc, DatCho and the
    /// Activated handler check for Zero before using it.
    /// </summary>
    private Process? flash;
    private IntPtr hFlash = IntPtr.Zero;
    /// <summary>
    /// Set before Flash is killed, so the Exited handler does not start a second Thoat for a
    /// shutdown already in progress.
    /// </summary>
    private bool dangThoat;
    private static readonly Color Vang = Color.FromArgb(246, 199, 90);
    public event EventHandler? DaDong;
    /// <summary>
    /// Makes BaoDong raise DaDong only once, although both Thoat and FormClosed call it.
    /// </summary>
    private bool daBao;

    private void BaoDong()
    {
        if (daBao) return;
        daBao = true;
        DaDong?.Invoke(this, EventArgs.Empty);
    }

    public CuaSoGame(MainForm chu, string user, string cheDo)
    {
        this.chu = chu;
        this.user = user;
        this.cheDo = cheDo;
        tiLe = chu.TiLe;
        Text = "Gà Nghịch Thiên · " + user;
        Icon = chu.Icon;
        // Không viền của Windows: không còn nút thu/phóng ngốn chỗ,
        // viền đẹp và gọn do ta tự vẽ (chrome riêng, app-like)
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Thanh;
        Padding = new Padding(S(3), 0, S(3), S(3));
        StartPosition = FormStartPosition.Manual;
        // With tiLe 1.0 the client area is 1006x635. After 3 pixels of side and bottom padding and
        // the 32-pixel top bar, the Flash panel is 1000x600.
        ClientSize = new Size(S(1000) + S(6), S(632) + S(3));
        MinimumSize = new Size(S(420), S(300));

        var tren = new Panel { Dock = DockStyle.Top, Height = S(32), BackColor = Thanh };
        var tieu = new Label
        {
            Text = "GÀ NGHỊCH THIÊN   ·   " + user,
            ForeColor = Color.FromArgb(200, 186, 214),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Dock = DockStyle.Fill,
            Padding = new Padding(S(10), 0, 0, 0),
            Font = new Font("Segoe UI", 9.5f),
        };
        // Releasing capture and sending a caption hit to WM_NCLBUTTONDOWN lets Windows run its own
        // move loop, so dragging the label moves the borderless form; this is skipped while
        // maximized.
        tieu.MouseDown += (s, e) =>
        {
            if (e.Button == MouseButtons.Left && WindowState != FormWindowState.Maximized)
            {
                NativeWindowApi.ReleaseCapture();
                NativeWindowApi.SendMessage(Handle, NativeWindowApi.WM_NCLBUTTONDOWN, (IntPtr)NativeWindowApi.HTCAPTION, IntPtr.Zero);
            }
        };
        tieu.DoubleClick += (s, e) => ToanManHinh();

        tren.Controls.Add(tieu);
        // Controls docked Right are laid out in reverse add order, so the close button added last
        // sits rightmost and the label added first fills the remaining width.
        tren.Controls.Add(Nut("Launcher", S(84), (s, e) => chu.HienLauncher(), mauChu: Color.FromArgb(235, 225, 245)));
        tren.Controls.Add(Nut("Đăng xuất", S(90), (s, e) => HoiThoat(), mauChu: Vang));
        tren.Controls.Add(Nut("—", S(44), (s, e) => WindowState = FormWindowState.Minimized));
        tren.Controls.Add(Nut("⛶", S(44), (s, e) => ToanManHinh()));
        tren.Controls.Add(Nut("✕", S(44), (s, e) => HoiThoat(), Color.FromArgb(196, 38, 46)));

        vung = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
        // In "phu" Flash is a separate top-level popup, so both panel resizes and form moves must
        // re-place it.
        vung.Resize += (s, e) => DatFlash();

        Controls.Add(vung);
        Controls.Add(tren);
        Move += (s, e) => DatFlash();
        // In "nhung" activating the shell hands keyboard focus to the embedded Flash child, so
        // keys reach the game.
        Activated += (s, e) =>
        {
            if (hFlash != IntPtr.Zero && cheDo == "nhung")
                NativeWindowApi.SetFocus(hFlash);
        };
        // Covers closes that do not go through Thoat: it marks the shutdown first, then kills
        // Flash.
        FormClosing += (s, e) =>
        {
            dangThoat = true;
            GietFlash();
        };
        FormClosed += (s, e) => BaoDong();
    }

    private void DatFlash()
    {
        // In "rieng" Flash keeps its own window and is never resized to the panel.
        if (hFlash == IntPtr.Zero || cheDo == "rieng") return;
        if (cheDo == "nhung")
        {
            // Nhúng: đúng khung, tọa độ trong cửa sổ Flash chính xác
            NativeWindowApi.MoveWindow(hFlash, 0, 0, vung.ClientSize.Width, vung.ClientSize.Height, true);
        }
        else
        {
            // Minimized forms are skipped so the overlay keeps its last screen placement.
            if (WindowState == FormWindowState.Minimized) return;
            // Phủ: tương đối, để đổi vị trí cửa sổ là thấy Flash bay theo
            Point p = vung.PointToScreen(Point.Empty);
            NativeWindowApi.MoveWindow(hFlash, p.X, p.Y, vung.ClientSize.Width, vung.ClientSize.Height, true);
        }
    }

    /// <summary>
    /// Rounds the scaled value; with tiLe 1.25, S(32) is 40 and S(3) is 3.75, which rounds to 4.
    /// </summary>
    private int S(int v) => (int)Math.Round(v * tiLe);

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // CS_DROPSHADOW gives the borderless form a system shadow.
            cp.ClassStyle |= NativeWindowApi.CS_DROPSHADOW;
            cp.Style |= NativeWindowApi.WS_MINIMIZEBOX; // ẩn được vì viền không có sẵn
            return cp;
        }
    }

    /// <summary>
    /// Without a Windows border the form gets no resize hit-testing, so after default processing
    /// any point within S(6) of the left, right or bottom edge reports a resize code. The top edge
    /// is left to the title bar. Bottom corners are tested first. For example, with width 1006 and
    /// vien 6, x ≥ 1000 counts as the right edge. LParam packs screen x in the low 16 bits and y in
    /// the high 16; the short casts keep negative coordinates on monitors left of or above the
    /// primary.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg != NativeWindowApi.WM_NCHITTEST || WindowState == FormWindowState.Maximized) return;
        Point pos = PointToClient(new Point((short)((long)m.LParam & 0xFFFF), (short)(((long)m.LParam >> 16) & 0xFFFF)));
        int vien = S(6);
        bool trai = pos.X < vien, phai = pos.X >= ClientSize.Width - vien;
        bool duoi = pos.Y >= ClientSize.Height - vien;
        if (duoi && phai) m.Result = (IntPtr)17; // HTBOTTOMRIGHT
        else if (duoi && trai) m.Result = (IntPtr)16; // HTBOTTOMLEFT
        else if (duoi) m.Result = (IntPtr)15; // HTBOTTOM
        else if (phai) m.Result = (IntPtr)11; // HTRIGHT
        else if (trai) m.Result = (IntPtr)10; // HTLEFT
    }

    /// <summary>
    /// Builds a flat title-bar button docked right; the hover colour and text colour fall back to
    /// the theme defaults when null.
    /// </summary>
    private Button Nut(string chuNut, int rong, EventHandler bam, Color? mauHover = null, Color? mauChu = null)
    {
        var b = new Button
        {
            Text = chuNut,
            Dock = DockStyle.Right,
            Width = rong,
            FlatStyle = FlatStyle.Flat,
            ForeColor = mauChu ?? Color.FromArgb(235, 225, 245),
            BackColor = Thanh,
            Cursor = Cursors.Hand,
            TabStop = false,
            Font = new Font("Segoe UI", 9.5f),
        };
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = mauHover ?? Color.FromArgb(58, 30, 88);
        b.Click += bam;
        return b;
    }

    private void ToanManHinh()
    {
        WindowState = WindowState == FormWindowState.Maximized
            ? FormWindowState.Normal : FormWindowState.Maximized;
    }

    private void HoiThoat()
    {
        if (MessageBox.Show(this, "Thoát game của " + user + "?", Program.Title,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            Thoat();
    }

    /// <summary>
    /// Close may not raise FormClosed when Chay fails before the form is shown, so BaoDong is also
    /// called directly; daBao still limits DaDong to one event.
    /// </summary>
    public void Thoat()
    {
        dangThoat = true;
        GietFlash();
        Close();
        BaoDong();
    }

    public int PidFlash
    {
        // Returns 0 when Flash was never started, has exited, or the query throws.
        get { try { return flash != null && !flash.HasExited ? flash.Id : 0; } catch { return 0; } }
    }

    private void GietFlash()
    {
        Process? p = flash;
        // Exceptions are swallowed because the process can exit between the HasExited check and
        // Kill.
        try { if (p != null && !p.HasExited) p.Kill(); } catch { }
    }

    // ------------------------------------------------------------------
    // Điều khiển từ launcher: focus, sắp xếp, chạy game
    // ------------------------------------------------------------------

    public void LenTruoc()
    {
        // Chay never shows the shell in "rieng", so the Flash window itself is restored and
        // brought forward. In the other modes the shell is activated, and the Activated handler
        // passes focus on in "nhung".
        if (cheDo == "rieng")
        {
            if (hFlash != IntPtr.Zero) { NativeWindowApi.ShowWindow(hFlash, NativeWindowApi.SW_RESTORE); NativeWindowApi.SetForegroundWindow(hFlash); }
            return;
        }
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    public void DatCho(Rectangle r)
    {
        // r is the game area: in "rieng" it goes straight to the Flash window.
        if (cheDo == "rieng")
        {
            if (hFlash != IntPtr.Zero)
            {
                NativeWindowApi.ShowWindow(hFlash, NativeWindowApi.SW_RESTORE);
                NativeWindowApi.MoveWindow(hFlash, r.X, r.Y, r.Width, r.Height, true);
            }
            return;
        }
        WindowState = FormWindowState.Normal;
        // The shell grows by the side padding and the title bar plus bottom padding; at tiLe 1, an
        // r of 1000x600 gives bounds of 1006x635.
        Bounds = new Rectangle(r.X, r.Y, r.Width + S(6), r.Height + S(32) + S(3));
        Activate();
    }

    /// <summary>
    /// Chạy Flash cho USER và nhúng vào vỏ. Báo <paramref name="xong"/> đúng hoặc không.
    /// </summary>
    public void Chay(string flashExe, string playUrl, Point viTri, Action<bool> xong)
    {
        try
        {
            // The URL is quoted as a single argument, and the working directory is the
            // executable's folder.
            flash = Process.Start(new ProcessStartInfo(flashExe, "\"" + playUrl + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(flashExe),
            });
        }
        catch { xong(false); Thoat(); return; }
        // Exited is raised off the UI thread, so Thoat is marshalled through the main form;
        // failures there, such as a disposed main form, are ignored.
        flash.EnableRaisingEvents = true;
        // Cửa sổ Flash đóng ⇒ vỏ tắt theo
        flash.Exited += (s, e) =>
        {
            try { chu.BeginInvoke(new Action(() => { if (!dangThoat) Thoat(); })); } catch { }
        };
        Process p = flash;
        Task.Run(() =>
        {
            // Polls up to 150 times at 100 ms, about 15 seconds. Refresh is needed because Process
            // caches MainWindowHandle. A process exit ends the loop and yields Zero.
            for (int i = 0; i < 150 && !p.HasExited; i++)
            {
                p.Refresh();
                if (p.MainWindowHandle != IntPtr.Zero) return p.MainWindowHandle;
                Thread.Sleep(100);
            }
            return IntPtr.Zero;
        }).ContinueWith(t =>
        {
            // The continuation runs on the context captured by FromCurrentSynchronizationContext,
            // so Chay must be called from the UI thread; a missing window reports failure and
            // shuts the shell.
            if (t.Result == IntPtr.Zero)
            {
                xong(false);
                Thoat();
                return;
            }
            if (cheDo == "rieng")
            {
                hFlash = t.Result;
                NativeWindowApi.ShowWindow(hFlash, NativeWindowApi.SW_RESTORE);
                NativeWindowApi.SetForegroundWindow(hFlash);
                xong(true);
                return;
            }
            // Trong chế độ phủ/nhúng, Flash là con hoặc owned window của
            // cửa sổ gà. Nếu vỏ còn ẩn khi nhúng/ghi đè owner, Windows sẽ ẩn
            // luôn Flash.
            Location = viTri;
            Show();
            // Any mode other than "phu" is embedded.
            if (cheDo == "phu") Phu(t.Result); else Nhung(t.Result);
            Activate();
            xong(true);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Đợi game nạp xong (bộ nhớ Flash vượt 300 MB) hoặc tối đa chừng 25 giây.
    /// </summary>
    public void ChoSanSang(Action xong)
    {
        Process p = flash;
        Task.Run(() =>
        {
            for (int i = 0; i < 50; i++)
            {
                try
                {
                    p.Refresh();
                    if (p.HasExited || p.WorkingSet64 > 300L * 1024 * 1024) break;
                }
                catch { break; }
                Thread.Sleep(500);
            }
        })
            .ContinueWith(t => { xong(); }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void Nhung(IntPtr h)
    {
        hFlash = h;
        // Removing the menu and the caption, frame and popup styles, then adding WS_CHILD before
        // SetParent, makes Flash behave as a plain child clipped to the panel at panel-relative
        // 0,0.
        NativeWindowApi.SetMenu(h, IntPtr.Zero);
        int st = NativeWindowApi.GetWindowLong(h, NativeWindowApi.GWL_STYLE);
        st &= ~(NativeWindowApi.WS_CAPTION | NativeWindowApi.WS_THICKFRAME | NativeWindowApi.WS_SYSMENU | NativeWindowApi.WS_MINIMIZEBOX | NativeWindowApi.WS_MAXIMIZEBOX | NativeWindowApi.WS_POPUP);
        st |= NativeWindowApi.WS_CHILD;
        NativeWindowApi.SetWindowLong(h, NativeWindowApi.GWL_STYLE, st);
        NativeWindowApi.SetParent(h, vung.Handle);
        NativeWindowApi.MoveWindow(h, 0, 0, vung.ClientSize.Width, vung.ClientSize.Height, true);
        NativeWindowApi.ShowWindow(h, NativeWindowApi.SW_SHOW);
        NativeWindowApi.SetFocus(h);
    }

    /// <summary>
    /// Phủ cửa sổ Flash lên vùng game: Flash thành popup do vỏ sở hữu.
    /// </summary>
    private void Phu(IntPtr h)
    {
        hFlash = h;
        NativeWindowApi.SetMenu(h, IntPtr.Zero);
        int st = NativeWindowApi.GetWindowLong(h, NativeWindowApi.GWL_STYLE);
        // Here WS_CHILD is removed and WS_POPUP added. Setting GWL_HWNDPARENT makes the shell the
        // owner, so Flash stays above it and is hidden when it is minimized.
        st &= ~(NativeWindowApi.WS_CAPTION | NativeWindowApi.WS_THICKFRAME | NativeWindowApi.WS_SYSMENU | NativeWindowApi.WS_MINIMIZEBOX | NativeWindowApi.WS_MAXIMIZEBOX | NativeWindowApi.WS_CHILD);
        st |= NativeWindowApi.WS_POPUP;
        NativeWindowApi.SetWindowLong(h, NativeWindowApi.GWL_STYLE, st);
        NativeWindowApi.SetWindowLong(h, NativeWindowApi.GWL_HWNDPARENT, (int)Handle);
        // DatFlash reads hFlash, which is why the handle is stored first.
        DatFlash();
        NativeWindowApi.ShowWindow(h, NativeWindowApi.SW_SHOW);
        NativeWindowApi.SetForegroundWindow(h);
    }
}
