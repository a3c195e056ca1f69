/*
 * Renders every .mdx under the output folder to a PNG and keeps a CSV index of rendered models.
 * When texture roots are given, the texture cache is built and the roots handed to War3Shot before
 * rendering. Existing index rows are loaded first so onlyNew can skip models already indexed with
 * their PNG present; the index is rewritten in a finally block, so rows gathered before a stop or
 * exception are kept.
 */
using System.Text;

namespace HiveDownloader;

/// <summary>批量出图：outDir 下每个 .mdx 渲染到 模型截图\，并登记到 截图索引.csv。</summary>
internal static class ShotRunner
{
    public static void Run(string outDir, int size, bool onlyNew, string[] texRoots, int texMax, Action<string> log, Func<bool>? cancelled)
    {
        if (texRoots.Length > 0)
        {
            TexCache.Build(texRoots, log, texMax);
            War3Shot.ExtraRoots = new List<string>(texRoots);
        }
        string shotDir = Path.Combine(outDir, "模型截图"), csv = Path.Combine(shotDir, "截图索引.csv");
        Directory.CreateDirectory(shotDir);
        // 索引：png 文件名 → 整行（首列 png，带引号）
        var rows = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(csv))
            foreach (var line in File.ReadAllLines(csv, Encoding.UTF8).Skip(1))
                if (line.Length > 1) rows[line.Substring(1, Math.Max(0, line.IndexOf('"', 1) - 1))] = line;
        var models = Directory.GetFiles(outDir, "*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".mdx", StringComparison.OrdinalIgnoreCase) && !f.StartsWith(shotDir + Path.DirectorySeparatorChar))
            .OrderBy(f => f, StringComparer.Ordinal).ToList();
        log($"出图：{outDir} 下找到 {models.Count} 个模型");
        int ok = 0, bad = 0, skip = 0;
        bool mpqLogged = false;
        try
        {
            foreach (var mdx in models)
            {
                if (cancelled?.Invoke() == true) { log("已停止出图"); break; }
                string rel = mdx.Substring(outDir.Length).TrimStart('\\', '/');
                // The relative path is flattened into one name: "units\orc\a.mdx" becomes
                // "units_orc_a.png".
                string png = Path.ChangeExtension(rel, ".png").Replace('\\', '_').Replace('/', '_');
                string pngPath = Path.Combine(shotDir, png);
                if (onlyNew && rows.ContainsKey(png) && File.Exists(pngPath)) { skip++; continue; }
                bool done = War3Shot.Render(mdx, pngPath, size, out var info);
                // MPQ status is logged once, after the first render attempt.
                if (!mpqLogged && War3Shot.MpqStatus.Length > 0) { log("MPQ：" + War3Shot.MpqStatus); mpqLogged = true; }
                if (done) ok++; else bad++;
                log((done ? "出图 " : "出图失败 ") + rel + "：" + info);
                // Fields are quoted with inner quotes doubled; a successful rerender replaces the
                // old row, while a failure keeps it.
                if (done) rows[png] = string.Join(",", new[] { png, rel, info, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }.Select(s => "\"" + s.Replace("\"", "\"\"") + "\""));
            }
        }
        finally
        {
            File.WriteAllLines(csv, new[] { "截图,模型,信息,时间" }.Concat(rows.Values), Encoding.UTF8);
        }
        log($"出图完成：成功 {ok}，失败 {bad}，跳过已出图 {skip}，截图目录：{shotDir}");
    }
}
