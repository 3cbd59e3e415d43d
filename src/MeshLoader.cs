/*
 * Reads STL files into one default-coloured MeshPart and hands .3mf files to ThreeMf. Any other
 * extension throws. STL is treated as binary when the file size matches the header's triangle
 * count, and otherwise when its start doesn't look like ASCII STL. Triangles are stored as flat
 * float lists.
 */
using System.Globalization;
using System.Windows.Media;
using System.IO;
using System.Text;

namespace ModelViewer;

/// <summary>Ein Dreiecksnetz, Farbe als RGB.</summary>
public sealed class MeshPart
{
    public MeshPart(Color color)
    {
        Color = color;
        Tris = new List<float>();
    }
    public Color Color { get; }
    public List<float> Tris { get; }
    /// <summary>
    /// Nine floats per triangle: three vertices of x, y, z.
    /// </summary>
    public int TriangleCount => Tris.Count / 9;
    public void Add(double ax, double ay, double az, double bx, double by, double bz, double cx, double cy, double cz)
    {
        Tris.Add((float)ax); Tris.Add((float)ay); Tris.Add((float)az);
        Tris.Add((float)bx); Tris.Add((float)by); Tris.Add((float)bz);
        Tris.Add((float)cx); Tris.Add((float)cy); Tris.Add((float)cz);
    }
}

public sealed record LoadedModel(List<MeshPart> Parts, int ObjectCount, string Format);

public static class MeshLoader
{
    public static readonly Color DefaultColor = Color.FromRgb(138, 180, 224); // blau-grau

    public static LoadedModel Load(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".stl" => LoadStl(path),
        ".3mf" => ThreeMf.Load(path),
        _ => throw new NotSupportedException("Nur .stl und .3mf werden unterstützt."),
    };

    // ---------------- STL (binär oder ASCII) ----------------
    private static LoadedModel LoadStl(string path)
    {
        byte[] d = File.ReadAllBytes(path);
        var part = new MeshPart(DefaultColor);
        // A binary file is 84 header bytes plus 50 bytes per triangle, e.g. 2 triangles give
        // exactly 184 bytes.
        bool binary = d.Length >= 84 && 84 + 50L * BitConverter.ToUInt32(d, 80) == d.Length;
        if (!binary && !LooksLikeAscii(d)) binary = d.Length >= 84; // kaputter Kopf, aber vermutlich binär

        if (binary)
        {
            uint count = BitConverter.ToUInt32(d, 80);
            // The declared count is capped at what the file length can hold.
            long max = (d.Length - 84) / 50;
            if (count > max) count = (uint)max; // beschädigter Zähler
            for (int i = 0; i < count; i++)
            {
                // Each record is 12 normal bytes, 36 vertex bytes and 2 trailing bytes, e.g. i = 1
                // reads from offset 146.
                int o = 84 + i * 50 + 12; // 12 Byte Flächennormale überspringen
                part.Add(BitConverter.ToSingle(d, o), BitConverter.ToSingle(d, o + 4), BitConverter.ToSingle(d, o + 8),
                         BitConverter.ToSingle(d, o + 12), BitConverter.ToSingle(d, o + 16), BitConverter.ToSingle(d, o + 20),
                         BitConverter.ToSingle(d, o + 24), BitConverter.ToSingle(d, o + 28), BitConverter.ToSingle(d, o + 32));
            }
            return new LoadedModel([part], 1, "STL (binär)");
        }

        int objects = 0;
        var v = new double[9];
        int n = 0;
        using var reader = new StreamReader(new MemoryStream(d), Encoding.ASCII);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            var s = line.AsSpan().Trim();
            // "endsolid" does not start with "solid", so only opening lines are counted.
            if (s.StartsWith("solid", StringComparison.OrdinalIgnoreCase)) objects++;
            else if (s.StartsWith("vertex", StringComparison.OrdinalIgnoreCase))
            {
                var parts = s[6..].ToString().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                // n <= 6 keeps at most three vertices per loop and ignores extra ones.
                if (parts.Length >= 3 && n <= 6) { v[n++] = Num(parts[0]); v[n++] = Num(parts[1]); v[n++] = Num(parts[2]); }
            }
            else if (s.StartsWith("endloop", StringComparison.OrdinalIgnoreCase))
            {
                // Only complete triangles are added. n is reset at every loop end.
                if (n == 9) part.Add(v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7], v[8]);
                n = 0;
            }
        }
        return new LoadedModel([part], Math.Max(1, objects), "STL (ASCII)");
    }

    private static bool LooksLikeAscii(byte[] b)
    {
        // Only the first 512 bytes are checked.
        string head = Encoding.ASCII.GetString(b, 0, Math.Min(b.Length, 512)).TrimStart();
        return head.StartsWith("solid", StringComparison.OrdinalIgnoreCase) && head.Contains("facet", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Invariant culture expects dot decimals. A malformed number throws, and that error reaches
    /// Open's error message.
    /// </summary>
    internal static double Num(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
}
