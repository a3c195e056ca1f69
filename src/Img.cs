using System.Drawing;

namespace HiveDownloader;

// 骨架
internal static class Img
{
    public static string LastError = "";
    public static Image? Decode(byte[] data) => throw new NotImplementedException();
    public static Bitmap Thumb(Image src, int size) => throw new NotImplementedException();
}
