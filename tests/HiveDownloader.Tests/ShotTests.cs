/*
 * Tests the model screenshot and texture path. DoShots renders .mdx files under an output folder
 * into PNG shots, finding textures beside the model, in a game MPQ or in extra texture roots.
 * TexLoad decodes BLP, TGA and PNG bytes directly. Inputs are built in code: Mdx writes a
 * tetrahedron model for a chosen format version, Png a solid 4×4 image, Blp2 a DXT texture, and
 * WriteMpq a one-file MPQ whose tables are encrypted with the table from MakeCrypt. Shows checks a
 * rendered PNG for a colour under any lighting.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace HiveDownloader.Tests;

public class ShotTests
{
    static List<string> DoShots(string outDir, params string[] texRoots)
    {
        var log = new List<string>();
        // ShotSize 128 keeps renders small. TexMax 1 limits how many textures from the extra roots
        // go into the cache.
        new HiveEngine { Opt = new Options { OutDir = outDir, ShotSize = 128, TexRoots = texRoots.ToList(), TexMax = 1 }, OnLog = log.Add }.DoShots();
        return log;
    }

    [Fact]
    public void ShotsOfStandInAndWrittenModels_SecondRunSkipsRegistered()
    {
        using var t = new TempDir();
        ZipFile.ExtractToDirectory(Path.Combine(SiteFixture.RepoRoot, "stubs", "site", "files", "footman.zip"), t.Sub("footman"));
        // Version 1000 with a second texture that does not exist. The shot still succeeds because
        // that geoset is hidden.
        File.WriteAllBytes(t.Sub("r1000.mdx"), Mdx(1000, "RefBlue.png", "gone.png"));   // 第二个几何体被 GEOA 隐藏
        File.WriteAllBytes(t.Sub("r1100.mdx"), Mdx(1100, "RefBlue.png"));
        File.WriteAllBytes(t.Sub("RefBlue.png"), Png(Color.Blue));
        File.WriteAllText(t.Sub("bad.mdx"), "not a model");
        var classic = Mdx(800, "RefBlue.png");
        // A valid version-800 model with its last 30 bytes cut off, which must be rejected rather
        // than rendered.
        File.WriteAllBytes(t.Sub("cut.mdx"), classic.Take(classic.Length - 30).ToArray());

        var log = DoShots(t.Path);
        string shots = t.Sub("模型截图");
        using (var tex = TexLoad.Load(t.Sub(Path.Combine("footman", "footman.blp"))))   // BLP1：黑边 + 黄蓝棋盘
        {
            Assert.Equal(Color.Black.ToArgb(), tex.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.FromArgb(0, 90, 255).ToArgb(), tex.GetPixel(1, 1).ToArgb());
        }
        foreach (var c in new[] { Color.FromArgb(255, 220, 0), Color.FromArgb(0, 90, 255) })
            Assert.True(Shows(Path.Combine(shots, "footman_footman.png"), c), "替身模型的贴图色 " + c);
        Assert.True(Shows(Path.Combine(shots, "r1000.png"), Color.Blue));
        Assert.True(Shows(Path.Combine(shots, "r1100.png"), Color.Blue));
        Assert.Contains(log, l => l.StartsWith("出图 r1000.mdx：v1000，几何 2 组 / 4 面"));
        Assert.Contains("出图失败 bad.mdx：不是有效的 MDX", log);
        Assert.Contains("出图失败 cut.mdx：不是有效的 MDX", log);
        Assert.Equal(4, File.ReadAllLines(Path.Combine(shots, "截图索引.csv")).Length);

        // The second run skips the three models already shot and tries the two invalid files
        // again, so failed files are not recorded as done.
        log = DoShots(t.Path);
        Assert.Contains("成功 0，失败 2，跳过已出图 3", log.Last());
    }

    [Fact]
    public void TexturesFromGameMpqAndExtraRoot()
    {
        using var t = new TempDir();
        Directory.CreateDirectory(t.Sub("game"));
        WriteMpq(Path.Combine(t.Sub("game"), "War3.mpq"), @"Textures\MpqRed.png", Png(Color.Red));
        Directory.CreateDirectory(t.Sub("root/sub"));
        File.WriteAllBytes(t.Sub("root/sub/RootGreen.png"), Png(Color.Lime));
        File.WriteAllText(t.Sub("root/o1.tga"), ""); File.WriteAllText(t.Sub("root/o2.blp"), "");
        Directory.CreateDirectory(t.Sub("cache"));
        File.WriteAllText(t.Sub("cache/RootGreen.png"), "坏");   // 缓存里同名的坏文件：绿色只能来自附加根
        Directory.CreateDirectory(t.Sub("out"));
        File.WriteAllBytes(t.Sub("out/a.mdx"), Mdx(800, @"Textures\MpqRed.png"));
        File.WriteAllBytes(t.Sub("out/b.mdx"), Mdx(800, "RootGreen.png"));
        TexCache.Dir = t.Sub("cache");
        // The registry value gives DetectGameDir the game folder. Only the value is removed
        // afterwards, so the key itself stays.
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Blizzard Entertainment\Warcraft III");
        key.SetValue("InstallPath", t.Sub("game"));
        try
        {
            MpqTex.Init(MpqTex.DetectGameDir());
            Assert.Equal("已加载 MPQ：War3.mpq", MpqTex.Status);
            DoShots(t.Sub("out"), t.Sub("root"));
            Assert.True(Shows(t.Sub("out/模型截图/a.png"), Color.Red));
            Assert.True(Shows(t.Sub("out/模型截图/b.png"), Color.Lime));
            // The two files are the pre-placed bad RootGreen.png plus one texture taken from the
            // roots, which is all TexMax 1 allows.
            Assert.Equal(2, Directory.GetFiles(t.Sub("cache")).Length);   // texMax 1：只收进一张
        }
        finally { key.DeleteValue("InstallPath"); }
    }

    [Fact]
    public void TexCacheFromFolderStopsAtTexMax()
    {
        using var t = new TempDir();
        Directory.CreateDirectory(t.Sub("src/a"));
        foreach (var f in new[] { "a/x.blp", "y.tga", "z.png", "readme.txt" }) File.WriteAllText(t.Sub("src/" + f), f);
        TexCache.Dir = t.Sub("cache");
        // The collection initializer adds to the TexRoots list the options already hold. Only the
        // three texture files count toward TexMax 2, so readme.txt does not reach the cache.
        new HiveEngine { Opt = new Options { TexRoots = { t.Sub("src") }, TexMax = 2 } }.BuildTexCacheOnly();
        var got = Directory.GetFiles(t.Sub("cache"));
        Assert.Equal(2, got.Length);
        Assert.DoesNotContain(got, f => f.EndsWith(".txt"));
    }

    [Fact]
    public void Blp2DxtBlp1WithoutAlphaAndShortTga_Decoded()
    {
        // BLP2 8×8：DXT1 / DXT3 / DXT5 块，两端红、蓝，第 r 行用第 r 色（红、蓝、2:1、1:2）
        var rows = new[] { Color.FromArgb(255, 0, 0), Color.FromArgb(0, 0, 255), Color.FromArgb(170, 0, 85), Color.FromArgb(85, 0, 170) };
        // Alpha encodings 0, 1 and 7 go with the DXT1, DXT3 and DXT5 blocks named above. DXT3
        // alpha of all 0xFF, and DXT5 endpoints 255/0 with every index zero, both make each pixel
        // opaque.
        foreach (var (enc, alpha) in new[] { (0, new byte[0]), (1, Enumerable.Repeat((byte)255, 8).ToArray()), (7, new byte[] { 255, 0, 0, 0, 0, 0, 0, 0 }) })
        {
            using var tex = TexLoad.LoadBytes(Blp2((byte)enc, alpha), "x.blp");
            // Column 5, rows 4–7 fall in the lower-right 4×4 block, whose rows use colour indices
            // 0–3 in turn.
            Assert.Equal(rows.Select(c => c.ToArgb()), Enumerable.Range(4, 4).Select(y => tex.GetPixel(5, y).ToArgb()));
        }
        // BLP1 没有 alpha 层、调色板第四字节为 0：不透明
        var blp1 = new MemoryStream();
        var w = new BinaryWriter(blp1);
        // Header of a 2×2 paletted BLP1 with alpha depth 0, followed by the mip offsets and sizes.
        w.Write(Encoding.ASCII.GetBytes("BLP1")); w.Write(1); w.Write(0); w.Write(2); w.Write(2); w.Write(4); w.Write(0);
        // The first mip starts at 156 + 1024: a 28-byte header, 16 offsets and 16 sizes of 4 bytes
        // each, then the 256-entry palette.
        w.Write(156 + 1024); w.Write(new byte[60]); w.Write(4); w.Write(new byte[60]);
        // Palette entry 0 is stored as B, G, R, A = 0, 200, 0, 0. The rest of the palette and the
        // four index bytes are zero, so every pixel reads entry 0.
        w.Write(new byte[] { 0, 200, 0, 0 }); w.Write(new byte[1020 + 4]);
        using (var tex = TexLoad.LoadBytes(blp1.ToArray(), "x.blp"))
            Assert.Equal(Color.FromArgb(0, 200, 0).ToArgb(), tex.GetPixel(1, 1).ToArgb());
        // 像素数据不够的 TGA：读完就停，不卡死
        var tga = new byte[] { 0, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 4, 0, 4, 0, 24, 0 }.Concat(Enumerable.Repeat((byte)255, 15)).ToArray();
        // The 18-byte header declares an uncompressed 24-bit 4×4 image, which needs 48 bytes of
        // pixels but gets only 15. The 5-second wait turns a decoder that loops on missing data
        // into a failure instead of a hang.
        Assert.True(Task.Run(() => TexLoad.LoadBytes(tga, "x.tga")).Wait(5000));
    }

    static byte[] Blp2(byte alphaEnc, byte[] alpha)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // Colour indices for one 4×4 block: pixel i gets index i / 4 in bits 2i, so row 0 uses
        // index 0, row 1 index 1, and so on.
        uint ci = 0;
        for (int i = 0; i < 16; i++) ci |= (uint)(i / 4) << (2 * i);
        w.Write(Encoding.ASCII.GetBytes("BLP2")); w.Write(1); w.Write(new byte[] { 2, 8, alphaEnc, 0 }); w.Write(8); w.Write(8);
        // 1172 is the 20-byte header plus 64 bytes of offsets, 64 of sizes and the 1024-byte
        // palette. The mip holds four blocks, each of alpha plus 8 colour bytes, e.g. 4 × 8 = 32
        // for DXT1.
        w.Write(1172); w.Write(new byte[60]); w.Write(4 * (alpha.Length + 8)); w.Write(new byte[60 + 1024]);
        // In RGB565, 0xF800 is pure red and 0x001F pure blue. Because the first is the larger, the
        // four DXT colours are red, blue and the 2:1 and 1:2 mixes listed above.
        for (int k = 0; k < 4; k++) { w.Write(alpha); w.Write((ushort)0xF800); w.Write((ushort)0x001F); w.Write(ci); }
        return ms.ToArray();
    }

    /// <summary>图里有没有该颜色（允许光照明暗）。</summary>
    static bool Shows(string png, Color c)
    {
        using var b = new Bitmap(png);
        for (int y = 0; y < b.Height; y++)
            for (int x = 0; x < b.Width; x++)
            {
                var p = b.GetPixel(x, y);
                // k is the pixel's brightness relative to the wanted colour. Example: c = Blue
                // (0,0,255) and pixel (0,0,128) give k ≈ 0.50 and an error of 0, so it matches.
                // Near-black pixels fail the 0.3 floor.
                float k = (p.R + p.G + p.B) / (float)(c.R + c.G + c.B);
                if (k >= 0.3f && Math.Abs(p.R - c.R * k) + Math.Abs(p.G - c.G * k) + Math.Abs(p.B - c.B * k) < 40) return true;
            }
        return false;
    }

    static byte[] Png(Color c)
    {
        using var b = new Bitmap(4, 4);
        using (var g = Graphics.FromImage(b)) g.Clear(c);
        var ms = new MemoryStream();
        b.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }

    /// <summary>四面体模型：每张贴图一个材质和几何体，第一个之外的几何体由 GEOA 隐藏。</summary>
    static byte[] Mdx(int v, params string[] texs)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        void Tag(string s) => w.Write(Encoding.ASCII.GetBytes(s));
        // Reserves a 4-byte size, writes the body, then goes back and stores the byte count
        // measured from that size field, plus adj.
        void Sized(Action body, int adj = 0)
        {
            long at = ms.Position; w.Write(0); body();
            long e = ms.Position; ms.Position = at; w.Write((int)(e - at + adj)); ms.Position = e;
        }
        // Top-level chunks pass adj -4, so their size leaves out the size field itself. Materials,
        // layers and geosets written through Sized alone count it.
        void Chunk(string tag, Action body) { Tag(tag); Sized(body, -4); }
        void Sub(string tag, int n) { Tag(tag); w.Write(n); }
        // Four corners of a tetrahedron, scaled by 50 for positions and by 0.577 for unit-length
        // normals.
        var pos = new[] { 1, 1, 1, 1, -1, -1, -1, 1, -1, -1, -1, 1 };
        int n = texs.Length;
        Tag("MDLX");
        Chunk("VERS", () => w.Write(v));
        Chunk("PIVT", () => w.Write(new byte[12]));
        Chunk("TEXS", () => { foreach (var s in texs) { w.Write(0); var b = new byte[260]; Encoding.ASCII.GetBytes(s).CopyTo(b, 0); w.Write(b); w.Write(0); } });
        Chunk("MTLS", () => { for (int i = 0; i < n; i++) Sized(() =>
        {
            w.Write(0); w.Write(0);
            // Versions between 800 and 1100, both exclusive, carry an extra 80 bytes in each
            // material.
            if (v is > 800 and < 1100) w.Write(new byte[80]);
            Sub("LAYS", 1);
            Sized(() =>
            {
                // From version 1100 the layer's texture field holds 99 and the real index i goes
                // in the extra block written below, so r1100 shows blue only if that block is
                // read.
                w.Write(0); w.Write(0); w.Write(v < 1100 ? i : 99); w.Write(-1); w.Write(0); w.Write(1f);
                if (v > 800) w.Write(new byte[v > 900 ? 24 : 4]);
                if (v >= 1100) { w.Write(0); w.Write(1); w.Write(i); w.Write(0); }
            });
        }); });
        Chunk("GEOS", () => { for (int i = 0; i < n; i++) Sized(() =>
        {
            Sub("VRTX", 4); foreach (var c in pos) w.Write(c * 50f);
            Sub("NRMS", 4); foreach (var c in pos) w.Write(c * 0.577f);
            Sub("PTYP", 1); w.Write(4);
            Sub("PCNT", 1); w.Write(12);
            // Twelve indices make the four triangles of the tetrahedron.
            Sub("PVTX", 12); foreach (var k in new[] { 0, 1, 2, 0, 3, 1, 0, 2, 3, 1, 3, 2 }) w.Write((ushort)k);
            Sub("GNDX", 4); w.Write(new byte[4]);
            Sub("MTGC", 1); w.Write(1);
            Sub("MATS", 1); w.Write(0);
            w.Write(i); w.Write(0L); w.Write(new byte[v > 800 ? 84 : 0]); w.Write(new byte[28]); w.Write(0);
            if (v > 800) { Sub("TANG", 4); w.Write(new byte[64]); Sub("SKIN", 32); w.Write(new byte[32]); }
            Sub("UVAS", 1); Sub("UVBS", 4); w.Write(new byte[32]);
        }); });
        // Each geoset after the first gets an animation entry with alpha 0 that points at it by
        // index, which hides it.
        if (n > 1) Chunk("GEOA", () => { for (int i = 1; i < n; i++) Sized(() => { w.Write(0f); w.Write(0); w.Write(new byte[12]); w.Write(i); }); });
        return ms.ToArray();
    }

    // ---- 最小 MPQ v1：一个不压缩的文件，哈希表与块表按标准密钥加密 ----
    static readonly uint[] Crypt = MakeCrypt();

    static uint[] MakeCrypt()
    {
        // The 0x500 entries form five 256-entry tables. Hash picks one of them by type, and
        // Encrypt reads the fifth at offset 0x400.
        var t = new uint[0x500];
        uint seed = 0x00100001;
        for (int i = 0; i < 0x100; i++)
            for (int j = i, k = 0; k < 5; k++, j += 0x100)
            {
                seed = (seed * 125 + 3) % 0x2AAAAB; uint hi = (seed & 0xFFFF) << 16;
                seed = (seed * 125 + 3) % 0x2AAAAB; t[j] = hi | (seed & 0xFFFF);
            }
        return t;
    }

    static uint Hash(string s, int type)
    {
        uint s1 = 0x7FED7FED, s2 = 0xEEEEEEEE;
        foreach (char c in s.ToUpperInvariant()) { s1 = Crypt[type * 0x100 + c] ^ (s1 + s2); s2 = c + s1 + s2 + (s2 << 5) + 3; }
        return s1;
    }

    static void Encrypt(uint[] d, uint key)
    {
        uint s2 = 0xEEEEEEEE;
        for (int i = 0; i < d.Length; i++)
        {
            s2 += Crypt[0x400 + (key & 0xFF)];
            uint plain = d[i];
            d[i] = plain ^ (key + s2);
            key = ((~key << 21) + 0x11111111) | (key >> 11);
            s2 = plain + s2 + (s2 << 5) + 3;
        }
    }

    static void WriteMpq(string path, string name, byte[] data)
    {
        const int slots = 16;
        // Empty hash slots are all 0xFFFFFFFF. The file's slot comes from hash type 0 modulo 16,
        // and its entry holds the two name hashes, zero locale/platform and block index 0.
        var hash = Enumerable.Repeat(0xFFFFFFFF, slots * 4).ToArray();
        int at = (int)(Hash(name, 0) % slots) * 4;
        hash[at] = Hash(name, 1); hash[at + 1] = Hash(name, 2); hash[at + 2] = 0; hash[at + 3] = 0;
        // The file starts right after the 32-byte header and is stored with equal packed and
        // unpacked size.
        var block = new uint[] { 32, (uint)data.Length, (uint)data.Length, 0x80000000 };   // 存在、不压缩
        // Each table is encrypted with a key derived from its fixed name.
        Encrypt(hash, Hash("(hash table)", 3));
        Encrypt(block, Hash("(block table)", 3));
        using var w = new BinaryWriter(File.Create(path));
        uint hashPos = 32 + (uint)data.Length;
        // Archive size counts the header, the data, 16 hash entries of 16 bytes and one 16-byte
        // block entry. A 100-byte file, for example, gives 132 + 256 + 16 = 404.
        w.Write(Encoding.ASCII.GetBytes("MPQ\x1A")); w.Write(32); w.Write(hashPos + slots * 16 + 16);
        // Format version 0 and sector-size shift 3, then the table positions and entry counts of
        // 16 and 1.
        w.Write((ushort)0); w.Write((ushort)3); w.Write(hashPos); w.Write(hashPos + slots * 16); w.Write(slots); w.Write(1);
        w.Write(data);
        foreach (var x in hash.Concat(block)) w.Write(x);
    }
}
