/*
 * Renders an MDX model file into a square PNG thumbnail with a small software rasterizer. Render
 * reads and parses the model and resolves each texture through a chain of lookups: the model's own
 * folder, MPQ archives via EnsureMpq, the extra roots via FindInRoots, the texture cache, and
 * finally a procedural image. It then drops effect-like geosets using size and flatness checks,
 * fits a yaw/pitch camera with mild perspective to the bounding box, and rasterizes triangles with
 * a z-buffer, normal lighting and blend modes over a gradient. When nothing drawable remains,
 * Placeholder writes a labelled card instead. The MPQ setup and the root index are each built once
 * and kept for the process lifetime, so roots added after the index exists are never searched.
 */
using System.Drawing;

namespace HiveDownloader;

/// <summary>魔兽 MDX 模型缩略图渲染。</summary>
internal static class War3Shot
{
    // 附加搜索根
    public static List<string> ExtraRoots = new();
    /// <summary>
    /// Set once by EnsureMpq, either to the status reported by MpqTex or to the initialization
    /// error message.
    /// </summary>
    public static string MpqStatus = ""; // MPQ 加载状态
    /// <summary>
    /// Camera angles in degrees, read on every Render call; yaw spins the model in its x/y plane,
    /// and pitch then tilts the view toward the z axis.
    /// </summary>
    public static double YawDeg = -70d;
    public static double PitchDeg = 12d;

    /// <summary>附加搜索根下的贴图索引（文件名 / 相对路径 → 绝对路径）。</summary>
    private static Dictionary<string, string>? _rootIndex;
    /// <summary>
    /// Guards EnsureMpq so initialization runs at most once per process, even when it throws.
    /// </summary>
    private static bool _mpqTried;

    /// <summary>
    /// Called lazily, only when a texture was not found beside the model, so models whose textures
    /// are all local never touch the game folder.
    /// </summary>
    private static void EnsureMpq()
    {
        if (_mpqTried) return;
        // The flag is set before the try, so a failing Init is recorded as tried and not repeated
        // on the next texture.
        _mpqTried = true;
        try { MpqTex.Init(MpqTex.DetectGameDir()); MpqStatus = MpqTex.Status; }
        catch (Exception ex) { MpqStatus = "MPQ 初始化失败：" + ex.Message; }
    }

    /// <summary>
    /// Expects a lowercase, backslash-separated relative path as key, and looks it up as given
    /// before falling back to its bare file name.
    /// </summary>
    private static string? FindInRoots(string key)
    {
        // With no roots, returns null without building or caching an index, so roots added later
        // are still picked up.
        if (ExtraRoots == null || ExtraRoots.Count == 0) return null;
        if (_rootIndex == null)
        {
            _rootIndex = new();
            var t0 = DateTime.Now;
            foreach (var root in ExtraRoots)
                if (Directory.Exists(root))
                    try { foreach (var f in Directory.GetFiles(root, "*.*", SearchOption.AllDirectories))
                    {
                        var e = Path.GetExtension(f).ToLowerInvariant();
                        // Only image extensions are indexed; everything else in the tree is
                        // skipped.
                        if (e is not (".blp" or ".tga" or ".png" or ".jpg" or ".bmp")) continue;
                        string name = Path.GetFileName(f).ToLowerInvariant();
                        if (!_rootIndex.ContainsKey(name)) _rootIndex[name] = f;
                        // Relative key example: root "C:\tex" and file "C:\tex\Units\A.blp" give
                        // "units\a.blp"; an existing key is kept, so earlier roots take
                        // precedence.
                        string rel = f.Substring(root.Length).TrimStart('\\').ToLowerInvariant();
                        if (!_rootIndex.ContainsKey(rel)) _rootIndex[rel] = f;
                        // Once six seconds have passed since indexing began, the scan of the
                        // current root stops; the partial index is kept and never rebuilt.
                        if ((DateTime.Now - t0).TotalSeconds > 6) break; // 目录极大时限时
                    } } catch { }
        }
        if (_rootIndex.TryGetValue(key, out var hit)) return hit;
        // 文件名备用键
        var bare = Path.GetFileName(key);
        if (_rootIndex.TryGetValue(bare, out hit)) return hit;
        return null;
    }

