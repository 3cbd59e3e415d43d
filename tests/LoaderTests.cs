/*
 * Writes small STL and 3MF files into a per-test temporary folder and loads them through
 * MeshLoader.Load. For the cube it also passes the result to SceneBuilder.Build. Each test
 * compares formats, object counts, coloured parts, triangle coordinates and statistics with
 * hand-worked values. Binary STL bytes are assembled record by record, and 3MF packages are zipped
 * from literal XML entries. Dispose removes the folder afterwards.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ModelViewer;

/// <summary>
/// Opens small files the way MainWindow.Open does: MeshLoader.Load, then SceneBuilder.Build.
/// Every expected value is worked out by hand.
/// </summary>
public sealed class LoaderTests : IDisposable
{
    private const string Core = "http://schemas.microsoft.com/3dmanufacturing/core/2015/02";
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder under the
    /// system temp directory and written files never collide.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("modelviewer-").FullName;

    /// <summary>
    /// Deletes recursively, because the folder still holds the files the test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A 10 mm cube from 0 to 10, 12 triangles wound outwards; corner i has x, y, z from bits 0, 1, 2.</summary>
    private static float[] Cube() =>
        [.. new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 }
            .SelectMany(i => new float[] { (i & 1) * 10, (i >> 1 & 1) * 10, (i >> 2 & 1) * 10 })];

    private string Write(string name, byte[] data)
    {
        string path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// Builds a binary STL: an 80-byte header, the triangle count as given, then one 50-byte record
    /// per nine floats. Each record holds a zeroed normal, three vertices and a zero attribute
    /// word. The count is written independently of tris, so a caller can declare more triangles
    /// than are present.
    /// </summary>
    private static byte[] BinaryStl(float[] tris, uint count)
    {
        var s = new MemoryStream();
        using (var w = new BinaryWriter(s))
        {
            // PadRight to 80 characters keeps the header at exactly 80 ASCII bytes.
            w.Write(Encoding.ASCII.GetBytes("solid cube".PadRight(80))); // Kopf beginnt mit "solid"
            w.Write(count);
            for (int i = 0; i < tris.Length; i += 9)
            {
                w.Write(new byte[12]); // Normale
                for (int k = 0; k < 9; k++) w.Write(tris[i + k]);
                w.Write((ushort)0);
            }
        }
        // The array is taken after the writer is disposed, which has flushed it;
        // MemoryStream.ToArray still works on a closed stream.
        return s.ToArray();
    }

    /// <summary>
    /// Each entry's writer is closed before the next entry is created, since a zip in create mode
    /// allows only one open entry at a time. The archive is disposed when the method returns, so
    /// the file is complete before it is loaded.
    /// </summary>
    private string Write3mf(string name, params (string Entry, string Text)[] entries)
    {
        string path = Path.Combine(_dir, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, text) in entries)
            using (var w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write(text);
        return path;
    }

    [Fact]
    public void BinaryStlCube_LoadsInOrder_AndBuildsStats()
    {
        var cube = Cube();
        var bytes = BinaryStl(cube, 12); // genau 84 + 50·12 Byte

        var model = MeshLoader.Load(Write("cube.stl", bytes));
        Assert.Equal("STL (binär)", model.Format);
        Assert.Equal(1, model.ObjectCount);
        // Exact equality means the loader keeps the vertices in file order, without merging or
        // reordering them.
        Assert.Equal(cube, Assert.Single(model.Parts).Tris);

        var (_, stats) = SceneBuilder.Build(model);
        Assert.Equal(12, stats.Triangles);
        // The cube is 10·10·10 = 1000 mm³, and six 100 mm² faces give 600 mm²; 9 is the decimal
        // precision of the comparison.
        Assert.Equal(1000, stats.VolumeMm3, 9);
        Assert.Equal(600, stats.AreaMm2, 9);
        Assert.Equal(new Rect3D(0, 0, 0, 10, 10, 10), stats.Bounds);

        // Zähler 13 bei 12 Datensätzen: wird auf 12 gekürzt
        var cut = MeshLoader.Load(Write("cut.STL", BinaryStl(cube, 13)));
        // The upper-case extension still loads, and the format stays binary although a count of 13
        // would need 734 bytes rather than the 684 written.
        Assert.Equal("STL (binär)", cut.Format);
        Assert.Equal(cube, Assert.Single(cut.Parts).Tris);
    }

    [Fact]
    public void AsciiStl_CountsSolids_DropsShortLoops_IgnoresCulture()
    {
        const string text = """
            solid a
              facet normal 0 0 1
                outer loop
                  vertex 0 0 0
                  vertex 1.5 0 0
                  vertex 0 2 0
                endloop
              endfacet
              facet normal 0 0 1
                outer loop
                  vertex 0 0 0
                  vertex 1 0 0
                endloop
              endfacet
            endsolid a
            solid b
              facet normal 0 0 1
                outer loop
                  vertex 0 0 5
                  vertex 1 0 5
                  vertex 0 1 5
                endloop
              endfacet
            endsolid b
            """;
        var culture = CultureInfo.CurrentCulture;
        // German uses a comma as decimal separator, so 1.5 would be misread if parsing followed
        // the current culture; finally restores the old culture.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            var model = MeshLoader.Load(Write("two.stl", Encoding.ASCII.GetBytes(text)));
            Assert.Equal("STL (ASCII)", model.Format);
            // Two solid blocks count as two objects, yet their triangles land in one part; the
            // two-vertex facet is dropped, leaving 18 floats for two triangles.
            Assert.Equal(2, model.ObjectCount);
            Assert.Equal([0, 0, 0, 1.5f, 0, 0, 0, 2, 0, 0, 0, 5, 1, 0, 5, 0, 1, 5], Assert.Single(model.Parts).Tris);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void ThreeMf_SplitsByColour_AppliesUnitAndBothTransforms()
    {
        // Komponente: Maßstab 2, dann +1 in x; Build-Element: +2 in z; Einheit cm → ×10
        var path = Write3mf("part.3mf",
            ("_rels/.rels", """
                <Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">
                  <Relationship Id="rel0" Target="/3D/part.model" Type="http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel" />
                </Relationships>
                """),
            ("3D/part.model", $"""
                <model unit="centimeter" xmlns="{Core}">
                  <resources>
                    <basematerials id="1"><base displaycolor="#FF0000" /><base displaycolor="#00FF00FF" /></basematerials>
                    <object id="2" type="model" pid="1" pindex="0">
                      <mesh>
                        <vertices><vertex x="0" y="0" z="0" /><vertex x="1" y="0" z="0" /><vertex x="0" y="1" z="0" /><vertex x="0" y="0" z="1" /></vertices>
                        <triangles><triangle v1="0" v2="1" v3="2" /><triangle v1="0" v2="1" v3="3" p1="1" /></triangles>
                      </mesh>
                    </object>
                    <object id="3" type="model">
                      <components><component objectid="2" transform="2 0 0 0 2 0 0 0 2 1 0 0" /></components>
                    </object>
                  </resources>
                  <build><item objectid="3" transform="1 0 0 0 1 0 0 0 1 0 0 2" /></build>
                </model>
                """));

        var model = MeshLoader.Load(path);
        Assert.Equal("3MF", model.Format);
        // One build item gives one object even though the resources hold two.
        Assert.Equal(1, model.ObjectCount);
        Assert.Collection(model.Parts,
            red =>
            {
                Assert.Equal(Color.FromRgb(255, 0, 0), red.Color);
                // Vertex (1,0,0) is scaled to (2,0,0), moved to (3,0,0), raised to (3,0,2) and
                // multiplied by 10 for centimetres, giving (30,0,20). The first triangle has no
                // p1, so it takes the object's pindex 0, red.
                Assert.Equal([10, 0, 20, 30, 0, 20, 10, 20, 20], red.Tris);
            },
            green =>
            {
                Assert.Equal(Color.FromRgb(0, 255, 0), green.Color);
                // The second triangle's p1 selects #00FF00FF, whose trailing FF alpha equals
                // opaque green. Its fourth vertex (0,0,1) becomes (0,0,2), (1,0,2), (1,0,4) and
                // then (10,0,40).
                Assert.Equal([10, 0, 20, 30, 0, 20, 10, 0, 40], green.Tris);
            });
    }

    [Theory]
    [InlineData("<resources />")] // kein <build>
    [InlineData("""<resources><object id="1"><components><component objectid="1" /></components></object></resources><build><item objectid="1" /></build>""")]
    public void ThreeMf_BrokenModel_ThrowsInvalidData(string body)
    {
        // The second case has an object whose component points to itself. Only the model entry is
        // written, with no relationships part.
        var path = Write3mf("broken.3mf", ("3D/3dmodel.model", $"""<model xmlns="{Core}">{body}</model>"""));
        Assert.Throws<InvalidDataException>(() => MeshLoader.Load(path));
    }

    [Fact]
    public void UnsupportedExtension_Throws() =>
        Assert.Throws<NotSupportedException>(() => MeshLoader.Load(Write("model.obj", [])));
}
