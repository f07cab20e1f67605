using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace WelbeNor.Tests;

/// <summary>Trang ui/index.html trong gói, mở bằng Chromium không màn hình với một window.chrome.webview giả:
/// ghi lại mọi tin trang gửi và trả lời như MainForm.</summary>
public class TrangTests
{
    /// <summary>
    /// The fake webview records every posted message as JSON and answers some types through
    /// setTimeout 0, so replies arrive asynchronously like real events. 300 ms after load it clicks
    /// every account button, form, listed button and first link, then fires mousedown on thanh. 500
    /// ms later it writes the summary line and the sent messages into pre#ghi.
    /// </summary>
    const string GiaWebView = @"<script>
const daGui = [], nghe = [], phat = d => setTimeout(() => nghe.forEach(f => f({ data: d })), 0);
window.chrome = { webview: { addEventListener: (t, f) => nghe.push(f), postMessage: m => {
  daGui.push(JSON.stringify(m));
  if (m.t === 'san') phat({ t: 'init', version: '1.5.3', toiDa: 4, loi: null, links: { 'Trang chủ': 'https://ga.vn/' },
    ds: [{ id: 'ga', nhoMk: true, dangChoi: true }, { id: 'vit', nhoMk: false, dangChoi: false }] });
  if (m.t === 'info') phat({ id: m.id, ok: true, data: {}, old: true });
  if (m.t === 'news') phat({ id: m.id, ok: true, data: { items: [{ title: 'Sự kiện gà vàng', date: '11/12' }] } });
  if (m.t === 'choi' && m.username === 'vit') phat({ id: m.id, ok: false, err: 'Cần nhập mật khẩu cho vit.', canMk: true });
  if (m.t === 'xoaCache') phat({ id: m.id, ok: true, data: { soFile: 3, mb: 1.5 } });
  if (m.t === 'register') phat({ id: m.id, ok: false, err: 'Tên đã có.' });
  if (m.t === 'login') phat({ t: 'buoc', id: m.id, pct: 70, chu: 'Đang mở trò chơi…' });
}}};
addEventListener('load', () => setTimeout(() => {
  const $ = id => document.getElementById(id);
  [...document.querySelectorAll('#ds button')].forEach(b => b.click());
  for (const f of document.forms) f.querySelector('button').click();
  ['xep', 'xoaCache', 'min', 'dong'].forEach(id => $(id).click());
  document.querySelector('#link a').click();
  $('thanh').dispatchEvent(new MouseEvent('mousedown', { bubbles: true }));
  setTimeout(() => { const p = document.createElement('pre'); p.id = 'ghi';
    p.textContent = [$('ban').textContent, $('moi').style.display, $('tin').textContent, $('dangNhap').username.value,
                     $('tinCache').textContent, document.querySelector('#dangNhap progress').value].join('|') + '\n' + daGui.join('\n');
    document.body.appendChild(p); }, 500);
}, 300));
</script>";

    [Fact]
    public void TrangHienInit_VaMoiNutGuiDungTin()
    {
        string trang;
        // The page comes from a manifest resource in the assembly that holds CauHinh.
        using (var s = typeof(CauHinh).Assembly.GetManifestResourceStream("goi/ui/index.html"))
            trang = new StreamReader(s).ReadToEnd();
        var tep = Path.Combine(Path.GetTempPath(), "wn_trang_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".html");
        // The script goes right after <head>, so window.chrome exists before the page's own
        // scripts run.
        File.WriteAllText(tep, trang.Replace("<head>", "<head>" + GiaWebView));
        // virtual-time-budget lets the page's timers run before the DOM is dumped. A per-run
        // user-data-dir keeps runs from sharing a profile.
        var p = Process.Start(new ProcessStartInfo("chromium", "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking "
            + "--user-data-dir=" + tep + ".ud --virtual-time-budget=5000 --dump-dom file://" + tep) { UseShellExecute = false, RedirectStandardOutput = true });
        var dom = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        File.Delete(tep);
        try { Directory.Delete(tep + ".ud", true); } catch { }
        // Only the pre text up to the next '<' is taken, entities are decoded, then it is split
        // into lines. If the pre is missing, indexing [1] throws.
        var dong = System.Net.WebUtility.HtmlDecode(dom.Split(new[] { "<pre id=\"ghi\">" }, 0)[1].Split('<')[0]).Split('\n');

        // Expected summary fields in order: version, invite block display, news line, login
        // username (vit, whose choi reply asked for a password), cache result, progress value.
        Assert.Equal("v1.5.3|block|11/12 · Sự kiện gà vàng|vit|Đã xoá 3 tệp (1.5 MB).|70", dong[0]);
        var tin = dong.Skip(1).Select(d => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(d)).ToList();
        // No two sent messages may share an id.
        Assert.Equal(tin.Count, tin.Select(t => t["id"]).Distinct().Count());
        // For each message of a type, lists its keys except t and id in order, with commas between
        // messages. Two account buttons give two entries.
        string Co(string loai) => string.Join(",", tin.Where(t => (string)t["t"] == loai).Select(t => string.Join(" ", t.Keys.Where(k => k != "t" && k != "id"))));
        Assert.Equal("", Co("san"));
        Assert.Equal("username,username", Co("choi"));
        foreach (var loai in new[] { "chuyen", "thoat", "quenMk" }) Assert.Equal("username", Co(loai));
        Assert.Equal("username,username", Co("xoa"));
        Assert.Equal("username password luu nhoMk", Co("login"));
        Assert.Equal("username password inviteCode contact", Co("register"));
        Assert.Equal("username oldPassword newPassword contact", Co("doiMk"));
        Assert.Equal("username password contact", Co("capNhatLienHe"));
        Assert.Equal("url", Co("mo"));
        foreach (var loai in new[] { "info", "news", "xep", "xoaCache", "min", "dong", "keo" }) Assert.Equal("", Co(loai));
    }
}