    /// <summary>生成 MDX 模型缩略图；成功返回 true，info 描述过程。</summary>
    public static bool Render(string mdxPath, string pngPath, int size, out string info)
    {
        // Returns false when reading, parsing or saving fails; in the placeholder cases it returns
        // whatever Placeholder returns; info always carries a short description.
        info = "";
        byte[] data;
        try { data = File.ReadAllBytes(mdxPath); } catch (Exception ex) { info = "读取失败:" + ex.Message; return false; }
        var m = MdxModel.Parse(data);
        if (m == null) { info = "不是有效的 MDX"; return false; }
        // A model with no geosets at all gets a placeholder image instead of a render.
        if (m.Geos.Count == 0) { info = "无几何体（纯特效模型？）v" + m.Version; return Placeholder(pngPath, Path.GetFileNameWithoutExtension(mdxPath), size, "无可见几何体"); }

        // 贴图解析：相对路径（不区分斜杠大小写）
        string dir = Path.GetDirectoryName(mdxPath)!;
        // Both indexes cover every file under the model's folder, not only images; nameIndex keeps
        // the first file seen for each name.
        var fileIndex = new Dictionary<string, string>(); // 相对路径 → 绝对
        var nameIndex = new Dictionary<string, string>(); // 文件名 → 绝对（首次）
        try
        {
            foreach (var f in Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories))
            {
                // Strips both separator kinds so keys match the normalized texture paths built
                // below.
                string rel = f.Substring(dir.Length).TrimStart('\\', '/').ToLowerInvariant();
                fileIndex[rel] = f;
                string fn = Path.GetFileName(f).ToLowerInvariant();
                if (!nameIndex.ContainsKey(fn)) nameIndex[fn] = f;
            }
        }
        catch { }
        // Kept parallel to m.TexPath, with null where nothing loaded, because materials refer to
        // textures by index.
        var textures = new List<System.Drawing.Bitmap?>();
        // texNeed counts only path-based textures, not replaceable ones; texHit counts those
        // resolved by any step, procedural included.
        int texHit = 0, texNeed = 0;
        for (int ti = 0; ti < m.TexPath.Count; ti++)
        {
            System.Drawing.Bitmap? bmp = null;
            // Replaceable id 1 gives "teamcolor", 2 gives "teamglow", and any other nonzero id
            // gives "gray".
            if (m.TexReplace[ti] != 0) { bmp = ProcTex.Make(m.TexReplace[ti] == 1 ? "teamcolor" : m.TexReplace[ti] == 2 ? "teamglow" : "gray"); }
            else if (!string.IsNullOrEmpty(m.TexPath[ti]))
            {
                texNeed++;
                // Normalizes, e.g. "Textures/Foo.BLP" becomes "textures\foo.blp", to match the
                // index keys.
                string p = m.TexPath[ti].Replace('/', '\\').TrimStart('\\').ToLowerInvariant();
                // 查找顺序：MDX 目录相对路径 → 文件名 → MPQ → 附加搜索根 → 贴图缓存 → 程序生成
                string? abs = null;
                if (!fileIndex.TryGetValue(p, out abs))
                {
                    // The bare name is tried first as a relative key, which hits a file at the top
                    // of the model folder, and then against the first file with that name anywhere
                    // below it.
                    string fn = Path.GetFileName(p); fileIndex.TryGetValue(fn, out abs);
                    if (abs == null) nameIndex.TryGetValue(fn, out abs);
                }
                if (abs != null) bmp = TexLoad.Load(abs);
                // Each later step runs only while bmp is still null, giving the lookup order in
                // the comment above.
                if (bmp == null) { EnsureMpq(); var bytes = MpqTex.Read(p); if (bytes != null) bmp = TexLoad.LoadBytes(bytes, p); }
                if (bmp == null) { var hitp = FindInRoots(p); if (hitp != null) bmp = TexLoad.Load(hitp); }
                if (bmp == null) { var tex = TexCache.Find(p); if (tex != null) bmp = TexLoad.Load(tex); }
                if (bmp == null) bmp = ProcTex.Make(p);
                if (bmp != null) texHit++;
            }
            // Added even when null, so the list stays aligned with TexPath indices.
            textures.Add(bmp);
        }

