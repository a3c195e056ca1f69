/*
 * Reads an MDX binary as a sequence of chunks, each a four-byte tag and an int32 length, keeping
 * texture paths, the first layer of each material and the geometry arrays. Parse walks the
 * top-level chunks and hands material and geoset records to ReadMat and ReadGeo, with Next
 * stepping by each record's own size. The version from VERS selects record layouts, so later
 * chunks are read with whatever version has been seen so far. A bad size or an out-of-range read
 * yields null, and geosets whose static alpha is zero are marked invisible once parsing ends.
 */
using System.Text;

namespace HiveDownloader;

/// <summary>MDX 模型的静态姿态：贴图、材质首层、几何体（不读骨骼与动画）。</summary>
internal sealed class MdxModel
{
    public int Version;
    public List<string> TexPath = new();
    public List<int> TexReplace = new();
    public List<Mat> Mats = new();
    public List<Geo> Geos = new();

    /// <summary>解析 MDLX；不是 MDX 或数据截断时返回 null，不抛异常。</summary>
    public static MdxModel? Parse(byte[] data)
    {
        if (data.Length < 4 || Tag(data, 0) != "MDLX") return null;
        var m = new MdxModel();
        var hidden = new List<int>();
        try
        {
            int p = 4;
            while (p < data.Length)
            {
                // The header is tag then length; end < s catches a negative length.
                int s = p + 8, end = s + I(data, p + 4);
                if (end < s || end > data.Length) return null;
                switch (Tag(data, p))
                {
                    case "VERS": m.Version = I(data, s); break;
                    case "TEXS":   // 每张 268 字节：可替换 id + 文件名[260] + 标志
                        // Trailing bytes short of a full 268-byte record are ignored.
                        for (int q = s; q + 268 <= end; q += 268)
                        {
                            m.TexReplace.Add(I(data, q));
                            // The path ends at the first zero byte, or spans all 260 bytes if
                            // there is none.
                            int n = Array.IndexOf(data, (byte)0, q + 4, 260);
                            m.TexPath.Add(Encoding.UTF8.GetString(data, q + 4, (n < 0 ? q + 264 : n) - q - 4));
                        }
                        break;
                    // Records in MTLS and GEOS start with their own int32 size, which Next uses to
                    // reach the following record.
                    case "MTLS": for (int q = s; q < end; q = Next(data, q, end)) m.Mats.Add(ReadMat(data, q, m.Version)); break;
                    case "GEOS": for (int q = s; q < end; q = Next(data, q, end)) m.Geos.Add(ReadGeo(data, q, Next(data, q, end), m.Version)); break;
                    case "GEOA":   // 静态 alpha 为 0 的几何体隐藏（KGAO 动画不看）
                        // Static alpha is read at offset 4 and the geoset id at offset 24 of each
                        // record.
                        for (int q = s; q < end; q = Next(data, q, end)) if (F(data, q + 4) == 0f) hidden.Add(I(data, q + 24));
                        break;
                }
                p = end;   // 其他块按长度跳过
            }
        }
        catch { return null; }
        // Applied after all chunks so GEOA may come before GEOS; ids outside the geoset list are
        // ignored.
        foreach (int id in hidden) if (id >= 0 && id < m.Geos.Count) m.Geos[id].Visible = false;
        return m;
    }

    private static Mat ReadMat(byte[] d, int q, int ver)
    {
        var mt = new Mat();
        int l = Tag(d, q + 12) == "LAYS" ? q + 12 : q + 92;   // 900/1000 多 80 字节着色器名
        // If neither offset holds LAYS this throws, and Parse turns it into null.
        if (Tag(d, l) != "LAYS") throw new InvalidDataException();
        // A material with zero layers keeps TextureId -1 and Alpha 1.
        if (I(d, l + 4) > 0)
        {
            l += 8;
            mt.FilterMode = I(d, l + 4); mt.ShadingFlags = I(d, l + 8); mt.Alpha = F(d, l + 24);
            // 1100 起贴图改为层内列表（hd、个数、[id, 槽位]…），取第一张
            mt.TextureId = ver < 1100 ? I(d, l + 12) : I(d, l + 56) > 0 ? I(d, l + 60) : -1;
        }
        return mt;
    }

    private static Geo ReadGeo(byte[] d, int q, int end, int ver)
    {
        var g = new Geo();
        int[]? pvtx = null;
        bool tris = true;
        // Skips the record's size field, then walks sub-chunks of tag, count and count × element
        // size.
        int p = q + 4;
        while (p + 8 <= end)
        {
            string t = Tag(d, p);
            // Sizes are bytes per counted item, e.g. VRTX counts vertices at 12 bytes each; UVAS
            // carries no payload of its own.
            int n = I(d, p + 4), es = t switch
            {
                "VRTX" or "NRMS" => 12, "PTYP" or "PCNT" or "MTGC" or "MATS" => 4, "PVTX" => 2,
                "GNDX" or "SKIN" => 1, "TANG" => 16, "UVBS" => 8, "UVAS" => 0, _ => -1,
            };
            p += 8;
            if (es < 0 || n < 0 || (long)n * es > end - p) break;   // 认不出的子块：保留已读内容
            if (t == "VRTX") g.Pos = Floats(d, p, n * 3);
            else if (t == "NRMS") g.Nrm = Floats(d, p, n * 3);
            else if (t == "UVBS") g.Uv ??= Floats(d, p, n * 2);
            else if (t == "PTYP") { for (int i = 0; i < n; i++) if (I(d, p + i * 4) != 4) tris = false; }
            else if (t == "PVTX") { pvtx = new int[n]; for (int i = 0; i < n; i++) pvtx[i] = BitConverter.ToUInt16(d, p + i * 2); }
            p += n * es;
            if (t == "MATS")
            {   // 材质 id、选择组、选择标志，900 起 LOD + 名称[80]，然后包围盒与各动作包围盒
                g.Mats.Add(I(d, p));
                p += 12 + (ver > 800 ? 84 : 0);
                // The int at offset 28 of those 32 bytes is the count of 28-byte entries skipped
                // after them.
                p += 32 + 28 * I(d, p + 28);
            }
        }
        // Tri is kept only when every face group is triangles; a PVTX without PTYP still counts.
        g.Tri = tris ? pvtx : null;
        return g;
    }

    private static int Next(byte[] d, int q, int end)
    {
        int n = I(d, q);
        // Sizes under 4 or past the chunk end throw, which also stops a zero size from looping
        // forever.
        if (n < 4 || n > end - q) throw new InvalidDataException();
        return q + n;
    }

    /// <summary>
    /// Copies n floats as raw bytes; a range past the array throws.
    /// </summary>
    private static float[] Floats(byte[] d, int p, int n) { var a = new float[n]; Buffer.BlockCopy(d, p, a, 0, n * 4); return a; }
    private static int I(byte[] d, int p) => BitConverter.ToInt32(d, p);
    private static float F(byte[] d, int p) => BitConverter.ToSingle(d, p);
    private static string Tag(byte[] d, int p) => Encoding.ASCII.GetString(d, p, 4);
}

internal sealed class Mat
{
    public int FilterMode, ShadingFlags, TextureId = -1;
    public float Alpha = 1f;
}

internal sealed class Geo
{
    public float[] Pos = Array.Empty<float>();
    public float[]? Nrm, Uv;
    public int[]? Tri;
    public List<int> Mats = new();
    public bool Visible = true;
    public float Diag, Thickness, Flatness;
}
