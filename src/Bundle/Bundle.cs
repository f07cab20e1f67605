using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace WelbeNor
{
    /// <summary>
    /// Gói lắp sẵn nhúng trong exe; bung ra ngoài khi khởi động. Một nơi quyết định
    /// thư mục gốc lúc chạy.
    /// </summary>
    static class Bundle
    {
        // Resources nhúng có tên bắt đầu bằng tiền tố này.
        const string TienTo = "goi/";

        /// <summary>Null khi không có gói: dùng thẳng thư mục chứa exe.</summary>
        public static string ExtractDir { get; private set; }

        /// <summary>
        /// Thư mục gốc: bung gói thì là thư mục gói, không thì là thư mục chứa exe.
        /// </summary>
        public static string ResolveRoot(string thuMucExe) => ExtractDir ?? thuMucExe;

        /// <summary>
        /// Bung gói ra thư mục riêng theo phiên bản, trong LocalApplicationData.
        /// </summary>
        public static void Bung()
        {
            Bung(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WelbeNor", "goi"));
        }

        public static void Bung(string goc)
        {
            var asm = typeof(Bundle).Assembly;

            var names = new List<string>();
            foreach (var n in asm.GetManifestResourceNames())
                if (n.StartsWith(TienTo, StringComparison.Ordinal)) names.Add(n);
            if (names.Count == 0) return;

            var phienBan = Path.Combine(goc,
                Program.PhienBan.ToString(3) + "_" +
                typeof(Bundle).Module.ModuleVersionId.ToString("N").Substring(0, 8));

            bool daGhi = false;
            foreach (var n in names)
            {
                var dich = Path.Combine(phienBan, n.Substring(TienTo.Length).Replace('/', Path.DirectorySeparatorChar));
                using (var nguon = asm.GetManifestResourceStream(n))
                {
                    if (File.Exists(dich) && new FileInfo(dich).Length == nguon.Length) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dich));
                    var tai = dich + ".tai";
                    using (var ra = File.Create(tai)) nguon.CopyTo(ra);
                    if (File.Exists(dich)) File.Delete(dich);
                    File.Move(tai, dich);
                    daGhi = true;
                }
            }

            // Xoá thư mục phiên bản cũ.
            if (daGhi)
                foreach (var d in Directory.GetDirectories(goc))
                    if (!string.Equals(Path.GetFullPath(d).TrimEnd('\\'),
                                       Path.GetFullPath(phienBan).TrimEnd('\\'),
                                       StringComparison.OrdinalIgnoreCase))
                    {
                        try { Directory.Delete(d, true); } catch { }
                    }

            ExtractDir = phienBan;
        }

        public static void HookAssemblyResolve()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                if (ExtractDir == null) return null;
                var tenFile = Path.Combine(ExtractDir, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(tenFile) ? Assembly.LoadFrom(tenFile) : null;
            };
        }
    }
}
