namespace HiveDownloader;

// 骨架
internal sealed class MdxModel
{
    public int Version;
    public List<string> TexPath = new();
    public List<int> TexReplace = new();
    public List<Mat> Mats = new();
    public List<Geo> Geos = new();
    public static MdxModel? Parse(byte[] data) => throw new NotImplementedException();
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
