/*
 * Declares the form's controls and run state, and its constructor sizes the window from the
 * screen's working area. The constructor then lays out two columns: the tab control in a fixed 620
 * px column and the log group in the rest. BuildTab1 to BuildTab4 then create the controls
 * assigned to the fields below, which all the form's methods share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace HiveDownloader
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Used as the width of headings and flow rows; it fits inside the 620 px tab column.
        /// </summary>
        const int RowWidth = 560;                        // 左侧各"行"统一的像素宽度

        // ===================== 界面 =====================
        TabControl tabs;

        // ---- 左侧：仓库 + 筛选 ----
        ComboBox cboRepo;
        TextBox txtStartPage, txtEndPage, txtKeywords, txtExclude, txtAuthor, txtExtra, txtOutDir, txtLimit;
        TextBox txtProxy, txtFlatDir;
        CheckBox chkAllKw, chkSkipExisting, chkOnlyNew, chkExtract, chkDelZip, chkListOnly;
        CheckBox chkResume, chkLongPause, chkFlat, chkAutoShot, chkShotNew;
        NumericUpDown numShotSize;
        Button btnShot, btnTexCache;
        NumericUpDown numRating, numDownloads, numDelay, numJitter, numTimeout, numRetries, numThumbDelay, numPreviewLimit;
        NumericUpDown numJobs, numSeg;
        Button btnStart, btnStop, btnOpen, btnBrowse, btnScanIndex, btnGotoTags;
        Label lblTagSummary, lblIndexInfo, lblStatus;
        ProgressBar bar;
        TextBox txtLog;

        // ---- 标签页 ----
        TableLayoutPanel tagList;
        Button btnLoadTags, btnClearTags;
        CheckBox chkMatchAll;
        Label lblTagStatus;
        /// <summary>
        /// Holds the engine used by the most recent tag fetch; LoadTagsAsync assigns it from its
        /// worker.
        /// </summary>
        HiveEngine tagEngine;
        /// <summary>
        /// True while a tag fetch runs, so a second click is ignored.
        /// </summary>
        bool tagLoading;

        // ---- 预览页 ----
        TextBox txtPrevFrom, txtPrevTo;
        NumericUpDown numPrevLimit;
        Button btnPreview, btnPreviewStop, btnSelAll, btnSelNone, btnSelInvert, btnSelUnindexed, btnDownloadChecked;
        ListView lvPrev;
        ImageList ilThumb;
        PictureBox picBig;
        Label lblInfo;
        /// <summary>
        /// prevEngine is the current preview engine, which StopPreview cancels; thumbEngine is the
        /// shared zero-delay engine used for big images.
        /// </summary>
        HiveEngine prevEngine, thumbEngine;
        /// <summary>
        /// True while a preview fetch runs; LoadPreviewAsync sets it and its worker's finally
        /// clears it.
        /// </summary>
        bool previewing;

        // ---- 链接页 ----
        TextBox txtLinks;
        Button btnLinksStart, btnLinksOpen;

        // ===================== 运行状态 =====================
        bool running = false;
        /// <summary>
        /// The engine of the current download-type run, set by NewEngine unless preview is true;
        /// StopRun and form closing cancel it.
        /// </summary>
        HiveEngine _engine;
        readonly List<string> texRoots = new List<string>();   // 贴图参考目录（程序级，便于以后保存）
        /// <summary>
        /// The tags last loaded by FillTags; the status line counts them.
        /// </summary>
        readonly List<TagInfo> allTags = new List<TagInfo>();
        /// <summary>
        /// One three-state box per tag, each with its TagInfo in Tag; rebuilt by FillTags.
        /// </summary>
        readonly List<CheckBox> tagBoxes = new List<CheckBox>();
        ToolTip tips = new ToolTip();
        /// <summary>
        /// The items of the current preview in list order; QaShots downloads the first one.
        /// </summary>
        readonly List<HiveItem> previewItems = new List<HiveItem>();
        /// <summary>
        /// Keys are "tn:" plus a thumbnail URL for the 192 px copies, and "big:" plus an item id
        /// for full images.
        /// </summary>
        readonly Dictionary<string, Image> imgCache = new Dictionary<string, Image>();
        /// <summary>
        /// Lets AddThumb find the row for an item; cleared with each new preview.
        /// </summary>
        readonly Dictionary<HiveItem, ListViewItem> itemMap = new Dictionary<HiveItem, ListViewItem>();

        // ===================== 构造 =====================
        public MainForm()
        {
            Text = "Hive 资源下载器 v1.4 (.NET8 并发)  —— 标签筛选(含排除) / 缩略图预览 / 随机间隔批量下载";
            Font = UiScale.F("Microsoft YaHei UI", 9f);
            // Scaling is computed against a 96 DPI baseline, so the pixel sizes used in the layout
            // code assume 96 DPI.
            AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96f, 96f);

            // 初始窗口尺寸按屏幕大小定（至少 1000×620，且可缩放/最大化）
            Rectangle scr = Screen.PrimaryScreen.WorkingArea;
            // The width is the screen width minus 80, capped at 1180 and at least 1000. A 1920 px
            // screen gives 1180; a 1024 px screen gives 1000.
            int w0 = Math.Max(1000, Math.Min(1180, scr.Width - 80));
            // The height is the same rule between 620 and 900: a 1040 px working area gives 900.
            int h0 = Math.Max(620,  Math.Min(900,  scr.Height - 80));
            ClientSize = new Size(w0, h0);
            // The minimum width is never larger than the starting width; the minimum height is
            // 580.
            MinimumSize = new Size(Math.Min(980, w0), 580);
            StartPosition = FormStartPosition.CenterScreen;

            // ========== 主体：左侧切换卡 + 右侧日志 ==========
            var mainTable = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(6)
            };
            // The tab column is fixed at 620 px, and the log column takes what remains.
            mainTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 620));
            mainTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            mainTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(mainTable);

            tabs = new TabControl { Dock = DockStyle.Fill };
            var tab1 = new TabPage("① 仓库与筛选");
            var tab2 = new TabPage("② 标签");
            var tab3 = new TabPage("③ 预览");
            var tab4 = new TabPage("④ 链接");
            tabs.TabPages.Add(tab1); tabs.TabPages.Add(tab2); tabs.TabPages.Add(tab3); tabs.TabPages.Add(tab4);
            mainTable.Controls.Add(tabs, 0, 0);

            var grpLog = new GroupBox { Text = "运行日志", Dock = DockStyle.Fill };
            mainTable.Controls.Add(grpLog, 1, 0);
            var logTable = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8, 6, 8, 8)
            };
            logTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The progress bar gets a fixed 22 px row, and the log fills the rest.
            logTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            logTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grpLog.Controls.Add(logTable);

            // lblStatus, bar and txtLog exist before any tab is built, so tab handlers and the Ui
            // callbacks can use them.
            lblStatus = new Label { Text = "就绪", AutoSize = true, Margin = new Padding(0, 2, 0, 2) };
            logTable.Controls.Add(lblStatus, 0, 0);
            bar = new ProgressBar { Dock = DockStyle.Fill };
            logTable.Controls.Add(bar, 0, 1);
            txtLog = new TextBox {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = false,
                BackColor = Color.FromArgb(250, 250, 250), Dock = DockStyle.Fill
            };
            logTable.Controls.Add(txtLog, 0, 2);

            // Tabs are built after Font is set, because BuildTab3 sizes its detail column from
            // Font.Height.
            BuildTab1(tab1);
            BuildTab2(tab2);
            BuildTab3(tab3);
            BuildTab4(tab4);
        }
    }
}
