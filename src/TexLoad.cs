using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace HiveDownloader
{
    // 解码魔兽材质贴图（PNG/JPG/BMP 走 GDI，BLP 用本地解码器：BLP1 调色板 + BLP2 DXT1/3/5）。
    // 供出图（War3Shot）给模型贴实体纹理使用。
    internal static class TexLoad
    {
        public static Bitmap Load(string path)
        {
            // Any read or decode exception becomes null, so callers only need a null check.
            try { return LoadBytes(File.ReadAllBytes(path), path); } catch { return null; }
        }

        public static Bitmap LoadBytes(byte[] b, string hint)
        {
            try
            {
                // Only the hint's extension chooses the decoder, so the content is never sniffed;
                // a null or extensionless hint falls through to GDI+.
                string ext = Path.GetExtension(hint ?? "").ToLowerInvariant();
                if (ext == ".blp") return LoadBlp(b);
                if (ext == ".tga") return LoadTga(b);
                if (ext == ".dds") return null; // GDI 不支持 DDS
                // The image is copied into a new Bitmap because a GDI+ image loaded from a stream
                // needs that stream kept open; the copy lets both usings dispose it.
                using (var ms = new MemoryStream(b))
                using (var img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
            catch { return null; }
        }

        // BLP：BLP1（调色板，War3 老贴图）/ BLP2（DXT1·3·5，War3R 新贴图）
        private static Bitmap LoadBlp(byte[] b)
        {
            // 28 bytes covers the tag, flags, width and height read by either BLP decoder.
            if (b.Length < 28) return null;
            string tag = Encoding.ASCII.GetString(b, 0, 4);
            if (tag == "BLP1") return LoadBlp1(b);
            if (tag == "BLP2") return LoadBlp2(b);
            return null;
        }

        // ---------------- BLP1：32bit BGRA 调色板 + 位图层（常带 alpha 层） ----------------
        private static Bitmap LoadBlp1(byte[] b)
        {
            // BLP1 header: compression at 4, alpha bit count at 8, width at 12, height at 16,
            // sixteen mip offsets from 28 and sixteen mip sizes from 92; only mip 0 is decoded.
            uint compression = BitConverter.ToUInt32(b, 4);
            int w = (int)BitConverter.ToUInt32(b, 12), h = (int)BitConverter.ToUInt32(b, 16);
            // Sizes are capped at 4096 per side, so w*h and w*h*4 stay well inside int range.
            if (w <= 0 || h <= 0 || w > 4096 || h > 4096) return null;
            var off = new uint[16]; var sz = new uint[16];
            for (int i = 0; i < 16; i++) off[i] = BitConverter.ToUInt32(b, 28 + i * 4);
            for (int i = 0; i < 16; i++) sz[i] = BitConverter.ToUInt32(b, 92 + i * 4);
            int o0 = (int)off[0], s0 = (int)sz[0];
            if (o0 <= 0 || o0 + s0 > b.Length) return null;
            if (compression == 0)
            { // JPEG（偶见）
                // With compression 0, mip 0's bytes go straight to GDI+ as an image stream.
                using (var ms = new MemoryStream(b, o0, s0))
                using (var img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
            if (compression != 1) return null; // 未知压缩格式不解码垃圾数据
            // The palette is 256 four-byte BGRA entries starting right after the mip tables (92 +
            // 16*4 = 156).
            int palOff = 156, palLen = 1024;
            if (palOff + palLen + 1 > b.Length) return null;
            var pal = new byte[palLen];
            Buffer.BlockCopy(b, palOff, pal, 0, palLen);
            int pixels = w * h;
            // Mip 0 holds one palette index byte per pixel, followed right after by the alpha
            // layer.
            if (o0 + pixels > b.Length) return null;
            // alpha 层：按字节数判定为 1bit / 4bit / 8bit
            int alphaBpp = 0; uint alphaBytes = (uint)(pixels * BitConverter.ToUInt32(b, 8) / 8);
            if (alphaBytes > 0)
            {
                // The byte count is matched back to 1, 4 or 8 bits per pixel; any other count
                // leaves alphaBpp 0 and no alpha layer is read.
                if (alphaBytes == pixels / 8) alphaBpp = 1;
                else if (alphaBytes == pixels / 2) alphaBpp = 4;
                else if (alphaBytes == pixels) alphaBpp = 8;
                else alphaBpp = 0;
            }
            byte[] alpha = null; int alphaOff = o0 + pixels;
            if (alphaBpp > 0 && alphaOff + alphaBytes <= b.Length)
            {
                // Whatever the packed depth, alpha is expanded to one byte per pixel so the pixel
                // loop reads it the same way.
                alpha = new byte[pixels];
                byte[] ar = new byte[alphaBytes];
                Buffer.BlockCopy(b, alphaOff, ar, 0, (int)alphaBytes);
                if (alphaBpp == 8) Buffer.BlockCopy(ar, 0, alpha, 0, pixels);
                else if (alphaBpp == 1)
                    for (int i = 0; i < pixels; i++) { int bi = i / 8, bit = i % 8; alpha[i] = (byte)(((ar[bi] >> bit) & 1) == 1 ? 255 : 0); }
                else
                    for (int i = 0; i < pixels; i++) { int bi = i / 2; int v = i % 2 == 0 ? ar[bi] & 0x0F : ar[bi] >> 4; alpha[i] = (byte)(v * 17); }
            }
            var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            var bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            var px = new byte[pixels * 4];
            for (int i = 0; i < pixels; i++)
            {
                // The index byte times 4 addresses a BGRA palette entry, so blue, green and red
                // are read in that order.
                int idx = b[o0 + i] * 4; byte bb = pal[idx], gg = pal[idx + 1], rr = pal[idx + 2];
                byte a = alpha != null ? alpha[i] : (byte)255;
                // When the header asks for alpha but no layer could be read, the palette entry's
                // fourth byte is used as alpha instead of 255.
                if (alpha == null && alphaBytes > 0 && idx + 3 < pal.Length) a = pal[idx + 3];
                px[i * 4] = bb; px[i * 4 + 1] = gg; px[i * 4 + 2] = rr; px[i * 4 + 3] = a;
            }
            // Format32bppArgb rows are exactly w*4 bytes with no padding, so one Marshal.Copy
            // fills the whole locked bitmap.
            Marshal.Copy(px, 0, bd.Scan0, px.Length); bmp.UnlockBits(bd);
            return bmp;
        }

        // ---------------- BLP2：DXT1 / DXT3 / DXT5 块 对齐到 4×4 ----------------
        private static Bitmap LoadBlp2(byte[] b)
        {
            // BLP2 keeps compression, alpha depth and alpha encoding as single bytes at 8, 9 and
            // 10; mip 0's offset is at 20 and its size at 84.
            uint compression = b[8];
            int alphaDepth = b[9];
            uint alphaEnc = b[10];
            int w = (int)BitConverter.ToUInt32(b, 12), h = (int)BitConverter.ToUInt32(b, 16);
            if (w <= 0 || h <= 0 || w > 4096 || h > 4096) return null;
            int off = (int)BitConverter.ToUInt32(b, 20), size = (int)BitConverter.ToUInt32(b, 84);
            if (off <= 0 || off + size > b.Length) return null;
            var data = new byte[size]; Buffer.BlockCopy(b, off, data, 0, size);
            var rgba = new byte[w * h * 4];
            if (compression == 2)
            {
                int blockBytes = alphaEnc == 0 ? 8 : 16; // DXT1 8 字节块；DXT3/DXT5 16 字节块
                int blocksX = (w + 3) / 4, blocksY = (h + 3) / 4;
                var blk = new byte[16];
                for (int by = 0; by < blocksY; by++) for (int bx = 0; bx < blocksX; bx++)
                    {
                        int o = (by * blocksX + bx) * blockBytes;
                        // Once mip data runs out, no later block fits either, so those pixels stay
                        // zero (transparent black).
                        if (o + blockBytes > data.Length) break;
                        // blk is cleared first because DXT1 copies only 8 bytes into the reused
                        // 16-byte buffer.
                        Array.Clear(blk, 0, 16); Buffer.BlockCopy(data, o, blk, 0, blockBytes);
                        var p = DecodeDxtBlock(blk, alphaEnc, alphaDepth);
                        for (int py = 0; py < 4; py++) for (int px = 0; px < 4; px++)
                            {
                                int x = bx * 4 + px, y = by * 4 + py;
                                if (x >= w || y >= h) continue;
                                int di = (y * w + x) * 4, pi = (py * 4 + px) * 4;
                                rgba[di] = p[pi]; rgba[di + 1] = p[pi + 1]; rgba[di + 2] = p[pi + 2]; rgba[di + 3] = p[pi + 3];
                            }
                    }
            }
            else if (compression == 3)
            { // 未压缩 BGRA
                int n = Math.Min(rgba.Length, data.Length);
                Buffer.BlockCopy(data, 0, rgba, 0, n);
                // Raw BGRA texels with alpha 0 are made opaque, so a fully transparent stored
                // pixel is shown solid.
                for (int i = 3; i < rgba.Length; i += 4) if (rgba[i] == 0) rgba[i] = 255;
            }
            else return null;
            var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            var bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(rgba, 0, bd.Scan0, rgba.Length); bmp.UnlockBits(bd);
            return bmp;
        }

        // 4×4 块解码：DXT1（alphaEnc=0）/ DXT3（alphaEnc=1）/ DXT5（其他），输出 BGRA 顺序
        private static byte[] DecodeDxtBlock(byte[] blk, uint alphaEnc, int alphaDepth)
        {
            var rgba = new byte[16 * 4];
            var cols = new byte[16]; // BGRA * 4
            // co is where the two RGB565 endpoints and the 32-bit index word start inside the
            // block.
            int co = alphaEnc == 0 ? 0 : 8; // DXT3/DXT5：前 8 字节是 alpha，颜色在后 8 字节
            int c0 = blk[co] | (blk[co + 1] << 8), c1 = blk[co + 2] | (blk[co + 3] << 8);
            var pal = new int[4]; pal[0] = Rgb565(c0); pal[1] = Rgb565(c1);
            if (alphaEnc == 0)
            {
                // DXT1 switches mode on the endpoint order: c0 > c1 gives two thirds-blends,
                // otherwise a midpoint and black for index 3.
                pal[2] = c0 > c1 ? Mix(pal[0], pal[1], 2, 1) : Mix(pal[0], pal[1], 1, 1);
                pal[3] = c0 > c1 ? Mix(pal[0], pal[1], 1, 2) : 0;
            }
            else
            {
                pal[2] = Mix(pal[0], pal[1], 2, 1); pal[3] = Mix(pal[0], pal[1], 1, 2);
            }
            for (int i = 0; i < 4; i++)
            {
                // A palette int is 0xRRGGBB, so its low byte is blue and the four bytes come out
                // in BGRA order.
                cols[i * 4] = (byte)(pal[i] & 0xFF); cols[i * 4 + 1] = (byte)((pal[i] >> 8) & 0xFF); cols[i * 4 + 2] = (byte)((pal[i] >> 16) & 0xFF); cols[i * 4 + 3] = 255;
            }
            uint ci = BitConverter.ToUInt32(blk, co + 4);
            for (int i = 0; i < 16; i++)
            {
                // Each texel takes two bits of the index word, lowest bits first, row by row
                // across the 4×4 block.
                int ix = (int)((ci >> (i * 2)) & 3);
                rgba[i * 4] = cols[ix * 4]; rgba[i * 4 + 1] = cols[ix * 4 + 1]; rgba[i * 4 + 2] = cols[ix * 4 + 2]; rgba[i * 4 + 3] = cols[ix * 4 + 3];
            }
            if (alphaEnc == 0)
            { // DXT1：ix=3 且该块 c0<=c1 时 alpha=0
                // In DXT1's c0 <= c1 mode, index 3 means transparent, so those texels get alpha 0
                // on top of the black colour.
                if (c0 <= c1)
                    for (int i = 0; i < 16; i++) if (((ci >> (i * 2)) & 3) == 3) rgba[i * 4 + 3] = 0;
            }
            else if (alphaEnc == 1)
            { // DXT3：16 个 4bit 显式 alpha
                for (int i = 0; i < 16; i++)
                {
                    // DXT3 stores sixteen 4-bit alphas in the first 8 bytes, low nibble for the
                    // even texel, scaled ×17 like BLP1's 4-bit layer.
                    int byt = i / 2; int v = i % 2 == 0 ? (blk[byt] & 0x0F) : (blk[byt] >> 4);
                    rgba[i * 4 + 3] = (byte)(v * 17);
                }
            }
            else
            { // DXT5：alpha0/alpha1 + 48bit 插值
                byte a0 = blk[0], a1 = blk[1];
                var ap = new byte[8]; ap[0] = a0; ap[1] = a1;
                // a0 > a1 gives six blended steps; with a0=255 and a1=0, ap[2] = 6*255/7 = 218 and
                // ap[7] = 255/7 = 36.
                if (a0 > a1)
                {
                    for (int i = 1; i <= 6; i++) ap[i + 1] = (byte)((((7 - i) * a0 + i * a1) / 7));
                }
                else
                {
                    // Otherwise four blended steps are made, and slots 6 and 7 are fixed at 0 and
                    // 255.
                    for (int i = 1; i <= 4; i++) ap[i + 1] = (byte)((((5 - i) * a0 + i * a1) / 5));
                    ap[6] = 0; ap[7] = 255;
                }
                ulong bits = 0;
                // The 48 index bits are packed little-endian into a ulong so each texel's 3-bit
                // slot index can be shifted out directly.
                for (int i = 0; i < 6; i++) bits |= (ulong)blk[2 + i] << (8 * i);
                for (int i = 0; i < 16; i++)
                {
                    int ix = (int)((bits >> (i * 3)) & 7);
                    rgba[i * 4 + 3] = ap[ix];
                }
            }
            return rgba;
        }

        private static int Rgb565(int c)
        {
            int r = (c >> 11) & 0x1F, g = (c >> 5) & 0x3F, bb = c & 0x1F;
            // Bits are widened by repeating the high bits in the low ones, so a full field maps to
            // 255: red 31 gives 248|7 = 255, green 63 gives 252|3 = 255.
            r = (r << 3) | (r >> 2); g = (g << 2) | (g >> 4); bb = (bb << 3) | (bb >> 2);
            return (r << 16) | (g << 8) | bb;
        }

        private static int Mix(int a, int b, int wa, int wb)
        {
            int ar = (a >> 16) & 0xFF, ag = (a >> 8) & 0xFF, ab = a & 0xFF;
            int br = (b >> 16) & 0xFF, bg = (b >> 8) & 0xFF, bb = b & 0xFF;
            // Weighted integer average per channel; Mix(a, b, 2, 1) is (2a + b) / 3, truncated.
            int r = (ar * wa + br * wb) / (wa + wb), g = (ag * wa + bg * wb) / (wa + wb), bl = (ab * wa + bb * wb) / (wa + wb);
            return (r << 16) | (g << 8) | bl;
        }

        // ---------------- TGA（未压缩 / 行程压缩） ----------------
        private static Bitmap LoadTga(byte[] b)
        {
            if (b.Length < 18) return null;
            // TGA header: ID length at 0, colour map type at 1, image type at 2, little-endian
            // width and height at 12 and 14, bits per pixel at 16 and descriptor at 17.
            int idl = b[0], cmap = b[1], itype = b[2];
            int w = b[12] | (b[13] << 8), h = b[14] | (b[15] << 8), bpp = b[16];
            if (w <= 0 || h <= 0 || w > 4096 || h > 4096) return null;
            int idOff = 18 + idl;
            if (cmap != 0) return null;
            // Types 9, 10 and 11 are run-length packed, and 3 and 11 are greyscale; with colour
            // maps refused, colour input must be 24- or 32-bit.
            bool rle = itype == 10 || itype == 9 || itype == 11; bool gray = itype == 3 || itype == 11;
            int cb = bpp / 8;
            if (!gray && cb != 3 && cb != 4) return null;
            var rgba = new byte[w * h * 4];
            int p = idOff;
            int n = 0;
            while (n < w * h)
            {
                int count = 1; bool run = false;
                if (rle)
                {
                    // A packet header's top bit marks a run and its low seven bits hold count−1,
                    // so 0x83 is a run of 4 pixels.
                    if (p >= b.Length) break; run = (b[p] & 0x80) != 0; count = (b[p++] & 0x7F) + 1;
                }
                int runStart = p;
                for (int k = 0; k < count && n < w * h; k++, n++)
                {
                    // For a run, p goes back to the same stored pixel each time, so one value is
                    // repeated count times and p ends just past it.
                    if (run) p = runStart;
                    // When data runs short, n jumps to the end, which also ends the outer loop and
                    // leaves the remaining pixels at zero.
                    if (p + cb > b.Length) { n = w * h; break; } // 数据不够：余下留空
                    if (gray)
                    { byte v = b[p++]; rgba[n * 4] = v; rgba[n * 4 + 1] = v; rgba[n * 4 + 2] = v; rgba[n * 4 + 3] = 255; }
                    else
                    {
                        // TGA stores colour as B, G, R(, A), the same byte order the 32bpp bitmap
                        // uses, so bytes are copied without swapping.
                        rgba[n * 4] = b[p]; rgba[n * 4 + 1] = b[p + 1]; rgba[n * 4 + 2] = b[p + 2]; rgba[n * 4 + 3] = cb == 4 ? b[p + 3] : (byte)255;
                        p += cb;
                    }
                }
            }
            // TGA 底左原点 → 镜像成顶左（描述字节第 5 位标明顶左原点的不翻）
            bool topLeft = (b[17] & 0x20) != 0;
            var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            var bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            var outp = new byte[rgba.Length];
            int rowLen = w * 4;
            for (int y = 0; y < h; y++)
                Buffer.BlockCopy(rgba, (topLeft ? y : h - 1 - y) * rowLen, outp, y * rowLen, rowLen);
            Marshal.Copy(outp, 0, bd.Scan0, outp.Length); bmp.UnlockBits(bd);
            return bmp;
        }
    }

    // 贴图缓存库：从常见 War3/MPQ 解出目录提取（复制）材质贴图，建小写基名索引，
    // 供出图（War3Shot）按模型内的贴图名匹配实体材质。把常见解出目录合并进一个本地缓存目录即可。
    internal static class TexCache
    {
        private static string _dir;
        public static string Dir
        {
            get
            {
                // With no folder set, a fixed-name folder next to the executable is used.
                if (string.IsNullOrEmpty(_dir))
                    _dir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "贴图缓存");
                return _dir;
            }
            // Changing the folder drops the index so the next Find reads the new folder.
            set { _dir = value; _idx = null; }
        }

        private static Dictionary<string, string> _idx;

        public static string Find(string keyOrPath)
        {
            if (_idx == null) BuildIndex();
            // Slashes become backslashes first so Path.GetFileName also strips archive-style
            // paths; lookup is by lowercase file name only, so any directory part is ignored.
            string name = Path.GetFileName((keyOrPath ?? "").Replace('/', '\\')).ToLowerInvariant();
            if (name.Length == 0) return null;
            string p; _idx.TryGetValue(name, out p);
            return p;
        }

        // 公开失效索引（贴图缓存目录变了 / 索引建完后调）
        public static void Invalidate() { _idx = null; }

        private static void BuildIndex()
        {
            var d = new Dictionary<string, string>();
            try
            {
                // Only the folder's top level is read; on a case-insensitive name clash the first
                // file listed wins, and a listing error leaves whatever was gathered so far.
                if (Directory.Exists(Dir))
                    foreach (var f in Directory.GetFiles(Dir))
                    {
                        string n = Path.GetFileName(f).ToLowerInvariant();
                        if (!d.ContainsKey(n)) d[n] = f;
                    }
            }
            catch { }
            _idx = d;
        }

        // 从 War3/MPQ 解出目录扫描贴图复制到缓存目录；按基名去重；返回新增张数。
        // maxFiles>0 时复制到该数量即停（用户抽样后立即点「匹配」的快速场景）；0=完整。
        public static int Build(string[] roots, Action<string> log, int maxFiles)
        {
            // If the folder can't be created, the failure is logged and nothing is copied.
            try { Directory.CreateDirectory(Dir); } catch (Exception ex) { if (log != null) log("创建贴图缓存目录失败：" + ex.Message); return 0; }
            var have = new HashSet<string>();
            // Names already in the folder are seeded so existing files are never copied over, and
            // the first root listing a name wins.
            try { foreach (var f in Directory.GetFiles(Dir)) have.Add(Path.GetFileName(f).ToLowerInvariant()); } catch { }
            int added = 0, scanned = 0;
            var t0 = DateTime.Now;
            foreach (var root in roots)
            {
                if (!Directory.Exists(root)) continue;
                if (log != null) log("索引贴图：扫描 " + root);
                try
                {
                    foreach (var f in Directory.GetFiles(root, "*.*", SearchOption.AllDirectories))
                    {
                        scanned++;
                        if (scanned % 2000 == 0 && log != null) log("   已扫描 " + scanned + " 文件，收录 " + added + " 张…");
                        string ext = Path.GetExtension(f).ToLowerInvariant();
                        if (ext != ".blp" && ext != ".tga" && ext != ".png" && ext != ".jpg" && ext != ".bmp") continue;
                        string name = Path.GetFileName(f);
                        string key = name.ToLowerInvariant();
                        if (have.Contains(key)) continue;
                        // Copy never overwrites; a failed copy is skipped and not counted, so its
                        // name can still come from a later file.
                        try { File.Copy(f, Path.Combine(Dir, name), false); have.Add(key); added++; }
                        catch { }
                        if (maxFiles > 0 && added >= maxFiles) break;       // 用户抽样要的张数够了，立即停
                        if ((DateTime.Now - t0).TotalMinutes > 8) break;    // 安全时间帽（兜底，极少触发）
                    }
                }
                catch { }
                if (maxFiles > 0 && added >= maxFiles) break;
            }
            // The index is dropped after copying so the next Find picks up the new files.
            Invalidate();
            if (log != null) log("贴图缓存完成：新增 " + added + " 张（共扫描 " + scanned + " 个文件），缓存目录：" + Dir);
            return added;
        }
    }

    // 程序化贴图：按基名生成合理贴图（按队色/光/烟/云/水等规则），
    // 用于在解出贴图库图片不足时兜底。
    internal static class ProcTex
    {
        private static uint Rnd(uint s) { return s * 1664525u + 1013904223u; }

        // 简单值噪声
        private static float Noise(int x, int y, uint seed)
        {
            // Integer hash of the lattice point and seed; the low 16 bits are scaled into 0..1.
            int n = x * 374761393 + y * 668265263 ^ (int)seed;
            int k = (n ^ (int)((uint)n >> 13)) * 1274126177;
            return (float)((uint)((k ^ (k >> 16)) & 0xFFFF)) / 65535f;
        }
        /// <summary>
        /// Smoothstep easing, so interpolation has no visible creases at lattice cell edges.
        /// </summary>
        private static float Smooth(float v) { return v * v * (3 - 2 * v); }

        // 4 频叠噪
        private static float Value(int x, int y, uint seed)
        {
            // Four octaves starting at 16-pixel cells, each halving amplitude and doubling
            // frequency, so the sum stays below 0.5+0.25+0.125+0.0625 = 0.9375.
            float amp = 0.5f, sum = 0, freq = 1f / 16;
            for (int o = 0; o < 4; o++)
            {
                int xi = (int)(x * freq), yi = (int)(y * freq);
                float xf = (x * freq) - xi, yf = (y * freq) - yi;
                xf = Smooth(xf); yf = Smooth(yf);
                var n00 = Noise(xi, yi, seed);
                var n10 = Noise(xi + 1, yi, seed);
                var n01 = Noise(xi, yi + 1, seed);
                var n11 = Noise(xi + 1, yi + 1, seed);
                var nx0 = n00 + (n10 - n00) * xf;
                var nx1 = n01 + (n11 - n01) * xf;
                sum += amp * (nx0 + (nx1 - nx0) * yf);
                amp *= 0.5f; freq *= 2f;
            }
            return sum;
        }

        public static Bitmap Make(string key)
        {
            string name = (key ?? "").ToLowerInvariant();
            int W = 64;
            var bmp = new Bitmap(W, W, PixelFormat.Format32bppArgb);
            var rect = new Rectangle(0, 0, W, W);
            var bd = bmp.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            var px = new byte[W * W * 4];
            // The seed comes from the lowercased name's hash, so texture names that differ only in
            // letter case give the same pattern.
            uint seed = (uint)name.GetHashCode();
            bool glowy = name.Contains("glow") || name.Contains("star") || name.Contains("flare") || name.Contains("light") || name.Contains("spark");
            bool cloudy = name.Contains("cloud") || name.Contains("smoke") || name.Contains("dust") || name.Contains("fog") || name.Contains("mist");
            bool water = name.Contains("water") || name.Contains("wave") || name.Contains("ripple") || name.Contains("splash");
            bool teamColor = name.Contains("teamcolor");
            for (int y = 0; y < W; y++)
                for (int x = 0; x < W; x++)
                {
                    float u = (x + .5f) / W - .5f, v = (y + .5f) / W - .5f;
                    // rad is twice the distance from the centre, so it reaches 1 at the middle of
                    // each edge and about 1.41 at the corners.
                    float rad = (float)Math.Sqrt(u * u + v * v) * 2f;
                    byte r, g, bl, a;
                    // Rules are checked in this order, so a name containing both "smoke" and
                    // "glow" gets the cloud look.
                    if (teamColor) { r = 70; g = 110; bl = 230; a = 255; }
                    else if (cloudy)
                    {
                        float n = Value(x * 2, y * 2, seed);
                        // Noise is stretched and clamped to 0..1, then drives both grey level
                        // (120..255) and alpha, so thin areas fade out.
                        n = Math.Max(0, Math.Min(1, n * 1.3f - .15f));
                        byte v8 = (byte)(120 + n * 135);
                        r = v8; g = v8; bl = v8; a = (byte)(n * 255);
                    }
                    else if (water)
                    {
                        // 双向叠加产生有纹理的水波
                        float n1 = Value(x * 3, y * 3, seed), n2 = Value(x, y, seed + 77);
                        r = (byte)(60 + n1 * 80); g = (byte)(110 + n2 * 90); bl = (byte)(190 + n1 * 60); a = 255;
                    }
                    else if (glowy)
                    {
                        float f = Math.Max(0, 1f - rad), f2 = f * f;
                        // Alpha falls off with the squared distance from the centre, reaching 0
                        // from the edge midpoints outward.
                        r = 255; g = 245; bl = 220; a = (byte)(f2 * 255);
                    }
                    else { r = 178; g = 180; bl = 186; a = 255; }
                    int i = (y * W + x) * 4;
                    // Bytes are written B, G, R, A to match Format32bppArgb's memory layout.
                    px[i] = bl; px[i + 1] = g; px[i + 2] = r; px[i + 3] = a;
                }
            Marshal.Copy(px, 0, bd.Scan0, px.Length);
            bmp.UnlockBits(bd);
            return bmp;
        }
    }
}
