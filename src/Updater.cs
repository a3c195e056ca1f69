/*
 * Updates the running exe from a key=value manifest named by WMC_UPDATE_URL. The path is Read,
 * Parse, IsNewer, then Download into PartFile, CheckHash, and Install, which swaps PartFile into
 * ExePath and keeps the old exe as .old. Install moves whatever PartFile holds, so the hash check
 * must come first. StartBackgroundCheck stores a task and the start arguments, which AttachToForm
 * later awaits and reuses to relaunch. CheckInteractively and SelfTest are console routes over the
 * same steps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace HiveDownloader
{
    /// <summary>更新：读清单（WMC_UPDATE_URL）、比较版本、下载校验、替换 exe，启动时后台检查并在窗口里询问。</summary>
    internal static class Updater
    {
        /// <summary>正在运行的 exe；更新就替换它（测试指向临时目录里的副本）。</summary>
        internal static string ExePath = typeof(Updater).Assembly.Location;
        /// <summary>
        /// The assembly version that manifest versions are compared against.
        /// </summary>
        static readonly Version Current = typeof(Updater).Assembly.GetName().Version;
        /// <summary>
        /// An already-completed null task, so AttachToForm's await yields null when no check was
        /// started.
        /// </summary>
        static Task<UpdateInfo> _check = Task.FromResult<UpdateInfo>(null);
        static string[] _args = new string[0];

        static string ManifestUrl => Environment.GetEnvironmentVariable("WMC_UPDATE_URL");
        static string OldFile => ExePath + ".old";          // 被替换下来的旧 exe
        static string PartFile => ExePath + ".download";    // 下载中的新 exe
        const string NoUrl = "未设置更新地址（环境变量 WMC_UPDATE_URL）";

        /// <summary>删掉上次更新留下的旧 exe 和没下完的文件；从不抛异常。</summary>
        public static void CleanupOldFiles()
        {
            // Each delete error, such as a still-locked file, is swallowed so startup continues.
            foreach (var p in new[] { OldFile, PartFile })
                try { File.Delete(p); } catch { }
        }

        /// <summary>控制台检查：0 已是最新，1 有新版本，2 无法判断。say 为 null 时写控制台。</summary>
        public static int CheckInteractively(Action<string> say)
        {
            say = say ?? Console.WriteLine;
            say("当前版本：" + Current.ToString(3));
            // 2 means "can't tell", distinct from 0 (current) and 1 (newer).
            if (string.IsNullOrEmpty(ManifestUrl)) { say(NoUrl + "，无法检查更新。"); return 2; }
            UpdateInfo u;
            try { u = Parse(Read(ManifestUrl)); }
            catch (Exception ex) { say("检查更新失败：" + ex.Message); return 2; }
            if (u == null) { say("更新清单无法识别：" + ManifestUrl); return 2; }
            say("最新版本：" + u.VersionText + "（" + u.Date + "）");
            if (u.Notes.Length > 0) say("更新说明：" + u.Notes);
            bool newer = IsNewer(u);
            say(newer ? "有新版本可以更新。" : "已是最新版本。");
            return newer ? 1 : 0;
        }

        /// <summary>逐步走一遍更新并打印结果；全部通过返回 0，否则返回失败的步骤号。不加 apply 不安装。</summary>
        public static int SelfTest(string manifest, bool apply)
        {
            // An explicit manifest wins over the variable. text and u pass between steps, so the
            // steps run in order and stop at the first failure.
            string src = manifest ?? ManifestUrl, text = null;
            UpdateInfo u = null;
            var steps = new (string Name, Func<string> Run)[]
            {
                ("读取清单", () => { if (string.IsNullOrEmpty(src)) throw new Exception(NoUrl); text = Read(src); return src; }),
                ("解析清单", () => { u = Parse(text) ?? throw new Exception("没有可识别的版本号"); return "版本 " + u.VersionText + "，日期 " + u.Date; }),
                ("比较版本", () => "当前 " + Current.ToString(3) + "，清单 " + u.VersionText + (IsNewer(u) ? "，是新版本" : "，不比当前新")),
                ("下载", () => Download(u) + "，" + new FileInfo(PartFile).Length + " 字节"),
                ("校验 SHA-256", () => { CheckHash(u); return "一致"; }),
                ("安装", () =>
                {
                    // Without apply, the downloaded file is removed so no .download stays beside
                    // the exe.
                    if (!apply) { File.Delete(PartFile); return "跳过（未加 --apply）"; }
                    Install();
                    return "已替换 " + ExePath + "，旧文件留作 " + Path.GetFileName(OldFile);
                }),
            };
            for (int i = 0; i < steps.Length; i++)
            {
                try { Console.WriteLine($"[{i + 1}] {steps[i].Name}：{steps[i].Run()}"); }
                catch (Exception ex)
                {
                    Console.WriteLine($"[{i + 1}] {steps[i].Name}：失败 —— {ex.Message}");
                    // Removes any partial download on failure, ignoring delete errors.
                    try { File.Delete(PartFile); } catch { }
                    // 1-based number of the failing step; e.g. a hash mismatch returns 5.
                    return i + 1;
                }
            }
            Console.WriteLine("更新自测全部通过。");
            return 0;
        }

        /// <summary>后台检查（不打扰用户：没设置、失败、没有新版本都不提示），记下启动参数。</summary>
        public static void StartBackgroundCheck(string[] args)
        {
            // The arguments are kept even when no check runs, for a later relaunch.
            _args = args;
            var url = ManifestUrl;
            if (string.IsNullOrEmpty(url)) return;
            _check = Task.Run(() =>
            {
                // Errors and versions that are not newer both yield null, which means nothing is
                // offered.
                try { var u = Parse(Read(url)); return u != null && IsNewer(u) ? u : null; }
                catch { return null; }
            });
        }

        /// <summary>窗口显示后，若后台发现新版本就询问；同意则下载、校验、安装、以相同参数启动新版并关闭窗口。</summary>
        public static void AttachToForm(Form f)
        {
            f.Shown += async (s, e) =>
            {
                var u = await _check;
                if (u == null) return;
                var msg = "发现新版本 " + u.VersionText + "（当前 " + Current.ToString(3) + "）\r\n发布日期：" + u.Date
                        + "\r\n\r\n" + u.Notes + "\r\n\r\n现在下载并更新吗？";
                if (MessageBox.Show(f, msg, "软件更新", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                try
                {
                    // Runs off the UI thread in this order, so a file with the wrong hash is never
                    // installed.
                    await Task.Run(() => { Download(u); CheckHash(u); Install(); });
                    // 按 Windows 命令行规则加引号：引号前和末尾的反斜杠加倍，引号写成 \"
                    Process.Start(ExePath, string.Join(" ", _args.Select(a => "\"" + Regex.Replace(a, @"(\\*)(""|$)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Length > 0 ? "\\\"" : "")) + "\"")));
                    // The new exe is started with the saved arguments, each quoted (C:\d\ becomes
                    // "C:\d\\" and a"b becomes "a\"b"). The window then closes.
                    f.Close();
                }
                catch (Exception ex)
                {
                    try { File.Delete(PartFile); } catch { }
                    MessageBox.Show(f, "更新失败：" + ex.Message, "软件更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
        }

        /// <summary>清单：网址或本地文件。清单里有哈希和下载地址，网址须是 https（本机地址除外）。</summary>
        static string Read(string src)
        {
            // Anything not starting with "http" is read as a local file path.
            if (!src.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return File.ReadAllText(src);
            var uri = new Uri(src);
            // Plain http is refused except for loopback hosts.
            if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback) throw new Exception("更新清单须用 https 地址：" + src);
            using (var wc = new WebClient { Encoding = Encoding.UTF8 }) return wc.DownloadString(src);
        }

        /// <summary>key=value 行读入 UpdateInfo；版本号认不出返回 null。</summary>
        static UpdateInfo Parse(string text)
        {
            var u = new UpdateInfo();
            // Only the first '=' splits, so values may contain '='. Trim removes the '\r' of CRLF
            // lines. Lines without a key or with unknown keys are ignored, and a repeated key
            // keeps its last value.
            foreach (var line in text.Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string v = line.Substring(eq + 1).Trim();
                switch (line.Substring(0, eq).Trim())
                {
                    case "version": u.VersionText = v; break;
                    case "url": u.Url = v; break;
                    case "url_alt": u.UrlAlt = v; break;
                    case "sha256": u.Sha256 = v; break;
                    case "notes": u.Notes = v; break;
                    case "date": u.Date = v; break;
                }
            }
            // Only the version decides validity; a missing url or sha256 surfaces later in
            // Download or CheckHash.
            return Version.TryParse(u.VersionText, out _) ? u : null;
        }

        // 按数字逐段比较（1.10 > 1.9）
        static bool IsNewer(UpdateInfo u) => Version.Parse(u.VersionText) > Current;

        /// <summary>先主线路、再兜底线路，下到 exe 旁；返回用上的地址。</summary>
        static string Download(UpdateInfo u)
        {
            Exception last = null;
            // Tries url and then url_alt, skipping empty ones; the first completed download wins.
            foreach (var url in new[] { u.Url, u.UrlAlt }.Where(x => x.Length > 0))
            {
                try { using (var wc = new WebClient()) wc.DownloadFile(url, PartFile); return url; }
                catch (Exception ex) { last = ex; }
            }
            // Only the last error's message is reported.
            throw new Exception(last?.Message ?? "清单里没有下载地址");
        }

        static void CheckHash(UpdateInfo u)
        {
            string h;
            // Lowercase hex without dashes, compared case-insensitively so an uppercase manifest
            // hash also matches.
            using (var sha = SHA256.Create()) using (var fs = File.OpenRead(PartFile))
                h = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            if (!h.Equals(u.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new Exception("SHA-256 不符（清单 " + u.Sha256 + "，实际 " + h + "）");
        }

        /// <summary>运行中的 exe 改名为 .old，新文件放到原位；放不上时旧 exe 还原。</summary>
        static void Install()
        {
            // Clears a leftover .old so the rename below has a free target.
            File.Delete(OldFile);
            File.Move(ExePath, OldFile);
            try { File.Move(PartFile, ExePath); }
            catch { File.Move(OldFile, ExePath); throw; }   // 新文件放不上：旧 exe 放回原位
        }
    }
}
