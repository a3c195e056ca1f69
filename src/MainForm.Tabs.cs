/*
 * Builds the tag, preview and link tabs and defines the layout factories used by every tab. VBox
 * creates a one-column auto-sizing table, and AddRow appends a control as a new auto-sized row.
 * Row wraps controls in a flow panel of RowWidth pixels, and T, N, C, B, L and Note create input
 * controls with fixed margins. The controls are stored in form fields that the action methods read
 * and fill.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HiveDownloader
{
    public partial class MainForm
    {
        // ---------- Tab②：标签 ----------
        void BuildTab2(TabPage p)
        {
            // Two auto-sized button bars on top, with the scrolling tag area taking all remaining
            // height.
            var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(4) };
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            p.Controls.Add(top);

            btnLoadTags = B("抓取该仓库的标签", 140); btnLoadTags.Click += (s, e) => LoadTagsAsync();
            btnClearTags = B("全部清除", 84); btnClearTags.Click += (s, e) => SetAllTags(false);
            chkMatchAll = C("须包含全部所选标签", false);
            var bar1 = Row(btnLoadTags, btnClearTags, chkMatchAll);
            bar1.Dock = DockStyle.Top;
            top.Controls.Add(bar1, 0, 0);
            lblTagStatus = Note("点“抓取该仓库的标签”载入该仓库的标签");
            var bar2 = Row(Note("标签三态：☐忽略 → ☑包含 → ▣排除（单击循环切换）"), lblTagStatus);
            bar2.Dock = DockStyle.Top;
            top.Controls.Add(bar2, 0, 1);

            Panel scrollHost = ScrollHost();
            top.Controls.Add(scrollHost, 0, 2);
            // tagList starts empty; FillTags clears it and adds a heading row and a check-box row
            // per tag group.
            tagList = VBox();
            scrollHost.Controls.Add(tagList);
        }

        // ---------- Tab③：预览 ----------
        void BuildTab3(TabPage p)
        {
            // The control rows size to their content, and the list with the detail panel fills the
            // rest.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(4, 2, 4, 2) };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            p.Controls.Add(root);

            txtPrevFrom = T("1", 46); txtPrevTo = T("1", 46);
            // Sets how many items a preview collects; LoadPreviewAsync reads it as the max for
            // CollectItems.
            numPrevLimit = N(1, 2000, 60, 10, 68);
            btnPreview = B("抓取预览", 88); btnPreviewStop = B("停止", 62);
            btnSelAll = B("全选", 60); btnSelNone = B("全不选", 68); btnSelInvert = B("反选", 60);
            btnSelUnindexed = B("只选未收录", 92); btnDownloadChecked = B("下载勾选项", 96);
            btnPreview.Click += (s, e) => LoadPreviewAsync();
            btnPreviewStop.Click += (s, e) => StopPreview();
            btnSelAll.Click += (s, e) => CheckAll(true);
            btnSelNone.Click += (s, e) => CheckAll(false);
            btnSelInvert.Click += (s, e) => InvertChecks();
            btnSelUnindexed.Click += (s, e) => CheckUnindexed();
            btnDownloadChecked.Click += (s, e) => DownloadChecked();

            var ctl = VBox();
            ctl.Dock = DockStyle.Top;
            AddRow(ctl, Row(L("抓取页码："), txtPrevFrom, L("~"), txtPrevTo, L("上限："), numPrevLimit, btnPreview, btnPreviewStop));
            AddRow(ctl, Row(btnSelAll, btnSelNone, btnSelInvert, btnSelUnindexed, btnDownloadChecked));
            root.Controls.Add(ctl, 0, 0);

            // Two columns: the thumbnail list takes the remaining width, and the detail panel has
            // a fixed width.
            var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The detail column grows with the font: max(212, 190 + (Font.Height − 15) × 12). A
            // height of 15 gives 212, because 190 is below the floor; a height of 20 gives 250.
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,
                Math.Max(212, 190 + (this.Font.Height - 15) * 12)));
            root.Controls.Add(split, 0, 1);

            // 96×96 at 32-bit depth, matching the 96 px thumbnails AddThumb adds.
            ilThumb = new ImageList { ImageSize = new Size(96, 96), ColorDepth = ColorDepth.Depth32Bit };
            lvPrev = new ListView {
                Dock = DockStyle.Fill, View = View.LargeIcon, CheckBoxes = true, MultiSelect = true,
                LargeImageList = ilThumb, ShowItemToolTips = true
            };
            // Each selection change refreshes the detail text and starts the big-image load.
            lvPrev.SelectedIndexChanged += (s, e) => ShowSelectedInfo();
            split.Controls.Add(lvPrev, 0, 0);

            var right = new Panel { Dock = DockStyle.Fill };
            right.AutoScroll = true;
            split.Controls.Add(right, 1, 0);
            var rt = VBox();
            right.Controls.Add(rt);

            // The 190 px box zooms whichever image is set, either the 192 px cached thumbnail or
            // the full image.
            picBig = new PictureBox {
                Size = new Size(190, 190), SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(245, 245, 245),
                Margin = new Padding(6, 6, 6, 4)
            };
            AddRow(rt, picBig);
            // The 184 px maximum width makes long names and tag lists wrap inside the fixed detail
            // column.
            lblInfo = new Label { AutoSize = true, MaximumSize = new Size(184, 0), Text = "选中左侧缩略图查看详情。", Margin = new Padding(8, 2, 6, 6) };
            AddRow(rt, lblInfo);
        }

        // ---------- Tab④：链接 ----------
        void BuildTab4(TabPage p)
        {
            var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(10, 8, 10, 8) };
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            p.Controls.Add(t);

            var head = VBox();
            AddRow(head, Row(L("把资源页面地址粘贴到这里，每行一个。")));
            AddRow(head, Row(Note("支持 /threads/xxx.123/、/bundles/xxx.123/、/resources/xxx.123/ 及带 token 的直链。")));
            t.Controls.Add(head, 0, 0);

            // Each line is read by ParseLinkLines when the download button is clicked.
            txtLinks = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
            t.Controls.Add(txtLinks, 0, 1);

            btnLinksStart = B("下载这些链接", 120); btnLinksOpen = B("打开输出目录", 120);
            btnLinksStart.Click += (s, e) => StartLinkRun();
            btnLinksOpen.Click += (s, e) => OpenDir(txtOutDir.Text);
            var bar = Row(btnLinksStart, btnLinksOpen);
            bar.Dock = DockStyle.Top;
            t.Controls.Add(bar, 0, 2);
        }

        // ===================== 界面助手 =====================
        static TableLayoutPanel VBox()
        {
            // Starts with RowCount 0, because AddRow places each control at RowCount and then
            // increments it.
            return new TableLayoutPanel {
                Dock = DockStyle.Top, ColumnCount = 1, RowCount = 0, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0), Padding = new Padding(0)
            };
        }

        static void AddRow(TableLayoutPanel t, Control c)
        {
            // Overwrites whatever margin the control had, so every row gets the same indent.
            c.Margin = new Padding(7, 1, 7, 1);
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Each call puts the control in the next free row: the third call on a new VBox lands
            // in row 2.
            t.Controls.Add(c, 0, t.RowCount);
            t.RowCount++;
        }

        static Label Head(string text)
        {
            // Fixed RowWidth width so headings line up with the rows below them.
            var l = new Label {
                Text = "  " + text, AutoSize = false, Width = RowWidth,
                Font = UiScale.F("Microsoft YaHei UI", 9f, FontStyle.Bold)
            };
            // Height is the font height plus 12 px of padding and is recomputed if the font
            // changes, so DPI or font scaling does not clip the text.
            l.Height = l.Font.Height + 12;
            l.FontChanged += (s, e) => { l.Height = l.Font.Height + 12; };
            l.BackColor = Color.FromArgb(236, 240, 245);
            l.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            l.Margin = new Padding(3, 6, 3, 3);
            return l;
        }

        static Label L(string t)
        {
            return new Label { Text = t, AutoSize = true, Margin = new Padding(4, 6, 2, 2) };
        }

        static Label Note(string t)
        {
            // Same layout as L, in grey for hints.
            var l = L(t);
            l.ForeColor = Color.FromArgb(112, 112, 112);
            return l;
        }

        static FlowLayoutPanel Row(params Control[] cs)
        {
            // WrapContents lets a row that is too wide for RowWidth continue on a second line
            // instead of being clipped.
            var f = new FlowLayoutPanel {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true, Width = RowWidth, Margin = new Padding(0), Padding = new Padding(0)
            };
            foreach (var c in cs) f.Controls.Add(c);
            return f;
        }

        static TextBox T(string v, int w)
        {
            // w is the width in pixels.
            return new TextBox { Text = v, Width = w, Margin = new Padding(2, 3, 6, 2) };
        }

        static NumericUpDown N(decimal min, decimal max, decimal val, decimal step, int w)
        {
            // min, max, val and step map to Minimum, Maximum, Value and Increment; val must lie
            // between min and max.
            return new NumericUpDown {
                Minimum = min, Maximum = max, Value = val, Increment = step, Width = w,
                Margin = new Padding(2, 3, 6, 2)
            };
        }

        static CheckBox C(string t, bool chk)
        {
            // AutoSize fits the box to its text; chk sets the initial state.
            return new CheckBox { Text = t, AutoSize = true, Checked = chk, Margin = new Padding(2, 5, 12, 2) };
        }

        static Button B(string t, int w)
        {
            // w is a minimum width with a 28 px minimum height; the button grows when its text
            // needs more room.
            return new Button { Text = t, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(w, 28), Padding = new Padding(6, 2, 6, 2), Margin = new Padding(2, 3, 4, 2) };
        }

        static Panel ScrollHost()
        {
            // A filling panel with AutoScroll, used to host content that can be taller than the
            // tab.
            var p = new Panel { Dock = DockStyle.Fill };
            p.AutoScroll = true;
            return p;
        }
    }
}
