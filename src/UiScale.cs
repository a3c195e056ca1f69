/*
 * Computes one process-wide font scale factor and builds fonts whose point sizes pass through it,
 * leaving control layout untouched. Init should run before F, since Factor starts at 1 and Init
 * sets it only once, guarded by _done.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace HiveDownloader
{
    /// <summary>
    /// 界面字号统一缩放：只缩放字号，不改控件布局。
    /// 不超过 9.6pt 的字号先 +1，再按缩放倍率放大。
    /// </summary>
    static class UiScale
    {
        public static float Factor = 1f;

        [DllImport("shcore.dll")]
        static extern int GetProcessDpiAwareness(IntPtr h, out int v);

        static bool _done;

        /// <summary>
        /// Sizes at or below 9.6pt gain one point before scaling: with Factor 1.25, 9pt becomes
        /// 12.5pt, while 12pt becomes 15pt.
        /// </summary>
        static float Pt(float pt) { return ((pt <= 9.6f) ? pt + 1f : pt) * Factor; }

        /// <summary>优先取环境变量 WMC_UI_SCALE（例如 "1.15"）；未设时，进程不感知 DPI 则为 1，
        /// 否则按屏幕 DPI 计算。结果限制在 1 到 2.5 之间。</summary>
        public static void Init()
        {
            if (_done) return;
            _done = true;
            float f = 0f;
            try
            {
                var e = Environment.GetEnvironmentVariable("WMC_UI_SCALE");
                if (!string.IsNullOrEmpty(e))
                    float.TryParse(e, System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out f);
            }
            catch { }
            // A missing, unparsable or nonpositive variable leaves f at or below zero, so DPI
            // detection runs.
            if (f <= 0f)
            {
                try
                {
                    int awareness;
                    // A zero return with awareness 0 marks a DPI-unaware process, which keeps 1;
                    // otherwise screen DPI over 96 applies, so 144 DPI gives 1.5.
                    if (GetProcessDpiAwareness(IntPtr.Zero, out awareness) == 0 && awareness == 0)
                        f = 1f;
                    else
                        using (var g = Graphics.FromHwnd(IntPtr.Zero)) f = g.DpiX / 96f;
                }
                catch { f = 1f; }
            }
            if (f < 1f) f = 1f;
            if (f > 2.5f) f = 2.5f;
            Factor = f;
        }

        public static Font F(string family, float pt) { return new Font(family, Pt(pt), FontStyle.Regular, GraphicsUnit.Point); }
        public static Font F(string family, float pt, FontStyle style) { return new Font(family, Pt(pt), style, GraphicsUnit.Point); }
    }
}
