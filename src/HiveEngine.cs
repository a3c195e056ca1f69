namespace HiveDownloader;

// 骨架：由 issue 3/4 填充
public partial class HiveEngine
{
    public static string AppDir => AppDomain.CurrentDomain.BaseDirectory;
    public static string Site => throw new NotImplementedException();
    public static string PresetName(string key) => throw new NotImplementedException();
    public Options Opt = new();
    public volatile bool Cancelled;
    public Action<string>? OnLog, OnCurrent;
    public Action<int>? OnPercent;
    public Action<int, int, int, int, int, int>? OnStats;
    public int IndexCount => throw new NotImplementedException();
    public List<TagInfo> FetchTags(string repoKey) => throw new NotImplementedException();
    public List<HiveItem> CollectItems(int from, int to, int max) => throw new NotImplementedException();
    public byte[] DownloadBytes(string url, int delayMs) => throw new NotImplementedException();
    public void Run() => throw new NotImplementedException();
    public void RunItemList(List<HiveItem> items) => throw new NotImplementedException();
    public void RunLinkList(List<string> urls) => throw new NotImplementedException();
    public string IndexFile() => throw new NotImplementedException();
    public void LoadIndex() => throw new NotImplementedException();
    public int ScanFolderIntoIndex(string folder, Action<string> log) => throw new NotImplementedException();
}
