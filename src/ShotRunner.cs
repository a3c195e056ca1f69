namespace HiveDownloader;

// 骨架
internal static class ShotRunner
{
    public static void Run(string outDir, int size, bool onlyNew, string[] texRoots, int texMax, Action<string> log, Func<bool>? cancelled)
        => throw new NotImplementedException();
}
