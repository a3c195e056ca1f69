/*
 * Opens Warcraft III MPQ archives through StormLib and reads files out of them. Init closes
 * previously opened handles, then opens the archives it finds in the given directory in the order
 * of Names and records the result in Status. Read searches the open handles in that same order and
 * returns the first complete read. Handles live in a static list shared by all callers.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace HiveDownloader;

/// <summary>通过 StormLib 从魔兽争霸 III 的 MPQ 档案读取贴图。</summary>
internal static class MpqTex
{
    /// <summary>
    /// Set by Init for display; empty until Init has run.
    /// </summary>
    public static string Status = "";
    private static readonly List<IntPtr> _arcs = new();
    // 补丁优先
    private static readonly string[] Names = { "War3Patch", "War3xLocal", "War3x", "War3Local", "war3" };

    /// <summary>
    /// Calls go to the native StormLib library; if it cannot be loaded the first call throws
    /// DllNotFoundException, which Init catches.
    /// </summary>
    [DllImport("StormLib")] [return: MarshalAs(UnmanagedType.I1)] private static extern bool SFileOpenArchive(string name, uint priority, uint flags, out IntPtr mpq);
    [DllImport("StormLib")] [return: MarshalAs(UnmanagedType.I1)] private static extern bool SFileCloseArchive(IntPtr mpq);
    [DllImport("StormLib")] [return: MarshalAs(UnmanagedType.I1)] private static extern bool SFileOpenFileEx(IntPtr mpq, string name, uint scope, out IntPtr file);
    [DllImport("StormLib")] private static extern uint SFileGetFileSize(IntPtr file, IntPtr high);
    [DllImport("StormLib")] [return: MarshalAs(UnmanagedType.I1)] private static extern bool SFileReadFile(IntPtr file, byte[] buf, uint toRead, out uint read, IntPtr overlapped);
    [DllImport("StormLib")] [return: MarshalAs(UnmanagedType.I1)] private static extern bool SFileCloseFile(IntPtr file);

    /// <summary>注册表里的魔兽目录（HKCU 优先，再 HKLM）；没有或目录不存在返回 null。</summary>
    public static string? DetectGameDir()
    {
        // The current-user entry is tried first; a path that no longer exists falls through to the
        // machine entry.
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using var k = hive.OpenSubKey(@"Software\Blizzard Entertainment\Warcraft III");
            if (k?.GetValue("InstallPath") is string d && Directory.Exists(d)) return d;
        }
        return null;
    }

    /// <summary>打开目录中的 MPQ（补丁在前）；可重复调用，先关掉上次打开的。</summary>
    public static void Init(string? dir)
    {
        // Handles from an earlier call are closed first so a repeated Init does not leak them.
        foreach (var h in _arcs) SFileCloseArchive(h);
        _arcs.Clear();
        if (dir == null || !Directory.Exists(dir)) { Status = "未找到魔兽争霸 III 目录，不读 MPQ"; return; }
        var files = Directory.GetFiles(dir);
        var loaded = new List<string>();
        try
        {
            foreach (var n in Names)
            {
                // Names are matched case-insensitively against files directly in the directory,
                // not subfolders.
                var f = files.FirstOrDefault(x => Path.GetFileName(x).Equals(n + ".mpq", StringComparison.OrdinalIgnoreCase));
                // An archive that fails to open is skipped and left out of Status.
                if (f != null && SFileOpenArchive(f, 0, 0x100 /* 只读 */, out var h)) { _arcs.Add(h); loaded.Add(Path.GetFileName(f)); }
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            Status = "找不到 StormLib，不读 MPQ：" + ex.Message;
            return;
        }
        Status = loaded.Count > 0 ? "已加载 MPQ：" + string.Join("、", loaded) : "目录中没有可读的 MPQ：" + dir;
    }

    /// <summary>从第一个含有该文件的档案读出；都没有返回 null。</summary>
    public static byte[]? Read(string path)
    {
        foreach (var h in _arcs)
        {
            // A file missing from one archive moves the search to the next, so earlier archives
            // shadow later ones.
            if (!SFileOpenFileEx(h, path, 0, out var f)) continue;
            try
            {
                var buf = new byte[SFileGetFileSize(f, IntPtr.Zero)];
                // A short read falls through to the next archive rather than returning partial
                // data; the file handle is closed either way.
                if (SFileReadFile(f, buf, (uint)buf.Length, out var n, IntPtr.Zero) && n == buf.Length) return buf;
            }
            finally { SFileCloseFile(f); }
        }
        return null;
    }
}
