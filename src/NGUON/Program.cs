using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace WelbeNor
{
    static class Program
    {
        public const string Hang = "Gà Nghịch Thiên";
        public static readonly Version PhienBan = new Version(1, 5, 3);

        public static bool IsTestMode { get; private set; }
        public static string Title => Hang + (IsTestMode ? " (chế độ thử)" : "");
        // Cùng một máy, chế độ thử ghi vào thư mục riêng để không đụng dữ liệu game thật
        public static string DuLieu => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                    IsTestMode ? "WelbeNorTest_thu" : "WelbeNorTest");

        [STAThread]
        static void Main(string[] args)
        {
            // "--thu" anywhere in args switches the mutex name, window title and data folder
            // together.
            IsTestMode = Array.IndexOf(args, "--thu") >= 0;
            bool sauCapNhat = Array.IndexOf(args, CapNhat.CoSauCapNhat) >= 0;
            // Mỗi chế độ (game thật / thử) được mở riêng một cái
            using (var dang = new Mutex(true, "Local\\WelbeNorLauncher" + (IsTestMode ? "_thu" : ""), out var chayLan1))
            {
                // Launcher cũ vừa ghi xong bản mới, nó tắt ngay sau đó nên vẫn giữ mutex thêm ít lâu
                // rồi mới thấy "đang chạy" và... tắt nốt — cửa sổ biến mất đúng lúc tưởng đã xong.
                if (!chayLan1 && sauCapNhat)
                {
                    // Waits up to 15 s for the old launcher to release the mutex. If that process
                    // exited while still holding it, the abandoned mutex counts as acquired.
                    try { chayLan1 = dang.WaitOne(15000); }
                    catch (AbandonedMutexException) { chayLan1 = true; }
                }
                if (!chayLan1)
                {
                    // Đã có một cái launcher đang chạy ⇒ đưa cửa sổ đó lên trên cùng và thoát.
                    IntPtr hWnd = NativeWindowApi.FindWindow(null, Title);
                    if (hWnd != IntPtr.Zero) { NativeWindowApi.ShowWindow(hWnd, NativeWindowApi.SW_RESTORE); NativeWindowApi.SetForegroundWindow(hWnd); }
                    return;
                }

                // |= adds TLS 1.2 and keeps any protocols already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // 0) Dọn tệp cũ trong thư mục cài
                string cai = AppDomain.CurrentDomain.BaseDirectory;
                CapNhat.DeleteOldFiles(cai);
                // 1) Có launcher mới hơn ⇒ tải rồi khởi chạy bản mới luôn
                if (CapNhat.Chay(cai, Array.FindAll(args, a => a != CapNhat.CoSauCapNhat)))
                    return;

                // 2) Giải nén thư viện đi kèm ra đĩa
                try { Bundle.Bung(); }
                catch (Exception ex)
                {
                    MessageBox.Show("Không chép được tệp của launcher vào máy (ổ đĩa đầy hoặc bị phần mềm diệt virus chặn).\n\n" + ex.Message,
                                    Title, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }
                // Installed after Bung so the extracted files exist, and before MoLauncher so it
                // is in place when MainForm's dependencies load.
                Bundle.HookAssemblyResolve();

                // 3) Màn hình chính — phải nằm trong hàm riêng + NoInlining, vì .NET nạp assembly
                //    theo HÀM khi JIT, nên thư viện đi kèm chỉ được nạp sau khi đã nối xong ở trên.
                MoLauncher();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void MoLauncher()
        {
            Application.Run(new MainForm());
        }
    }
}
