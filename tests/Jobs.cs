/*
 * Runs the built Launcher.exe under mono and the Settings form in this process, and judges them by
 * their output, the window list xwininfo reports, the config.json on disk and the clipboard. Start
 * gives each child its own UCHINOKO_HOME and STAGE_DELAY, and Shown polls Windows until a title
 * appears. Settings tests write a config from Config, open the form, set its controls by their
 * order, and press buttons by caption. Click's timer closes any other form so a message box cannot
 * block it, and reports whether one appeared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// One test a job of shared/JOBS.md, then the save rules. The tests' output folder stands for the
// app folder: the build lays Launcher.exe, Settings.exe, version.txt and the stand-ins of stubs/
// there. Run them with `stubs/start test` under Xvfb, which puts stubs/ on PATH as the start does.
public class Jobs
{
    /// <summary>
    /// The pkill pattern appends serve.py to this path directly, so it relies on the path ending in
    /// a separator.
    /// </summary>
    static readonly string App = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// xwininfo prints window names in double quotes, so matching with the quotes avoids a hit on a
    /// longer title that contains this one.
    /// </summary>
    const string Stage = "\"うちのこミューズ\"";
    /// <summary>
    /// All four ports differ, the token is what the copy test expects, and engine is a key the form
    /// does not edit, so it must survive a save; refused saves are checked by comparing the file
    /// text with this string exactly.
    /// </summary>
    const string Config = "{\"ports\":{\"stage\":18000,\"voice\":18001,\"sensor\":18002,\"gpu\":18003},\"start_modules\":[\"voice\",\"sensor\"],"
        + "\"tailscale_ipv4\":\"\",\"camera_device\":\"\",\"gpu_parallel\":false,\"voice_priority\":true,\"token\":\"t-123\",\"engine\":{\"name\":\"x\"}}";

    /// <summary>
    /// Both variables are always set, empty by default, so the child never takes these values from
    /// the runner's environment.
    /// </summary>
    static Process Start(string file, string args, string home = "", string delay = "")
    {
        var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
        psi.EnvironmentVariables["UCHINOKO_HOME"] = home;
        psi.EnvironmentVariables["STAGE_DELAY"] = delay;
        return Process.Start(psi);
    }

    static Process Launcher(string dir, string mode, string home = "", string delay = "") =>
        Start("mono", "\"" + Path.Combine(dir, "Launcher.exe") + "\" " + mode, home, delay);

    // The names of the top-level windows on the display.
    static string Windows() => Start("xwininfo", "-root -children").StandardOutput.ReadToEnd();

    /// <summary>
    /// Polls without pausing, running one xwininfo per pass, and gives up after 20 seconds.
    /// </summary>
    static bool Shown(string title)
    {
        var time = Stopwatch.StartNew();
        while (!Windows().Contains(title)) if (time.Elapsed.TotalSeconds > 20) return false;
        return true;
    }

    static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    static string WriteConfig()
    {
        var path = Path.Combine(TempDir(), "config.json");
        File.WriteAllText(path, Config);
        return path;
    }

    static Dictionary<string, object> Parse(string json) => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);

    static Settings Open(string path)
    {
        var form = new Settings(path);
        form.Show();
        return form;
    }

    /// <summary>
    /// Tests index into this list, so moving a control within the form's first child changes which
    /// setting an index means.
    /// </summary>
    static List<T> Fields<T>(Form form) => form.Controls[0].Controls.OfType<T>().ToList();

    // Runs action on this thread's message loop once it runs, every 200 ms until it returns true.
    static Timer Later(Func<bool> action)
    {
        // A Windows Forms timer ticks only while a message loop runs on this thread, such as the
        // modal loop of a message box opened during a click.
        var timer = new Timer { Interval = 200 };
        timer.Tick += (s, e) => { if (action()) timer.Stop(); };
        timer.Start();
        return timer;
    }

    // Clicks the button; tells whether it opened a message box, which is closed.
    static bool Click(Form form, string button)
    {
        bool box = false;
        // Any other open form counts as the message box and is closed, which ends its modal loop;
        // if none opens, the click returns and the timer is disposed with box still false.
        using (Later(() => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) { box = true; f.Close(); } return box; }))
            Fields<Button>(form).Single(b => b.Text == button).PerformClick();
        return box;
    }

    [Fact]
    public void LauncherModuleModeStartsServeAndUnknownModeNothing()
    {
        var home = Path.GetDirectoryName(WriteConfig());
        var voice = Launcher(App, "voice", home);
        // Voice mode prints the module name and its port read from the config in home.
        Assert.Equal("voice 18001", voice.StandardOutput.ReadToEnd().Trim());
        Assert.True(voice.WaitForExit(10000));
        var bogus = Launcher(App, "bogus", home);
        Assert.Equal("", bogus.StandardOutput.ReadToEnd() + bogus.StandardError.ReadToEnd());
    }

    [Fact]
    public void LauncherShowsSplashUntilStageIsUp()
    {
        // A STAGE_DELAY of 3 holds the stage back, so there is a span when the splash is up
        // without it.
        var launch = Launcher(App, "", delay: "3");
        try
        {
            bool splashAlone = false;
            var time = Stopwatch.StartNew();
            while (!launch.HasExited && time.Elapsed.TotalSeconds < 30)
            {
                var windows = Windows();
                // Latches true once any single snapshot shows the splash but not the stage.
                splashAlone |= windows.Contains("\"UchinokoMuseSplash\"") && !windows.Contains(Stage);
            }
            // Afterwards the launcher must have exited on its own within 30 seconds and left the
            // stage window up.
            Assert.True(splashAlone);
            Assert.True(launch.HasExited);
            Assert.Contains(Stage, Windows());
        }
        finally { Start("pkill", "-f " + App + "serve.py").WaitForExit(); }
    }

    [Fact]
    public void LauncherShowsErrorWhenRuntimeIsMissing()
    {
        // The folder holds only Launcher.exe, none of the files that sit beside it in the app
        // folder.
        var dir = TempDir();
        File.Copy(Path.Combine(App, "Launcher.exe"), Path.Combine(dir, "Launcher.exe"));
        var voice = Launcher(dir, "voice");
        try
        {
            Assert.True(Shown(Stage));
            Assert.False(voice.HasExited);
        }
        finally { voice.Kill(); }
    }

    [Fact]
    public void SettingsMainGetsConfigFromInitAndShowsIt()
    {
        var home = TempDir();
        decimal[] shown = null;
        // Main is invoked by reflection and reads the home from this process; the timer queued
        // first ticks inside Main's loop, records the port values and closes every form, which
        // lets Invoke return.
        Environment.SetEnvironmentVariable("UCHINOKO_HOME", home);
        try
        {
            Later(() =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (form is Settings) shown = Fields<NumericUpDown>(form).Select(n => n.Value).ToArray();
                    form.Close();
                }
                return true;
            });
            typeof(Settings).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }
        finally { Environment.SetEnvironmentVariable("UCHINOKO_HOME", null); }
        var ports = (Dictionary<string, object>)Parse(File.ReadAllText(Path.Combine(home, "config.json")))["ports"];
        // Main must have written config.json into the empty home, and the form must show its ports
        // in the order stage, voice, sensor, gpu.
        Assert.Equal(new[] { "stage", "voice", "sensor", "gpu" }.Select(name => Convert.ToDecimal(ports[name])), shown);
    }

    [Fact]
    public void SettingsSaveWritesValuesAndKeepsOtherKeys()
    {
        var path = WriteConfig();
        var form = Open(path);
        var ports = Fields<NumericUpDown>(form);
        var boxes = Fields<CheckBox>(form);
        var texts = Fields<TextBox>(form);
        ports[0].Value = 9000; ports[3].Value = 9003;
        // Per the expected file, boxes 0 to 2 are the voice, sensor and gpu modules, then
        // gpu_parallel and voice_priority: this gives start_modules sensor and gpu.
        boxes[0].Checked = false; boxes[2].Checked = true; boxes[3].Checked = true; boxes[4].Checked = false;
        texts[0].Text = " 100.100.1.2 "; texts[1].Text = " USB Camera ";
        // No message box may open, the form must close, and the texts are saved trimmed.
        Assert.False(Click(form, "保存"));
        Assert.True(form.IsDisposed);
        Assert.Equal(Parse("{\"ports\":{\"stage\":9000,\"voice\":18001,\"sensor\":18002,\"gpu\":9003},\"start_modules\":[\"sensor\",\"gpu\"],\"tailscale_ipv4\":\"100.100.1.2\","
            + "\"camera_device\":\"USB Camera\",\"gpu_parallel\":true,\"voice_priority\":false,\"token\":\"t-123\",\"engine\":{\"name\":\"x\"}}"), Parse(File.ReadAllText(path)));
    }

    [Fact]
    public void SettingsSaveRefusesSharedPortAndAddressOutsideTailscale()
    {
        var path = WriteConfig();
        var form = Open(path);
        var gpu = Fields<NumericUpDown>(form)[3];
        var tail = Fields<TextBox>(form)[0];
        // 18001 is already the voice port, so the save is refused with a message box.
        gpu.Value = 18001;
        Assert.True(Click(form, "保存"));
        gpu.Value = 18003;
        foreach (var address in new[] { "192.168.1.2", "100.63.0.1", "100.128.0.1" })
        {
            tail.Text = address;
            Assert.True(Click(form, "保存"));
        }
        Assert.Equal(Config, File.ReadAllText(path));
        // An empty address is accepted.
        tail.Text = "";
        Assert.False(Click(form, "保存"));
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void SettingsCopiesToken()
    {
        var form = Open(WriteConfig());
        Click(form, "API キーをコピー");
        // The form stays open after copying, so it is closed here.
        Assert.Equal("t-123", Clipboard.GetText());
        form.Close();
    }

    [Fact]
    public void SettingsOpensJsonInNotepadAndCloses()
    {
        var path = WriteConfig();
        var form = Open(path);
        try
        {
            Click(form, "詳細 JSON を開く");
            Assert.True(form.IsDisposed);
            // The editor's window is titled with the config path.
            Assert.True(Shown("\"" + path + "\""));
        }
        finally { Start("pkill", "-f " + path).WaitForExit(); }
    }
}
