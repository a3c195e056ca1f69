/*
 * Exposes the screenshot pass and the texture-cache build by forwarding the current options to
 * ShotRunner and TexCache.
 */
namespace HiveDownloader;

// 出图与贴图缓存
public partial class HiveEngine
{
    public void DoShots() => ShotRunner.Run(Opt.OutDir, Opt.ShotSize, Opt.OnlyNewShot, Opt.TexRoots.ToArray(), Opt.TexMax, OnLog, () => Cancelled);

    public void BuildTexCacheOnly() => TexCache.Build(Opt.TexRoots.ToArray(), OnLog, Opt.TexMax);
}
