/*
 * Implements the form's actions: it turns the controls into an Options object, loads repository
 * tags into three-state check boxes, fetches a preview list with thumbnails, and starts or stops
 * download, screenshot, texture-cache and link runs. Each long task runs on a background thread
 * with its own HiveEngine, and results come back through Ui (queued) or UiSync (blocking), so
 * control changes happen on the UI thread. The running, previewing and tagLoading flags refuse a
 * second task of the same kind; BeginRun sets running, and EndRun clears it from RunOnThread's
 * finally. _engine and prevEngine are kept so the Stop buttons and form closing can set Cancelled
 * on them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace HiveDownloader
{
    public partial class MainForm
    {
        // ===================== 目录 / 设置 =====================
        void BrowseOut()
        {
            var d = new FolderBrowserDialog { Description = "选择下载保存目录" };
            // The dialog starts at the current output folder only when that folder exists;
            // otherwise it opens at its own default.
            if (Directory.Exists(txtOutDir.Text)) d.SelectedPath = txtOutDir.Text;
            // Cancelling the dialog leaves the text box unchanged.
            if (d.ShowDialog() == DialogResult.OK) txtOutDir.Text = d.SelectedPath;
        }

        /// <summary>
        /// Creates a missing folder before starting explorer, and wraps the path in quotes so a
        /// path with spaces stays one argument. Any failure, such as an invalid path, is shown in a
        /// message box instead of being thrown.
        /// </summary>
        static void OpenDir(string dir)
        {
            try {
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                Process.Start("explorer.exe", "\"" + dir + "\"");
            } catch (Exception ex) {
                MessageBox.Show("无法打开目录：" + ex.Message);
            }
        }

        string RepoKeyFromCombo()
        {
            // 支持从下拉框选中，也支持用户自己粘贴地址/key
            var text = cboRepo.Text.Trim();
            // Takes the first run of lowercase letters, digits or hyphens that is followed by a
            // dot and digits. For example, the combo entry "模型 (Models)   models.530" gives
            // "models.530", and so does a pasted address whose path ends in models.530/. The match
            // is case-sensitive, so uppercase text is skipped.
            var m = Regex.Match(text, @"([a-z0-9\-]+\.\d+)");
            // Null means no key was found, and every caller treats that as an unrecognised
            // repository.
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// Copies every filter and download control into a new Options. Its only failure path is a
        /// missing repo key: it shows a message and returns null, so each caller must check for
        /// null before starting work.
        /// </summary>
        Options BuildOptions()
        {
            var o = new Options();
            string key = RepoKeyFromCombo();
            if (key == null) {
                MessageBox.Show("无法识别仓库，请从下拉列表选择，或粘贴完整仓库地址。");
                return null;
            }
            o.RepoKey = key;
            o.RepoName = HiveEngine.PresetName(key);
            int tmp;
            // A non-numeric, zero or negative start page becomes 1. For example, "abc" → 1 and "4"
            // → 4.
            o.StartPage = int.TryParse(txtStartPage.Text.Trim(), out tmp) && tmp > 0 ? tmp : 1;
            // A blank or invalid end page becomes 0, which the tab's note presents as "to the last
            // page".
            o.EndPage = int.TryParse(txtEndPage.Text.Trim(), out tmp) && tmp > 0 ? tmp : 0;
            o.Keywords = txtKeywords.Text.Trim();
            o.RequireAllKeywords = chkAllKw.Checked;
            o.ExcludeWords = txtExclude.Text.Trim();
            o.AuthorFilter = txtAuthor.Text.Trim();
            o.MinRating = (double)numRating.Value;
            o.MinDownloads = (long)numDownloads.Value;
            o.ExtraQuery = txtExtra.Text.Trim();
            o.OutDir = txtOutDir.Text.Trim();
            // An empty output box falls back to the same "下载" folder under AppDir that BuildTab1
            // puts in the box by default.
            if (o.OutDir.Length == 0) o.OutDir = Path.Combine(HiveEngine.AppDir, "下载");
            o.DelayMs = (int)numDelay.Value;
            o.ThumbDelayMs = (int)numThumbDelay.Value;
            // The control holds seconds, and the engine gets milliseconds: 60 → 60000.
            o.TimeoutMs = (int)numTimeout.Value * 1000;
            o.Proxy = txtProxy.Text.Trim(); o.Retries = (int)numRetries.Value;
            o.MaxParallel = (int)numJobs.Value; o.Segments = (int)numSeg.Value;
            o.ListOnly = chkListOnly.Checked;
            o.AutoShot = chkAutoShot.Checked; o.ShotSize = (int)numShotSize.Value; o.OnlyNewShot = chkShotNew.Checked;
            // Copies texRoots into a new list, so later additions (StartTexCache adds one) never
            // change the form's own list.
            o.TexRoots = new List<string>(texRoots);
            o.SkipExisting = chkSkipExisting.Checked;
            o.OnlyUnindexed = chkOnlyNew.Checked;
            o.Extract = chkExtract.Checked;
            o.DeleteZipAfterExtract = chkDelZip.Checked;
            o.FlatExtract = chkFlat.Checked;
            o.FlatDir = txtFlatDir.Text.Trim();
            o.Resume = chkResume.Checked;
            o.PreviewLimit = (int)numPreviewLimit.Value;
            // Any integer is accepted here, including negatives; only unparsable text becomes 0.
            o.Limit = int.TryParse(txtLimit.Text.Trim(), out tmp) ? tmp : 0;
            o.TagIds = SelectedTagIds();
            o.ExcludeTagIds = ExcludedTagIds();
            o.DelayJitterMs = (int)numJitter.Value;
            o.LongPause = chkLongPause.Checked;
            o.MatchAllTags = chkMatchAll.Checked;
            return o;
        }

        // ===================== 标签 =====================
        List<int> SelectedTagIds()
        {
            // Checked means "include". Boxes whose Tag is not a TagInfo are skipped.
            var ids = new List<int>();
            foreach (var cb in tagBoxes) {
                var ti = cb.Tag as TagInfo;
                if (ti != null && cb.CheckState == CheckState.Checked) ids.Add(ti.Id);
            }
            return ids;
        }

        List<int> ExcludedTagIds()
        {
            // In the three-state cycle, Indeterminate is the "exclude" state; this list feeds
            // Options.ExcludeTagIds.
            var ids = new List<int>();
            foreach (var cb in tagBoxes) {
                var ti = cb.Tag as TagInfo;
                if (ti != null && cb.CheckState == CheckState.Indeterminate) ids.Add(ti.Id);
            }
            return ids;
        }

        void SetAllTags(bool v)
        {
            // Setting Checked to false puts three-state boxes back to Unchecked, which also clears
            // exclusions. Each box's CheckStateChanged handler already refreshes the summary, and
            // the final call covers an empty tagBoxes list.
            foreach (var cb in tagBoxes) cb.Checked = v;
            UpdateTagSummary();
        }

        void UpdateTagSummary()
        {
            // Walks the boxes once and splits their display names into included and excluded lists
            // by check state.
            var incTags = new List<string>(); var exTags = new List<string>();
            foreach (var cb in tagBoxes) {
                var ti = cb.Tag as TagInfo;
                if (ti == null) continue;
                if (cb.CheckState == CheckState.Checked) incTags.Add(ti.Display);
                else if (cb.CheckState == CheckState.Indeterminate) exTags.Add(ti.Display);
            }
            string txt = "";
            // Builds text such as "包含 a、b；排除 c". The "；" separator is added only when both parts
            // are present.
            if (incTags.Count > 0) txt = "包含 " + string.Join("、", incTags.ToArray());
            if (exTags.Count > 0) txt += (txt.Length > 0 ? "；" : "") + "排除 " + string.Join("、", exTags.ToArray());
            if (txt.Length == 0) lblTagSummary.Text = "（未选择）";
            else {
                // Long text is cut to 58 characters plus "…". The count appended after it still
                // covers every selected tag: 2 included and 1 excluded give "（3 个）" even when
                // names were cut.
                if (txt.Length > 58) txt = txt.Substring(0, 58) + "…";
                lblTagSummary.Text = txt + "（" + (incTags.Count + exTags.Count) + " 个）";
            }
            // The per-repository status line is shown only after tags have been loaded into
            // allTags.
            if (lblTagStatus != null && allTags.Count > 0)
                lblTagStatus.Text = "共 " + allTags.Count + " 个标签：包含 " + incTags.Count + " 个、排除 " + exTags.Count + " 个";
        }

        void LoadTagsAsync()
        {
            // Ignores clicks while a fetch is in progress; the flag is reset in the worker's
            // finally.
            if (tagLoading) return;
            string key = RepoKeyFromCombo();
            if (key == null) { MessageBox.Show("无法识别仓库，请先在第①页选择仓库。"); return; }
            tagLoading = true;
            btnLoadTags.Enabled = false;
            lblTagStatus.Text = "正在抓取标签…";

            var t = new Thread(() => {
                try {
                    var eng = new HiveEngine();
                    eng.Opt = new Options();
                    eng.Opt.RepoKey = key;
                    // numDelay is read from the worker thread inside a try, so any exception there
                    // keeps the 1500 ms default.
                    int d = 1500; try { d = (int)numDelay.Value; } catch { }
                    eng.Opt.DelayMs = d;
                    // The engine is stored in tagEngine before the fetch starts.
                    tagEngine = eng;
                    var tags = eng.FetchTags(key);
                    // Tags are filled on the UI thread, because FillTags rebuilds controls.
                    Ui(() => { FillTags(tags); AppendLog("已抓取 " + key + " 的标签：" + tags.Count + " 个"); });
                } catch (Exception ex) {
                    Ui(() => { lblTagStatus.Text = "抓取失败：" + ex.Message; AppendLog("标签抓取失败：" + ex.Message); });
                } finally {
                    // Runs on success and on failure, so the button is always re-enabled after a
                    // fetch.
                    Ui(() => { tagLoading = false; btnLoadTags.Enabled = true; });
                }
            });
            t.IsBackground = true; t.Start();
        }

        /// <summary>
        /// Rebuilds the whole tag panel from a new tag list. It keeps each tag's earlier state by
        /// id, so re-fetching, or switching to a repository that shares tag ids, keeps the user's
        /// include and exclude choices.
        /// </summary>
        void FillTags(List<TagInfo> tags)
        {
            // 记住以前的勾选
            var prev = new Dictionary<int, int>();   // id → state(0=忽略 1=包含 2=排除)
            foreach (var cb in tagBoxes) {
                var ti = cb.Tag as TagInfo;
                // The state is encoded as 1 for Checked, 2 for Indeterminate and 0 for anything
                // else.
                if (ti != null) prev[ti.Id] = (cb.CheckState == CheckState.Checked ? 1 : (cb.CheckState == CheckState.Indeterminate ? 2 : 0));
            }
            allTags.Clear(); allTags.AddRange(tags);
            tagBoxes.Clear();
            tagList.Controls.Clear();
            // Row styles and RowCount are reset together, because AddRow appends at RowCount;
            // leftover rows would leave gaps above the new content.
            tagList.RowStyles.Clear(); tagList.RowCount = 0;

            var groups = new List<string>();
            var dict = new Dictionary<string, List<TagInfo>>();
            foreach (var ti in tags) {
                // The grouping key prefers the Chinese group name and falls back to Group when
                // GroupCn is empty. Groups keep the order in which they first appear in the list.
                string g = string.IsNullOrEmpty(ti.GroupCn) ? ti.Group : ti.GroupCn;
                if (!dict.ContainsKey(g)) { dict[g] = new List<TagInfo>(); groups.Add(g); }
                dict[g].Add(ti);
            }
            foreach (var g in groups) {
                // The heading adds the original group name in parentheses only when it is
                // non-empty and differs. For example, GroupCn "种族" with Group "Race" gives "种族
                // (Race)", while a tag with no GroupCn shows just its Group.
                AddRow(tagList, Head(g + (dict[g][0].Group.Length == 0 || g == dict[g][0].Group ? "" : "  (" + dict[g][0].Group + ")")));
                var row = Row();
                foreach (var ti in dict[g]) {
                    // Tags never seen before start as 0 (ignored).
                    int s = prev.ContainsKey(ti.Id) ? prev[ti.Id] : 0;
                    var cb = C(ti.Display, false);
                    cb.ThreeState = true;
                    cb.CheckState = (s == 2 ? CheckState.Indeterminate : (s == 1 ? CheckState.Checked : CheckState.Unchecked));
                    // Excluded tags are drawn in a rust colour so they stand out from included
                    // ones.
                    cb.ForeColor = (cb.CheckState == CheckState.Indeterminate ? Color.FromArgb(176, 66, 26) : Color.Black);
                    cb.Tag = ti;
                    // Each click advances the three-state cycle; the handler recolours the box and
                    // refreshes both summary labels.
                    cb.CheckStateChanged += (s2, e2) => {
                        var b = s2 as CheckBox;
                        if (b != null) b.ForeColor = (b.CheckState == CheckState.Indeterminate ? Color.FromArgb(176, 66, 26) : Color.Black);
                        UpdateTagSummary();
                    };
                    tips.SetToolTip(cb, ti.Tip + "    三态：忽略/包含/排除（单击切换）");
                    row.Controls.Add(cb);
                    tagBoxes.Add(cb);
                }
                AddRow(tagList, row);
            }
            UpdateTagSummary();
        }

        // ===================== 索引 =====================
        void RefreshIndexInfo()
        {
            // Uses a throwaway engine only to read the index from the output folder shown in the
            // box. Any exception leaves the label as it was.
            try {
                var eng = new HiveEngine();
                eng.Opt = new Options(); eng.Opt.OutDir = txtOutDir.Text.Trim(); eng.LoadIndex();
                lblIndexInfo.Text = "已收录索引：" + eng.IndexCount + " 条";
            } catch { } 
        }

        void ScanIndex()
        {
            var d = new FolderBrowserDialog { Description = "选择你已经收集好的资源目录（按其中的文件夹名 / zip 文件名补录索引）" };
            if (Directory.Exists(txtOutDir.Text)) d.SelectedPath = txtOutDir.Text;
            // Cancelling the dialog does nothing.
            if (d.ShowDialog() != DialogResult.OK) return;
            var eng = new HiveEngine();
            // The existing index is loaded first, so the scan adds to it.
            eng.Opt = new Options(); eng.Opt.OutDir = txtOutDir.Text.Trim(); eng.LoadIndex();
            AppendLog("开始扫描：" + d.SelectedPath);
            // Runs synchronously on the UI thread. The log callback goes through Ui, which runs
            // inline when no invoke is needed, so lines appear as the scan goes.
            int added = eng.ScanFolderIntoIndex(d.SelectedPath, (s) => Ui(() => AppendLog(s)));
            AppendLog("扫描完成：补录 " + added + " 条；索引现有 " + eng.IndexCount + " 条 → " + eng.IndexFile());
            // Re-reads the index from disk to update the count label.
            RefreshIndexInfo();
        }

        // ---------- 预览 ----------
        HiveEngine ThumbEngine()
        {
            // Created on first use and then shared by every big-image thread. Both delays are 0,
            // so clicking through items is not slowed by request spacing.
            if (thumbEngine == null) {
                thumbEngine = new HiveEngine();
                thumbEngine.Opt = new Options();
                thumbEngine.Opt.DelayMs = 0; thumbEngine.Opt.ThumbDelayMs = 0;
            }
            return thumbEngine;
        }

        void LoadPreviewAsync()
        {
            if (previewing) return;
            Options o = BuildOptions();
            if (o == null) return;
            int from, to;
            // An invalid start page, or one below 1, becomes 1.
            if (!int.TryParse(txtPrevFrom.Text.Trim(), out from) || from < 1) from = 1;
            // An invalid end page, or one before the start, collapses to the start page. For
            // example, from "3" and to "2" fetches page 3 only.
            if (!int.TryParse(txtPrevTo.Text.Trim(), out to) || to < from) to = from;
            int max = (int)numPrevLimit.Value;

            previewing = true;
            btnPreview.Enabled = false; btnDownloadChecked.Enabled = false;
            lvPrev.Items.Clear();
            // All per-preview state is cleared together. itemMap and imgCache refer to items and
            // images from the old list, so keeping them would mix results from two previews.
            ilThumb.Images.Clear(); previewItems.Clear(); itemMap.Clear(); imgCache.Clear();
            picBig.Image = null;

            // preview is true, so _engine keeps pointing at a download that may be running at the
            // same time.
            HiveEngine eng = NewEngine(o, true);
            prevEngine = eng;

            var t = new Thread(() => {
                try {
                    var items = eng.CollectItems(from, to, max);
                    // UiSync blocks the worker until every row exists. Without it, AddThumb could
                    // run before itemMap has the item and the thumbnail would never be attached.
                    UiSync(() => FillPreview(items));   // 先让列表显示出来，再加载缩略图
                    LoadThumbs(eng, o, items);
                    Ui(() => AppendLog("（已收录的条目在列表里显示 ✔ 且为灰色）"));
                } catch (OperationCanceledException) {
                    Ui(() => AppendLog("预览抓取已停止。"));
                } catch (Exception ex) {
                    Ui(() => AppendLog("预览抓取失败：" + ex.Message));
                } finally {
                    // The buttons come back and the bar fills however the worker ended: finished,
                    // cancelled or failed.
                    Ui(() => { previewing = false; btnPreview.Enabled = true; btnDownloadChecked.Enabled = true; SetBar(100); });
                }
            });
            t.IsBackground = true; t.Start();
        }

        void StopPreview()
        {
            // Only sets the flag. LoadThumbs checks it between images, and the engine is expected
            // to throw OperationCanceledException, which LoadPreviewAsync reports as stopped.
            if (prevEngine != null) { prevEngine.Cancelled = true; AppendLog("  ... 正在停止预览抓取 ..."); }
        }

        void FillPreview(List<HiveItem> items)
        {
            // BeginUpdate/EndUpdate redraw the list once instead of once per item.
            lvPrev.BeginUpdate();
            foreach (var it in items) {
                previewItems.Add(it);
                // Already-indexed items get a check-mark prefix and are greyed. CheckUnindexed
                // relies on the same Indexed flag.
                string display = (it.Indexed ? "✔ " : "") + it.Name;
                var li = new ListViewItem(display);
                li.Tag = it;
                if (it.Indexed) li.ForeColor = Color.Gray;
                li.ToolTipText = it.Name + "\r\n" + it.Category + " | " + it.Author + "\r\n"
                    + "评分 " + it.Rating.ToString("0.#") + "  下载 " + it.Downloads + "  " + it.SizeText + "\r\n"
                    + "标签：" + it.Tags + (it.Indexed ? "\r\n（已收录）" : "");
                lvPrev.Items.Add(li);
                // Maps the item to its row so AddThumb, which gets only the HiveItem, can find the
                // row to set its image.
                itemMap[it] = li;
            }
            lvPrev.EndUpdate();
            AppendLog("预览列表：" + items.Count + " 项（勾选后点“下载勾选项”）");
            lblStatus.Text = "预览：" + items.Count + " 项";
        }

        /// <summary>
        /// Runs on the preview worker thread. Items without a ThumbUrl are skipped and not counted,
        /// so got counts only thumbnails actually attempted.
        /// </summary>
        void LoadThumbs(HiveEngine eng, Options o, List<HiveItem> items)
        {
            int got = 0, ok = 0, fail = 0;
            foreach (var it in items) {
                if (eng.Cancelled) break;
                if (string.IsNullOrEmpty(it.ThumbUrl)) continue;
                got++;
                try {
                    // Each download waits ThumbDelayMs first; QaShots passes 0 to skip the
                    // spacing.
                    byte[] data = eng.DownloadBytes(it.ThumbUrl, o.ThumbDelayMs);
                    Image img = Img.Decode(data);
                    if (img == null) throw new Exception("解码失败 " + data.Length + "字节 " + Img.LastError);
                    Ui(() => AddThumb(it, img));
                    ok++;
                } catch (OperationCanceledException) { break; } catch (Exception ex) {
                    fail++;
                    // Only the first three failures are logged, to keep the log readable when a
                    // whole page of thumbnails fails.
                    if (fail <= 3) Ui(() => AppendLog("      缩略图失败：" + ex.Message));
                }
                // The status updates on every fifth attempted thumbnail: with 12 thumbnails it
                // shows 5 and then 10, and the final summary covers the rest.
                if (got % 5 == 0) {
                    // The loop variable is copied so the queued lambda shows the count at this
                    // step, not a later value of got.
                    int done = got;
                    Ui(() => lblStatus.Text = "缩略图 " + done + "/" + items.Count + " …");
                }
            }
            // Failures are reported as got minus ok, so a cancelled image that broke the loop is
            // not counted.
            Ui(() => { AppendLog("缩略图：成功 " + ok + " / " + got + " 张（失败 " + (got - ok) + "）"); lblStatus.Text = "缩略图 " + ok + " / " + got + " 张"; });
        }

        /// <summary>
        /// Runs on the UI thread and always disposes src in finally, so the caller must not use the
        /// decoded image after passing it here.
        /// </summary>
        void AddThumb(HiveItem it, Image src)
        {
            try {
                // 预览用 96px，点击大图用 192px
                Bitmap thumb = Img.Thumb(src, 96);
                // A 192 px copy is kept under "tn:" plus the URL. LoadBigImage shows it at once
                // while the full image downloads, and only the first copy for a URL is kept.
                if (!string.IsNullOrEmpty(it.ThumbUrl) && !imgCache.ContainsKey("tn:" + it.ThumbUrl))
                    imgCache["tn:" + it.ThumbUrl] = Img.Thumb(src, 192);
                ilThumb.Images.Add(thumb);   // Mono 的 ImageList 持有该图，不能释放
                // The new image is the last one in the ImageList, so its index is Count − 1.
                int idx = ilThumb.Images.Count - 1;
                ListViewItem li;
                if (itemMap.TryGetValue(it, out li)) {
                    li.ImageIndex = idx;
                    // Index is negative when the row is no longer in the list, and redrawing would
                    // then fail.
                    if (li.Index >= 0) lvPrev.RedrawItems(li.Index, li.Index, false);
                }
            } catch { } finally { src.Dispose(); }
        }

        void ShowSelectedInfo()
        {
            // Only the first selected item is shown, even with several selected.
            if (lvPrev.SelectedItems.Count == 0) return;
            var it = lvPrev.SelectedItems[0].Tag as HiveItem;
            if (it == null) return;
            lblInfo.Text = it.Name + "\r\n"
                + "————————————\r\n"
                + "类型：" + it.Category + "\r\n"
                + "作者：" + it.Author + "\r\n"
                + "评分：" + it.Rating.ToString("0.#") + "（" + it.RatingCount + " 人）\r\n"
                + "下载：" + it.Downloads + "    浏览：" + it.Views + "\r\n"
                + "大小：" + it.SizeText + "\r\n"
                + "标签：" + it.Tags + "\r\n"
                + "状态：" + (it.Indexed ? "已收录" : "未收录") + "\r\n"
                + "页码：第 " + it.Page + " 页    ID：" + it.Id;
            LoadBigImage(it);
        }

        void LoadBigImage(HiveItem it)
        {
            // Null clears the picture.
            if (it == null) { picBig.Image = null; return; }
            string key = "big:" + it.Id;
            Image cached;
            // A previously fetched full image is shown at once without starting a thread.
            if (imgCache.TryGetValue(key, out cached)) { picBig.Image = cached; return; }
            string small = it.ThumbUrl;
            Image sm;
            // Shows the cached 192 px thumbnail, or nothing, while the full image loads.
            if (!string.IsNullOrEmpty(small) && imgCache.TryGetValue("tn:" + small, out sm)) picBig.Image = sm; else picBig.Image = null;
            var t = new Thread(() => {
                try {
                    string baseUrl = null;
                    // The full-image URL is built by removing the "_tn.jpg" suffix. For example,
                    // ".../abc_tn.jpg" is tried as ".../abc.webp", then ".jpg", ".png" and ".gif",
                    // and the first one that decodes wins.
                    if (it.ThumbUrl.EndsWith("_tn.jpg", StringComparison.OrdinalIgnoreCase))
                        baseUrl = it.ThumbUrl.Substring(0, it.ThumbUrl.Length - "_tn.jpg".Length);
                    if (baseUrl != null) {
                        string[] exts = { ".webp", ".jpg", ".png", ".gif" };
                        foreach (var ext in exts) {
                            try {
                                var data = ThumbEngine().DownloadBytes(baseUrl + ext, 0);
                                Image big = Img.Decode(data);
                                // The picture changes only if the same item is still selected.
                                // This stops a slow download from replacing the image of an item
                                // the user has moved on to.
                                if (big != null) { imgCache[key] = big; Ui(() => { if (lvPrev.SelectedItems.Count > 0 && lvPrev.SelectedItems[0].Tag == it) picBig.Image = big; }); return; }
                            } catch { }
                        }
                    }
                    // Reached when the URL has no "_tn.jpg" suffix or none of the extensions
                    // decoded; the thumbnail stays on screen.
                    Ui(() => AppendLog("      未能取得大图，显示缩略图：" + it.Name));
                } catch { }
            });
            t.IsBackground = true; t.Start();
        }

        void CheckAll(bool v) { foreach (ListViewItem li in lvPrev.Items) li.Checked = v; }
        void InvertChecks() { foreach (ListViewItem li in lvPrev.Items) li.Checked = !li.Checked; }
        void CheckUnindexed()
        {
            foreach (ListViewItem li in lvPrev.Items) {
                var it = li.Tag as HiveItem;
                // Every box is set, so indexed items are unchecked and unindexed ones are checked.
                li.Checked = (it != null && !it.Indexed);
            }
        }

        // ---------- 下载 ----------
        void DownloadChecked()
        {
            // Only one download-type run may be active, because _engine and the buttons track a
            // single run.
            if (running) { MessageBox.Show("已有任务在运行。"); return; }
            var sel = new List<HiveItem>();
            foreach (ListViewItem li in lvPrev.CheckedItems) {
                var it = li.Tag as HiveItem; if (it != null) sel.Add(it);
            }
            if (sel.Count == 0) { MessageBox.Show("还没有勾选任何资源。\r\n可点“全选”或“只选未收录”。"); return; }
            Options o = BuildOptions();
            if (o == null) return;
            // Preview settings may have "list only" ticked; this run must really download.
            o.ListOnly = false;
            // The repository name gets a "_预览" suffix for runs started from the preview list.
            o.RepoName = HiveEngine.PresetName(o.RepoKey) + "_预览";
            BeginRun();
            HiveEngine eng = NewEngine(o);
            // Downloads exactly the checked items, without re-fetching pages.
            RunOnThread(() => eng.RunItemList(sel));
        }

        void StartRun()
        {
            if (running) return;
            Options o = BuildOptions();
            if (o == null) return;
            BeginRun();
            HiveEngine eng = NewEngine(o);
            RunOnThread(() => eng.Run());
        }

        void StartShotRun()
        {
            if (running) return;
            Options o = BuildOptions();
            if (o == null) return;
            // Forces screenshot-only mode whatever the check boxes say; DoShots works on models
            // already on disk.
            o.AutoShot = true; o.ShotOnly = true;          // 只出图
            o.ListOnly = false;
            BeginRun();
            HiveEngine eng = NewEngine(o);
            RunOnThread(() => eng.DoShots());
        }

        void StartTexCache()
        {
            if (running) return;
            var fb = new FolderBrowserDialog { Description = "选择要索引的本地目录（其中的 .blp/.tga/.png 会收进「贴图缓存」，出图时用来补全原版贴图）" };
            if (fb.ShowDialog() != DialogResult.OK) return;
            Options o = BuildOptions();
            // Without a recognisable repo, BuildOptions has shown its message and returned null; a
            // default Options is used instead, because building the texture cache needs no
            // repository.
            if (o == null) o = new Options();
            // Adds the chosen folder to this run's own copy of TexRoots, so the form's texRoots
            // list stays as it was.
            o.TexRoots.Add(fb.SelectedPath);
            o.TexMax = 8000;
            BeginRun();
            HiveEngine eng = NewEngine(o);
            RunOnThread(() => eng.BuildTexCacheOnly());
        }

        void StartLinkRun()
        {
            if (running) return;
            Options o = BuildOptions();
            if (o == null) return;
            var urls = ParseLinkLines();
            // Nothing is started when no line passes ParseLinkLines.
            if (urls.Count == 0) { MessageBox.Show("没有识别到有效的资源链接。"); return; }
            o.RepoName = "指定下载";
            o.ListOnly = false;
            BeginRun();
            HiveEngine eng = NewEngine(o);
            RunOnThread(() => eng.RunLinkList(urls));
        }

        void StopRun()
        {
            // Only requests a stop; the run ends when the engine notices the flag and
            // RunOnThread's finally calls EndRun.
            if (_engine != null) { _engine.Cancelled = true; AppendLog("  ... 正在停止，等待当前请求结束 ..."); }
        }

        void BeginRun()
        {
            running = true;
            btnStart.Enabled = false; btnLinksStart.Enabled = false; btnDownloadChecked.Enabled = false;
            btnStop.Enabled = true;
            txtLog.Clear();
            SetBar(0);
        }

        void EndRun()
        {
            // Called from the worker's finally, so every control change is marshalled to the UI
            // thread.
            Ui(() => {
                running = false;
                btnStart.Enabled = true; btnLinksStart.Enabled = true; btnDownloadChecked.Enabled = true;
                btnStop.Enabled = false;
                SetBar(100);
                RefreshIndexInfo();
            });
        }

        /// <summary>
        /// Wires the engine's progress callbacks to the log, status label and bar through Ui,
        /// because the engine calls them from its worker thread.
        /// </summary>
        HiveEngine NewEngine(Options o, bool preview = false)
        {
            var eng = new HiveEngine();
            eng.Opt = o;
            if (!preview) _engine = eng;   // 预览引擎另记在 prevEngine，不顶掉正在下载的引擎
            eng.OnLog = (s) => Ui(() => AppendLog(s));
            eng.OnCurrent = (s) => Ui(() => { lblStatus.Text = s; });
            eng.OnPercent = (pc) => Ui(() => SetBar(pc));
            // For example, page 2 of 10 with 5 done, 1 skipped, 0 failed and current item 3 shows
            // "第 2/10 页  |  成功 5  跳过 1  失败 0  (第 3 项)". The item part is dropped when cur is 0.
            eng.OnStats = (page, total, dl, skip, fail, cur) => Ui(() => {
                lblStatus.Text = "第 " + page + "/" + total + " 页  |  成功 " + dl + "  跳过 " + skip + "  失败 " + fail
                    + (cur > 0 ? "  (第 " + cur + " 项)" : "");
            });
            return eng;
        }

        void SetBar(int pc)
        {
            // Clamps to the bar's 0–100 range: 130 → 100 and −5 → 0.
            try { bar.Value = Math.Max(0, Math.Min(100, pc)); } catch { }
        }

        void RunOnThread(ThreadStart body)
        {
            var t = new Thread(() => {
                // A cancellation is logged as a stop, not as an error. Either way, finally calls
                // EndRun, so running and the buttons are always restored.
                try { body(); }
                catch (OperationCanceledException) { Ui(() => AppendLog("  ... 已停止。")); }
                catch (Exception ex) { Ui(() => AppendLog("发生错误：" + ex.Message)); }
                finally { EndRun(); }
            });
            // A background thread does not keep the process alive after the form closes.
            t.IsBackground = true;
            t.Start();
        }

        List<string> ParseLinkLines()
        {
            var list = new List<string>();
            // Removes carriage returns so both CRLF and LF text split into lines.
            string[] lines = txtLinks.Text.Replace("\r", "").Split('\n');
            foreach (string raw in lines) {
                string l = raw.Trim();
                if (l.Length == 0) continue;
                // A site-relative path is made absolute with the site's host.
                if (l.StartsWith("/")) l = "https://www.hiveworkshop.com" + l;
                // Lines that do not start with "http" are dropped.
                if (l.IndexOf("http") != 0) continue;
                // Keeps token download links and /threads/, /bundles/ or /resources/ pages with a
                // slug.id segment. For example, "/threads/foo.123/" is kept, while a
                // /repositories/ listing address is dropped.
                if (Regex.IsMatch(l, @"/bundles/.+?/download\?token=") ||
                    Regex.IsMatch(l, @"/(threads|bundles|resources)/[^/]+\.\d+"))
                    list.Add(l);
            }
            return list;
        }

        void AppendLog(string s)
        {
            // Over 300000 characters the whole log is cleared, not trimmed, so older lines are
            // lost in one step.
            if (txtLog.TextLength > 300000) txtLog.Clear();   // 防止日志过大
            txtLog.AppendText(s + "\r\n");
            // Moves the caret to the end so ScrollToCaret keeps the newest line visible.
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.ScrollToCaret();
        }

        // 同步 UI 回调（用于"预览列表必须先显示"这种需要先完成再继续的场景）
        void UiSync(Action a)
        {
            // Invoke blocks the calling thread until the action has run; exceptions from the
            // action are swallowed.
            try { if (InvokeRequired) Invoke(a); else a(); } catch { }
        }

        void Ui(Action a)
        {
            // Callbacks that arrive after the form is disposed are ignored.
            if (IsDisposed) return;
            try {
                // BeginInvoke queues the action and returns at once. On the UI thread itself the
                // action runs inline, which is why the synchronous calls in QaShots and ScanIndex
                // update the log directly.
                if (InvokeRequired) BeginInvoke(a); else a();
            } catch { }
        }

        // ===================== 自检截图 =====================
        // 在每个标签页截一张图，并把预览/标签/下载流程跑一遍，便于发现界面或功能问题。
        public void QaShots(string dir)
        {
            // Runs every step synchronously on the UI thread, using Application.DoEvents to let
            // layout and painting catch up before each SaveShot. Because of that, the Ui callbacks
            // used inside run inline.
            try {
                Directory.CreateDirectory(dir);
                AppendLog("自检：DeviceDpi=" + (int)CurrentAutoScaleDimensions.Width + "  字体=" + Font.Name + " " + Font.Size.ToString("0.##") + "pt  客户区=" + ClientSize.Width + "x" + ClientSize.Height);
                tabs.SelectedIndex = 0;
                Application.DoEvents(); SaveShot(dir, "t1_main");

                tabs.SelectedIndex = 1; Application.DoEvents();
                AppendLog("自检：抓取标签…");
                var eng2 = new HiveEngine(); eng2.Opt = new Options(); eng2.Opt.RepoKey = RepoKeyFromCombo();
                // Fetches tags with a fresh Options, so the default request delay applies rather
                // than the value in the delay box.
                var tags = eng2.FetchTags(eng2.Opt.RepoKey);
                FillTags(tags);
                SelectTagByName("暗夜精灵");
                SelectTagByName("人类");
                Application.DoEvents(); SaveShot(dir, "t2_tags");

                tabs.SelectedIndex = 0; Application.DoEvents();
                SaveShot(dir, "t1_with_tags");

                // ---- 预览 ----
                tabs.SelectedIndex = 2; Application.DoEvents();
                txtPrevFrom.Text = "1"; txtPrevTo.Text = "1"; numPrevLimit.Value = 8;
                var o = BuildOptions();
                if (o != null) {
                    o.ThumbDelayMs = 0;
                    var eng = new HiveEngine(); eng.Opt = o;
                    eng.OnLog = (s) => AppendLog(s);
                    // Calls the preview steps directly instead of through LoadPreviewAsync, so the
                    // list and thumbnails are complete before the screenshot is taken.
                    var items = eng.CollectItems(1, 1, 8);
                    FillPreview(items); Application.DoEvents();
                    LoadThumbs(eng, o, items);
                    Application.DoEvents();
                    SaveShot(dir, "t3_preview");

                    if (lvPrev.Items.Count > 1) {
                        lvPrev.Items[1].Selected = true;
                        ShowSelectedInfo();
                        Application.DoEvents();
                        // 40 rounds of 100 ms give the background big-image thread about 4 seconds
                        // to finish while the UI keeps painting.
                        for (int i = 0; i < 40; i++) { Application.DoEvents(); Thread.Sleep(100); }
                        SaveShot(dir, "t3_detail");
                    }
                }
                foreach (ListViewItem li in lvPrev.Items) li.Checked = true;
                Application.DoEvents(); SaveShot(dir, "t3_checked");

                // ---- 模拟"下载勾选项"（验证下载流程本身正常） ----
                var o2 = BuildOptions();
                if (o2 != null && previewItems.Count > 0) {
                    // The test download goes to its own subfolder and a separate index file, so
                    // the real index and output folder are not touched.
                    o2.OutDir = Path.Combine(dir, "自检下载"); o2.RepoName = "自检";
                    o2.IndexPath = Path.Combine(dir, "自检索引.csv");
                    // One item, not extracted, and OnlyUnindexed is off, so even an already
                    // indexed first item is downloaded.
                    o2.Limit = 1; o2.Extract = false; o2.ListOnly = false;
                    o2.OnlyUnindexed = false; o2.ThumbDelayMs = 0;
                    var sel = new List<HiveItem>(); sel.Add(previewItems[0]);
                    var eng = new HiveEngine();
                    eng.Opt = o2;
                    eng.OnLog = (s) => AppendLog(s);
                    eng.OnCurrent = (s) => AppendLog("    > " + s);
                    eng.RunItemList(sel);
                    AppendLog("自检：下载勾选流程完成。");
                    Application.DoEvents();
                }

                // ---- 链接页 ----
                tabs.SelectedIndex = 3; Application.DoEvents();
                // Fills the link box for the screenshot only; nothing is downloaded from it.
                txtLinks.Text = "https://www.hiveworkshop.com/threads/arthas-death-knight.374059/\r\n"
                              + "https://www.hiveworkshop.com/repositories/models.530/";
                AppendLog("自检完成。");
                Application.DoEvents(); SaveShot(dir, "t4_links");
            } catch (Exception ex) {
                AppendLog("自检出错：" + ex.Message);
            }
        }

        void SelectTagByName(string name)
        {
            foreach (var cb in tagBoxes) {
                var ti = cb.Tag as TagInfo;
                // Matches on either the display name or the raw name, checks only the first match,
                // and does nothing when no tag matches.
                if (ti != null && (ti.Display == name || ti.Name == name)) { cb.CheckState = CheckState.Checked; return; }
            }
        }

        void SaveShot(string dir, string name)
        {
            try {
                using (var bmp = new Bitmap(ClientSize.Width, ClientSize.Height)) {
                    // Type.GetType("Mono.Runtime") is non-null only under Mono. That path copies
                    // the screen area, so the window must be visible and uncovered for the capture
                    // to show it.
                    if (Type.GetType("Mono.Runtime") == null) DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    else using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(PointToScreen(Point.Empty), Point.Empty, bmp.Size);   // Mono 的 DrawToBitmap 不画子控件
                    bmp.Save(Path.Combine(dir, name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                }
            } catch (Exception ex) { AppendLog("截图失败：" + ex.Message); }
        }

        // ===================== 事件 / 退出 =====================
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Runs once the form is first shown, when the controls exist: it reads the index count
            // and sets the empty tag summary.
            RefreshIndexInfo();
            UpdateTagSummary();
            if (lblTagStatus != null) lblTagStatus.Text = "点“抓取该仓库的标签”载入标签（可多选）";
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Asks only while a download run is active. After confirmation it sets Cancelled on
            // both engines and lets the form close without waiting, since the worker threads are
            // background threads.
            if (running) {
                if (MessageBox.Show("任务正在运行，确定退出吗？", "退出", MessageBoxButtons.OKCancel) != DialogResult.OK) { e.Cancel = true; return; }
                if (_engine != null) _engine.Cancelled = true;
                if (prevEngine != null) prevEngine.Cancelled = true;
            }
            base.OnFormClosing(e);
        }
    }
}
