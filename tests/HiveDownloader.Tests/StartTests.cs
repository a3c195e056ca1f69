/*
 * Runs the built program as a separate mono process with quoted arguments, then checks its exit
 * code, console output and written files. LANG and the UTF-8 output encoding keep Chinese text
 * readable. WMC_UPDATE_URL is removed from the child's environment, so --check-update has no
 * address and must report that with exit code 2.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

namespace HiveDownloader.Tests;

/// <summary>命令行启动：mono HiveDownloader.exe 带参数，对站点替身。</summary>
[Collection("site")]
public class StartTests
{
    public StartTests(SiteFixture site) => site.Use();

    static (int Code, string Output) Start(params string[] args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + typeof(HiveEngine).Assembly.Location + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8,
        };
        psi.EnvironmentVariables["LANG"] = "C.UTF-8";
        psi.EnvironmentVariables.Remove("WMC_UPDATE_URL");
        using var p = Process.Start(psi)!;
        // Reading all output before WaitForExit keeps the child from blocking on a full pipe.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    [Fact]
    public void Headless_ListsThePagesAndFiltersGiven_CheckUpdateAnswersFromConsole()
    {
        using var tmp = new TempDir();
        var (_, output) = Start("--headless", "--repo", "models.530", "--pages", "2-3", "--kw", "moon", "--list", "--out", tmp.Path, "--delay", "0", "--jitter", "0");
        Assert.Contains("Moon Well", output);
        var list = File.ReadAllLines(tmp.Sub("模型_清单.csv"));
        Assert.Equal(2, list.Length);                 // 第 1 页的 Tyrande、Huntress 不在范围内
        Assert.Contains("Moon Well", list[1]);

        var (code, said) = Start("--check-update");
        Assert.Equal(2, code);
        Assert.Contains("WMC_UPDATE_URL", said);
    }
}
