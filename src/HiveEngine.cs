/*
 * Fetches repository listing pages from the site over HTTP, parses each resource block into a
 * HiveItem, and filters the items against the options for preview and download. Every request here
 * goes through Get, which waits out the jittered delay and any shared long pause, and through
 * Retry, which repeats failed attempts; Fetch combines these with Ok and Copy to return a complete
 * body. Pages walks from a start page until the requested end or the last page shown, updating
 * _page and _total as it goes. The Cancelled flag is polled during every wait, so setting it from
 * another thread stops requests with OperationCanceledException.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;

namespace HiveDownloader;

// 站点一侧：地址、HTTP（间隔/重试/限流/超时/代理/取消）、页面解析、筛选、标签、预览
public partial class HiveEngine
{
    const string Hive = "https://www.hiveworkshop.com";
    public static string AppDir => AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// When the environment variable holds a non-empty value it replaces the default site; a
    /// trailing slash is trimmed so Abs can append paths that start with '/'.
    /// </summary>
    public static string Site => (Environment.GetEnvironmentVariable("WMC_HIVE_SITE") is { Length: > 0 } s ? s : Hive).TrimEnd('/');

    /// <summary>
    /// Requests read these options live, and Get also writes a slower DelayMs back into them when
    /// the site throttles.
    /// </summary>
    public Options Opt = new();
    /// <summary>
    /// Volatile so a cancel set from another thread is seen by the polling loops in Pause and Wait.
    /// </summary>
    public volatile bool Cancelled;
    public Action<string>? OnLog, OnCurrent;
    public Action<int>? OnPercent;
    public Action<int, int, int, int, int, int>? OnStats;

    /// <summary>
    /// Runs once per process, in the static constructor, before the first engine is used.
    /// </summary>
    static HiveEngine() => ServicePointManager.DefaultConnectionLimit = 64;   // 并发数 × 分段数 条连接

    /// <summary>仓库 key 的中文名（MainForm.Repos 标签里 " (" 前的部分）；不认识的 key 原样返回。</summary>
    public static string PresetName(string key)
    {
        // Each repo entry is read as a label at index 0 and a key at index 1; for example a label
        // "Units (units)" gives "Units".
        foreach (var r in MainForm.Repos)
            if (r[1] == key) { int i = r[0].IndexOf(" ("); return i < 0 ? r[0] : r[0].Substring(0, i); }
        return key;
    }

    // 标签组/标签的中文名；表里没有的保持英文
    static readonly Dictionary<string, string> Cn = new()
    {
        ["Race"] = "种族", ["Human"] = "人类", ["Orc"] = "兽人", ["Night Elf"] = "暗夜精灵", ["Undead"] = "不死族",
        ["Type"] = "类型", ["Hero"] = "英雄", ["Unit"] = "单位", ["Building"] = "建筑",
    };

    void Log(string s) => OnLog?.Invoke(s);

    /// <summary>Hive 的绝对地址改到 Site 上；相对路径接在 Site 后面。</summary>
    static string Abs(string url) =>
        url.StartsWith(Hive, StringComparison.OrdinalIgnoreCase) ? Site + url.Substring(Hive.Length)
        : url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : Site + (url.StartsWith("/") ? "" : "/") + url;

    // ===================== HTTP =====================
    HttpClient? _http;
    /// <summary>
    /// Guards lazy creation of the shared client and the DelayMs backoff in Get.
    /// </summary>
    readonly object _lock = new();
    /// <summary>
    /// Random is not thread-safe, so Delay locks on it before drawing jitter.
    /// </summary>
    static readonly Random Rnd = new();
    long _restUntil;   // 长暂停：所有请求都等到这个时刻（Ticks）

    /// <summary>
    /// Opt.Proxy is read only when the client is first built under the lock.
    /// </summary>
    HttpClient Http
    {
        get
        {
            lock (_lock)
            {
                if (_http != null) return _http;
                var h = new HttpClientHandler();   // 代理留空＝系统默认
                var p = Opt.Proxy.Trim();
                if (p.Length > 0) { h.Proxy = new WebProxy(p.Contains("://") ? p : "http://" + p); h.UseProxy = true; }
                // The client's own timeout is disabled because Wait enforces Opt.TimeoutMs itself
                // while polling for cancellation.
                _http = new HttpClient(h) { Timeout = Timeout.InfiniteTimeSpan };
                _http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 HiveDownloader/1.4");
                return _http;
            }
        }
    }

    /// <summary>可取消的等待（也等长暂停结束）。</summary>
    void Pause(int ms)
    {
        // The deadline is whichever is later, now plus ms or the shared rest time, so a short
        // delay still honours a long pause.
        long until = Math.Max(DateTime.UtcNow.Ticks + ms * TimeSpan.TicksPerMillisecond, Interlocked.Read(ref _restUntil));
        for (; ; )
        {
            if (Cancelled) throw new OperationCanceledException();
            long left = until - DateTime.UtcNow.Ticks;
            if (left <= 0) return;
            // Sleeps in slices of at most 50 ms so a cancel is noticed quickly; the +1 keeps the
            // sleep above zero when under a millisecond is left.
            Thread.Sleep((int)Math.Min(50, left / TimeSpan.TicksPerMillisecond + 1));
        }
    }

    /// <summary>
    /// Jitter is a multiple of 10 ms; with DelayMs 500 and DelayJitterMs 250, Next(26) gives 0 to
    /// 25, so the wait is 500 to 750 ms in steps of 10.
    /// </summary>
    int Delay() { lock (Rnd) return Opt.DelayMs + 10 * Rnd.Next(Opt.DelayJitterMs / 10 + 1); }

    /// <summary>等任务完成；停止或超过 TimeoutMs 没有结果时 abort 并抛出。</summary>
    T Wait<T>(Task<T> t, Action abort)
    {
        // The stopwatch starts once per call, so TimeoutMs limits each awaited operation; Copy
        // gets a per-read limit by calling Wait for every read.
        var idle = Stopwatch.StartNew();
        while (!((IAsyncResult)t).AsyncWaitHandle.WaitOne(50))
            if (Cancelled || idle.ElapsedMilliseconds > Opt.TimeoutMs)
            {
                // abort cancels the send or disposes the response so the pending operation is torn
                // down before the exception leaves.
                abort();
                if (Cancelled) throw new OperationCanceledException();
                throw new TimeoutException($"{Opt.TimeoutMs / 1000.0:0.#} 秒内没有收到新数据");
            }
        // GetResult rethrows the task's own exception rather than an AggregateException.
        return t.GetAwaiter().GetResult();
    }

    /// <summary>一次 GET（先等间隔；429 时按 Retry-After 冷却、放慢后重发），返回读完响应头的应答。</summary>
    HttpResponseMessage Get(string url, int? delayMs, long from = -1, long to = -1)
    {
        // Loops only on 429; any other status, success or not, is returned for Ok to judge.
        for (; ; )
        {
            // An explicit delayMs replaces the jittered default; both still wait for the shared
            // pause.
            Pause(delayMs ?? Delay());
            var req = new HttpRequestMessage(HttpMethod.Get, Abs(url));
            // With to below zero the range is open-ended, e.g. from 1000 asks for byte 1000 to the
            // end.
            if (from >= 0) req.Headers.Range = new RangeHeaderValue(from, to >= 0 ? to : null);
            var cts = new CancellationTokenSource();
            // Returns once headers arrive, leaving the body to be streamed by Copy; on timeout or
            // stop Wait cancels the token.
            var r = Wait(Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token), cts.Cancel);
            if ((int)r.StatusCode != 429) return r;
            // Without a Retry-After delta, including a date-form header, the cooldown falls back
            // to 5 seconds.
            int s = (int)(r.Headers.RetryAfter?.Delta?.TotalSeconds ?? 5);
            r.Dispose();
            // The slowdown persists in Opt for later requests: 400 ms becomes 600, and 0 or 50
            // become 100 because of the floor.
            lock (_lock) Opt.DelayMs = Math.Max(100, Opt.DelayMs * 3 / 2);
            Log($"      站点限流（429），冷却 {s} 秒后重试；请求间隔放慢到 {Opt.DelayMs} ms");
            Pause(s * 1000);
        }
    }

    /// <summary>非 2xx 抛出；4xx 不再重试（ProtocolError）。</summary>
    static HttpResponseMessage Ok(HttpResponseMessage r)
    {
        // 4xx becomes a ProtocolError WebException, which Retry treats as final; 5xx becomes
        // HttpRequestException and is retried.
        if (r.IsSuccessStatusCode) return r;
        r.Dispose();
        var m = $"HTTP {(int)r.StatusCode} {r.ReasonPhrase}";
        throw (int)r.StatusCode < 500 ? new WebException(m, WebExceptionStatus.ProtocolError) : new HttpRequestException(m);
    }

    /// <summary>失败后再试 Opt.Retries 次；仍失败时抛出带原因的中文错误。</summary>
    T Retry<T>(string url, Func<T> f)
    {
        // Makes at most Retries + 1 attempts; with Retries 2 the attempts run at n = 0, 1, 2 and
        // the third failure is thrown. Cancellation is excluded by the filter, so a stop is not
        // retried.
        for (int n = 0; ; n++)
            try { return f(); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // GetBaseException reaches the innermost cause so the log and error text show the
                // real reason.
                var why = ex.GetBaseException().Message;
                if (n >= Opt.Retries || ex is WebException { Status: WebExceptionStatus.ProtocolError })
                    throw new Exception($"请求失败{(n > 0 ? $"（已重试 {n} 次）" : "")}：{Abs(url)}：{why}", ex);
                // No extra backoff here; the next attempt still waits the normal request delay
                // inside Get.
                Log($"      第 {n + 1} 次请求失败（{why}），重试 …");
            }
    }

    /// <summary>把应答正文写进 dst；每次读都受超时与停止约束。</summary>
    void Copy(HttpResponseMessage r, Stream dst, Action<int>? got)
    {
        // Opening the stream and each read go through Wait with r.Dispose as the abort, so a
        // stalled read is broken by disposing the response.
        using var src = Wait(r.Content.ReadAsStreamAsync(), r.Dispose);
        var buf = new byte[81920];
        for (int n; (n = Wait(src.ReadAsync(buf, 0, buf.Length), r.Dispose)) > 0;) { dst.Write(buf, 0, n); got?.Invoke(n); }
    }

    /// <summary>
    /// Each attempt sends a fresh GET and fills a new buffer.
    /// </summary>
    byte[] Fetch(string url, int? delayMs) => Retry(url, () =>
    {
        using var r = Ok(Get(url, delayMs));
        var ms = new MemoryStream();
        Copy(r, ms, null);
        // A body whose length differs from Content-Length counts as a failed attempt and is
        // retried; without the header no length check is made.
        if (r.Content.Headers.ContentLength is long len && ms.Length != len) throw new IOException($"数据不完整（{ms.Length}/{len} 字节）");
        return ms.ToArray();
    });

    /// <summary>
    /// Bodies are decoded as UTF-8 whatever charset the server declares.
    /// </summary>
    string GetText(string url) => Encoding.UTF8.GetString(Fetch(url, null));

    /// <summary>等 delayMs 后取一个地址（站内相对或绝对）的内容。</summary>
    public byte[] DownloadBytes(string url, int delayMs) => Fetch(url, delayMs);

    // ===================== 解析 =====================
    static readonly Regex BlockRx = new(@"<div class=""resource"" data-id=""(\d+)"" data-category=""([^""]*)"">(.*?)</div>", RegexOptions.Singleline);
    static string Dec(string s) => WebUtility.HtmlDecode(s).Trim();
    /// <summary>
    /// Strips thousands separators; anything unparsable, including an empty string, gives 0, e.g.
    /// "1,234" gives 1234.
    /// </summary>
    static long Num(string s) => long.TryParse(s.Replace(",", "").Trim(), out var v) ? v : 0;
    /// <summary>
    /// Returns the first group of the first match, or an empty string when nothing matches.
    /// </summary>
    static string Find(string s, string pattern) => Regex.Match(s, pattern).Groups[1].Value;

    /// <summary>按一个 resource 块填写条目（Repo、Page 不动）。</summary>
    static void Fill(HiveItem it, Match b)
    {
        // Group 3 holds the block's inner markup up to the first closing div.
        string s = b.Groups[3].Value;
        it.Id = Num(b.Groups[1].Value);
        it.Category = Dec(b.Groups[2].Value);
        // Fields that are not found come out as empty strings, since unmatched groups have empty
        // values.
        var t = Regex.Match(s, @"class=""resource-title"" href=""([^""]*)"">([^<]*)<");
        it.ThreadPath = Dec(t.Groups[1].Value);
        it.Name = Dec(t.Groups[2].Value);
        it.Author = Dec(Find(s, @"class=""resource-author""[^>]*>([^<]*)<"));
        var src = Dec(Find(s, @"class=""resource-thumb"" src=""([^""]*)"""));
        // Thumbnail paths are made absolute against Site; a missing thumbnail leaves ThumbUrl
        // empty.
        it.ThumbUrl = src.Length > 0 ? Abs(src) : "";
        var rt = Regex.Match(s, @"class=""resource-rating"" data-count=""([^""]*)"">([^<]*)<");
        it.RatingCount = Num(rt.Groups[1].Value);
        // Parsed with the invariant culture so "4.5" reads the same under any system locale; a
        // failed parse leaves 0.
        double.TryParse(rt.Groups[2].Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out it.Rating);
        // Stats come from dt/dd pairs keyed by the trimmed label; missing labels read as empty and
        // parse to 0.
        var st = Regex.Matches(s, @"<dt>([^<]*)</dt>\s*<dd>([^<]*)</dd>").Cast<Match>()
            .ToDictionary(m => m.Groups[1].Value.Trim(), m => Dec(m.Groups[2].Value));
        string V(string k) => st.TryGetValue(k, out var v) ? v : "";
        it.Downloads = Num(V("Downloads")); it.Views = Num(V("Views")); it.Comments = Num(V("Comments"));
        it.SizeText = V("Size");
        // Sizes scale by powers of 1024: "1.5 MB" gives 1.5 × 1024² = 1572864 bytes. The unit is
        // lowered before the lookup so "Kb" finds index 1; no match leaves SizeBytes as it was.
        var sz = Regex.Match(it.SizeText, @"([\d.,]+)\s*(bytes|KB|MB|GB)", RegexOptions.IgnoreCase);
        if (sz.Success)
            it.SizeBytes = double.Parse(sz.Groups[1].Value.Replace(",", ""), CultureInfo.InvariantCulture)
                * Math.Pow(1024, Array.IndexOf(new[] { "bytes", "kb", "mb", "gb" }, sz.Groups[2].Value.ToLowerInvariant()));
        // Ids and names come from the same matches, so TagIds and Tags stay in the same order.
        var tags = Regex.Matches(s, @"data-tag=""(\d+)""[^>]*>([^<]*)<").Cast<Match>().ToList();
        it.TagIds = tags.Select(m => (int)Num(m.Groups[1].Value)).ToArray();
        it.Tags = string.Join(", ", tags.Select(m => Dec(m.Groups[2].Value)));
    }

    /// <summary>
    /// Repo and Page are set here because Fill leaves them alone; IsIndexed is then checked for
    /// each item.
    /// </summary>
    List<HiveItem> ParseItems(string html, int page) => BlockRx.Matches(html).Cast<Match>().Select(b =>
    {
        var it = new HiveItem { Repo = Opt.RepoKey, Page = page };
        Fill(it, b);
        it.Indexed = IsIndexed(it);
        return it;
    }).ToList();

    /// <summary>仓库第 1 页的标签面板，附中文名。</summary>
    public List<TagInfo> FetchTags(string repoKey)
    {
        // Tags are read from page 1 only, without any filter query.
        var html = GetText($"/repositories/{repoKey}/?page=1");
        var list = new List<TagInfo>();
        // Options are matched inside each group's own markup; names absent from Cn get empty
        // Chinese fields.
        foreach (Match g in Regex.Matches(html, @"<div class=""tag-group"" data-group=""([^""]*)"">(.*?)</div>", RegexOptions.Singleline))
            foreach (Match t in Regex.Matches(g.Groups[2].Value, @"value=""(\d+)"">([^<]*)<"))
            {
                var ti = new TagInfo { Id = (int)Num(t.Groups[1].Value), Group = Dec(g.Groups[1].Value), Name = Dec(t.Groups[2].Value) };
                ti.GroupCn = Cn.TryGetValue(ti.Group, out var gc) ? gc : "";
                ti.Cn = Cn.TryGetValue(ti.Name, out var c) ? c : "";
                list.Add(ti);
            }
        return list;
    }

    // ===================== 筛选 =====================
    static string[] Words(string s) => s.ToLowerInvariant().Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(w => w.Trim()).Where(w => w.Length > 0).ToArray();

    /// <summary>
    /// Keyword, exclude and author lists are split on ASCII or full-width commas and compared
    /// lowercased as substrings.
    /// </summary>
    bool Match(HiveItem it)
    {
        // Keywords and exclude words search name and author together, so keyword "orc" also
        // matches an item by author "Orcish".
        var hay = (it.Name + " " + it.Author).ToLowerInvariant();
        var kw = Words(Opt.Keywords);
        if (kw.Length > 0 && !(Opt.RequireAllKeywords ? kw.All(hay.Contains) : kw.Any(hay.Contains))) return false;
        if (Words(Opt.ExcludeWords).Any(hay.Contains)) return false;
        var au = Words(Opt.AuthorFilter);
        // The author filter passes when any listed word appears in the author alone.
        if (au.Length > 0 && !au.Any(it.Author.ToLowerInvariant().Contains)) return false;
        // Thresholds compare against parsed values, so an item whose rating could not be parsed
        // counts as 0.
        if (it.Rating < Opt.MinRating || it.Downloads < Opt.MinDownloads) return false;
        // When tags are not verified locally, tag filtering rests on the tag parameters sent in
        // Pages.
        if (!Opt.VerifyTagsLocally) return true;
        if (Opt.TagIds.Count > 0 && !(Opt.MatchAllTags ? Opt.TagIds.All(it.TagIds.Contains) : Opt.TagIds.Any(it.TagIds.Contains))) return false;
        return !Opt.ExcludeTagIds.Any(it.TagIds.Contains);
    }

    /// <summary>
    /// Progress of the current Pages walk, updated before each page is checked against the limit.
    /// </summary>
    int _page, _total;

    /// <summary>逐页取仓库（到 to 页或最后一页为止），每页返回筛选后的条目。</summary>
    IEnumerable<List<HiveItem>> Pages(int from, int to)
    {
        // Selected tags become repeated parameters and ExtraQuery is appended as is, e.g. tags 5
        // and 9 give "&tag=5&tag=9".
        string q = string.Concat(Opt.TagIds.Select(t => "&tag=" + t)) + (Opt.ExtraQuery.Length > 0 ? "&" + Opt.ExtraQuery : "");
        // Start pages below 1 are clamped to 1.
        for (int p = Math.Max(1, from); ; p++)
        {
            var html = GetText($"/repositories/{Opt.RepoKey}/?page={p}{q}");
            // The last page is the highest number among pager links; a page without a pager counts
            // as 1.
            int last = Regex.Matches(html, @"class=""page""[^>]*>(\d+)<").Cast<Match>().Select(m => (int)Num(m.Groups[1].Value)).DefaultIfEmpty(1).Max();
            // A to of 0 or less means no bound but the last page; to 10 with 7 pages gives a total
            // of 7.
            _page = p; _total = to > 0 ? Math.Min(to, last) : last;
            // Normally reached when the start page is already beyond the total.
            if (p > _total) { Log($"第 {p} 页已超出最后一页（共 {last} 页）。"); yield break; }
            var all = ParseItems(html, p);
            var hits = all.Where(Match).ToList();
            Log($"第 {p}/{_total} 页：{all.Count} 个资源，符合条件 {hits.Count} 个");
            // The iterator is lazy: the next page is fetched only when the caller asks for more,
            // so breaking out stops further requests.
            yield return hits;
            if (p >= _total) yield break;
        }
    }

    /// <summary>预览：from~to 页里符合条件的条目，最多 max 个（且不超过预览上限）。</summary>
    public List<HiveItem> CollectItems(int from, int to, int max)
    {
        // LoadIndex runs before any page is parsed, since ParseItems calls IsIndexed for each
        // item.
        LoadIndex();
        // cap is the smaller of max and PreviewLimit; with max 500 and limit 200 the walk stops
        // after the page that reaches 200.
        int cap = Math.Min(max, Opt.PreviewLimit);
        var list = new List<HiveItem>();
        foreach (var hits in Pages(from, to))
        {
            list.AddRange(hits);
            // The last page read may overshoot the cap, so the result is trimmed with Take.
            if (list.Count >= cap) break;
        }
        return list.Take(cap).ToList();
    }
}
