/*
 * Carries update manifest fields as strings that start empty rather than null.
 */
namespace HiveDownloader
{
    /// <summary>更新清单的字段载体。</summary>
    internal sealed class UpdateInfo
    {
        public string VersionText = "";
        public string Url = "";         // 主线路
        public string UrlAlt = "";      // 兜底线路
        public string Sha256 = "";
        public string Notes = "";       // 更新说明
        public string Date = "";        // 发布日期
    }
}
