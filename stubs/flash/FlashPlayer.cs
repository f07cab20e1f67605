// BẢN THAY THẾ Flash Player (trình chiếu Flash, không có ở đây): mở một cửa sổ ghi địa chỉ game
// được giao ở dòng lệnh, và ở đó đến khi bị tắt. Không chạy .swf.
using System;
using System.Drawing;
using System.Windows.Forms;

static class FlashPlayer
{
    [STAThread]
    static void Main(string[] args)
    {
        var chu = new Label
        {
            Text = "Flash Player (bản thay thế)\n\n" + (args.Length > 0 ? args[0] : "(không có địa chỉ)"),
            Dock = DockStyle.Fill,
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleCenter,
        };
        var f = new Form { Text = "Adobe Flash Player", ClientSize = new Size(640, 400), BackColor = Color.Black };
        f.Controls.Add(chu);
        Application.Run(f);
    }
}
