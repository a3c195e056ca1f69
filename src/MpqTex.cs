namespace HiveDownloader;

// 骨架
internal static class MpqTex
{
    public static string Status = "";
    public static string? DetectGameDir() => throw new NotImplementedException();
    public static void Init(string? dir) => throw new NotImplementedException();
    public static byte[]? Read(string path) => throw new NotImplementedException();
}
