using Xunit;

namespace HiveDownloader.Tests;

/// <summary>界面自检：真实 MainForm 在 Xvfb 下对站点替身跑 QaShots。</summary>
[Collection("site")]
public class QaTests
{
    public QaTests(SiteFixture site) => site.Use();

    [Fact]
    public void QaShots_SavesEveryTabAndDownloadsOneCheckedItem()
    {
        using var tmp = new TempDir();
        using (var form = new MainForm())
        {
            form.Show();
            System.Windows.Forms.Application.DoEvents();
            form.QaShots(tmp.Path);
            form.Close();
        }
        foreach (var shot in new[] { "t1_main", "t2_tags", "t1_with_tags", "t3_preview", "t3_detail", "t3_checked", "t4_links" })
            Assert.True(new FileInfo(tmp.Sub(shot + ".png")).Length > 1000, shot);
        var files = Directory.GetFiles(tmp.Sub("自检下载"), "*", SearchOption.AllDirectories);
        var saved = Assert.Single(files);
        var index = File.ReadAllLines(tmp.Sub("自检索引.csv"));
        Assert.Equal(2, index.Length);   // 表头 + 一条
        Assert.Contains(Path.GetFileName(saved), index[1]);
    }
}
