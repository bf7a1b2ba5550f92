// Stand-in for Rhino 8's RhinoCommon (Rhino.Geometry): plain geometry types with only the members that
// Fractal SDF, its example host and its tests call. Not Rhino's code; no CAD kernel is rebuilt.
using System.Drawing;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry;

public struct Point3d : IEquatable<Point3d>
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public static Point3d Origin => new(0, 0, 0);
    public static Point3d Unset => new(-1.23432101234321e+308, -1.23432101234321e+308, -1.23432101234321e+308);
    /// <summary>
    /// Positive infinity passes this test, unlike RhinoCommon, which counts an infinite coordinate
    /// as invalid.
    /// </summary>
    public bool IsValid => X > -1e308 && Y > -1e308 && Z > -1e308;
    public double DistanceTo(Point3d other) => (this - other).Length;
    public static Point3d operator +(Point3d a, Point3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3d operator +(Point3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3d operator -(Point3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator *(Point3d a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Point3d operator /(Point3d a, double s) => new(a.X / s, a.Y / s, a.Z / s);
    public static implicit operator Point3d(Vector3d v) => new(v.X, v.Y, v.Z);
    public bool Equals(Point3d other) => X == other.X && Y == other.Y && Z == other.Z;
    public override bool Equals(object obj) => obj is Point3d p && Equals(p);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

public struct Vector3d : IEquatable<Vector3d>
{
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public static Vector3d Zero => new(0, 0, 0);
    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);
    public static Vector3d Unset => new(-1.23432101234321e+308, -1.23432101234321e+308, -1.23432101234321e+308);
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public bool Unitize()
    {
        double length = Length;
        if (!(length > 1e-300) || double.IsInfinity(length) || X < -1e308) return false;
        X /= length; Y /= length; Z /= length;
        return true;
    }
    public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3d operator *(Vector3d a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3d operator *(double s, Vector3d a) => a * s;
    public static Vector3d operator /(Vector3d a, double s) => new(a.X / s, a.Y / s, a.Z / s);
    public bool Equals(Vector3d other) => X == other.X && Y == other.Y && Z == other.Z;
    public override bool Equals(object obj) => obj is Vector3d v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

public struct Point2d
{
    public Point2d(double x, double y) { X = x; Y = y; }
    public double X { get; set; }
    public double Y { get; set; }
}

public struct Interval
{
    public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
    public double T0 { get; set; }
    public double T1 { get; set; }
    public double Length => T1 - T0;
    public bool IsValid => double.IsFinite(T0) && double.IsFinite(T1);
}

public struct Plane
{
    public Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis)
    {
        // The axes are only unitized in this stub, unlike RhinoCommon, which also makes yAxis
        // perpendicular to xAxis, so skewed inputs stay skewed here.
        xAxis.Unitize(); yAxis.Unitize();
        Origin = origin; XAxis = xAxis; YAxis = yAxis;
        var z = Vector3d.CrossProduct(xAxis, yAxis); z.Unitize(); ZAxis = z;
    }
    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; set; }
    public Vector3d YAxis { get; set; }
    public Vector3d ZAxis { get; set; }
    public Vector3d Normal => ZAxis;
    public static Plane WorldXY => new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
    public bool IsValid => XAxis.Length > 0.5 && YAxis.Length > 0.5;
    public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;
}

public struct BoundingBox
{
    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
    public BoundingBox(IEnumerable<Point3d> points)
    {
        Min = Point3d.Unset; Max = Point3d.Unset;
        foreach (var p in points) Union(p);
    }
    public Point3d Min { get; set; }
    public Point3d Max { get; set; }
    public static BoundingBox Unset => new(Point3d.Unset, Point3d.Unset);
    /// <summary>
    /// This is the same box as Unset in this stub, unlike RhinoCommon, whose Empty is a separate
    /// box with Min above Max. Both boxes are invalid.
    /// </summary>
    public static BoundingBox Empty => Unset;
    public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
    public Point3d Center => (Min + (Point3d)(Max - Min) * 0.5);
    public Vector3d Diagonal => Max - Min;
    public void Union(Point3d p)
    {
        if (!IsValid) { Min = p; Max = p; return; }
        Min = new(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
        Max = new(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
    }
    public void Union(BoundingBox other)
    {
        if (!other.IsValid) return;
        Union(other.Min); Union(other.Max);
    }
}

public struct Box
{
    public Box(Plane plane, Interval x, Interval y, Interval z) { Plane = plane; X = x; Y = y; Z = z; }
    public Plane Plane { get; set; }
    public Interval X { get; set; }
    public Interval Y { get; set; }
    public Interval Z { get; set; }
    public static Box Unset => new(default, new Interval(double.NaN, double.NaN), new Interval(double.NaN, double.NaN), new Interval(double.NaN, double.NaN));
    public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid && Z.IsValid && X.Length > 0 && Y.Length > 0 && Z.Length > 0;
    public BoundingBox BoundingBox
    {
        get
        {
            var box = BoundingBox.Unset;
            foreach (double u in new[] { X.T0, X.T1 }) foreach (double v in new[] { Y.T0, Y.T1 }) foreach (double w in new[] { Z.T0, Z.T1 })
                box.Union(Plane.PointAt(u, v, w));
            return box;
        }
    }
}

/// <summary>A 4x4 affine transform, row-major M{row}{column}.</summary>
public struct Transform
{
    /// <summary>
    /// This stub has only three rows, unlike RhinoCommon's Transform, which also has the bottom row
    /// M30 to M33.
    /// </summary>
    public double M00 { get; set; } public double M01 { get; set; } public double M02 { get; set; } public double M03 { get; set; }
    public double M10 { get; set; } public double M11 { get; set; } public double M12 { get; set; } public double M13 { get; set; }
    public double M20 { get; set; } public double M21 { get; set; } public double M22 { get; set; } public double M23 { get; set; }
}

public abstract class GeometryBase
{
    /// <summary>A checksum of the geometry; it changes when the geometry changes.</summary>
    public abstract uint DataCRC(uint currentRemainder);
}

public sealed class MeshingParameters
{
    public static MeshingParameters FastRenderMesh { get; } = new();
}

public struct MeshFace
{
    public MeshFace(int a, int b, int c) { A = a; B = b; C = c; }
    public int A { get; set; }
    public int B { get; set; }
    public int C { get; set; }
}

public sealed class MeshPoint
{
    public Point3d Point { get; init; }
    public int FaceIndex { get; init; }
    public double[] T { get; init; }
}

/// <summary>A triangle mesh.</summary>
public class Mesh : GeometryBase
{
    public Mesh() { Vertices = new MeshVertexList(); Faces = new MeshFaceList(); Normals = new MeshVertexNormalList(this); }
    public MeshVertexList Vertices { get; }
    public MeshFaceList Faces { get; }
    public MeshVertexNormalList Normals { get; }

    public bool IsClosed
    {
        get
        {
            if (Faces.Count == 0) return false;
            var edges = new Dictionary<(int, int), int>();
            foreach (var f in Faces.All)
                foreach (var (a, b) in new[] { (f.A, f.B), (f.B, f.C), (f.C, f.A) })
                {
                    var key = (Math.Min(a, b), Math.Max(a, b));
                    edges[key] = edges.GetValueOrDefault(key) + 1;
                }
            return edges.Values.All(n => n == 2);
        }
    }

    public bool Compact()
    {
        var used = Faces.All.SelectMany(f => new[] { f.A, f.B, f.C }).Distinct().OrderBy(i => i).ToArray();
        var map = new Dictionary<int, int>();
        var points = used.Select((old, i) => { map[old] = i; return Vertices.Point3dAt(old); }).ToList();
        var faces = Faces.All.Select(f => new MeshFace(map[f.A], map[f.B], map[f.C])).ToList();
        Vertices.Clear(); Faces.Clear();
        foreach (var p in points) Vertices.Add(p.X, p.Y, p.Z);
        foreach (var f in faces) Faces.AddFace(f.A, f.B, f.C);
        if (Normals.Count > 0) Normals.ComputeNormals();
        return true;
    }

    public Mesh DuplicateMesh()
    {
        var copy = new Mesh();
        copy.Append(this);
        return copy;
    }

    public void Append(Mesh other)
    {
        int offset = Vertices.Count;
        for (int i = 0; i < other.Vertices.Count; i++) { var p = other.Vertices.Point3dAt(i); Vertices.Add(p.X, p.Y, p.Z); }
        foreach (var f in other.Faces.All) Faces.AddFace(f.A + offset, f.B + offset, f.C + offset);
        if (other.Normals.Count > 0) Normals.ComputeNormals();
    }

    public BoundingBox GetBoundingBox(bool accurate) => new(Enumerable.Range(0, Vertices.Count).Select(Vertices.Point3dAt));

    public override uint DataCRC(uint currentRemainder)
    {
        // HashCode is seeded anew in each process, so this value differs from run to run in this
        // stub, unlike RhinoCommon's CRC32-based DataCRC, which is stable.
        var hash = new HashCode();
        hash.Add(currentRemainder);
        for (int i = 0; i < Vertices.Count; i++) hash.Add(Vertices.Point3dAt(i));
        foreach (var f in Faces.All) { hash.Add(f.A); hash.Add(f.B); hash.Add(f.C); }
        return unchecked((uint)hash.ToHashCode());
    }

    /// <summary>The nearest point on the mesh's triangles, or null past maximumDistance (0 means no limit).</summary>
    public MeshPoint ClosestMeshPoint(Point3d testPoint, double maximumDistance)
    {
        MeshPoint best = null; double bestDistance = double.MaxValue;
        for (int i = 0; i < Faces.Count; i++)
        {
            var f = Faces[i];
            var (point, u, v) = ClosestOnTriangle(testPoint, Vertices.Point3dAt(f.A), Vertices.Point3dAt(f.B), Vertices.Point3dAt(f.C));
            double d = testPoint.DistanceTo(point);
            if (d < bestDistance) { bestDistance = d; best = new MeshPoint { Point = point, FaceIndex = i, T = [1 - u - v, u, v, 0] }; }
        }
        return maximumDistance > 0 && bestDistance > maximumDistance ? null : best;
    }

    /// <summary>The normal of the face a mesh point lies on.</summary>
    public Vector3d NormalAt(MeshPoint point)
    {
        var f = Faces[point.FaceIndex];
        Point3d a = Vertices.Point3dAt(f.A), b = Vertices.Point3dAt(f.B), c = Vertices.Point3dAt(f.C);
        var n = Vector3d.CrossProduct(b - a, c - a); n.Unitize();
        return n;
    }

    internal static (Point3d Point, double U, double V) ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
    {
        Vector3d ab = b - a, ac = c - a, ap = p - a;
        double d1 = ab * ap, d2 = ac * ap;
        if (d1 <= 0 && d2 <= 0) return (a, 0, 0);
        Vector3d bp = p - b; double d3 = ab * bp, d4 = ac * bp;
        if (d3 >= 0 && d4 <= d3) return (b, 1, 0);
        double vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) { double t = d1 / (d1 - d3); return (a + ab * t, t, 0); }
        Vector3d cp = p - c; double d5 = ab * cp, d6 = ac * cp;
        if (d6 >= 0 && d5 <= d6) return (c, 0, 1);
        double vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) { double t = d2 / (d2 - d6); return (a + ac * t, 0, t); }
        double va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) { double t = (d4 - d3) / (d4 - d3 + (d5 - d6)); return (b + (c - b) * t, 1 - t, t); }
        double denominator = 1 / (va + vb + vc), v = vb * denominator, w = vc * denominator;
        return (a + ab * v + ac * w, v, w);
    }

    public static Mesh CreateFromSurface(Surface surface) => surface.Mesh.DuplicateMesh();

    /// <summary>
    /// This stub ignores parameters and returns a copy of each face's stored mesh, unlike
    /// RhinoCommon, which tessellates the Brep by the meshing parameters.
    /// </summary>
    public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters parameters) => brep.Faces.Select(face => face.DuplicateMesh()).ToArray();
}

/// <summary>A surface stands for itself by the triangle mesh it is made from: u = face index + first barycentric weight, v = second weight.</summary>
public class Surface : GeometryBase
{
    public Surface(Mesh mesh) { Mesh = mesh; }
    internal Mesh Mesh { get; }
    public override uint DataCRC(uint currentRemainder) => Mesh.DataCRC(currentRemainder + 1);

    public bool ClosestPoint(Point3d testPoint, out double u, out double v)
    {
        var point = Mesh.ClosestMeshPoint(testPoint, 0);
        u = point is null ? 0 : point.FaceIndex + point.T[1] * 0.999999;
        v = point?.T[2] ?? 0;
        return point is not null;
    }

    public Point3d PointAt(double u, double v)
    {
        var f = Mesh.Faces[Math.Clamp((int)Math.Floor(u), 0, Mesh.Faces.Count - 1)];
        double s = (u - Math.Floor(u)) / 0.999999;
        Point3d a = Mesh.Vertices.Point3dAt(f.A), b = Mesh.Vertices.Point3dAt(f.B), c = Mesh.Vertices.Point3dAt(f.C);
        return a + (b - a) * s + (c - a) * v;
    }

    /// <summary>
    /// Only the face index taken from u matters in this stub: v and the position inside the face
    /// are ignored, so the normal is flat across each triangle.
    /// </summary>
    public Vector3d NormalAt(double u, double v) => Mesh.NormalAt(new MeshPoint { FaceIndex = Math.Clamp((int)Math.Floor(u), 0, Mesh.Faces.Count - 1) });
}

/// <summary>A Brep stands for itself by the meshes of its faces.</summary>
public class Brep : GeometryBase
{
    public Brep(params Mesh[] faces) { Faces = faces; }
    internal Mesh[] Faces { get; }
    public override uint DataCRC(uint currentRemainder) => Faces.Aggregate(currentRemainder + 2, (crc, face) => face.DataCRC(crc));

    public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal)
    {
        closestPoint = Point3d.Unset; ci = default; s = t = 0; normal = Vector3d.Unset;
        double best = double.MaxValue;
        for (int i = 0; i < Faces.Length; i++)
        {
            var point = Faces[i].ClosestMeshPoint(testPoint, maximumDistance);
            if (point is null || testPoint.DistanceTo(point.Point) >= best) continue;
            best = testPoint.DistanceTo(point.Point);
            // In this stub s and t are the barycentric weights of the hit on that face's mesh,
            // unlike RhinoCommon, where they are surface parameters.
            closestPoint = point.Point; ci = new ComponentIndex(i); s = point.T[1]; t = point.T[2]; normal = Faces[i].NormalAt(point);
        }
        return best < double.MaxValue;
    }
}

public struct ComponentIndex
{
    /// <summary>
    /// This stub holds only an index, unlike RhinoCommon, where ComponentIndex also carries a
    /// component type.
    /// </summary>
    public ComponentIndex(int index) { Index = index; }
    public int Index { get; }
}
