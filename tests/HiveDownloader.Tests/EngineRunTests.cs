/*
 * xUnit tests that drive HiveEngine end to end against local test sites served by SiteFixture,
 * checking files on disk, the index CSV, log lines and the final counts. EngineRunTests share the
 * "site" collection fixture. BigSite builds its own data folder with a 2.5 MB random file and a
 * record whose main link fails, and serves it to EngineTransferTests. Counts records the last
 * OnStats report, and Files lists relative paths for exact comparisons.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;
using static HiveDownloader.Tests.EngineSiteTests;

namespace HiveDownloader.Tests;

/// <summary>HiveEngine 的批量运行、清单、链接、勾选项、解压、索引、停止。</summary>
[Collection("site")]
public class EngineRunTests
{
    public EngineRunTests(SiteFixture site) => site.Use();

    /// <summary>
    /// Paths are made relative with '/' and sorted ordinally so assertions do not depend on
    /// file-system order. A missing folder gives an empty array.
    /// </summary>
    static string[] Files(string dir) => Directory.Exists(dir)
        ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(dir.Length + 1).Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal).ToArray()
        : Array.Empty<string>();

    /// <summary>跑 go，返回最后报告的 成功/跳过/失败。</summary>
    internal static int[] Counts(HiveEngine e, Action go)
    {
        var c = new int[3];
        // Each call overwrites c, so the result is the final report Batch sends from finally.
        e.OnStats = (p, t, dl, skip, fail, cur) => { c[0] = dl; c[1] = skip; c[2] = fail; };
        go();
        return c;
    }

    [Fact]
    public void Run_FiltersLimitExtractAndIndex_OnlyUnindexedSkipsIndexed()
    {
        using var tmp = new TempDir();
        var dir = tmp.Sub("模型");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "tyrande.zip"), "已有");   // 已有同名文件：跳过，不占数量上限
        var log = new List<string>();
        var eng = Eng(tmp.Path, log, o => { o.Keywords = "moon"; o.Limit = 2; o.Extract = true; });
        // 2 saved, 1 skipped, 0 failed: the skip released its limit slot, so two new downloads
        // still happened.
        Assert.Equal(new[] { 2, 1, 0 }, Counts(eng, eng.Run));
        Assert.Equal(new[] { "huntress.zip", "huntress/huntress.blp", "huntress/huntress.mdx", "moonwell.zip", "moonwell/moonwell.blp", "moonwell/moonwell.mdx", "tyrande.zip" }, Files(dir));
        Assert.Contains(log, l => l.Contains("数量上限 2"));
        var idx = tmp.Sub("已收录索引.csv");
        Assert.Equal(0xEF, File.ReadAllBytes(idx)[0]);   // UTF-8 BOM
        var rows = File.ReadAllLines(idx);
        Assert.Equal("id,repo,name,norm,file,bytes,time", rows[0]);
        // The quoted name shows Csv doubling inner quotes.
        Assert.StartsWith("374103,models.530,\"Huntress \"\"Moon\"\" Rider\",huntressmoonrider,", rows.Single(r => r.StartsWith("374103")));

        foreach (var z in Directory.GetFiles(dir, "*.zip")) File.Delete(z);      // 只剩索引记得它们
        eng = Eng(tmp.Path, log, o => { o.Keywords = "moon"; o.OnlyUnindexed = true; });
        // With OnlyUnindexed, the two indexed items are skipped before any request, and only
        // tyrande, skipped earlier and never indexed, is downloaded.
        Assert.Equal(new[] { 1, 2, 0 }, Counts(eng, eng.Run));
        Assert.Contains("tyrande.zip", Files(dir));
        // Header plus three rows on disk; IndexCount excludes the header.
        Assert.Equal((4, 3), (File.ReadAllLines(idx).Length, eng.IndexCount));
    }

    [Fact]
    public void ListOnly_WritesListCsvAndDownloadsNothing()
    {
        using var tmp = new TempDir();
        Eng(tmp.Path, new(), o => { o.ListOnly = true; o.EndPage = 2; o.MinRating = 3.5; o.Limit = 3; }).Run();
        Assert.Equal(new[] { "模型_清单.csv" }, Files(tmp.Path));
        var text = File.ReadAllText(tmp.Sub("模型_清单.csv"), Encoding.UTF8);
        Assert.Equal(new[] { "\uFEFFid,name,category,author,rating,downloads,size,tags,url",
            "374059,Arthas & Frostmourne,Hero,Kael,4.5,1234,12.9 KB,\"Human, Hero\",https://www.hiveworkshop.com/threads/arthas-death-knight.374059/" },
            text.Split(new[] { "\r\n" }, StringSplitOptions.None).Take(2));
        Assert.Equal(5, text.Split('\n').Length);   // 表头 + 3 行 + 末尾空
    }

    [Fact]
    public void Links_PageAndTokenDownloaded_NonLinkSkipped()
    {
        using var tmp = new TempDir();
        using var sha = SHA1.Create();
        // The token is the first 10 lowercase hex characters of the SHA-1 of the item key.
        var token = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes("hive:374102")).Select(b => b.ToString("x2"))).Substring(0, 10);
        var log = new List<string>();
        Eng(tmp.Path, log, o => o.RepoName = "指定下载").RunLinkList(new List<string> { "https://www.hiveworkshop.com/threads/ghoul.374105/",
            "https://www.hiveworkshop.com/bundles/footman-elite.374102/download?token=" + token, "不是链接" });
        // The direct link never reads a page, so its name comes from the served file name.
        Assert.Equal(new[] { "footman.zip", "ghoul.zip" }, Files(tmp.Sub("指定下载")));
        Assert.Contains(log, l => l.Contains("无法识别") && l.Contains("不是链接"));
        // Link items carry no repo, so that column is empty; rows are sorted because workers
        // finish in any order.
        Assert.Equal(new[] { "374102,,footman,footman", "374105,,Ghoul,ghoul" },
            File.ReadAllLines(tmp.Sub("已收录索引.csv")).Skip(1).Select(r => string.Join(",", r.Split(',').Take(4))).OrderBy(r => r));
    }

    [Fact]
    public void CheckedItems_FlatExtractSameNameRules_ZipRemoved()
    {
        using var tmp = new TempDir();
        var flat = tmp.Sub("flat");
        Directory.CreateDirectory(flat);
        File.WriteAllBytes(Path.Combine(flat, "arthas.blp"), new byte[9372]);   // 同名同大小：跳过
        File.WriteAllBytes(Path.Combine(flat, "arthas.mdx"), new byte[5]);      // 同名不同内容：_2 也被占了 → _3
        File.WriteAllBytes(Path.Combine(flat, "arthas_2.mdx"), new byte[7]);
        var items = Eng(tmp.Path, new()).CollectItems(1, 1, 2);
        var eng = Eng(tmp.Path, new(), o => { o.RepoName = "模型_预览"; o.FlatExtract = true; o.FlatDir = flat; o.DeleteZipAfterExtract = true; });
        eng.RunItemList(items);
        Assert.Equal(new[] { "arthas.blp", "arthas.mdx", "arthas_2.mdx", "arthas_3.mdx", "tyrande.blp", "tyrande.mdx" }, Files(flat));
        // The three pre-existing files keep their sizes; arthas_3.mdx is the newly extracted
        // 3604-byte file.
        Assert.Equal(new long[] { 9372, 5, 7, 3604 }, Files(flat).Take(4).Select(f => new FileInfo(Path.Combine(flat, f)).Length));
        // DeleteZipAfterExtract leaves the repo folder empty.
        Assert.Empty(Files(tmp.Sub("模型_预览")));
        Assert.Equal(("已下载", "tyrande.zip"), (items[1].Status, Path.GetFileName(items[1].SavedPath)));
    }

    [Fact]
    public void ScanIndex_AddsFoldersAndResourceFilesByNormalisedName()
    {
        using var tmp = new TempDir();
        var col = tmp.Sub("collected");
        Directory.CreateDirectory(Path.Combine(col, "Ghoul"));
        File.WriteAllText(Path.Combine(col, "Ghoul", "ghoul.mdx"), "m");       // 与文件夹同名：不重复
        File.WriteAllText(Path.Combine(col, "Grunt-Warrior_v2.zip"), "z");
        File.WriteAllText(Path.Combine(col, "notes.txt"), "t");
        var log = new List<string>();
        var eng = Eng(tmp.Path, new());
        eng.LoadIndex();
        // Tuple items evaluate left to right. The first scan adds the Ghoul folder and
        // Grunt-Warrior_v2 (notes.txt has no resource extension), and the second scan adds
        // nothing.
        Assert.Equal((2, 2, 0), (eng.ScanFolderIntoIndex(col, log.Add), log.Count, eng.ScanFolderIntoIndex(col, log.Add)));
        Assert.Equal(new[] { true, true, false, false }, Eng(tmp.Path, new()).CollectItems(2, 2, 10).Select(i => i.Indexed));   // Grunt Warrior、Ghoul
    }

    [Fact]
    public void Cancel_MidRun_StopsAndThrows()
    {
        using var tmp = new TempDir();
        var log = new List<string>();
        var eng = Eng(tmp.Path, log, o => o.MaxParallel = 1);
        int n = 0;
        // With one worker, stopping at the second OnCurrent lets only the first item finish.
        eng.OnCurrent = s => { if (++n == 2) eng.Cancelled = true; };
        Assert.Throws<OperationCanceledException>(() => eng.Run());
        Assert.Equal(new[] { "arthas.zip" }, Files(tmp.Sub("模型")));
        // The summary comes from Batch's finally block even though Run threw.
        Assert.StartsWith("已停止：成功 1", log.Last());
    }
}

/// <summary>自带数据的替身：一个 2.5 MB 的包，和一个 slug 带 / 的资源（主链接 404，只有镜像可用）。</summary>
public sealed class BigSite : IDisposable
{
    public readonly TempDir Data = new();
    public readonly byte[] Big = new byte[2_500_000];
    public readonly SiteFixture Site;

    public BigSite()
    {
        // A fixed seed keeps the content the same on every run.
        new Random(7).NextBytes(Big);
        var files = Directory.CreateDirectory(Data.Sub("files")).FullName;
        File.WriteAllBytes(Path.Combine(files, "big.bin"), Big);
        File.WriteAllBytes(Path.Combine(files, "small.bin"), Big.Take(5000).ToArray());
        File.WriteAllText(Data.Sub("catalog.csv"), "repo,id,slug,name,category,author,rating,rating_count,downloads,views,comments,tags,file,thumb\n"
            + "big.1,900001,big,Big File,Unit,Kael,1,1,1,1,1,,big.bin,big\nbig.1,900002,x/y,Broken Link,Unit,Kael,1,1,1,1,1,,small.bin,small\n");
        File.WriteAllText(Data.Sub("tags.csv"), "id,group,name\n");
        Site = new SiteFixture("--data", Data.Path);
    }

    public void Dispose() { Site.Dispose(); Data.Dispose(); }
}

public class EngineTransferTests : IClassFixture<BigSite>
{
    readonly BigSite _big;
    public EngineTransferTests(BigSite big) { _big = big; big.Site.Use(); }

    [Fact]
    public void BigFile_SegmentsByteEqual_PartContinuedOnlyWithResume()
    {
        using var tmp = new TempDir();
        var links = new List<string> { "https://www.hiveworkshop.com/threads/big.900001/" };
        var file = Path.Combine(tmp.Path, "模型", "big.bin");
        var log = new List<string>();
        // 2,500,000 bytes exceeds the 2 MiB threshold, so three segments are used.
        Eng(tmp.Path, log, o => o.Segments = 3).RunLinkList(links);
        Assert.Equal(_big.Big, File.ReadAllBytes(file));
        Assert.Contains(log, l => l.Contains("分 3 段"));

        // 分段下载中途停止：替身上的文件截短让第 2 段断流，重试时按停止；从 0 起写好的前段留作 .part，开着断点续传接着下
        var served = Path.Combine(_big.Data.Path, "files", "big.bin");
        var stop = Eng(tmp.Path, log, o => o.Segments = 2);
        stop.OnLog = s =>
        {
            // Cutting the served file to 1,250,001 bytes lets segment 0 (step 1,250,000) finish
            // while segment 1 receives one byte. The kept .part is therefore 1,250,001 bytes.
            if (s.Contains("分 2 段")) File.WriteAllBytes(served, _big.Big.Take(1_250_001).ToArray());
            if (s.Contains("重试")) { Thread.Sleep(300); stop.Cancelled = true; }
        };
        File.Delete(file);
        Assert.Throws<OperationCanceledException>(() => stop.RunLinkList(links));
        // Restores the full file before the resuming run.
        File.WriteAllBytes(served, _big.Big);
        Eng(tmp.Path, log, o => { o.Resume = true; o.Segments = 2; }).RunLinkList(links);
        Assert.Contains(log, l => l.Contains("断点续传"));
        Assert.Equal(_big.Big, File.ReadAllBytes(file));

        var mark = Enumerable.Repeat((byte)0xEE, 1 << 20).ToArray();   // 上次留下的半截（内容做了记号）
        foreach (var resume in new[] { true, false })
        {
            File.Delete(file);
            File.WriteAllBytes(file + ".part", mark);
            Eng(tmp.Path, log, o => { o.Resume = resume; o.Segments = 3; }).RunLinkList(links);
            // With resume, the marked 1 MiB prefix is kept and the rest is fetched; without
            // resume, the stale .part is discarded.
            Assert.True((resume ? mark.Concat(_big.Big.Skip(mark.Length)) : _big.Big).SequenceEqual(File.ReadAllBytes(file)), "resume=" + resume);
            Assert.False(File.Exists(file + ".part"));
        }
    }

    [Fact]
    public void MainLinkFails_MirrorUsed()
    {
        using var tmp = new TempDir();
        var log = new List<string>();
        var eng = Eng(tmp.Path, log);
        Assert.Equal(new[] { 1, 0, 0 }, EngineRunTests.Counts(eng, () => eng.RunLinkList(new() { "https://www.hiveworkshop.com/resources/broken.900002/" })));
        Assert.Equal(_big.Big.Take(5000), File.ReadAllBytes(Path.Combine(tmp.Path, "模型", "small.bin")));
        Assert.Contains(log, l => l.Contains("404") && l.Contains("改用镜像"));
    }
}
