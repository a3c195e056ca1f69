using System.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HiveDownloader.Tests;

/// <summary>启动站点替身 stubs/hivesite.py（--port 0），读取首行的根地址并设置 WMC_HIVE_SITE。</summary>
public sealed class SiteFixture : IDisposable
{
    public static readonly string RepoRoot = FindRoot();
    public readonly string Url;
    readonly Process _proc;

    public SiteFixture() : this(Array.Empty<string>()) { }

    internal SiteFixture(params string[] args)
    {
        var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(RepoRoot, "stubs", "hivesite.py") + "\" --port 0 " + string.Join(" ", args))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = false,
        };
        _proc = Process.Start(psi)!;
        Url = _proc.StandardOutput.ReadLine()?.Trim() ?? throw new InvalidOperationException("站点替身未输出地址");
        Use();
    }

    /// <summary>让引擎指向本替身。</summary>
    public void Use() => Environment.SetEnvironmentVariable("WMC_HIVE_SITE", Url);

    public void Dispose()
    {
        // Kill can throw if the process exits between the check and the call, and that case is
        // ignored.
        try { if (!_proc.HasExited) _proc.Kill(); } catch { }
        _proc.Dispose();
    }

    static string FindRoot()
    {
        // Walks up from the test binary's directory until it finds a folder holding
        // stubs/hivesite.py, and takes that folder as the repository root.
        for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "stubs", "hivesite.py"))) return d.FullName;
        throw new DirectoryNotFoundException("找不到 stubs/hivesite.py");
    }
}

[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<SiteFixture> { }

/// <summary>每个测试一个临时目录，结束时删除。</summary>
public sealed class TempDir : IDisposable
{
    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "hive-test-" + Guid.NewGuid().ToString("N"));
    public TempDir() => Directory.CreateDirectory(Path);
    public string Sub(string name) => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// Delete failures are swallowed so that cleanup cannot fail a test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
}
