// BẢN THAY THẾ điều khiển WebView2 của Microsoft (cần Edge WebView2 Runtime, không chạy được ở đây).
// Chỉ có những gì MainForm gọi. Trang không được vẽ: mỗi dòng gõ vào đầu vào chuẩn là một tin từ trang
// (WebMessageReceived, trên luồng giao diện); mỗi PostWebMessageAsJson ra đầu ra chuẩn đúng một dòng.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds { CacheStorage = 1 << 3, DiskCache = 1 << 8 }

    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        public static void SetLoaderDllFolderPath(string folderPath) { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null,
                                                                CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    public class CoreWebView2Profile
    {
        // Bản thay thế không giữ dữ liệu duyệt web nào ⇒ không có gì để xoá.
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds) { return Task.CompletedTask; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        static readonly TextWriter Ra = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        readonly Control chu;
        readonly Dictionary<string, string> anhXa = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool dangNghe;

        internal CoreWebView2(Control chu) { this.chu = chu; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get; } = new CoreWebView2Profile();
        internal string Trang { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
#pragma warning disable CS0067 // trang không được chạy ⇒ không mở cửa sổ nào
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            anhXa[hostName] = folderPath;
        }

        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) return;
            var u = new Uri(uri);
            if (anhXa.TryGetValue(u.Host, out var thuMuc))
            {
                var tep = Path.Combine(thuMuc, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));
                if (!File.Exists(tep)) Console.Error.WriteLine("WebView2 (bản thay thế): không thấy trang " + tep);
            }
            Trang = uri;
            chu.Invalidate();
            if (dangNghe) return;
            dangNghe = true;
            new Thread(Nghe) { IsBackground = true, Name = "WebView2 stdin" }.Start();
        }

        void Nghe()
        {
            var vao = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            string dong;
            while ((dong = vao.ReadLine()) != null)
            {
                if (dong.Trim().Length == 0) continue;
                var e = new CoreWebView2WebMessageReceivedEventArgs(dong.Trim());
                try { chu.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, e))); }
                catch (InvalidOperationException) { return; } // cửa sổ đã đóng
            }
        }

        public void PostWebMessageAsJson(string webMessageAsJson) { Ra.WriteLine(webMessageAsJson); }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, "WebView2 (bản thay thế): " + (CoreWebView2?.Trang ?? "") +
                "\nTin từ trang: gõ vào đầu vào chuẩn. Trả lời: đầu ra chuẩn.", Font, ClientRectangle,
                Color.FromArgb(246, 199, 90), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
