/*
 * Starts the bundled pythonw.exe on serve.py, passing a mode taken from the first command-line
 * argument and checked against a fixed list. In launch mode it then shows a borderless, topmost
 * splash window. The splash closes once a visible window with a given title exists, or after about
 * 90 seconds. StageOpen does that title check through user32 calls, once before the splash and
 * then on every timer tick. If the process cannot start, the exception message is shown and Main
 * returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

internal class Launcher
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumProc cb, IntPtr lp);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetWindowTextLengthW(IntPtr h);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetWindowTextW(IntPtr h, System.Text.StringBuilder s, int n);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr h);
    private delegate bool EnumProc(IntPtr h, IntPtr lp);
    /// <summary>
    /// The callback compares each visible top-level window's title exactly to the fixed string and
    /// returns false on a match, which stops EnumWindows early.
    /// </summary>
    private static bool StageOpen()
    {
        bool found = false;
        EnumWindows((h, lp) =>
        {
            if (IsWindowVisible(h))
            {
                // The extra slot leaves room for the terminating null, so a window with no title
                // gets capacity 1 and reads as an empty string.
                var sb = new System.Text.StringBuilder(GetWindowTextLengthW(h) + 1);
                GetWindowTextW(h, sb, sb.Capacity);
                if (sb.ToString() == "うちのこミューズ") found = true;
            }
            return !found;
        }, IntPtr.Zero);
        return found;
    }
    [STAThread]
    private static void Main(string[] args)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        string python = Path.Combine(dir, "runtime", "pythonw.exe");
        // With no arguments the mode is launch, and any mode not in the list exits silently
        // without starting anything.
        string mode = args.Length > 0 ? args[0] : "launch";
        string[] allowed = new string[] { "launch", "stage", "voice", "sensor", "gpu", "settings" };
        if (Array.IndexOf(allowed, mode) < 0) return;
        try
        {
            // The script path is quoted so that a base directory containing spaces still passes as
            // one argument.
            var psi = new ProcessStartInfo(python,
                "\"" + Path.Combine(dir, "serve.py") + "\" " + mode);
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "うちのこミューズ");
            return;
        }
        // Only launch mode gets a splash, and none is shown if the target window is already open.
        if (mode != "launch") return;
        if (StageOpen()) return;
        // If version.txt is missing or unreadable, ver stays empty and the label begins with two
        // spaces.
        string ver = "";
        try
        {
            ver = "v" + File.ReadAllText(Path.Combine(dir, "version.txt")).Trim();
        }
        catch { }
        Form form = new Form();
        form.FormBorderStyle = FormBorderStyle.None;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.Width = 300;
        form.Height = 300;
        form.BackColor = Color.FromArgb(48, 38, 56);
        form.TopMost = true;
        form.ShowInTaskbar = false;
        form.Text = "UchinokoMuseSplash";
        try
        {
            // If the icon cannot be extracted, the splash simply appears without a picture.
            var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            var pic = new PictureBox();
            pic.Image = icon.ToBitmap();
            pic.SizeMode = PictureBoxSizeMode.Zoom;
            pic.Width = 96;
            pic.Height = 96;
            // (300 - 96) / 2 = 102 centers the picture horizontally.
            pic.Left = (form.Width - pic.Width) / 2;
            pic.Top = 52;
            form.Controls.Add(pic);
        }
        catch { }
        Label Lbl(string text, Font font, Color color, int left, int top)
        {
            Label l = new Label();
            l.Text = text;
            l.ForeColor = color;
            l.Font = font;
            l.AutoSize = true;
            l.Left = left;
            l.Top = top;
            return l;
        }
        form.Controls.Add(Lbl("うちのこミューズ",
            new Font("Yu Gothic UI", 15, FontStyle.Bold),
            Color.FromArgb(255, 248, 252), 78, 166));
        form.Controls.Add(Lbl(ver + "  起動しています",
            new Font("Yu Gothic UI", 9),
            Color.FromArgb(200, 190, 205), 96, 206));
        Timer timer = new Timer();
        timer.Interval = 250;
        int ticks = 0;
        timer.Tick += (s, a) =>
        {
            ticks++;
            // 360 ticks of 250 ms is 90 seconds, so the 361st tick closes the form, which ends
            // Application.Run and Main.
            if (StageOpen() || ticks > 360) // up to 90 seconds
            {
                timer.Stop();
                form.Close();
            }
        };
        timer.Start();
        Application.Run(form);
    }
}
