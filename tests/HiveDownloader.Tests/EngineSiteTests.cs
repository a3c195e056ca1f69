using System.Diagnostics;
using Xunit;

namespace HiveDownloader.Tests;

/// <summary>HiveEngine 读站点：标签、预览筛选、缩略图、限流、取消、出错（对站点替身）。</summary>
[Collection("site")]
public class EngineSiteTests
{
    readonly SiteFixture _site;
    public EngineSiteTests(SiteFixture site) { _site = site; site.Use(); }

    /// <summary>测试用引擎：无间隔，日志收进 log。</summary>
    internal static HiveEngine Eng(string outDir, List<string> log, Action<Options>? set = null)
    {
        // Zero delay and jitter keep runs fast, and every test starts from Retries 1. set runs
        // afterwards, so a test can override any of these.
        var o = new Options { OutDir = outDir, DelayMs = 0, DelayJitterMs = 0, Retries = 1 };
        set?.Invoke(o);
        // The lock guards the shared list because the engine may log from a thread other than the
        // test's own.
        return new HiveEngine { Opt = o, OnLog = s => { lock (log) log.Add(s); } };
    }

    [Fact]
    public void FetchTags_GroupsWithChineseNames()
    {
        using var tmp = new TempDir();
        var tags = Eng(tmp.Path, new()).FetchTags("models.530");
        Assert.Equal(new[] { "Race|种族|9|Human|人类", "Race|种族|10|Orc|兽人", "Race|种族|11|Undead|不死族", "Race|种族|12|Night Elf|暗夜精灵",
                             "Type|类型|20|Hero|英雄", "Type|类型|21|Unit|单位", "Type|类型|22|Building|建筑" },
            tags.Select(t => $"{t.Group}|{t.GroupCn}|{t.Id}|{t.Name}|{t.Cn}"));
    }

    [Fact]
    public void CollectItems_ParsesTwoPagesAndAppliesEachFilter()
    {
        using var tmp = new TempDir();
        // Returns only the ids. The defaults cover pages 1–2 with a cap of 100, so each filter
        // assertion below changes one thing at a time.
        List<long> Ids(Action<Options>? set = null, int from = 1, int to = 2, int max = 100) =>
            Eng(tmp.Path, new(), set).CollectItems(from, to, max).Select(i => i.Id).ToList();

        var all = Eng(tmp.Path, new()).CollectItems(1, 2, 100);
        Assert.Equal(new long[] { 374059, 374101, 374102, 374103, 374104, 374105, 374106, 374107 }, all.Select(i => i.Id));
        var a = all[0];
        Assert.Equal(("models.530", "Arthas & Frostmourne", "Hero", 1, "Kael", 4.5, 12L, 1234L, 9L, 5678L),
            (a.Repo, a.Name, a.Category, a.Page, a.Author, a.Rating, a.RatingCount, a.Downloads, a.Comments, a.Views));
        Assert.Equal(("Human, Hero", "9,20", "12.9 KB", "/threads/arthas-death-knight.374059/", _site.Url + "/data/thumbs/374059_tn.jpg"),
            (a.Tags, string.Join(",", a.TagIds), a.SizeText, a.ThreadPath, a.ThumbUrl));
        // "12.9 KB" parses to about 12.9 × 1024 ≈ 13210 bytes; the range allows for the rounding
        // in the displayed text.
        Assert.InRange(a.SizeBytes, 12.85 * 1024, 12.95 * 1024);
        // all[4] is the first item of page 2. The names keep their angle brackets and quotes as
        // plain text.
        Assert.Equal((2, "Footman <Elite>", "Huntress \"Moon\" Rider", 712.0), (all[4].Page, all[2].Name, all[3].Name, all[2].SizeBytes));

        Assert.Equal(new long[] { 374101, 374103, 374104, 374107 }, Ids(o => o.Keywords = "moon, GRUNT"));   // 任一，名称+作者，不分大小写
        // The full-width comma also separates keywords. With RequireAllKeywords set, only the item
        // that matches both "moon" and "rider" remains.
        Assert.Equal(new long[] { 374103 }, Ids(o => { o.Keywords = "moon，rider"; o.RequireAllKeywords = true; }));
        Assert.Equal(new long[] { 374059, 374102, 374104, 374105, 374106 }, Ids(o => o.ExcludeWords = "moon"));
        Assert.Equal(new long[] { 374059, 374102, 374106 }, Ids(o => o.AuthorFilter = "kael"));
        Assert.Equal(new long[] { 374059, 374101, 374104, 374106 }, Ids(o => o.MinRating = 3.5));
        Assert.Equal(new long[] { 374101, 374106 }, Ids(o => o.MinDownloads = 1500));
        Assert.Equal(new long[] { 374059, 374102, 374106 }, Ids(o => o.TagIds.Add(9)));                     // 站点按标签筛，只剩一页
        Assert.Equal(new long[] { 374106 }, Ids(o => { o.TagIds.AddRange(new[] { 9, 12 }); o.MatchAllTags = true; }));
        Assert.Equal(new long[] { 374102, 374103, 374104, 374105, 374106, 374107 }, Ids(o => o.ExcludeTagIds.Add(20)));
        // The extra query string is passed through to the site, which then puts a page-3 item
        // (374108) first instead of 374059.
        Assert.Equal(374108, Ids(o => o.ExtraQuery = "order=rating")[0]);
        Assert.Equal(new long[] { 374059, 374101, 374102 }, Ids(o => o.PreviewLimit = 3));
        // max caps the total collected, even though the two pages hold more items.
        Assert.Equal(new long[] { 374059, 374101 }, Ids(max: 2));
        Assert.Equal(new long[] { 374104, 374105, 374106, 374107, 374108, 374109 }, Ids(from: 2, to: 9));   // 停在最后一页
        Assert.Empty(Ids(from: 5, to: 6));                                                                    // 超出最后一页
    }

