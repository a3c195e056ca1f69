/*
 * Chooses a run mode from the command-line arguments before any window is created. The modes are a
 * console update check or update self-test, a screenshot mode that renders MainForm at a chosen
 * scale, a headless mode driven by HiveEngine, and the normal GUI with a background update check.
 * The branches are tested in a fixed order and each returns, so the first matching mode wins.
 * Console modes attach to the parent console and rebind standard output through ConOut so text
 * prints in the console's code page.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace HiveDownloader
{
    static class Program
    {
        /// <summary>
        /// With -1 this attaches to the parent process's console and returns false when there is
        /// none, such as after a double-click launch.
        /// </summary>
        [DllImport("kernel32.dll")] static extern bool AttachConsole(int dwProcessId);
        [DllImport("kernel32.dll")] static extern int GetConsoleOutputCP();
        [STAThread]
        static void Main(string[] args)
        {
            // Runs before any argument is inspected, so every mode, including the console and
            // screenshot modes, does this cleanup.
            Updater.CleanupOldFiles();

            // ---------- 检查 / 自测更新（不开窗体，结果写控制台）----------
            if (HasFlag(args, "--check-update") || HasFlag(args, "--检查更新"))
            {
                try { AttachConsole(-1); } catch { }
                try { Console.SetOut(ConOut()); } catch { }
                // The updater's return value becomes the process exit code, so a calling script
                // can test the result.
                Environment.ExitCode = Updater.CheckInteractively(null);
                return;
            }
            // UpdArg returns null when the flag is absent and "" when it has no value, and "" is
            // passed on as null to SelfTest.
            var updTest = UpdArg(args, "--更新自测");
            if (updTest != null)
            {
                try { AttachConsole(-1); } catch { }
                try { Console.SetOut(ConOut()); } catch { }
                Environment.ExitCode = Updater.SelfTest(updTest.Length == 0 ? null : updTest,
                                                       HasFlag(args, "--apply"));
                return;
            }

            // ---------- 界面截图模式 ----------
            if (args.Length > 1 && args[0] == "--qa")
            {
                // The layout is "--qa outDir [scale]", and a missing scale means "1", which leaves
                // the form unscaled.
                string qaScale = args.Length > 2 ? args[2].Trim() : "1";
                // --qa out            原始尺寸
                // --qa out font:s     仅字体比例
                // --qa out s          整体放大 s
                bool fontScalingMode = qaScale.StartsWith("font:", StringComparison.OrdinalIgnoreCase);
                float qaFactor = 1f;
                // For "font:1.25" the text "1.25" is parsed with the invariant culture, so a dot
                // works under any locale, and unparseable text falls back to 1, which skips both
                // scaling branches.
                try { qaFactor = float.Parse(fontScalingMode ? qaScale.Substring(5) : qaScale, System.Globalization.CultureInfo.InvariantCulture); }
                catch { qaFactor = 1f; }
                var qaForm = new MainForm();
                if (fontScalingMode && qaFactor != 1f)
                    qaForm.Font = new System.Drawing.Font(qaForm.Font.FontFamily, qaForm.Font.Size * qaFactor);
                qaForm.Show();
                // Pumps pending messages so the form is laid out and painted before it is scaled
                // or captured, since no Application.Run loop exists in this mode.
                Application.DoEvents();
                if (!fontScalingMode && qaFactor != 1f)
                {
                    // Scaling the whole form multiplies control sizes and positions, and it is
                    // applied after Show so it acts on the laid-out controls.
                    qaForm.Scale(new System.Drawing.SizeF(qaFactor, qaFactor));
                    Application.DoEvents();
                }
                qaForm.QaShots(args[1]);
                qaForm.Close();
                qaForm.Dispose();
                return;
            }

            // Headless mode is only recognised as the first argument, and UiScale.Init is not
            // called on this path or the screenshot path.
            if (args.Length > 0 && args[0] == "--headless")
            {
                Headless(args);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            UiScale.Init();
            var f = new MainForm();
            // With --no-update, both the background check and the hookup to the form are skipped.
            if (!HasFlag(args, "--no-update"))
            {
                Updater.StartBackgroundCheck(args);
                Updater.AttachToForm(f);
            }
            Application.Run(f);
        }

        /// <summary>
        /// Matches whole arguments anywhere in the list, ignoring case, so "--CHECK-UPDATE" also
        /// counts.
        /// </summary>
        static bool HasFlag(string[] a, string key)
        {
            for (int i = 0; i < a.Length; i++)
                if (a[i].Equals(key, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>取 --参数 值；不带值返回 ""（仅自测），都没有返回 null。</summary>
        static string UpdArg(string[] a, string key)
        {
            // For example "--更新自测 1.2" gives "1.2", "--更新自测 --apply" gives "" because the next
            // item starts with "-", and "--更新自测=x" gives "x", and unlike HasFlag the match is
            // case-sensitive.
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] == key)
                    return (i + 1 < a.Length && !a[i + 1].StartsWith("-")) ? a[i + 1] : "";
                if (a[i].StartsWith(key + "=", StringComparison.Ordinal))
                    return a[i].Substring(key.Length + 1);
            }
            return null;
        }

        /// <summary>
        /// Builds an Options object from the arguments, then runs exactly one job: indexing a
        /// folder, or processing links followed by a screenshot run, a texture-cache build or a
        /// repository run.
        /// </summary>
        static void Headless(string[] args)
        {
            // 附加到调用方的控制台（若通过命令行启动则有输出；从资源管理器双击则静默运行）
            bool hasConsole = false;
            try
            {
                // hasConsole later decides whether the run ends by waiting for Enter, so a
                // windowless launch exits without blocking.
                hasConsole = AttachConsole(-1);
                if (hasConsole)
                    Console.SetOut(ConOut());
            }
            catch { }

            var opt = new Options
            {
                OutDir = Path.Combine(HiveEngine.AppDir, "下载"),
            };
            var links = new System.Collections.Generic.List<string>();
            string scanFolder = null;
            // Starts at 1 to skip "--headless", and an option that needs a value is ignored when
            // it is the last argument.
            for (int i = 1; i < args.Length; i++)
            {
                var a = args[i];
                // --repo resets the display name to the preset name, so a --name given before
                // --repo is overwritten while one given after it survives.
                if (a == "--repo" && i + 1 < args.Length)      { opt.RepoKey = args[++i]; opt.RepoName = HiveEngine.PresetName(opt.RepoKey); }
                else if (a == "--name" && i + 1 < args.Length) { opt.RepoName = args[++i]; }
                else if (a == "--pages" && i + 1 < args.Length)
                {
                    // "--pages 3-7" sets pages 3 to 7, "--pages 5" sets both ends to 5, and any
                    // other text leaves the pages unchanged.
                    var m = Regex.Match(args[++i], @"(\d+)\s*-\s*(\d+)");
                    if (m.Success) { opt.StartPage = int.Parse(m.Groups[1].Value); opt.EndPage = int.Parse(m.Groups[2].Value); }
                    else if (int.TryParse(args[i], out int p)) { opt.StartPage = p; opt.EndPage = p; }
                }
                else if (a == "--out" && i + 1 < args.Length)  { opt.OutDir = args[++i]; }
                else if (a == "--limit" && i + 1 < args.Length){ opt.Limit = int.Parse(args[++i]); }
                else if (a == "--kw" && i + 1 < args.Length)   { opt.Keywords = args[++i]; }
                else if (a == "--ex" && i + 1 < args.Length)   { opt.ExcludeWords = args[++i]; }
                else if (a == "--author" && i + 1 < args.Length) { opt.AuthorFilter = args[++i]; }
                else if (a == "--min-rating" && i + 1 < args.Length) { opt.MinRating = double.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture); }
                else if (a == "--min-downloads" && i + 1 < args.Length) { opt.MinDownloads = long.Parse(args[++i]); }
                else if (a == "--query" && i + 1 < args.Length)  { opt.ExtraQuery = args[++i]; }
                else if (a == "--delay" && i + 1 < args.Length) { opt.DelayMs = int.Parse(args[++i]); }
                else if (a == "--proxy" && i + 1 < args.Length) { opt.Proxy = args[++i]; }
                else if (a == "--segments" && i + 1 < args.Length) { opt.Segments = Math.Max(1, int.Parse(args[++i])); }
                else if (a == "--jobs" && i + 1 < args.Length) { opt.MaxParallel = Math.Max(1, int.Parse(args[++i])); }
                else if (a == "--index" && i + 1 < args.Length) { opt.IndexPath = args[++i]; }
                else if (a == "--scan-index" && i + 1 < args.Length) { scanFolder = args[++i]; }
                else if (a == "--jitter" && i + 1 < args.Length) { opt.DelayJitterMs = int.Parse(args[++i]); }
                else if (a == "--no-long-pause") { opt.LongPause = false; }
                else if (a == "--exclude-tags" && i + 1 < args.Length)
                {
                    // Takes a comma-separated id list and skips entries that are not integers,
                    // such as "4, x ,9", which adds 4 and 9.
                    foreach (var tgs in args[++i].Split(','))
                        if (int.TryParse(tgs.Trim(), out int etagId)) opt.ExcludeTagIds.Add(etagId);
                }
                else if (a == "--shots")
                {
                    opt.AutoShot = true; opt.ShotOnly = true;
                    // The output folder after --shots is optional and is taken only when the next
                    // argument does not begin with "--".
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("--")) opt.OutDir = args[++i];
                }
                else if (a == "--shot-size" && i + 1 < args.Length) { opt.ShotSize = int.Parse(args[++i]); }
                else if (a == "--auto-shot") { opt.AutoShot = true; }
                else if (a == "--all-shots") { opt.OnlyNewShot = false; }
                else if (a == "--tex-cache" && i + 1 < args.Length) { opt.TexRoots.Add(args[++i]); }
                else if (a == "--tex-max" && i + 1 < args.Length) { opt.TexMax = int.Parse(args[++i]); }
                else if (a == "--tags" && i + 1 < args.Length) { foreach (var tg in args[++i].Split(',')) if (int.TryParse(tg.Trim(), out int tagId)) opt.TagIds.Add(tagId); }
                else if (a == "--match-all-tags") { opt.MatchAllTags = true; }
                else if (a == "--only-new") { opt.OnlyUnindexed = true; }
                else if (a == "--list") { opt.ListOnly = true; }
                else if (a == "--extract") { opt.Extract = true; }
                else if (a == "--flat-extract") { opt.FlatExtract = true; }
                else if (a == "--flat-dir" && i + 1 < args.Length) { opt.FlatDir = args[++i]; }
                else if (a == "--all") { opt.RequireAllKeywords = true; }
                else if (a == "--link" && i + 1 < args.Length) { links.Add(args[++i]); }
            }

            // --scan-index <文件夹>：把磁盘里已有的压缩包登记进索引
            if (scanFolder != null)
            {
                // Folder indexing returns before any download, even when links or repository
                // options were also given, and the index is loaded first so the scan adds to the
                // entries already there.
                var e = new HiveEngine { Opt = opt };
                e.OnLog = s => Console.WriteLine(s);
                e.LoadIndex();
                int n = e.ScanFolderIntoIndex(scanFolder, s => Console.WriteLine(s));
                Console.WriteLine($"扫描完成：补录 {n} 条，索引文件 {e.IndexFile()}，现有 {e.IndexCount} 条。");
                if (hasConsole) { Console.WriteLine("按回车退出..."); try { Console.ReadLine(); } catch { } }
                return;
            }

            var engine = new HiveEngine { Opt = opt };
            engine.OnLog = s => Console.WriteLine(s);
            engine.OnCurrent = s => Console.WriteLine("    > " + s);
            try
            {
                if (links.Count > 0)
                {
                    // When RepoName still holds the same value as RepoKey, the link batch is
                    // labelled "指定下载".
                    if (opt.RepoName == opt.RepoKey) opt.RepoName = "指定下载";
                    // Links are processed before any repository work, whatever other options are
                    // present.
                    engine.RunLinkList(links);
                }
                bool haveRepoArgs = false;
                // Only the raw argument names are checked, so any of these flags counts as a
                // request for a repository run even if its value was missing.
                foreach (var t in args) if (t == "--repo" || t == "--pages" || t == "--kw" || t == "--tags" || t == "--list" || t == "--limit" || t == "--only-new" || t == "--scan-index" || t == "--ex" || t == "--author" || t == "--min-rating" || t == "--min-downloads" || t == "--query" || t == "--all" || t == "--exclude-tags" || t == "--match-all-tags") { haveRepoArgs = true; break; }
                // For example, "--headless --link X" only downloads X, while "--headless --link X
                // --pages 1" also runs the repository pass.
                bool onlyLinks = links.Count > 0 && !haveRepoArgs;
                if (onlyLinks) Console.WriteLine("（本轮只处理指定链接，不再顺带扫仓库；要扫仓库请加 --repo/--pages 等参数）");
                // Precedence is a screenshots-only run first, then a texture-cache build when any
                // --tex-cache root was given, then the repository run unless only links were
                // requested.
                if (opt.AutoShot && opt.ShotOnly)
                {
                    ShotRunner.Run(opt.OutDir, opt.ShotSize, opt.OnlyNewShot,
                        opt.TexRoots.ToArray(), opt.TexMax, s => Console.WriteLine(s), null);
                }
                else if (opt.TexRoots.Count > 0)
                {
                    engine.BuildTexCacheOnly();
                }
                else if (!onlyLinks) engine.Run();
            }
            catch (Exception ex) { Console.WriteLine("错误: " + ex.Message); }
            // Waits for Enter only when attached to a console, so the caller's window shows the
            // result before the process exits.
            if (hasConsole) { Console.WriteLine("完成，按回车退出..."); try { Console.ReadLine(); } catch { } }
        }

        /// <summary>
        /// 把 Console 输出绑到当前控制台的输出代码页，取不到时用 Console.OutputEncoding。
        /// </summary>
        static StreamWriter ConOut()
        {
            // Stays 0 if the call fails, which selects Console.OutputEncoding below, and
            // GetEncoding failing for the code page falls back the same way.
            int cp = 0;
            try { cp = GetConsoleOutputCP(); } catch { }
            Encoding enc;
            try { enc = cp > 0 ? Encoding.GetEncoding(cp) : Console.OutputEncoding; }
            catch { enc = Console.OutputEncoding; }
            // AutoFlush writes each line straight away, so the paths that return without flushing
            // lose no output.
            return new StreamWriter(Console.OpenStandardOutput(), enc) { AutoFlush = true };
        }
    }
}
