/*
 * Holds the shared conversions between Rhino and Grasshopper types and the System.Numerics types
 * the core uses. It also has item-access shortcuts for generic and text params, and a builder that
 * turns core MeshData into a Rhino mesh.
 */
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System.Numerics;
using System.Drawing;
using JalreTro.Core;

namespace JalreTro.Grasshopper;

internal static class ComponentUtil
{
    /// <summary>
    /// The loop runs until the value is no longer a wrapper, so a wrapper holding another wrapper
    /// is still fully unwrapped.
    /// </summary>
    public static ISdfNode Unwrap(object value)
    {
        while (value is GH_ObjectWrapper wrapper) value = wrapper.Value;
        return value as ISdfNode;
    }
    public static Vector3 ToNumerics(this Point3d p) => new((float)p.X,(float)p.Y,(float)p.Z);
    public static Vector3 ToNumerics(this Vector3d v) => new((float)v.X,(float)v.Y,(float)v.Z);
    /// <summary>
    /// Each byte is divided by 255, so 255 becomes 1.0 and 128 becomes about 0.502. Alpha is
    /// dropped.
    /// </summary>
    public static Vector3 ToNumerics(this Color c) => new(c.R / 255f, c.G / 255f, c.B / 255f);
    public static Point3d ToRhino(this Vector3 p) => new(p.X,p.Y,p.Z);
    /// <summary>
    /// A Rhino Transform is indexed as Mrow,column for column vectors, while Matrix4x4 works with
    /// row vectors, so the matrix is transposed. For example, translation M03/M13/M23 lands in
    /// M41/M42/M43. Rhino's projective bottom row is discarded, and the fourth column is fixed to
    /// 0,0,0,1.
    /// </summary>
    public static Matrix4x4 ToNumerics(Transform t) => new(
        (float)t.M00, (float)t.M10, (float)t.M20, 0f,
        (float)t.M01, (float)t.M11, (float)t.M21, 0f,
        (float)t.M02, (float)t.M12, (float)t.M22, 0f,
        (float)t.M03, (float)t.M13, (float)t.M23, 1f);

    public static int AddGenericParameter(this global::Grasshopper.Kernel.GH_InputParamManager p, string name, string nickname, string description)
        => p.AddGenericParameter(name, nickname, description, global::Grasshopper.Kernel.GH_ParamAccess.item);
    public static int AddGenericParameter(this global::Grasshopper.Kernel.GH_OutputParamManager p, string name, string nickname, string description)
        => p.AddGenericParameter(name, nickname, description, global::Grasshopper.Kernel.GH_ParamAccess.item);
    public static int AddTextParameter(this global::Grasshopper.Kernel.GH_OutputParamManager p, string name, string nickname, string description)
        => p.AddTextParameter(name, nickname, description, global::Grasshopper.Kernel.GH_ParamAccess.item);

    /// <summary>
    /// Indices are read in triples, one triangle each, so their count is expected to be a multiple
    /// of three. Normals are computed after all faces exist, and then Compact tidies the mesh.
    /// </summary>
    public static Mesh ToRhinoMesh(MeshData data)
    {
        var m = new Mesh();
        foreach (var v in data.Vertices) m.Vertices.Add(v.X, v.Y, v.Z);
        for (int i = 0; i < data.Indices.Count; i += 3)
            m.Faces.AddFace(data.Indices[i], data.Indices[i + 1], data.Indices[i + 2]);
        m.Normals.ComputeNormals();
        m.Compact();
        return m;
    }
}