        // 取要渲染的几何体：可见 + 有索引
        var geos = new List<Geo>();
        // Collects each usable geoset's diagonal for the median scale computed below.
        var diags = new List<float>();
        foreach (var g in m.Geos)
        {
            // Only visible geosets with an index buffer are measured and rendered.
            if (!g.Visible || g.Tri == null) continue;
            // 计算包围盒
            float gx0 = float.MaxValue, gy0 = float.MaxValue, gz0 = float.MaxValue, gx1 = float.MinValue, gy1 = float.MinValue, gz1 = float.MinValue;
            for (int i = 0; i < g.Pos.Length; i += 3)
            {
                if (g.Pos[i] < gx0) gx0 = g.Pos[i]; if (g.Pos[i] > gx1) gx1 = g.Pos[i];
                if (g.Pos[i + 1] < gy0) gy0 = g.Pos[i + 1]; if (g.Pos[i + 1] > gy1) gy1 = g.Pos[i + 1];
                if (g.Pos[i + 2] < gz0) gz0 = g.Pos[i + 2]; if (g.Pos[i + 2] > gz1) gz1 = g.Pos[i + 2];
            }
            // Diag is the length of the geoset's own bounding-box diagonal.
            g.Diag = (float)Math.Sqrt((gx1 - gx0) * (gx1 - gx0) + (gy1 - gy0) * (gy1 - gy0) + (gz1 - gz0) * (gz1 - gz0));
            // 厚度：包围盒最薄方向的尺寸
            float spanX = gx1 - gx0, spanY = gy1 - gy0, spanZ = gz1 - gz0;
            // Example: a box of 10 × 8 × 0.2 gives a Thickness of 0.2.
            g.Thickness = Math.Min(Math.Abs(spanX), Math.Min(Math.Abs(spanY), Math.Abs(spanZ)));
            // 扁平度：与面积加权平均法线几乎同向的面积占比
            {
                // Half the cross product is the triangle's area vector; summing these gives an
                // area-weighted normal, and aw totals the areas.
                float nx = 0, ny = 0, nz = 0, aw = 0;
                for (int k = 0; k + 2 < g.Tri.Length; k += 3)
                {
                    int a = g.Tri[k] * 3, b = g.Tri[k + 1] * 3, c = g.Tri[k + 2] * 3;
                    // Triangles that point past the vertex array are skipped in both passes.
                    if (a + 2 >= g.Pos.Length || b + 2 >= g.Pos.Length || c + 2 >= g.Pos.Length) continue;
                    float ax = g.Pos[b] - g.Pos[a], ay = g.Pos[b + 1] - g.Pos[a + 1], az = g.Pos[b + 2] - g.Pos[a + 2];
                    float bx = g.Pos[c] - g.Pos[a], by = g.Pos[c + 1] - g.Pos[a + 1], bz = g.Pos[c + 2] - g.Pos[a + 2];
                    float qx = ay * bz - az * by, qy = az * bx - ax * bz, qz = ax * by - ay * bx;
                    float q = (float)Math.Sqrt(qx * qx + qy * qy + qz * qz) * 0.5f;
                    if (q <= 0.0001f) continue;
                    nx += qx * 0.5f; ny += qy * 0.5f; nz += qz * 0.5f; aw += q;
                }
                float nmag = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
                // Opposite-facing triangles cancel, e.g. on a closed shape; if the sum is nearly
                // zero, Flatness is not assigned here.
                if (nmag > 0.0001f && aw > 0.0001f)
                {
                    nx /= nmag; ny /= nmag; nz /= nmag;
                    float alignedArea = 0;
                    for (int k = 0; k + 2 < g.Tri.Length; k += 3)
                    {
                        int a = g.Tri[k] * 3, b = g.Tri[k + 1] * 3, c = g.Tri[k + 2] * 3;
                        if (a + 2 >= g.Pos.Length || b + 2 >= g.Pos.Length || c + 2 >= g.Pos.Length) continue;
                        float ax = g.Pos[b] - g.Pos[a], ay = g.Pos[b + 1] - g.Pos[a + 1], az = g.Pos[b + 2] - g.Pos[a + 2];
                        float bx = g.Pos[c] - g.Pos[a], by = g.Pos[c + 1] - g.Pos[a + 1], bz = g.Pos[c + 2] - g.Pos[a + 2];
                        float qx = ay * bz - az * by, qy = az * bx - ax * bz, qz = ax * by - ay * bx;
                        float q = (float)Math.Sqrt(qx * qx + qy * qy + qz * qz);
                        if (q <= 0.0001f) continue;
                        // The absolute cosine counts back-facing triangles too; 0.985 is about a
                        // 10-degree cone around the mean normal.
                        float align = Math.Abs((qx * nx + qy * ny + qz * nz) / q); // 与平均法线的夹角余弦
                        if (align > 0.985f) alignedArea += q * 0.5f; // 只累计几乎与整体同向的面积
                    }
                    // Example: a single quad made of two coplanar triangles gives 1; a cube gives
                    // well under 0.9.
                    g.Flatness = alignedArea / aw; // 占比：≈1 完全同方向平面
                }
            }
            diags.Add(g.Diag);
            geos.Add(g);
        }
        // Every geoset was invisible or had no index buffer.
        if (geos.Count == 0) { info = "没有可用几何体"; return Placeholder(pngPath, Path.GetFileNameWithoutExtension(mdxPath), size, "无可用几何体"); }

