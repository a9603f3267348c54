/*
 * Shows a settings window for a JSON config file, and lets the user edit and save its ports,
 * startup modules, network and GPU options. Main finds the data folder and, if config.json is
 * absent, runs the bundled Python script's init step to create it before opening the form. The
 * constructor reads the whole file into one dictionary, and each control writes back only its own
 * key on save, so other keys are kept. Any error is shown in a message box rather than ending the
 * program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;

class Settings : Form {
    readonly string file;
    readonly JavaScriptSerializer js = new JavaScriptSerializer();
    TableLayoutPanel grid = new TableLayoutPanel();
    /// <summary>
    /// Keyed by the four port names; mods holds only three of them, because stage gets no startup
    /// checkbox.
    /// </summary>
    Dictionary<string, NumericUpDown> ports = new Dictionary<string, NumericUpDown>();
    Dictionary<string, CheckBox> mods = new Dictionary<string, CheckBox>();
    TextBox tail = new TextBox();
    TextBox camera = new TextBox();
    CheckBox parallel = new CheckBox();
    CheckBox priority = new CheckBox();
    /// <summary>
    /// Missing keys or mismatched value types in the file make the constructor's casts throw, which
    /// Main reports in a message box.
    /// </summary>
    Dictionary<string, object> config;

    public Settings(string path) {
        file = path;
        config = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
        Text = "うちのこミューズ　接続設定";
        Font = new Font("Yu Gothic UI", 10);
        ClientSize = new Size(520, 510);
        MinimumSize = new Size(460, 490);
        StartPosition = FormStartPosition.CenterScreen;
        grid.Dock = DockStyle.Fill;
        grid.AutoScroll = true;
        grid.Padding = new Padding(16);
        grid.ColumnCount = 2;
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
        Controls.Add(grid);
        var ps = (Dictionary<string, object>)config["ports"];
        var started = ((System.Collections.IEnumerable)config["start_modules"]).Cast<object>().Select(Convert.ToString).ToArray();
        foreach (var name in new[] { "stage", "voice", "sensor", "gpu" }) {
            var number = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = Convert.ToInt32(ps[name]) };
            ports[name] = number;
            Row(new Dictionary<string, string>{{"stage","ステージ"},{"voice","音声再生"},{"sensor","センサー受信"},{"gpu","画像・音声生成"}}[name] + " のポート", number);
            if (name != "stage") {
                var box = new CheckBox { Text = "本体と一緒に起動", Checked = started.Contains(name), AutoSize = true };
                mods[name] = box;
                Row("", box);
            }
        }
        tail.Text = Convert.ToString(config["tailscale_ipv4"]); Row("Tailscale IPv4（任意）", tail);
        camera.Text = Convert.ToString(config["camera_device"]); Row("顔検出カメラ名（空欄で自動）", camera);
        parallel.Checked = (bool)config["gpu_parallel"]; parallel.Text = "同時実行"; Row("画像・音声生成", parallel);
        priority.Checked = (bool)config["voice_priority"]; priority.Text = "音声優先"; Row("次の仕事の順序", priority);
        var copy = new Button { Text = "API キーをコピー", AutoSize = true }; copy.Click += (s,e) => Clipboard.SetText((string)config["token"]); Row("Muse の接続", copy);
        // Closes without saving, so edits made in the form are lost when the raw JSON is opened.
        var advanced = new Button { Text = "詳細 JSON を開く", AutoSize = true }; advanced.Click += (s,e) => { Process.Start("notepad.exe", "\"" + path + "\""); Close(); }; Row("生成エンジンなど", advanced);
        var save = new Button { Text = "保存", AutoSize = true }; save.Click += (s,e) => SaveSettings(); Row("次回の各プロセス起動時に適用", save);
    }
    void Row(string label, Control field) {
        // The post-increment returns the old count as this row's index, so the first call fills
        // row 0 and raises RowCount to 1.
        int n = grid.RowCount++;
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, n);
        field.Dock = DockStyle.Fill;
        grid.Controls.Add(field, 1, n);
    }
    void SaveSettings() {
        try {
            // Rejects shared ports: if stage and voice are both 8000, the four values give three
            // distinct ones, and the check fails.
            if (ports.Values.Select(n => n.Value).Distinct().Count() != ports.Count) throw new Exception("ポートが重複しています。");
            if (!String.IsNullOrWhiteSpace(tail.Text)) {
                IPAddress a;
                if (!IPAddress.TryParse(tail.Text.Trim(), out a) || a.GetAddressBytes().Length != 4 || a.GetAddressBytes()[0] != 100 || (a.GetAddressBytes()[1] & 0xC0) != 64) throw new Exception("Tailscale の IPv4 アドレスを指定してください。");
            }
            config["ports"] = ports.ToDictionary(k => k.Key, v => (int)v.Value.Value);
            config["start_modules"] = mods.Where(p => p.Value.Checked).Select(p => p.Key).ToArray();
            config["tailscale_ipv4"] = tail.Text.Trim();
            config["camera_device"] = camera.Text.Trim();
            config["gpu_parallel"] = parallel.Checked;
            config["voice_priority"] = priority.Checked;
            // Writing to a uniquely named file beside the target, then swapping it in with
            // File.Replace, means a failed write leaves the old config intact. Replace needs the
            // target to exist, and the constructor has already read it.
            var tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tmp, js.Serialize(config), new UTF8Encoding(false));
            File.Replace(tmp, file, null);
            Close();
        } catch (Exception e) { MessageBox.Show(e.Message); }
    }
    [STAThread]
    static void Main() {
        Application.EnableVisualStyles();
        var home = Environment.GetEnvironmentVariable("UCHINOKO_HOME") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UchinokoMuseWindows");
        try {
            if (!File.Exists(Path.Combine(home, "config.json"))) {
                var app = AppDomain.CurrentDomain.BaseDirectory;
                // Waits at most five seconds; if init has not written the file by then, reading it
                // in the constructor fails and Main's catch reports it.
                using (var init = Process.Start(new ProcessStartInfo(Path.Combine(app, @"runtime\pythonw.exe"), "\"" + Path.Combine(app, "serve.py") + "\" init") { UseShellExecute = false, WorkingDirectory = app })) init.WaitForExit(5000);
            }
            Application.Run(new Settings(Path.Combine(home, "config.json")));
        } catch (Exception e) { MessageBox.Show(e.Message); }
    }
}
