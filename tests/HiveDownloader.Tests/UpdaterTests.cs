using System.Net;
using Xunit;

namespace HiveDownloader.Tests;

/// <summary>更新：检查、自测（在临时目录里的程序副本上安装）、清理旧文件，对站点替身的 /update/。</summary>
public sealed class UpdaterTests : IDisposable
{
    readonly string _url = Environment.GetEnvironmentVariable("WMC_UPDATE_URL"), _site = Environment.GetEnvironmentVariable("WMC_HIVE_SITE");
    readonly TempDir _tmp = new TempDir();

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WMC_UPDATE_URL", _url);
        Environment.SetEnvironmentVariable("WMC_HIVE_SITE", _site);
        Updater.ExePath = typeof(Updater).Assembly.Location;
        _tmp.Dispose();
    }

    /// <summary>替身发布 version 版的 file，WMC_UPDATE_URL 指向它的清单。</summary>
    SiteFixture Serve(string file, string version)
    {
        var site = new SiteFixture("--update", file, "--update-version", version);
        Environment.SetEnvironmentVariable("WMC_UPDATE_URL", site.Url + "/update/manifest.txt");
        return site;
    }

    int Check(string expect)
    {
        var said = new List<string>();
        // Reports through the callback and returns a code: 1 for a newer version, 0 when up to
        // date, and 2 when no check could be made.
        int rc = Updater.CheckInteractively(said.Add);
        Assert.Contains(said, s => s.Contains(expect));
        return rc;
    }

    [Fact]
    public void Check_NewerSameOrUnknown()
    {
        var file = _tmp.Sub("new.exe");
        File.WriteAllText(file, "新版");
        using (Serve(file, "1.10")) Assert.Equal(1, Check("1.10"));     // 按数字比：1.10 > 1.4
        using (Serve(file, "1.4.0")) Assert.Equal(0, Check("已是最新"));
        Environment.SetEnvironmentVariable("WMC_UPDATE_URL", null);
        Assert.Equal(2, Check("未设置更新地址"));
        // Port 1 refuses the connection, so the check itself fails.
        Environment.SetEnvironmentVariable("WMC_UPDATE_URL", "http://127.0.0.1:1/update/manifest.txt");
        Assert.Equal(2, Check("失败"));
        Environment.SetEnvironmentVariable("WMC_UPDATE_URL", "http://update.invalid/manifest.txt");   // 非本机的明文地址：不读
        Assert.Equal(2, Check("https"));
    }

    [Fact]
    public void SelfTest_InstallsOnlyWithApplyAndRightHash_CleanupRemovesOld()
    {
        // Points the updater at a copy of the test assembly in the temp directory, so installing
        // replaces only that copy.
        var exe = Updater.ExePath = _tmp.Sub("HiveDownloader.exe");
        File.Copy(typeof(Updater).Assembly.Location, exe);
        var orig = File.ReadAllBytes(exe);
        Directory.CreateDirectory(_tmp.Sub("pub"));
        var pub = Path.Combine(_tmp.Sub("pub"), "HiveDownloader.exe");
        File.WriteAllText(pub, "新版程序");
        using var site = Serve(pub, "9.9.9");

        // Without apply, the self test only checks, leaving the copy unchanged with no extra file
        // beside it. GetFiles does not look into the pub subfolder.
        Assert.Equal(0, Updater.SelfTest(null, false));
        Assert.Equal(orig, File.ReadAllBytes(exe));
        Assert.Single(Directory.GetFiles(_tmp.Path));

        // 本地清单文件，sha256 错：第 5 步（校验）失败，什么都不装
        var manifest = _tmp.Sub("manifest.txt");
        var text = new WebClient { Encoding = System.Text.Encoding.UTF8 }.DownloadString(site.Url + "/update/manifest.txt");
        // Replaces the published hash with 64 zeros so the download no longer matches it.
        File.WriteAllText(manifest, System.Text.RegularExpressions.Regex.Replace(text, "sha256=.*", "sha256=" + new string('0', 64)));
        Assert.Equal(5, Updater.SelfTest(manifest, true));
        Assert.Equal(orig, File.ReadAllBytes(exe));
        Assert.Equal(2, Directory.GetFiles(_tmp.Path).Length);   // exe + 清单

        Assert.Equal(0, Updater.SelfTest(null, true));
        Assert.Equal("新版程序", File.ReadAllText(exe));
        // The replaced program is kept as .old until cleanup.
        Assert.Equal(orig, File.ReadAllBytes(exe + ".old"));

        // A leftover .download from an interrupted update must be removed by cleanup as well.
        File.WriteAllText(exe + ".download", "没下完");
        Updater.CleanupOldFiles();
        Assert.False(File.Exists(exe + ".old") || File.Exists(exe + ".download"));
        Assert.True(File.Exists(exe));
    }
}