        float medianDiag = 1f;
        {
            var sorted = new List<float>(diags); sorted.Sort();
            // Upper median for even counts: diagonals [2, 5, 9, 40] give index 2, so 9; results
            // below 1 are raised to 1.
            medianDiag = sorted[sorted.Count / 2]; // 中位数作为"几何尺度"基准
            if (medianDiag < 1f) medianDiag = 1f;
        }
        // 剔除特效碎片：极少顶点的细长/超大条带，以及方向一致的扁平薄片
        var filtered = new List<Geo>();
        foreach (var g in geos)
        {
            // Example with a median of 10: a 12-vertex geoset with diagonal 8 and thickness 0.5 is
            // a sliver, since 8 > 6 and 0.5 < 0.64.
            bool sliver = g.Pos.Length / 3 <= 12 && (g.Diag > medianDiag * 3.5f || (g.Diag > medianDiag * 0.6f && g.Thickness < g.Diag * 0.08f));
            // A flat sheet is over 90 % aligned, has at most 32 vertices and is longer than half
            // the median diagonal.
            bool flatSheet = g.Flatness > 0.9f && g.Pos.Length / 3 <= 32 && g.Diag > medianDiag * 0.5f;
            if (!sliver && !flatSheet) filtered.Add(g);
        }
        // If filtering would remove everything, the unfiltered list is kept so something is still
        // drawn.
        if (filtered.Count > 0) geos = filtered;

        // The overall bounding box uses only the kept geosets, so dropped effect parts do not
        // shrink the model in frame.
        float xMin = float.MaxValue, yMin = float.MaxValue, zMin = float.MaxValue;
        float xMax = float.MinValue, yMax = float.MinValue, zMax = float.MinValue;
        foreach (var g in geos)
            for (int i = 0; i < g.Pos.Length; i += 3)
            {
                if (g.Pos[i] < xMin) xMin = g.Pos[i]; if (g.Pos[i] > xMax) xMax = g.Pos[i];
                if (g.Pos[i + 1] < yMin) yMin = g.Pos[i + 1]; if (g.Pos[i + 1] > yMax) yMax = g.Pos[i + 1];
                if (g.Pos[i + 2] < zMin) zMin = g.Pos[i + 2]; if (g.Pos[i + 2] > zMax) zMax = g.Pos[i + 2];
            }
        // The minimum can exceed the maximum only when no kept geoset has any vertex.
        if (xMin > xMax) { info = "顶点为空"; return Placeholder(pngPath, Path.GetFileNameWithoutExtension(mdxPath), size, "空模型"); }

        // 相机：绕包围盒中心按偏航/俯仰旋转，带轻微透视
        float midX = (xMin + xMax) * 0.5f, midY = (yMin + yMax) * 0.5f, midZ = (zMin + zMax) * 0.5f;
        // Radius is half the overall box diagonal; a zero-size box uses 1 to keep persp finite.
        float radius = (float)Math.Sqrt((xMax - xMin) * (xMax - xMin) + (yMax - yMin) * (yMax - yMin) + (zMax - zMin) * (zMax - zMin)) * 0.5f;
        if (radius < 0.001f) radius = 1f;
        double yaw = YawDeg * Math.PI / 180d, pitch = PitchDeg * Math.PI / 180d;
        float cosYaw = (float)Math.Cos(yaw), sinYaw = (float)Math.Sin(yaw);
        float cosPitch = (float)Math.Cos(pitch), sinPitch = (float)Math.Sin(pitch);
        // Perspective divisor example: depth +radius divides by 1.3, and depth −radius divides by
        // 0.7.
        float persp = 0.3f / radius;

