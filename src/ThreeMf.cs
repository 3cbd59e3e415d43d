/*
 * Reads a 3MF package into per-color triangle parts in millimetres. Load finds the root model
 * through the package relationships and walks every build item. Emit recurses through components,
 * composing transforms, and EmitMesh transforms vertices, resolves a color per triangle and
 * appends it to the shared part for that color. Model files are parsed once and cached, and all
 * reading happens before Load returns and the archive is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Xml.Linq;

namespace ModelViewer;

/// <summary>
/// Liest 3MF: ZIP-Paket mit einer oder mehreren XML-Modelldateien, Objektinstanzen (build) und
/// materialfähigen Geometrien. Farbe wird aus base/colorgroup-Paletten der aktiven
/// Basen-/Farbpalette aufgelöst (pid/pindex/p1, auch pro Triangle überschreibbar), Komponenten mit
/// ihren 3x4-Affintransformationen abgewickelt.
/// </summary>
internal sealed class ThreeMf
{
    private const string Core = "http://schemas.microsoft.com/3dmanufacturing/core/2015/02";
    private const string Material = "http://schemas.microsoft.com/3dmanufacturing/material/2015/02";
    private const string Production = "http://schemas.microsoft.com/3dmanufacturing/production/2015/06";

    private readonly ZipArchive _zip;
    private int _objects;
    /// <summary>
    /// One part per distinct color across the whole package, so same-colored triangles from
    /// different objects and files end up in one mesh.
    /// </summary>
    private readonly Dictionary<Color, MeshPart> _parts = new();
    private readonly Dictionary<string, ModelFile> _files = new(StringComparer.OrdinalIgnoreCase);

    private ThreeMf(ZipArchive zip) => _zip = zip;

    private static XName ns(string space, string name) => XName.Get(name, space);

    public static LoadedModel Load(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var self = new ThreeMf(zip);
        string root = self.FindRootModel();
        var rootFile = self.GetFile(root);
        foreach (var item in (rootFile.Doc.Root.Element(ns(Core, "build")) ?? throw new InvalidDataException("3MF enthält keinen <build>-Abschnitt."))
                     .Elements(ns(Core, "item")))
        {
            // An item with the production-extension path attribute refers to an object in another
            // model file; otherwise the object is in the root file.
            ModelFile file = PathAttr(item) is { } p ? self.GetFile(p) : rootFile;
            self.Emit(file, (string?)item.Attribute("objectid"), ParseTransform(item), 0);
            self._objects++;
        }
        return new LoadedModel(self._parts.Values.Where(p => p.TriangleCount > 0).ToList(), self._objects, "3MF");
    }

    /// <summary>Rels-Part /_rels/.rels mit 3D-Model-Beziehung suchen; Fallback-Pfad der Spezifikation.</summary>
    private string FindRootModel()
    {
        var rels = _zip.GetEntry("_rels/.rels");
        if (rels != null)
        {
            using var s = rels.Open();
            // Returns the Target of the first relationship whose Type ends in /3dmodel; any
            // leading slash is stripped later by GetFile.
            foreach (var r in XDocument.Load(s).Descendants())
                if (((string?)r.Attribute("Type")) is { } t && t.EndsWith("/3dmodel", StringComparison.OrdinalIgnoreCase)
                    && (string?)r.Attribute("Target") is { } target)
                    return target;
        }
        return "/3D/3dmodel.model";
    }

    private ModelFile GetFile(string partPath)
    {
        // Cache keys drop the leading slash and compare case-insensitively, so both spellings of a
        // path share one parsed file.
        string key = partPath.TrimStart('/');
        if (_files.TryGetValue(key, out var f)) return f;
        var entry = _zip.Entries.FirstOrDefault(e => string.Equals(e.FullName, key, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException($"Modellteil „{partPath}“ fehlt im 3MF.");
        using var s = entry.Open();
        return _files[key] = new ModelFile(XDocument.Load(s));
    }

    private static string? PathAttr(XElement e) => (string?)e.Attribute(ns(Production, "path"));

    /// <summary>
    /// Row-major 4x3 layout: entries 0..8 are the linear part, 9..11 the translation; each read
    /// builds a new array.
    /// </summary>
    private static double[] Identity => [1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0];

    private void Emit(ModelFile file, string? id, double[] m, int depth)
    {
        // The depth cap stops unbounded recursion when components refer back to one another.
        if (depth > 32) throw new InvalidDataException("3MF-Komponenten sind zu tief verschachtelt.");
        var obj = file.Objects.GetValueOrDefault(id!) ?? throw new InvalidDataException($"Objekt {id} nicht gefunden.");
        // An object with a mesh is emitted as that mesh, and any components element it has is
        // ignored.
        if (obj.Element(ns(Core, "mesh")) is { } mesh) { EmitMesh(file, obj, mesh, m); return; }
        if (obj.Element(ns(Core, "components")) is not { } comps) return; // leeres Objekt
        foreach (var c in comps.Elements(ns(Core, "component")))
        {
            ModelFile child = PathAttr(c) is { } p ? GetFile(p) : file;
            // The child's own transform is applied first, then the accumulated parent transform,
            // so nested placements compose from the inside out.
            Emit(child, (string?)c.Attribute("objectid"), Multiply(ParseTransform(c), m), depth + 1);
        }
    }

    private void EmitMesh(ModelFile file, XElement obj, XElement mesh, double[] m)
    {
        double u = file.UnitToMm; // Skalierungsfaktor; resultierende Koordinaten liegen immer in mm
        var verts = new List<double>();
        foreach (var v in mesh.Element(ns(Core, "vertices"))!.Elements(ns(Core, "vertex")))
        {
            double x = MeshLoader.Num((string?)v.Attribute("x")) * u, y = MeshLoader.Num((string?)v.Attribute("y")) * u, z = MeshLoader.Num((string?)v.Attribute("z")) * u;
            // Points are row vectors times the matrix, and the translation is scaled by the unit
            // factor too: in centimetres, x = 1 with translation 2 becomes 1*10 + 2*10 = 30 mm.
            verts.Add(x * m[0] + y * m[3] + z * m[6] + m[9] * u);
            verts.Add(x * m[1] + y * m[4] + z * m[7] + m[10] * u);
            verts.Add(x * m[2] + y * m[5] + z * m[8] + m[11] * u);
        }
        // Objekt-Level-Farbe dient als Rückfall für alle Triangles ohne eigene Angabe.
        string? objPid = (string?)obj.Attribute("pid"), objPindex = (string?)obj.Attribute("pindex");
        var baseColor = file.ResolveColor(objPid, objPindex) ?? MeshLoader.DefaultColor;
        int n = verts.Count / 3;
        foreach (var t in mesh.Element(ns(Core, "triangles"))!.Elements(ns(Core, "triangle")))
        {
            int v1 = (int)t.Attribute("v1")!, v2 = (int)t.Attribute("v2")!, v3 = (int)t.Attribute("v3")!;
            // The unsigned cast turns negative indices into huge values, so negative and
            // out-of-range references both drop the triangle rather than throw.
            if ((uint)v1 >= n || (uint)v2 >= n || (uint)v3 >= n) continue;
            // Only p1 is read as the palette index, so one color covers the whole triangle even if
            // p2 and p3 differ.
            string? pid = (string?)t.Attribute("pid") ?? objPid, pindex = (string?)t.Attribute("p1") ?? objPindex;
            // A triangle is resolved on its own only when it names a pid or p1; the missing one is
            // taken from the object, and a failed lookup falls back to the object's color.
            var color = (t.Attribute("pid") != null || t.Attribute("p1") != null)
                ? file.ResolveColor(pid, pindex) ?? baseColor
                : baseColor;
            if (!_parts.TryGetValue(color, out var part)) _parts[color] = part = new MeshPart(color);
            part.Add(verts[v1 * 3], verts[v1 * 3 + 1], verts[v1 * 3 + 2],
                     verts[v2 * 3], verts[v2 * 3 + 1], verts[v2 * 3 + 2],
                     verts[v3 * 3], verts[v3 * 3 + 1], verts[v3 * 3 + 2]);
        }
    }

    private static double[] ParseTransform(XElement e)
    {
        // A missing or blank transform, or any count of whitespace-separated numbers other than
        // twelve, yields the identity.
        if ((string?)e.Attribute("transform") is not { } s || string.IsNullOrWhiteSpace(s)) return Identity;
        var v = s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(MeshLoader.Num).ToArray();
        return v.Length == 12 ? v : Identity; // Spalten: M00,M01,M02,M10,...; Translation in 9..11
    }

    private static double[] Multiply(double[] a, double[] b)
    {
        // Computes a·b as 4x3 affine matrices: a translating by (1,0,0) and b scaling by 2 then
        // translating by (0,0,5) give translation (2,0,5).
        var r = new double[12];
        for (int i = 0; i < 4; i++) // i-te Koordinatensäule
            for (int j = 0; j < 3; j++)
            {
                // Zeile 3 (Translation) erhält zusätzlich die Translation von b
                double sum = i == 3 ? b[9 + j] : 0;
                for (int k = 0; k < 3; k++) sum += a[i * 3 + k] * b[k * 3 + j];
                r[i * 3 + j] = sum;
            }
        return r;
    }

    /// <summary>Eine XML-Datei im Paket: Objektliste + Materialpaletten je Teil-Pfad.</summary>
    private sealed class ModelFile
    {
        public XDocument Doc { get; }
        public double UnitToMm { get; }
        public Dictionary<string, XElement> Objects { get; } = new();
        private readonly Dictionary<string, List<Color>> _palettes = new();

        public ModelFile(XDocument doc)
        {
            Doc = doc;
            // Missing or unknown units count as millimetres; inch, for example, scales coordinates
            // by 25.4.
            UnitToMm = ((string?)doc.Root!.Attribute("unit"))?.ToLowerInvariant() switch
            {
                "micron" => 0.001, "centimeter" => 10, "inch" => 25.4, "foot" => 304.8, "meter" => 1000, _ => 1
            };
            if (doc.Root.Element(ns(Core, "resources")) is not { } res) return;
            foreach (var o in res.Elements(ns(Core, "object")))
            {
                var id = (string?)o.Attribute("id");
                if (id != null) Objects[id] = o;
            }
            foreach (var bm in res.Elements(ns(Core, "basematerials")))
                AddPalette(bm, bm.Elements(ns(Core, "base")).Select(b => (string?)b.Attribute("displaycolor")));
            // Color groups share one table with base materials, so a color group reusing a base
            // material's id replaces that palette.
            foreach (var cg in res.Elements(ns(Material, "colorgroup")))
                AddPalette(cg, cg.Elements(ns(Material, "color")).Select(c => (string?)c.Attribute("color")));
        }

        private void AddPalette(XElement group, IEnumerable<string?> colors)
        {
            if ((string?)group.Attribute("id") is { } id)
                _palettes[id] = colors.Select(c => ParseColor(c) ?? MeshLoader.DefaultColor).ToList();
        }

        public Color? ResolveColor(string? pid, string? index)
        {
            if (pid == null || !_palettes.TryGetValue(pid, out var list) || list.Count == 0) return null;
            // A missing or non-numeric index means 0, and an index outside the palette, negatives
            // included, yields the first entry: with three colors, index 5 gives entry 0.
            int i = int.TryParse(index, out var n) ? n : 0;
            return (uint)i < list.Count ? list[i] : list[0];
        }

        private static Color? ParseColor(string? s)
        {
            // Accepts #RRGGBB or #RRGGBBAA: #FF8000 gives (255,128,0), and invalid hex digits make
            // Convert throw, which returns null.
            if (s == null || !s.StartsWith('#') || (s.Length != 7 && s.Length != 9)) return null;
            try
            {
                byte r = Convert.ToByte(s.Substring(1, 2), 16), g = Convert.ToByte(s.Substring(3, 2), 16), b = Convert.ToByte(s.Substring(5, 2), 16);
                return Color.FromRgb(r, g, b); // Alpha-Kanal (8-stellig) bewusst verworfen
            }
            catch { return null; }
        }
    }
}
