/*
 * Runs download batches against the resource site. A batch resets the counters, reloads the index
 * CSV, and then feeds items to a pool of worker threads. The items come from repository pages, a
 * checked list or pasted links. Each worker reads the resource page when it has no direct link,
 * then tries the main link and the mirror in turn. The file is written through resume,
 * multi-segment or single-stream transfer into a temporary file that is then renamed into place.
 * Saved items are appended to the index and optionally unzipped. Totals are reported through
 * OnStats, and the in-memory index sets are guarded by a lock on _ids.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;

namespace HiveDownloader;

// 下载一侧：批量运行、单个下载（续传/分段/镜像）、解压、已收录索引
public partial class HiveEngine
{
    /// <summary>
    /// Worker threads update these with Interlocked. _claimed counts the limit slots reserved by
    /// finished and in-progress items, so parallel workers never exceed Opt.Limit successes.
    /// </summary>
    int _ok, _skip, _fail, _claimed;
    /// <summary>
    /// Progress window of the current page: percent = _pcBase + finished fraction × _pcSpan. With a
    /// single page the span is the whole 100.
    /// </summary>
    double _pcBase, _pcSpan = 100;
    /// <summary>
    /// Utf8Bom is used only when a CSV is created, so a BOM starts the file. Appended rows use Utf8
    /// so no second BOM lands mid-file.
    /// </summary>
    static readonly Encoding Utf8Bom = new UTF8Encoding(true), Utf8 = new UTF8Encoding(false);

    string RepoDir => Path.Combine(Opt.OutDir, Safe(Opt.RepoName));
    /// <summary>
    /// Removes characters Windows rejects in file names and control characters, then trims. The
    /// result may be empty.
    /// </summary>
    static string Safe(string s) => Regex.Replace(s, @"[\\/:*?""<>|\x00-\x1f]", "").Trim();
    /// <summary>
    /// Under 1 MiB shows KB, otherwise MB; e.g. 13210 → "12.9 KB" and 2500000 → "2.38 MB".
    /// </summary>
    static string Size(long b) => b < 1 << 20 ? $"{b / 1024.0:0.#} KB" : $"{b / 1048576.0:0.##} MB";
    /// <summary>
    /// A field is quoted only if it holds a comma, quote or line break, and inner quotes are
    /// doubled: Huntress "Moon" Rider → "Huntress ""Moon"" Rider". Every row ends with CRLF.
    /// </summary>
    static string Csv(params string[] f) =>
        string.Join(",", f.Select(s => s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"")) + "\r\n";

    // ===================== 运行 =====================
    /// <summary>按仓库页码批量：逐页筛选后下载（或只列清单）。</summary>
    public void Run() => Batch($"开始：{Opt.RepoName}（{Opt.RepoKey}）第 {Opt.StartPage}~{(Opt.EndPage > 0 ? Opt.EndPage.ToString() : "最后")} 页"
        + $"{(Opt.ListOnly ? "，只列清单" : "")} → {Opt.OutDir}", () =>
    {
        var list = new List<HiveItem>();
        int first = Math.Max(1, Opt.StartPage);
        foreach (var hits in Pages(first, Opt.EndPage))
        {
            // Pages first.._total share 100%, recomputed for every page; e.g. first=1 and _total=4
            // give a span of 25, and page 3 starts at 50.
            _pcSpan = 100.0 / (_total - first + 1); _pcBase = (_page - first) * _pcSpan;
            OnStats?.Invoke(_page, _total, _ok, _skip, _fail, 0);
            if (!Opt.ListOnly) DownloadAll(hits);
            else
                foreach (var it in hits.Take(Opt.Limit > 0 ? Opt.Limit - list.Count : hits.Count))
                {
                    list.Add(it);
                    Log($"  [{list.Count}] {it.Name} | {it.Author} | 评分 {it.Rating:0.##} | 下载 {it.Downloads} | {it.SizeText} | {it.Tags}{(it.Indexed ? " | 已收录" : "")}");
                }
            // The page counts as complete here even if the limit cut it short.
            OnPercent?.Invoke((int)(_pcBase + _pcSpan));
            // List mode counts listed rows, while download mode counts only new saves, so skipped
            // or failed items never use up the limit.
            if (Opt.Limit > 0 && (Opt.ListOnly ? list.Count : _ok) >= Opt.Limit) { Log($"已达到数量上限 {Opt.Limit}。"); break; }
        }
        if (!Opt.ListOnly) return;
        Directory.CreateDirectory(Opt.OutDir);
        var f = Path.Combine(Opt.OutDir, Safe(Opt.RepoName) + "_清单.csv");
        // Ratings use the invariant culture, so the decimal separator is '.' on any locale.
        File.WriteAllText(f, Csv("id", "name", "category", "author", "rating", "downloads", "size", "tags", "url")
            + string.Concat(list.Select(it => Csv(it.Id.ToString(), it.Name, it.Category, it.Author, it.Rating.ToString(CultureInfo.InvariantCulture),
                it.Downloads.ToString(), it.SizeText, it.Tags, it.ThreadUrl))), Utf8Bom);
        Log($"清单：{list.Count} 项 → {f}");
    });

    /// <summary>下载预览页勾选的条目。</summary>
    public void RunItemList(List<HiveItem> items) => Batch($"开始下载勾选的 {items.Count} 项 → {RepoDir}", () => DownloadAll(items));

    /// <summary>下载链接：资源页（threads/resources/bundles 的 slug.id）或带 token 的直链。</summary>
    public void RunLinkList(List<string> urls) => Batch($"开始下载 {urls.Count} 个链接 → {RepoDir}", () => DownloadAll(urls.Select(u =>
    {
        // Group 1 is the numeric id after the last dot of the slug; group 2 matches only direct
        // /download?token= links. For example, /threads/ghoul.374105/ yields id 374105 as a page
        // link.
        var m = Regex.Match(u, @"/(?:threads|resources|bundles)/[^/?#]*\.(\d+)(/download\?token=)?");
        // Unrecognised entries become null and are dropped by OfType, so they count as neither
        // skipped nor failed.
        if (!m.Success) { Log($"  无法识别的链接，跳过：{u}"); return null; }
        bool direct = m.Groups[2].Success;
        // Exactly one of ThreadPath and DownloadPath is set; One reads the page only when
        // DownloadPath is empty.
        return new HiveItem { Id = Num(m.Groups[1].Value), ThreadPath = direct ? "" : u, DownloadPath = direct ? u : "" };
    }).OfType<HiveItem>().ToList()));

    void Batch(string head, Action body)
    {
        // Everything is reset so a reused engine starts each batch from zero.
        _ok = _skip = _fail = _claimed = 0; _page = _total = 1; _pcBase = 0; _pcSpan = 100;
        // Reloads from disk so rows written by earlier runs or folder scans are recognised.
        LoadIndex();
        Log(head);
        bool done = false;
        try { body(); done = true; }
        finally
        {
            OnStats?.Invoke(_page, _total, _ok, _skip, _fail, 0);
            // Logged in finally, so the summary appears on success, stop and error while the
            // exception still propagates. done is false whenever body threw, and Cancelled then
            // separates a stop from an error.
            Log($"{(done ? "全部完成" : Cancelled ? "已停止" : "出错中断")}：成功 {_ok}，跳过 {_skip}，失败 {_fail}；已收录索引 {IndexCount} 条");
        }
        // Reached only when body did not throw and at least one file was saved.
        if (Opt.AutoShot && !Opt.ShotOnly && _ok > 0) DoShots();
    }

    /// <summary>n 个线程同时跑 body(i)，等全部结束；有异常时抛出第一个。</summary>
    static void Threads(int n, Action<int> body)
    {
        Exception? err = null;
        var ts = Enumerable.Range(0, n).Select(i => new Thread(() =>
        {
            // Only the first exception is kept: CompareExchange stores ex only while err is still
            // null.
            try { body(i); } catch (Exception ex) { Interlocked.CompareExchange(ref err, ex, null); }
        }) { IsBackground = true }).ToList();
        ts.ForEach(t => t.Start());
        // Every thread is joined before rethrowing, so no worker is still running when the caller
        // sees the error.
        ts.ForEach(t => t.Join());
        // Rethrows with the worker's original stack trace.
        if (err != null) ExceptionDispatchInfo.Capture(err).Throw();
    }

    /// <summary>MaxParallel 个条目同时下载，成功数到 Limit 为止。</summary>
    void DownloadAll(List<HiveItem> items)
    {
        // next is the shared cursor (pre-increment makes the first index 0), done counts finished
        // items for progress, and cap is unlimited when Limit is 0.
        int next = -1, done = 0, cap = Opt.Limit > 0 ? Opt.Limit : int.MaxValue;
        Threads(Math.Max(1, Opt.MaxParallel), _ =>
        {
            for (; ; )
            {
                // A slot is reserved before an item is taken. With Limit 2 and three workers, the
                // third reservation sees 3 > 2, releases it and stops.
                if (Interlocked.Increment(ref _claimed) > cap) { Interlocked.Decrement(ref _claimed); return; }
                int i = Interlocked.Increment(ref next);
                // The slot is released when the list is exhausted or the item was not newly saved
                // (skip or failure), so later items can still reach the limit; a success keeps its
                // slot.
                if (i >= items.Count || !One(items[i], i + 1)) Interlocked.Decrement(ref _claimed);
                if (i >= items.Count) return;
                // Adds the finished fraction of this list to the page base; e.g. span 50, base 0
                // and 3 of 4 done → (int)37.5 = 37.
                OnPercent?.Invoke((int)(_pcBase + _pcSpan * Interlocked.Increment(ref done) / items.Count));
                OnStats?.Invoke(_page, _total, _ok, _skip, _fail, i + 1);
            }
        });
    }

    // ===================== 单个下载 =====================
    /// <summary>下载一项：资源页取下载链接，主链接失败改用镜像；返回是否新存下。</summary>
    bool One(HiveItem it, int n)
    {
        OnCurrent?.Invoke($"[{n}] {Label(it)}");
        try
        {
            // The index check comes before any request, so indexed items cost no traffic.
            if (Opt.OnlyUnindexed && IsIndexed(it)) return Skip(it, "已收录");
            // The resource page supplies the download links, and when BlockRx matches it also
            // fills in the item's details.
            if (it.DownloadPath.Length == 0)
            {
                var html = GetText(it.ThreadPath);
                var b = BlockRx.Match(html);
                if (b.Success) Fill(it, b);
                it.DownloadPath = Dec(Find(html, @"class=""button download"" href=""([^""]*)"""));
                it.DownloadPathAlt = Dec(Find(html, @"class=""button download-alt"" href=""([^""]*)"""));
            }
            Exception? err = null;
            // Tries the main link, then the mirror, skipping empty ones. The first Save that
            // returns ends the loop, whether it saved or skipped.
            foreach (var url in new[] { it.DownloadPath, it.DownloadPathAlt }.Where(u => u.Length > 0))
            {
                if (err != null) Log($"      主链接失败（{err.Message}），改用镜像：{url}");
                try { return Save(it, url); }
                catch (Exception ex) when (ex is not OperationCanceledException) { err = ex; }
            }
            // err is null only when neither link was present.
            throw err ?? new Exception("资源页上没有下载链接");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            it.Status = "失败"; it.Error = ex.Message;
            Interlocked.Increment(ref _fail);
            Log($"  ✘ 失败：{Label(it)}：{ex.Message}");
            return false;
        }
    }

    static string Label(HiveItem it) => it.Name.Length > 0 ? it.Name : it.ThreadPath + it.DownloadPath;

    /// <summary>
    /// Always returns false so callers can return it as "not newly saved".
    /// </summary>
    bool Skip(HiveItem it, string why)
    {
        it.Status = "跳过";
        Interlocked.Increment(ref _skip);
        Log($"  - 跳过（{why}）：{Label(it)}");
        return false;
    }

    bool Save(HiveItem it, string url)
    {
        // The first response stays open: its headers choose the name and transfer mode, and in the
        // plain case its body is streamed as is.
        var r = Retry(url, () => Ok(Get(url, null)));
        var cd = r.Content.Headers.ContentDisposition;
        // The name comes from Content-Disposition (filename* first, then filename), or else from
        // the unescaped last segment of the URL path. Quotes are trimmed and illegal characters
        // removed.
        string name = Safe((cd?.FileNameStar ?? cd?.FileName ?? Uri.UnescapeDataString(Path.GetFileName(new Uri(Abs(url)).AbsolutePath.TrimEnd('/')))).Trim('"'));
        if (it.Name.Length == 0) it.Name = Path.GetFileNameWithoutExtension(name);
        Directory.CreateDirectory(RepoDir);
        string path = Path.Combine(RepoDir, name), tmp = path + ".part";
        // With SkipExisting or OnlyUnindexed, an existing final file is kept and its path is
        // recorded.
        if ((Opt.SkipExisting || Opt.OnlyUnindexed) && File.Exists(path))
        {
            r.Dispose(); it.SavedPath = path;
            return Skip(it, "文件已存在");
        }
        // The length is -1 when the server sends none. to then becomes -2, which Part treats as
        // "to the end".
        long total = r.Content.Headers.ContentLength ?? -1;
        bool ranges = r.Headers.AcceptRanges.Contains("bytes");
        long have = Opt.Resume && File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
        // Resume needs a non-empty .part no longer than the file and byte-range support. For
        // example, a 1 MiB part of a 2,500,000-byte file requests 1048576..2499999.
        if (have > 0 && have <= total && ranges)
        {
            r.Dispose();
            Log($"      断点续传：{name} 已有 {Size(have)}");
            Part(url, tmp, have, total - 1, null);
        }
        else
        {
            // Without resume, any stale .part is discarded before a fresh write.
            File.Delete(tmp);
            // Segmenting needs at least 2 << 20 = 2,097,152 bytes and range support. It writes to
            // .seg, which Segments renames to .part only on failure.
            if (Opt.Segments > 1 && ranges && total >= 2 << 20)
            {
                r.Dispose();
                Segments(url, tmp = path + ".seg", total);
            }
            else Part(url, tmp, 0, total - 1, r);
        }
        // The old target is deleted first because File.Move does not replace an existing file.
        File.Delete(path);
        File.Move(tmp, path);
        it.SavedPath = path; it.SavedBytes = new FileInfo(path).Length; it.Status = "已下载"; it.Indexed = true;
        // The normalised name is indexed along with the id, so IsIndexed can match by name when
        // the id differs or is unknown.
        AddIndex(it.Id, it.Repo, it.Name, HiveItem.Norm(it.Name), path, it.SavedBytes);
        int ok = Interlocked.Increment(ref _ok);
        Log($"  ✔ {it.Name} → {name}（{Size(it.SavedBytes)}）");
        Unpack(path);
        // Every 20th success sets _restUntil to ten times delay+jitter ahead; e.g. DelayMs 1500
        // and jitter 500 give 20 s.
        if (Opt.LongPause && ok % 20 == 0)
        {
            int ms = 10 * (Opt.DelayMs + Opt.DelayJitterMs);
            Interlocked.Exchange(ref _restUntil, DateTime.UtcNow.Ticks + ms * TimeSpan.TicksPerMillisecond);
            Log($"已下载 {ok} 个，长暂停 {ms / 1000.0:0.#} 秒 …");
        }
        return true;
    }

    /// <summary>把 url 的 [from, to] 写进文件的同一位置（to &lt; 0＝到结尾）；失败后从已写到处续传，自己重试。moved 收到已写到的位置。</summary>
    void Part(string url, string file, long from, long to, HttpResponseMessage? first, Action<long>? moved = null)
    {
        // pos is the next byte to write and survives attempts, so each retry asks only for what
        // remains.
        long pos = from;
        Retry(url, () =>
        {
            // A range that is already complete returns at once, as when a resumed .part already
            // holds every byte.
            if (to >= 0 && pos > to) return 0;
            // The caller's response is used once and then cleared, so later attempts issue fresh
            // range requests.
            using var r = first ?? Ok(Get(url, null, pos, to));
            first = null;
            // A 200 instead of 206 means the full body is coming, so writing restarts at 0.
            if (r.StatusCode == HttpStatusCode.OK) pos = 0;   // 站点没按 Range 给：从头来
            // FileShare.ReadWrite lets segment threads open the same file at once, each writing
            // its own region.
            using (var fs = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            {
                // In open-ended mode the file is cut to pos so no tail of a longer earlier write
                // remains.
                if (to < 0) fs.SetLength(pos);
                fs.Position = pos;
                Copy(r, fs, n => { pos += n; moved?.Invoke(pos); });
            }
            // A bounded range must end exactly at to+1; a short body throws so this attempt counts
            // as failed.
            if (to >= 0 && pos != to + 1) throw new IOException($"连接中断（{pos - from}/{to + 1 - from} 字节）");
            return 0;
        });
    }

    /// <summary>≥2MB 且支持 Range：分 Segments 段同时下到同一个文件；停止或失败时从 0 起连续写好的前段留作 .part。</summary>
    void Segments(string url, string file, long total)
    {
        int k = Opt.Segments;
        // Ceiling division: total 2,500,000 with k=3 gives step 833,334, so the segments end at
        // 833334, 1666668 and 2500000.
        long step = (total + k - 1) / k;
        // The clamp shortens the last segment when total is not a multiple of k.
        long End(int i) => Math.Min(total, (i + 1) * step);                 // 第 i 段结尾之后的位置
        // Part's moved callback updates at[i] as segment i writes.
        var at = Enumerable.Range(0, k).Select(i => i * step).ToArray();   // 各段已写到的位置
        Log($"      分 {k} 段下载（{Size(total)}）");
        // The file is pre-sized so each segment can write at its own offset.
        using (var fs = new FileStream(file, FileMode.Create)) fs.SetLength(total);
        try { Threads(k, i => Part(url, file, i * step, End(i) - 1, null, p => at[i] = p)); }
        catch
        {
            // The file is cut where the first unfinished segment stopped, keeping only a
            // contiguous prefix from 0. With k=2 and step 1,250,000, if segment 0 is done and
            // segment 1 got one byte, 1,250,001 bytes are kept.
            using (var fs = new FileStream(file, FileMode.Open)) fs.SetLength(at.Where((p, i) => p < End(i)).First());
            File.Move(file, Path.ChangeExtension(file, ".part"));
            throw;
        }
    }

    /// <summary>只解 zip：解到同名文件夹，或摊平到统一目录（同名同大小跳过，同名不同内容加 _2、_3…）。</summary>
    void Unpack(string zip)
    {
        if (!(Opt.Extract || Opt.FlatExtract) || !zip.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) return;
        string dir = Opt.FlatExtract ? (Opt.FlatDir.Length > 0 ? Opt.FlatDir : RepoDir)
            : Path.Combine(Path.GetDirectoryName(zip)!, Path.GetFileNameWithoutExtension(zip));
        int n = 0, same = 0;
        try
        {
            // The trailing separator stops a sibling such as "huntress2" from passing the prefix
            // test for "huntress".
            string root = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;   // 文件夹模式：条目都须落在这下面
            using (var z = ZipFile.OpenRead(zip))
                foreach (var e in z.Entries.Where(e => e.Name.Length > 0))
                {
                    // Flat mode keeps only the entry's file name and drops its folders. Flat
                    // returns null for a same-name, same-size duplicate.
                    var dest = Opt.FlatExtract ? Flat(dir, Safe(e.Name), e.Length) : Path.GetFullPath(Path.Combine(dir, e.FullName));
                    // In folder mode, an entry resolving outside root aborts extraction through
                    // the IOException handler below.
                    if (!Opt.FlatExtract && !dest!.StartsWith(root, StringComparison.Ordinal)) throw new IOException("条目路径跳出解压目录：" + e.FullName);
                    if (dest == null) { same++; continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    e.ExtractToFile(dest, true);
                    n++;
                }
            Log($"      解压 {n} 个文件{(same > 0 ? $"（同名同大小跳过 {same} 个）" : "")} → {dir}");
            // The zip is deleted only after every entry was handled; any failure keeps it.
            if (Opt.DeleteZipAfterExtract) { File.Delete(zip); Log($"      已删除压缩包 {Path.GetFileName(zip)}"); }
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException) { Log($"      解压失败：{ex.Message}"); }
    }

    static string? Flat(string dir, string name, long size)
    {
        // Tries name, name_2, name_3… and returns the first free path, or null once a candidate
        // has the same size. With arthas.mdx (5 bytes) and arthas_2.mdx (7 bytes) present, a
        // 3604-byte entry goes to arthas_3.mdx.
        for (int k = 1; ; k++)
        {
            var p = Path.Combine(dir, k == 1 ? name : Path.GetFileNameWithoutExtension(name) + "_" + k + Path.GetExtension(name));
            if (!File.Exists(p)) return p;
            if (new FileInfo(p).Length == size) return null;
        }
    }

    // ===================== 已收录索引 =====================
    readonly HashSet<long> _ids = new();
    readonly HashSet<string> _norms = new();
    /// <summary>
    /// Counts data rows read or appended, not distinct ids.
    /// </summary>
    public int IndexCount { get; private set; }
    static readonly string[] ResExt = { ".zip", ".rar", ".7z", ".w3x", ".w3m", ".w3n", ".mdx", ".mdl", ".blp", ".tga", ".dds", ".mp3", ".wav", ".ogg" };

    public string IndexFile() => Opt.IndexPath.Length > 0 ? Opt.IndexPath : Path.Combine(Opt.OutDir, "已收录索引.csv");

    public void LoadIndex()
    {
        // The lock on _ids also guards _norms and the index file.
        lock (_ids)
        {
            _ids.Clear(); _norms.Clear(); IndexCount = 0;
            if (!File.Exists(IndexFile())) return;
            // Skip(1) drops the header.
            foreach (var line in File.ReadAllLines(IndexFile(), Encoding.UTF8).Skip(1))
            {
                // The appended comma lets the last field match too. Quoted fields lose their outer
                // quotes and get doubled quotes undone, which reverses Csv.
                var c = Regex.Matches(line + ",", @"(""(?:[^""]|"""")*""|[^,""]*),").Cast<Match>()
                    .Select(m => m.Groups[1].Value is var v && v.StartsWith("\"") ? v.Substring(1, v.Length - 2).Replace("\"\"", "\"") : v).ToList();
                // Rows with fewer than four fields, such as blank lines, are neither loaded nor
                // counted.
                if (c.Count < 4) continue;
                // Id 0, written for scanned entries, is never added.
                if (Num(c[0]) > 0) _ids.Add(Num(c[0]));
                if (c[3].Length > 0) _norms.Add(c[3]);
                IndexCount++;
            }
        }
    }

    bool IsIndexed(HiveItem it)
    {
        // Matches by id or by a non-empty normalised name; an empty normalised name never matches.
        lock (_ids) return _ids.Contains(it.Id) || HiveItem.Norm(it.Name) is { Length: > 0 } n && _norms.Contains(n);
    }

    void AddIndex(long id, string repo, string name, string norm, string file, long bytes)
    {
        lock (_ids)
        {
            var f = IndexFile();
            // The header with a BOM is written only when the file is created; later rows are
            // appended without one.
            if (!File.Exists(f))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(f))!);
                File.WriteAllText(f, Csv("id", "repo", "name", "norm", "file", "bytes", "time"), Utf8Bom);
            }
            File.AppendAllText(f, Csv(id.ToString(), repo, name, norm, file, bytes.ToString(), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")), Utf8);
            if (id > 0) _ids.Add(id);
            _norms.Add(norm);
            IndexCount++;
        }
    }

    /// <summary>把文件夹里的子文件夹名、资源文件名（按规范化名）补录进索引，返回补录条数。</summary>
    public int ScanFolderIntoIndex(string folder, Action<string> log)
    {
        int n = 0;
        // Takes every subfolder name and every file name whose lowercased extension is in ResExt,
        // recursively.
        var names = Directory.GetDirectories(folder, "*", SearchOption.AllDirectories).Select(d => (path: d, name: Path.GetFileName(d)))
            .Concat(Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Where(f => ResExt.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .Select(f => (path: f, name: Path.GetFileNameWithoutExtension(f))));
        foreach (var (path, name) in names)
        {
            var norm = HiveItem.Norm(name);
            // AddIndex updates _norms, so a folder "Ghoul" and a file ghoul.mdx in the same scan
            // add a single row.
            if (norm.Length == 0 || IsIndexed(new HiveItem { Name = name })) continue;
            // Folders are recorded with 0 bytes, since File.Exists is false for them.
            AddIndex(0, "", name, norm, path, File.Exists(path) ? new FileInfo(path).Length : 0);
            log($"  补录：{name}（{path}）");
            n++;
        }
        return n;
    }
}