        // 用包围盒 8 个角点的投影范围决定缩放
        float maxSx = 0.001f, maxSy = 0.001f;
        // Bits 0, 1 and 2 of k pick the min or max of x, y and z, visiting all eight corners.
        for (int k = 0; k < 8; k++)
        {
            float dx = ((k & 1) == 0 ? xMin : xMax) - midX;
            float dy = ((k & 2) == 0 ? yMin : yMax) - midY;
            float dz = ((k & 4) == 0 ? zMin : zMax) - midZ;
            // This rotation and projection must match the per-vertex code below, or the fit and
            // the drawing disagree.
            float rx = dx * cosYaw - dy * sinYaw;
            float ry = dx * sinYaw + dy * cosYaw;
            float depth = ry * cosPitch + dz * sinPitch;
            float up = -ry * sinPitch + dz * cosPitch;
            // The divisor is floored at 0.2 so near points cannot divide by zero or flip sign.
            float wdiv = 1f + depth * persp; if (wdiv < 0.2f) wdiv = 0.2f;
            float px = rx / wdiv, py = -up / wdiv;
            if (Math.Abs(px) > maxSx) maxSx = Math.Abs(px);
            if (Math.Abs(py) > maxSy) maxSy = Math.Abs(py);
        }
        // Fits the widest projected corner to 44 % of the width on each side and the tallest to 42
        // % of the height.
        float scale = Math.Min(size * 0.44f / maxSx, size * 0.42f / maxSy);
        // The origin sits slightly below center, leaving room for the name label.
        float originX = size * 0.5f, originY = size * 0.54f;

        // 深度缓冲
        int pxTotal = size * size;
        var zbuf = new float[pxTotal];
        // Smaller depth means nearer; every pixel starts at the far limit.
        for (int i = 0; i < pxTotal; i++) zbuf[i] = float.MaxValue;

