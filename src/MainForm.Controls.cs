/*
 * Holds the repository presets and builds the first tab: the repository combo, the filter fields,
 * the download settings and the buttons that start runs. Repos pairs a display label with the
 * repository key used by the site, and each combo entry is the two joined by spaces so
 * RepoKeyFromCombo can pull the key back out. Controls are made with the small factories T, C, N,
 * B, L, Head and Note, stacked with Row and AddRow into one vertical table. The controls are
 * stored in form fields that BuildOptions reads later.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HiveDownloader
{
    public partial class MainForm
    {
        // ---------- 仓库预设 ----------
        internal static readonly string[][] Repos = new string[][] {
            new string[] {"模型 (Models)", "models.530"},
            new string[] {"图标 (Icons)", "icons.541"},
            new string[] {"皮肤 (Skins)", "skins.552"},
            new string[] {"整合包 (Packs)", "packs.542"},
            new string[] {"重制HD模型 (Reforged HD)", "reforged-hd-models.766"},
            new string[] {"重制HD图标", "reforged-hd-icons.771"},
            new string[] {"重制HD皮肤", "reforged-hd-skins.768"},
            new string[] {"移植模型 (Ported Models)", "ported-models.767"},
            new string[] {"移植图标 (Ported Icons)", "ported-icons.770"},
            new string[] {"移植皮肤 (Ported Skins)", "ported-skins.769"},
            new string[] {"修复的原版重制模型", "fixed-original-reforged-models.784"},
            new string[] {"AI生成图标", "ai-generated-icons.799"},
            new string[] {"AI生成音效", "ai-generated-sounds.807"},
            new string[] {"界面 (UI)", "user-interface.779"},
            new string[] {"模板 (Templates)", "templates.751"},
            new string[] {"技能与系统", "spells-and-systems.569"},
            new string[] {"地图 (Maps)", "maps.564"},
            new string[] {"音效 (Sounds)", "sounds.783"},
            new string[] {"工具 (Tools)", "tools.560"},
            new string[] {"星际争霸2资源", "starcraft-ii-resources.675"},
        };

        // ---------- Tab①：仓库 + 筛选 + 下载设置 ----------
        void BuildTab1(TabPage p)
        {
            // The tab gets a scrolling panel holding one auto-sizing column, so the long settings
            // list can scroll on small windows.
            var panel = ScrollHost();
            p.Controls.Add(panel);
            var t = VBox();
            panel.Controls.Add(t);

            // DropDown style allows free typing, so a pasted address or slug.id works as well as a
            // listed entry.
            cboRepo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 420, Margin = new Padding(2, 3, 6, 2) };
            foreach (var r in Repos) cboRepo.Items.Add(r[0] + "   " + r[1]);
            // The first preset (models) is selected at start, so a key is always available until
            // the user edits the text.
            cboRepo.SelectedIndex = 0;

            AddRow(t, Head("1. 选择仓库"));
            AddRow(t, Row(L("仓库："), cboRepo));
            AddRow(t, Row(Note("也可粘贴仓库地址或 slug.id（如 models.530）")));

            // T takes the initial text and a width in pixels; the empty end page means no upper
            // page limit.
            txtStartPage = T("1", 52); txtEndPage = T("", 62);
            txtKeywords = T("", 200); txtExclude = T("", 190);
            txtAuthor = T("", 110); txtExtra = T("", 160); txtLimit = T("0", 56);
            chkAllKw = C("全部命中", false);
            // N takes minimum, maximum, start value, step and width: rating runs 0–5 in steps of
            // 0.5.
            numRating = N(0, 5, 0, 0.5M, 64);
            numDownloads = N(0, 1000000, 0, 10, 78);

            AddRow(t, Head("2. 筛选条件（留空＝不过滤）"));
            AddRow(t, Row(L("页码："), txtStartPage, L("~"), txtEndPage, Note("（结束页留空＝到最后一页）")));
            AddRow(t, Row(L("关键词："), txtKeywords, chkAllKw));
            AddRow(t, Row(Note("多个词用逗号分隔，默认任一命中；匹配“名称 + 作者”")));
            AddRow(t, Row(L("排除词："), txtExclude, L("作者："), txtAuthor));
            AddRow(t, Row(L("最低评分："), numRating, L("最低下载量："), numDownloads, L("最多下载："), txtLimit));
            AddRow(t, Row(L("附加参数："), txtExtra, Note("如 tag=9、order=rating")));
            lblTagSummary = L("（未选择）"); lblTagSummary.ForeColor = Color.FromArgb(0, 90, 160);
            // Switches to the tag tab and starts a fetch at once; LoadTagsAsync ignores the call
            // while a fetch is still running.
            btnGotoTags = B("选择标签…", 92); btnGotoTags.Click += (s, e) => { tabs.SelectedIndex = 1; LoadTagsAsync(); };
            AddRow(t, Row(L("已选标签："), lblTagSummary, btnGotoTags));
            chkListOnly = C("只列清单不下载", false);
            AddRow(t, Row(chkListOnly));

            // ---- 下载设置 ----
            AddRow(t, Head("3. 下载设置"));
            // The default output folder matches BuildOptions' fallback for an empty box.
            txtOutDir = T(System.IO.Path.Combine(HiveEngine.AppDir, "下载"), 286);
            btnBrowse = B("浏览…", 56); btnBrowse.Click += (s, e) => BrowseOut();
            AddRow(t, Row(L("输出目录："), txtOutDir, btnBrowse));
            chkSkipExisting = C("跳过已存在", true);
            chkOnlyNew = C("只下未收录过的", false);
            chkResume = C("断点续传", false);
            AddRow(t, Row(chkSkipExisting, chkOnlyNew, chkResume));
            AddRow(t, Row(Note("“只下未收录过的”＝查已收录索引 + 已有同名文件，已经有的会跳过")));
            chkExtract = C("下载后解压", false); chkDelZip = C("解压后删压缩包", false);
            chkFlat = C("统一目录", false); txtFlatDir = T("", 190);
            AddRow(t, Row(chkExtract, chkDelZip, chkFlat));
            AddRow(t, Row(L("统一目录："), txtFlatDir, Note("留空＝输出目录\\仓库名（例：下载\\图标）；勾了「统一目录」时图标等都摊平放这里，同名同大小跳过、同名不同内容加 _2 后缀；命令行 --flat-extract / --flat-dir")));
            // Defaults: 1500 ms between requests with up to 1000 ms of added jitter, each allowed
            // up to 60000.
            numDelay = N(0, 60000, 1500, 100, 78);
            numJitter = N(0, 60000, 1000, 100, 78);
            // The timeout is entered in seconds (5–600) and turned into milliseconds by
            // BuildOptions.
            numTimeout = N(5, 600, 60, 5, 64);
            numRetries = N(0, 10, 3, 1, 54);
            AddRow(t, Row(L("请求间隔(ms)："), numDelay, L("随机上浮(ms)："), numJitter, L("超时(秒)："), numTimeout, L("重试："), numRetries));
            AddRow(t, Row(Note("实际间隔 = 间隔 +（0~上浮）之间的整十毫秒随机数；被站点限流时自动冷却并放慢")));
            AddRow(t, Row(Note("「超时(秒)」＝多久收不到新数据才算失败（慢但一直在下的连接不会被打断），失败后从断点续传")));
            txtProxy = T("", 168);
            // Parallel jobs and segments each range from 1 to 8, with defaults 3 and 2.
            numJobs = N(1, 8, 3, 1, 54); numSeg = N(1, 8, 2, 1, 54);
            AddRow(t, Row(L("代理(留空=自动)："), txtProxy, L("并发数："), numJobs, L("分段数："), numSeg));
            AddRow(t, Row(Note("代理留空＝自动探测（含系统 PAC）；慢/卡时可手填 127.0.0.1:21882")));
            AddRow(t, Row(Note("分段数 >1 ＝ 同一个包开多条 Range 连接并行下（站点限速是按连接的，能提速；仅对 ≥2MB 的包生效）；总连接数 ≈ 并发数 × 分段数")));
            numThumbDelay = N(0, 5000, 250, 50, 72);
            numPreviewLimit = N(1, 2000, 60, 10, 68);
            chkLongPause = C("定时长休息", true);
            AddRow(t, Row(L("缩略图间隔(ms)："), numThumbDelay, L("预览上限："), numPreviewLimit, chkLongPause));

            lblIndexInfo = Note("已收录索引：0 条");
            btnScanIndex = B("扫描已有目录补录索引…", 150); btnScanIndex.Click += (s, e) => ScanIndex();
            AddRow(t, Row(lblIndexInfo, btnScanIndex));

            btnStart = B("开始下载", 108); btnStop = B("停止", 88); btnOpen = B("打开输出目录", 118);
            // Stop stays disabled until BeginRun enables it.
            btnStop.Enabled = false;
            btnStart.Click += (s, e) => StartRun();
            btnStop.Click += (s, e) => StopRun();
            btnOpen.Click += (s, e) => OpenDir(txtOutDir.Text);

            // Screenshot edge length from 96 to 512 in steps of 64, default 256.
            numShotSize = N(96, 512, 256, 64, 74);
            chkAutoShot = C("下载后自动出图", false); chkShotNew = C("只给新模型出图", true);
            btnShot = B("为模型出图", 116);
            btnShot.Click += (s, e) => StartShotRun();
            btnTexCache = B("建立贴图缓存…", 124);
            btnTexCache.Click += (s, e) => StartTexCache();

            AddRow(t, Row(L("截图边长："), numShotSize, chkAutoShot, chkShotNew));
            AddRow(t, Row(Note("出图：为每个 .mdx 生成一张样貌缩略图（静态姿态），存到「模型截图」并登记索引；贴图依次取 模型自带 →「贴图缓存」→ 程序化替代")));
            AddRow(t, Row(btnShot, btnTexCache));
            AddRow(t, Row(btnStart, btnStop, btnOpen));
        }
    }
}
