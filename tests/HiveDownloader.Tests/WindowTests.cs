using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace HiveDownloader.Tests;

/// <summary>窗口：界面自检、打开输出目录、启动时的更新询问、字号缩放；真实 MainForm 在 Xvfb 下对站点替身。</summary>
[Collection("site")]
public class WindowTests
{
    public WindowTests(SiteFixture site) => site.Use();

    /// <summary>
    /// Depth-first walk that returns every descendant control, each parent before its children.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    [Fact]
    public void QaShots_SavesEveryTabAndDownloadsOneCheckedItem()
    {
        using var tmp = new TempDir();
        using (var form = new MainForm())
        {
            form.Show();
            Application.DoEvents();
            form.QaShots(tmp.Path);
            form.Close();
        }
        // More than 1000 bytes rules out an empty or near-empty file for each tab's shot.
        foreach (var shot in new[] { "t1_main", "t2_tags", "t1_with_tags", "t3_preview", "t3_detail", "t3_checked", "t4_links" })
            Assert.True(new FileInfo(tmp.Sub(shot + ".png")).Length > 1000, shot);
        var files = Directory.GetFiles(tmp.Sub("自检下载"), "*", SearchOption.AllDirectories);
        // Exactly one checked item was downloaded, and the index names that file.
        var saved = Assert.Single(files);
        var index = File.ReadAllLines(tmp.Sub("自检索引.csv"));
        Assert.Equal(2, index.Length);   // 表头 + 一条
        Assert.Contains(Path.GetFileName(saved), index[1]);
    }

    [Fact]
    public void OpenOutputFolder_CreatesItAndHandsItToExplorer()
    {
        using var tmp = new TempDir();
        string bin = tmp.Sub("bin"), marker = tmp.Sub("opened.txt"), outDir = tmp.Sub("输出"), path = Environment.GetEnvironmentVariable("PATH");
        Directory.CreateDirectory(bin);
        // The fake explorer.exe is a shell script that writes its first argument to the marker
        // file, so the test sees which path the form passed.
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$1\" > '" + marker + "'\n");
        Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe"))!.WaitForExit();
        // Putting bin first on PATH makes the form's explorer call find the script. The original
        // PATH is restored afterwards.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            using var form = new MainForm();
            form.Show();
            // The output box is found by its default text ending in "下载".
            All(form).OfType<TextBox>().First(t => t.Text.EndsWith("下载")).Text = outDir;
            All(form).OfType<Button>().First(b => b.Text == "打开输出目录").PerformClick();
            // Polls for up to 100 × 50 ms = 5 s for the script to run.
            for (int i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(50);
            Assert.True(Directory.Exists(outDir));
            Assert.Equal(outDir, File.ReadAllText(marker).Trim());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void PreviewDuringADownload_StopStillStopsTheDownload()
    {
        using var tmp = new TempDir();
        using var form = new MainForm();
        form.Show();
        All(form).OfType<TextBox>().First(t => t.Text.EndsWith("下载")).Text = tmp.Path;
        var tabs = All(form).OfType<TabControl>().First();
        var start = All(form).OfType<Button>().First(b => b.Text == "开始下载");
        start.PerformClick();
        tabs.SelectedIndex = 2;
        All(form).OfType<Button>().First(b => b.Text == "抓取预览").PerformClick();
        tabs.SelectedIndex = 0;
        // The stop button is taken from the start button's own panel, so it is the download's
        // stop.
        start.Parent.Controls.OfType<Button>().First(b => b.Text == "停止").PerformClick();
        // Pumps events for up to 200 × 50 ms = 10 s until the start button is enabled again, which
        // marks the end of the download.
        for (int i = 0; i < 200 && !start.Enabled; i++) { Application.DoEvents(); Thread.Sleep(50); }
        Assert.Contains("... 已停止。", All(form).OfType<TextBox>().First(t => t.Text.Contains("正在停止")).Text);   // 停的是下载，不是预览
    }

    [Fact]
    public void StartWithNewerVersion_AsksInTheWindow()
    {
        using var tmp = new TempDir();
        var pub = tmp.Sub("HiveDownloader.exe");
        File.WriteAllText(pub, "新版");
        using var site = new SiteFixture("--update", pub, "--update-version", "1.5.0");
        Environment.SetEnvironmentVariable("WMC_UPDATE_URL", site.Url + "/update/manifest.txt");
        string asked = null;
        var exe = File.ReadAllBytes(Updater.ExePath);
        try
        {
            // The background check starts before the form exists. AttachToForm then shows its
            // result in the window.
            Updater.StartBackgroundCheck(new string[0]);
            using var form = new MainForm();
            Updater.AttachToForm(form);
            // 询问框出现后记下标题并点“否”
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            // The timer ticks on the UI thread while the modal box is open. Any open form other
            // than the main one is taken to be the box, and setting its DialogResult closes it
            // with "No".
            timer.Tick += (s, e) =>
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                if (box == null) return;
                asked = box.Text;
                timer.Stop();
                box.DialogResult = DialogResult.No;
            };
            timer.Start();
            form.Show();
            for (int i = 0; i < 100 && asked == null; i++) { Application.DoEvents(); Thread.Sleep(50); }
            form.Close();
        }
        finally { Environment.SetEnvironmentVariable("WMC_UPDATE_URL", null); }
        Assert.Equal("软件更新", asked);
        Assert.Equal(exe, File.ReadAllBytes(Updater.ExePath));   // 答“否”：运行中的 exe 不换，也不留 .old/.download
        Assert.False(File.Exists(Updater.ExePath + ".old") || File.Exists(Updater.ExePath + ".download"));
    }

    [Fact]
    public void UiScale_FromSetting()
    {
        Environment.SetEnvironmentVariable("WMC_UI_SCALE", "1.5");
        try
        {
            UiScale.Init();
            Assert.Equal(1.5f, UiScale.Factor);
            // 9 pt is at or under 9.6 pt, so it becomes (9 + 1) × 1.5 = 15. 12 pt is simply 12 ×
            // 1.5 = 18.
            Assert.Equal(15f, UiScale.F("Microsoft YaHei UI", 9f).SizeInPoints);    // ≤9.6pt 先 +1 再放大
            Assert.Equal(18f, UiScale.F("Microsoft YaHei UI", 12f).SizeInPoints);
        }
        finally { Environment.SetEnvironmentVariable("WMC_UI_SCALE", null); UiScale.Factor = 1f; }
    }
}