        // 画布 + 渐变背景
        var canvas = new System.Drawing.Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // Pixels are built in a managed buffer and copied back in one block before the text is
        // drawn.
        var bd = canvas.LockBits(new System.Drawing.Rectangle(0, 0, size, size),
            System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        int stride = bd.Stride;
        var pix = new byte[stride * size];
        for (int y = 0; y < size; y++)
        {
            // t runs from 0 on the top row to 1 on the bottom row, blending BgTop into BgBot.
            float t = y / (float)(size - 1);
            byte r = (byte)(BgTop.R + (BgBot.R - BgTop.R) * t);
            byte gg = (byte)(BgTop.G + (BgBot.G - BgTop.G) * t);
            byte b = (byte)(BgTop.B + (BgBot.B - BgTop.B) * t);
            for (int x = 0; x < size; x++)
            {
                int o = y * stride + x * 4;
                // Format32bppArgb stores bytes in memory as blue, green, red, alpha.
                pix[o] = b; pix[o + 1] = gg; pix[o + 2] = r; pix[o + 3] = 255;
            }
        }

        // 光照方向（相机空间）
        float lightX = -0.45f, lightY = 0.35f, lightZ = 0.82f;
        // Counts triangles with in-range indices, including degenerate and off-screen ones, for
        // the info text.
        int faces = 0;
        foreach (var g in geos)
        {
            if (!g.Visible || g.Tri == null) continue;
            // Only the geoset's first material is used; a missing or out-of-range index falls back
            // to a default Mat.
            int mi = g.Mats.Count > 0 ? g.Mats[0] : 0;
            var mt = (mi >= 0 && mi < m.Mats.Count) ? m.Mats[mi] : new Mat();
            System.Drawing.Bitmap? tb = (mt.TextureId >= 0 && mt.TextureId < textures.Count) ? textures[mt.TextureId] : null;
            // Bit 0x1 disables lighting; bits 0x10 or 0x40 make lighting two-sided below.
            bool unlit = (mt.ShadingFlags & 0x1) != 0;
            bool additive = (mt.ShadingFlags & 0x10) != 0 || (mt.ShadingFlags & 0x40) != 0;
            int filter = mt.FilterMode;
            // Examples: 0 becomes 1, 0.5 stays 0.5, and 1.3 becomes 1.
            float matAlpha = mt.Alpha <= 0.02f ? 1f : Math.Min(1f, mt.Alpha); // 透明度未定义→按可见处理
            int tw = 0, th = 0; byte[]? tpix = null;
            if (tb != null)
            {
                // Rows are copied without stride padding, so texel (x, y) sits at (y * tw + x) * 4
                // in BGRA order.
                tw = tb.Width; th = tb.Height; tpix = new byte[tw * th * 4];
                var tbd = tb.LockBits(new System.Drawing.Rectangle(0, 0, tw, th),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                for (int row = 0; row < th; row++) System.Runtime.InteropServices.Marshal.Copy(tbd.Scan0 + row * tbd.Stride, tpix, row * tw * 4, tw * 4);
                tb.UnlockBits(tbd);
            }

            // 顶点投影到画布；法线旋转到相机空间
            int vcount = g.Pos.Length / 3;
            // Per-vertex screen x and y, z-buffer depth, and camera-space normal components.
            var sx = new float[vcount]; var sy = new float[vcount]; var sd = new float[vcount];
            var nxa = new float[vcount]; var nya = new float[vcount]; var nza = new float[vcount];
            for (int i = 0; i < vcount; i++)
            {
                float dx = g.Pos[i * 3] - midX, dy = g.Pos[i * 3 + 1] - midY, dz = g.Pos[i * 3 + 2] - midZ;
                float rx = dx * cosYaw - dy * sinYaw;
                float ry = dx * sinYaw + dy * cosYaw;
                float depth = ry * cosPitch + dz * sinPitch;
                float up = -ry * sinPitch + dz * cosPitch;
                float wdiv = 1f + depth * persp; if (wdiv < 0.2f) wdiv = 0.2f;
                sx[i] = originX + rx * scale / wdiv;
                sy[i] = originY - up * scale / wdiv;
                // Depth is divided by the same divisor as x and y before it goes into the
                // z-buffer.
                sd[i] = depth / wdiv;
                // Vertices without normals keep zero normals, which later shade with a flat lum of
                // 0.85.
                if (g.Nrm != null && i * 3 + 2 < g.Nrm.Length)
                {
                    float n0 = g.Nrm[i * 3], n1 = g.Nrm[i * 3 + 1], n2 = g.Nrm[i * 3 + 2];
                    float nr = n0 * cosYaw - n1 * sinYaw;
                    float nf = n0 * sinYaw + n1 * cosYaw;
                    nxa[i] = nr;
                    // Normals get the same yaw and pitch as positions, so they share axes with the
                    // light vector.
                    nya[i] = nf * cosPitch + n2 * sinPitch;
                    nza[i] = -nf * sinPitch + n2 * cosPitch;
                }
            }

            for (int k = 0; k + 2 < g.Tri.Length; k += 3)
            {
                int i0 = g.Tri[k], i1 = g.Tri[k + 1], i2 = g.Tri[k + 2];
                if (i0 >= vcount || i1 >= vcount || i2 >= vcount) continue;
                faces++;
                float ax = sx[i0], ay = sy[i0], az = sd[i0];
                float bx = sx[i1], by = sy[i1], bz = sd[i1];
                float cx = sx[i2], cy = sy[i2], cz = sd[i2];
                // Twice the signed screen-space area; its sign gives the winding.
                float area = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
                if (Math.Abs(area) < 1e-6f) continue;
                // 统一绕序：交换第二、三个顶点
                if (area < 0) { (bx, cx) = (cx, bx); (by, cy) = (cy, by); (bz, cz) = (cz, bz); (i1, i2) = (i2, i1); area = -area; }

                int minx = (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx)));
                int maxx = (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx)));
                int miny = (int)Math.Floor(Math.Min(ay, Math.Min(by, cy)));
                int maxy = (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy)));
                // Triangles whose screen box is fully off-canvas are skipped, and the rest are
                // clamped to the canvas.
                if (maxx < 0 || minx >= size || maxy < 0 || miny >= size) continue;
                if (minx < 0) minx = 0; if (miny < 0) miny = 0; if (maxx >= size) maxx = size - 1; if (maxy >= size) maxy = size - 1;
                float u0 = 0, v0 = 0, u1 = 0, v1 = 0, u2 = 0, v2 = 0; bool hasUv = g.Uv != null;
                if (hasUv)
                {
                    // Missing or short UV arrays leave the coordinates at 0.
                    if (i0 * 2 + 1 < g.Uv!.Length) { u0 = g.Uv[i0 * 2]; v0 = g.Uv[i0 * 2 + 1]; }
                    if (i1 * 2 + 1 < g.Uv.Length) { u1 = g.Uv[i1 * 2]; v1 = g.Uv[i1 * 2 + 1]; }
                    if (i2 * 2 + 1 < g.Uv.Length) { u2 = g.Uv[i2 * 2]; v2 = g.Uv[i2 * 2 + 1]; }
                }
                for (int y = miny; y <= maxy; y++)
                {
                    for (int x = minx; x <= maxx; x++)
                    {
                        float px = x + 0.5f, py = y + 0.5f;
                        // Barycentric weights are sampled at the pixel center; wb and wc weight
                        // the second and third vertices.
                        float wc = ((bx - ax) * (py - ay) - (px - ax) * (by - ay)) / area;
                        float wb = ((px - ax) * (cy - ay) - (cx - ax) * (py - ay)) / area;
                        float wa = 1f - wb - wc;
                        if (wa < 0 || wb < 0 || wc < 0) continue;
                        int zi = y * size + x;
                        float depth = wa * az + wb * bz + wc * cz;
                        // A small tolerance lets equal-depth fragments pass the test.
                        if (depth > zbuf[zi] + 1e-5f) continue;
                        float u = wa * u0 + wb * u1 + wc * u2;
                        float v = wa * v0 + wb * v1 + wc * v2;
                        // Untextured surfaces use a light gray.
                        int sR = 200, sG = 200, sB = 205, aPix = 255;
                        if (tpix != null)
                        {
                            // Wraps UVs: with tw = 64, u = 1.25 gives 16, and u = −0.25 gives −16
                            // and then 48.
                            int tu = (int)(u * tw) % tw; if (tu < 0) tu += tw;
                            int tv = (int)(v * th) % th; if (tv < 0) tv += th;
                            int ti = (tv * tw + tu) * 4;
                            sR = tpix[ti + 2]; sG = tpix[ti + 1]; sB = tpix[ti]; aPix = tpix[ti + 3];
                        }
                        aPix = (int)(aPix * matAlpha); // 材质半透明
                        bool doAdd = filter == 3 || filter == 4;
                        bool doMul = filter == 5 || filter == 6;
                        // Normal-blend texels below alpha 96 after material alpha are cut out;
                        // filter modes 3–4 (add) and 5–6 (multiply) always draw.
                        if (aPix >= 96 || doAdd || doMul)
                        {
                            float lum = 1f;
                            if (!unlit)
                            {
                                float nrx = wa * nxa[i0] + wb * nxa[i1] + wc * nxa[i2];
                                float nry = wa * nya[i0] + wb * nya[i1] + wc * nya[i2];
                                float nrz = wa * nza[i0] + wb * nza[i1] + wc * nza[i2];
                                float nl = (float)Math.Sqrt(nrx * nrx + nry * nry + nrz * nrz);
                                if (nl > 1e-4f)
                                {
                                    nrx /= nl; nry /= nl; nrz /= nl;
                                    float d = nrx * lightX + nry * lightY + nrz * lightZ;
                                    // Faces turned away from the light go dark, except under
                                    // additive shading, which lights both sides.
                                    if (d < 0) d = additive ? -d : 0;
                                    // lum ranges from 0.42 to 1.14; Shade clamps any overshoot.
                                    lum = 0.42f + 0.72f * d;
                                }
                                else lum = 0.85f;
                            }
                            int ci = y * stride + x * 4;
                            float srcAlpha = aPix / 255f;
                            // Additive and multiply fragments never write depth, so later geometry
                            // behind them still draws.
                            if (doAdd)
                            {
                                pix[ci] = (byte)Math.Min(255, pix[ci] + Shade(sB, lum) * srcAlpha);
                                pix[ci + 1] = (byte)Math.Min(255, pix[ci + 1] + Shade(sG, lum) * srcAlpha);
                                pix[ci + 2] = (byte)Math.Min(255, pix[ci + 2] + Shade(sR, lum) * srcAlpha);
                            }
                            else if (doMul)
                            {
                                // Multiply darkens the background by the shaded texel and ignores
                                // alpha.
                                pix[ci] = (byte)(pix[ci] * Shade(sB, lum) / 255);
                                pix[ci + 1] = (byte)(pix[ci + 1] * Shade(sG, lum) / 255);
                                pix[ci + 2] = (byte)(pix[ci + 2] * Shade(sR, lum) / 255);
                            }
                            else
                            {
                                pix[ci] = (byte)(pix[ci] * (1 - srcAlpha) + Shade(sB, lum) * srcAlpha);
                                pix[ci + 1] = (byte)(pix[ci + 1] * (1 - srcAlpha) + Shade(sG, lum) * srcAlpha);
                                pix[ci + 2] = (byte)(pix[ci + 2] * (1 - srcAlpha) + Shade(sR, lum) * srcAlpha);
                                // Only the normal blend updates the z-buffer.
                                zbuf[zi] = depth;
                            }
                        }
                    }
                }
            }
        }
        System.Runtime.InteropServices.Marshal.Copy(pix, 0, bd.Scan0, pix.Length);
        canvas.UnlockBits(bd);

        // 文字标注（左下文件名，带半透底保证可读）
        using (var gr = System.Drawing.Graphics.FromImage(canvas))
        {
            gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var bp = new System.Drawing.Pen(System.Drawing.Color.FromArgb(70, 255, 255, 255)))
                gr.DrawRectangle(bp, 0, 0, size - 1, size - 1);
            string name = Path.GetFileNameWithoutExtension(mdxPath);
            // Example: a 40-character name keeps its first 34 characters plus an ellipsis.
            if (name.Length > 34) name = name[..34] + "…";
            using var font = new System.Drawing.Font("Microsoft YaHei UI", size >= 256 ? 9f : 7f);
            using var fg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(215, 255, 255, 255));
            using var bg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(120, 0, 0, 0));
            var sz = gr.MeasureString(name, font);
            // The dark strip is clamped to the canvas width minus its margins.
            gr.FillRectangle(bg, 2, size - sz.Height - 3, Math.Min(size - 4, sz.Width + 6), sz.Height + 2);
            gr.DrawString(name, font, fg, 4, size - sz.Height - 2);
        }

        try
        {
            // Creates the output folder first, so nested output paths work.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(pngPath)!);
            canvas.Save(pngPath, System.Drawing.Imaging.ImageFormat.Png);
        }
        catch (Exception ex)
        {
            info = "保存失败:" + ex.Message;
            return false;
        }
        finally
        {
            // Runs on success and on save failure alike, releasing the canvas and every loaded
            // texture.
            canvas.Dispose();
            foreach (var t in textures) t?.Dispose();
        }
        // Counts report all geosets in the model, drawn faces, and resolved versus requested
        // texture paths.
        info = $"v{m.Version}，几何 {m.Geos.Count} 组 / {faces} 面，贴图命中 {texHit}/{texNeed}";
        return true;
    }

    /// <summary>
    /// Writes a dotted-border card showing the name and a note; any exception returns false.
    /// </summary>
    private static bool Placeholder(string pngPath, string name, int size, string note)
    {
        // 无可见几何时生成带名字的占位图
        try
        {
            using var bmp = new System.Drawing.Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var gr = System.Drawing.Graphics.FromImage(bmp);
            gr.Clear(System.Drawing.Color.FromArgb(28, 31, 38));
            using var fp = new System.Drawing.Pen(System.Drawing.Color.FromArgb(90, 255, 255, 255)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };
            gr.DrawRectangle(fp, 1, 1, size - 2, size - 2);
            using var font = new System.Drawing.Font("Microsoft YaHei UI", size >= 256 ? 10f : 8f);
            using var fg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(200, 230, 230, 235));
            var sf = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
            // The name and note are centered as two lines inside a 6-pixel inset.
            gr.DrawString(name + "\n" + note, font, fg, new System.Drawing.RectangleF(6, 6, size - 12, size - 12), sf);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(pngPath)!);
            bmp.Save(pngPath, System.Drawing.Imaging.ImageFormat.Png);
            return true;
        }
        catch { return false; }
    }
    // 天空（上亮）/ 地面（下暗）
    private static readonly Color BgTop = Color.FromArgb(46, 52, 62);
    private static readonly Color BgBot = Color.FromArgb(18, 20, 26);
    /// <summary>
    /// Example: 200 × 1.14 gives 228, while 240 × 1.14 = 273 is clamped to 255.
    /// </summary>
    private static int Shade(int c, float lum) { int v = (int)(c * lum); return v > 255 ? 255 : v < 0 ? 0 : v; }
}
