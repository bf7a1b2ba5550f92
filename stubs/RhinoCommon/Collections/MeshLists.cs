// Stand-in for Rhino 8's RhinoCommon (Rhino.Geometry.Collections): the mesh's vertex, face and normal lists.
using Rhino.Geometry;

namespace Rhino.Geometry.Collections;

public sealed class MeshVertexList
{
    /// <summary>
    /// Vertices are kept as doubles in this stub, unlike RhinoCommon, which by default stores mesh
    /// vertices in single precision, so its coordinates round.
    /// </summary>
    private readonly List<Point3d> _points = [];
    public int Count => _points.Count;
    public int Add(double x, double y, double z) { _points.Add(new Point3d(x, y, z)); return _points.Count - 1; }
    public Point3d Point3dAt(int index) => _points[index];
    internal void Clear() => _points.Clear();
}

public sealed class MeshFaceList
{
    private readonly List<MeshFace> _faces = [];
    public int Count => _faces.Count;
    public MeshFace this[int index] => _faces[index];
    public int AddFace(int a, int b, int c) { _faces.Add(new MeshFace(a, b, c)); return _faces.Count - 1; }
    internal IEnumerable<MeshFace> All => _faces;
    internal void Clear() => _faces.Clear();
}

public sealed class MeshVertexNormalList
{
    private readonly Mesh _mesh;
    private readonly List<Vector3d> _normals = [];
    internal MeshVertexNormalList(Mesh mesh) { _mesh = mesh; }
    public int Count => _normals.Count;

    /// <summary>Area-weighted vertex normals from the faces.</summary>
    public bool ComputeNormals()
    {
        _normals.Clear();
        _normals.AddRange(Enumerable.Repeat(Vector3d.Zero, _mesh.Vertices.Count));
        for (int i = 0; i < _mesh.Faces.Count; i++)
        {
            var f = _mesh.Faces[i];
            Point3d a = _mesh.Vertices.Point3dAt(f.A), b = _mesh.Vertices.Point3dAt(f.B), c = _mesh.Vertices.Point3dAt(f.C);
            var n = Vector3d.CrossProduct(b - a, c - a);
            foreach (int v in new[] { f.A, f.B, f.C }) _normals[v] += n;
        }
        for (int i = 0; i < _normals.Count; i++) { var n = _normals[i]; n.Unitize(); _normals[i] = n; }
        return _mesh.Faces.Count > 0;
    }
}
