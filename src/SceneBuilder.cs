/*
 * Converts a loaded model into a frozen WPF 3D scene and measures it in the same pass. Build reads
 * each part's flat coordinate array one triangle at a time. It emits one flat-shaded mesh per part
 * in that part's color, and accumulates surface area, signed volume and an axis-aligned bounding
 * box over all parts.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ModelViewer;

public sealed record ModelStats(Rect3D Bounds, int Triangles, double VolumeMm3, double AreaMm2);

/// <summary>Baut eine frozen 3D-Szene (ein GeometryModel3D je Material) und ermittelt BBox/Volumen/Fläche.</summary>
public static class SceneBuilder
{
    public static (Model3DGroup Group, ModelStats Stats) Build(LoadedModel model)
    {
        var group = new Model3DGroup();
        // The extremes start inverted so the first point sets every bound; if no triangle is seen
        // they stay inverted, which is why a unit box is returned instead.
        double minX = double.MaxValue, minY = minX, minZ = minX;
        double maxX = double.MinValue, maxY = maxX, maxZ = maxX;
        double volume = 0, area = 0;
        int total = 0;

        foreach (var part in model.Parts)
        {
            var tris = part.Tris;
            int n = part.TriangleCount;
            var points = new Point3DCollection(n * 3);
            var normals = new Vector3DCollection(n * 3);
            for (int i = 0; i < n; i++)
            {
                // Each triangle occupies nine consecutive doubles, x, y, z for three corners, so
                // triangle 2 starts at index 18.
                int k = i * 9;
                var p0 = new Point3D(tris[k], tris[k + 1], tris[k + 2]);
                var p1 = new Point3D(tris[k + 3], tris[k + 4], tris[k + 5]);
                var p2 = new Point3D(tris[k + 6], tris[k + 7], tris[k + 8]);

                // The cross product's length is twice the triangle's area: for
                // (0,0,0),(1,0,0),(0,1,0) it is (0,0,1), giving area 0.5 and normal (0,0,1).
                var cross = Vector3D.CrossProduct(p1 - p0, p2 - p0);
                double c2 = cross.Length;
                area += c2 / 2;
                // Summed over a closed, consistently wound mesh these terms give the enclosed
                // volume; the sign follows the winding, hence Math.Abs at the end.
                volume += Vector3D.DotProduct((Vector3D)p0, Vector3D.CrossProduct((Vector3D)p1, (Vector3D)p2)) / 6; // signiertes Tetraeder-Volumen
                // A zero-area triangle gets a +Z normal instead of a division by zero.
                var n3 = c2 > 0 ? cross / c2 : new Vector3D(0, 0, 1);

                points.Add(p0); points.Add(p1); points.Add(p2);
                normals.Add(n3); normals.Add(n3); normals.Add(n3);

                foreach (var p in new[] { p0, p1, p2 })
                {
                    if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X;
                    if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y;
                    if (p.Z < minZ) minZ = p.Z; if (p.Z > maxZ) maxZ = p.Z;
                }
            }
            total += n;

            var geom = new MeshGeometry3D { Positions = points, Normals = normals };
            geom.Freeze();
            var mats = new MaterialGroup();
            mats.Children.Add(new DiffuseMaterial(new SolidColorBrush(part.Color)));
            mats.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromRgb(60, 60, 60)), 40));
            var back = new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(192, 64, 64)));
            var gm = new GeometryModel3D(geom, mats) { BackMaterial = back };
            gm.Freeze();
            group.Children.Add(gm);
        }
        // Freezing makes the meshes, models and group immutable, so the scene can be used from
        // another thread.
        group.Freeze();
        var bounds = total == 0 ? new Rect3D(0, 0, 0, 1, 1, 1) : new Rect3D(minX, minY, minZ, maxX - minX, maxY - minY, maxZ - minZ);
        return (group, new ModelStats(bounds, total, Math.Abs(volume), area));
    }
}