    [Fact]
    public void Thumbnails_DecodedAndFitted_MissingImageFailsWithoutRetries()
    {
        using var tmp = new TempDir();
        var log = new List<string>();
        // Retries 3 lets the last assertion show that a 404 is not retried at all.
        var eng = Eng(tmp.Path, log, o => o.Retries = 3);
        var items = eng.CollectItems(1, 1, 2);
        foreach (var it in items)
        {
            using var img = Img.Decode(eng.DownloadBytes(it.ThumbUrl, 0));
            Assert.NotNull(img);
            using var th = Img.Thumb(img, 96);
            Assert.Equal((96, 96), (th.Width, th.Height));
        }
        var big = items[0].ThumbUrl.Replace("_tn.jpg", "");
        Assert.NotNull(Img.Decode(eng.DownloadBytes(big + ".jpg", 0)));
        Assert.Contains("404", Assert.Throws<Exception>(() => eng.DownloadBytes(big + ".webp", 0)).Message);
        Assert.DoesNotContain(log, l => l.Contains("重试"));
    }

    [Fact]
    public void RateLimit_CoolsDownSlowsDownAndFinishes()
    {
        using var tmp = new TempDir();
        var log = new List<string>();
        try
        {
            using var slow = new SiteFixture("--rate", "2");
            var eng = Eng(tmp.Path, log);
            Assert.Equal(10, eng.CollectItems(1, 3, 100).Count);
            Assert.Contains(log, l => l.Contains("429") && l.Contains("冷却 1 秒"));
            // Besides the 1-second cooldown, the engine raises its own delay from 0 to at least
            // 100 ms after being throttled.
            Assert.True(eng.Opt.DelayMs >= 100);
        }
        finally { _site.Use(); }
    }

    [Fact]
    public void Errors_DeadSiteAndWrongProxyAfterRetries_ProxyUsed_CancelEndsAWait()
    {
        using var tmp = new TempDir();
        try
        {
            // 本机地址 Mono 不走代理，所以用假主机名；替身也能当代理
            foreach (var (site, proxy) in new[] { ("http://127.0.0.1:1", ""), ("http://hive.invalid", "http://127.0.0.1:1") })
            {
                var log = new List<string>();
                // In the first pair nothing listens on port 1, so every attempt is refused. In the
                // second pair the .invalid host cannot resolve, so a "refused" error shows the
                // request went to the dead proxy instead.
                Environment.SetEnvironmentVariable("WMC_HIVE_SITE", site);
                var ex = Assert.Throws<Exception>(() => Eng(tmp.Path, log, o => { o.Retries = 2; o.Proxy = proxy; }).FetchTags("models.530"));
                Assert.Matches("已重试 2 次.*refused", ex.Message);
                Assert.Equal(2, log.Count(l => l.Contains("重试")));
            }
            Assert.Equal(7, Eng(tmp.Path, new(), o => o.Proxy = "127.0.0.1:" + new Uri(_site.Url).Port).FetchTags("models.530").Count);
        }
        finally { _site.Use(); }

        // A 30-second delay would hold FetchTags far past the 2-second limit, so finishing in time
        // shows that setting Cancelled cuts the wait short.
        var eng = Eng(tmp.Path, new(), o => o.DelayMs = 30000);
        var sw = Stopwatch.StartNew();
        var t = Task.Run(() => eng.FetchTags("models.530"));
        Thread.Sleep(300);
        eng.Cancelled = true;
        Assert.Throws<OperationCanceledException>(() => t.GetAwaiter().GetResult());
        Assert.True(sw.ElapsedMilliseconds < 2000, sw.ElapsedMilliseconds + " ms");
    }
}
