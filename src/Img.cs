/*
 * Decodes image bytes into a standalone Bitmap and fits images into square thumbnails. Decode
 * reports failure through the shared LastError field instead of throwing, so the caller reads it
 * right after a null result.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace HiveDownloader;

/// <summary>预览页用的图片解码与缩略图（GDI+）。</summary>
internal static class Img
{
    /// <summary>最近一次解码失败的原因。</summary>
    public static string LastError = "";

    /// <summary>解码 JPG/PNG/GIF/BMP；解不了返回 null，原因见 LastError。</summary>
    public static Image? Decode(byte[] data)
    {
        try
        {
            using var ms = new MemoryStream(data);
            using var img = Image.FromStream(ms);
            return new Bitmap(img);   // 复制一份，脱离流
        }
        catch (Exception ex) { LastError = ex.Message; return null; }
    }

    /// <summary>把图片等比缩放后居中放进 size×size 的方框。</summary>
    public static Bitmap Thumb(Image src, int size)
    {
        var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // The scale is the smaller ratio so the longer side fits: 200×100 into 64 gives k 0.32,
        // drawn 64×32 at offset (0, 16).
        double k = Math.Min((double)size / src.Width, (double)size / src.Height);
        // Each side is kept at least 1 pixel.
        int w = Math.Max(1, (int)Math.Round(src.Width * k)), h = Math.Max(1, (int)Math.Round(src.Height * k));
        using var g = Graphics.FromImage(bmp);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(src, (size - w) / 2, (size - h) / 2, w, h);
        return bmp;
    }
}
