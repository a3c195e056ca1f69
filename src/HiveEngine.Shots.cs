namespace HiveDownloader;

// 骨架：由 issue 5 填充
public partial class HiveEngine
{
    public void DoShots() => throw new NotImplementedException();
    public void BuildTexCacheOnly() => throw new NotImplementedException();
}
