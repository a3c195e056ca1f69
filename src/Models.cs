/*
 * Holds plain data shapes: a listing entry with counters, paths and per-item outcome fields, a tag
 * with an optional second label, and a settings object with defaults. Only HiveItem has logic
 * beyond derived read-only properties: a name normalizer.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace HiveDownloader;

public class HiveItem
{
    public string Repo = "";
    public string Name = "";
    public string Category = "";
    public int Page;
    public long Id;
    public double Rating;
    public long RatingCount;
    public long Downloads;
    public long Comments;
    public long Views;
    public string Author = "";
    public string Tags = "";
    public int[] TagIds = Array.Empty<int>();
    public string SizeText = "";
    public double SizeBytes;
    public long SavedBytes;
    public bool Indexed;
    public string ThreadPath = "";
    public string DownloadPath = "";
    public string DownloadPathAlt = "";
    public string ThumbUrl = "";
    public string Status = "";
    public string SavedPath = "";
    public string Error = "";
    /// <summary>
    /// Recomputed on every read from ThreadPath, so changing ThreadPath changes this value.
    /// </summary>
    public string ThreadUrl => "https://www.hiveworkshop.com" + ThreadPath;

    /// <summary>
    /// Returns empty for null or empty input; otherwise lowercases, keeps only letters and digits,
    /// then drops one trailing version suffix.
    /// </summary>
    public static string Norm(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder();
        // IsLetterOrDigit is Unicode-aware, so non-Latin letters survive while spaces, punctuation
        // and symbols are removed.
        foreach (var ch in s.ToLowerInvariant()) if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        var t = sb.ToString();
        // Anchored at the end, so only a final suffix goes: "My Model v2" becomes "mymodelv2",
        // then "mymodel"; "version12" at the end is removed the same way.
        var m = Regex.Match(t, @"(v|version)(\d+)$");
        if (m.Success) t = t[..^m.Length];
        return t;
    }
}

public class TagInfo
{
    public int Id;
    public string Group = "";
    public string GroupCn = "";
    public string Name = "";
    public string Cn = "";
    public bool Checked;
    /// <summary>
    /// Falls back to Name when Cn is null or empty.
    /// </summary>
    public string Display => string.IsNullOrEmpty(Cn) ? Name : Cn;
    /// <summary>
    /// For example, Name "Orc" with Id 5 gives "Orc   (id 5)".
    /// </summary>
    public string Tip => Name + "   (id " + Id + ")";
}

public class Options
{
    public string RepoKey = "models.530";
    public string RepoName = "模型";
    public int StartPage = 1, EndPage = 0;
    public string Keywords = "", ExcludeWords = "";
    public List<int> TagIds = new();
    public bool MatchAllTags;
    public bool RequireAllKeywords;
    public List<int> ExcludeTagIds = new();
    public double MinRating = 0;
    public long MinDownloads = 0;
    public bool ListOnly, OnlyUnindexed, Extract, DeleteZipAfterExtract, FlatExtract, Resume;
    public string AuthorFilter = "", ExtraQuery = "";
    public string OutDir = "";
    public int DelayMs = 1500, DelayJitterMs = 1000;
    public bool LongPause = true;
    public bool VerifyTagsLocally = true;
    public int ThumbDelayMs = 250;
    public int TimeoutMs = 60000, Retries = 3, MaxParallel = 3;
    public string Proxy = "";
    public int Segments = 2;
    public bool SkipExisting = true;
    public int Limit = 0;
    public string FlatDir = "";
    public int PreviewLimit = 60;
    public string IndexPath = "";
    public bool AutoShot, ShotOnly;
    public int ShotSize = 256;
    public bool OnlyNewShot = true;
    public List<string> TexRoots = new();
    public int TexMax = 4000;
    public bool Verbose = true;
}
