/*
 * Converts a Rhino mesh, surface or Brep into a list of fold planes and wraps an incoming SDF in a
 * MultiPlaneFoldNode that folds against them. The geometry is meshed, each face becomes a plane
 * through its centroid, and PlaneHullReducer reduces those planes to at most the plane budget.
 * Building the hull is the costly step, so the result is cached in fields keyed on the geometry
 * CRC, the Reverse flag and the clamped budget. Later solves that change only the field, transform
 * or other inputs reuse the cached planes. A runtime message reports whether the hull is exact or
 * reduced, which side is used, and whether the cache was hit.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using JalreTro.Core;
using System.Numerics;

namespace JalreTro.Grasshopper;

public sealed class GeometryFoldComponent : GH_Component
{
    private uint _cachedGeometryCrc;
    private bool _cachedReverse;
    private int _cachedPlaneBudget;
    /// <summary>
    /// Null until the first successful hull build; the cache-hit test relies on this. The fields
    /// are written only after a build succeeds, so a failed solve leaves the previous cached hull
    /// in place.
    /// </summary>
    private List<(Vector3 Origin, Vector3 Normal)>? _cachedPlanes;
    private int _cachedSourcePlaneCount;
    private bool _cachedReduced;
    private bool _cachedClosed;

    public GeometryFoldComponent()
        : base("Geometry Fold", "GeoFold", "Convert a Rhino mesh, surface, or Brep to an inward-facing GPU plane hull and fold an SDF into it.", "Fractal SDF", "06 Folding") { }

    public override Guid ComponentGuid => new("cd5a7182-08f7-4ad5-801f-32e2bcb7ce0c");
    protected override System.Drawing.Bitmap Icon => IconFactory.Get(ComponentIcon.GeometryFold);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddGenericParameter("Field", "F", "SDF field", GH_ParamAccess.item);
        p.AddIntegerParameter("Iterations", "I", "Fold iterations", GH_ParamAccess.item, 1);
        p.AddGeometryParameter("Fold Geometry", "G", "Mesh, surface, or Brep converted once to a GPU plane hull", GH_ParamAccess.item);
        p.AddBooleanParameter("Reverse", "R", "For closed geometry, use the exterior rather than the automatically detected interior", GH_ParamAccess.item, false);
        p.AddPointParameter("Center", "C", "Center for the per-layer transform", GH_ParamAccess.item, Point3d.Origin);
        // Adds eight inputs at indices 5 to 12. SolveInstance reads the transform from index 5 and
        // Contain, Resolve Passes and Plane Budget from 13, 14 and 15. Adding or removing a
        // transform input shifts those indices.
        AddTransformInputs(p);
        p.AddBooleanParameter("Contain", "In", "Clip to the plane hull after folding", GH_ParamAccess.item, false);
        p.AddIntegerParameter("Resolve Passes", "RP", "Maximum boundary-resolution passes for the GPU plane hull; exits early on convergence", GH_ParamAccess.item, 8);
        p.AddIntegerParameter("Plane Budget", "PB", "Maximum GPU hull planes. 16-24 is interactive; 32-64 gives a closer curved approximation", GH_ParamAccess.item, 24);
    }

    private static void AddTransformInputs(GH_InputParamManager p)
    {
        p.AddVectorParameter("Rotation Axis", "RA", "Axis of each layer rotation", GH_ParamAccess.item, new Vector3d(0,0,1));
        p.AddNumberParameter("Angle", "A", "Rotation per layer in degrees", GH_ParamAccess.item, 0);
        p.AddVectorParameter("Precession Axis", "PA", "Axis that rotates Rotation Axis each layer", GH_ParamAccess.item, new Vector3d(0,1,0));
        p.AddNumberParameter("Precession", "P", "Axis precession per layer in degrees", GH_ParamAccess.item, 0);
        p.AddNumberParameter("Scale", "S", "First layer scale", GH_ParamAccess.item, 1);
        p.AddNumberParameter("Scale Multiplier", "SM", "Scale multiplier per layer", GH_ParamAccess.item, 1);
        p.AddVectorParameter("Offset", "O", "First layer offset", GH_ParamAccess.item, Vector3d.Zero);
        p.AddNumberParameter("Offset Scale", "OS", "Offset multiplier per layer", GH_ParamAccess.item, 1);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("SDF", "S", "Folded SDF", GH_ParamAccess.item);

    protected override void SolveInstance(IGH_DataAccess da)
    {
        object? fieldGoo = null;
        GeometryBase? geometry = null;
        int iterations = 1, resolvePasses = 8, planeBudget = 24;
        bool reverse = false, contain = false;
        var center = Point3d.Origin;
        if (!da.GetData(0, ref fieldGoo) || !da.GetData(1, ref iterations) || !da.GetData(2, ref geometry) || !da.GetData(3, ref reverse) || !da.GetData(4, ref center)) return;
        ISdfNode? field = ComponentUtil.Unwrap(fieldGoo);
        if (field is null || geometry is null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "A field and mirror geometry are required."); return; }
        // These three inputs are read without checking the result, so a failed read keeps the
        // defaults (false, 8, 24).
        da.GetData(13, ref contain); da.GetData(14, ref resolvePasses); da.GetData(15, ref planeBudget);
        // The budget is clamped before it becomes part of the cache key: 100 becomes 64 and 0
        // becomes 4. Inputs of 64 and 100 therefore share the same cached hull.
        planeBudget = Math.Clamp(planeBudget, 4, 64);
        // DataCRC changes when the geometry content changes, so editing the same object still
        // rebuilds the hull.
        uint geometryCrc = geometry.DataCRC(0);
        bool cached = _cachedPlanes is not null
            && _cachedGeometryCrc == geometryCrc
            && _cachedReverse == reverse
            && _cachedPlaneBudget == planeBudget;
        if (!cached)
        {
            Mesh? mesh = CreateCombinedMesh(geometry);
            if (mesh is null || mesh.Vertices.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Fold Geometry must be a Mesh, Surface, or Brep with renderable faces."); return;
            }
            mesh.Normals.ComputeNormals();
            // The mesh here is always a fresh copy or a newly created mesh, so computing normals
            // and compacting it never change the caller's geometry.
            mesh.Compact();
            if (!TryPlaneHull(mesh, reverse, planeBudget, out var planes, out int sourceCount, out bool reduced, out bool closed))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No valid fold planes could be extracted from the geometry."); return;
            }
            _cachedGeometryCrc = geometryCrc;
            _cachedReverse = reverse;
            _cachedPlaneBudget = planeBudget;
            _cachedPlanes = planes;
            _cachedSourcePlaneCount = sourceCount;
            _cachedReduced = reduced;
            _cachedClosed = closed;
        }
        string geometryState = _cachedReduced
            ? $"GPU Reduced Hull: {_cachedPlanes!.Count}/{_cachedSourcePlaneCount} planes"
            : $"GPU Exact Hull: {_cachedPlanes!.Count} planes";
        // Closed input lets the hull choose the interior automatically, and Reverse switches it to
        // the exterior. For open input, Reverse only reports that the original orientation is
        // flipped.
        string sideState = _cachedClosed ? reverse ? "exterior" : "auto-inward" : reverse ? "open/flipped" : "open/original";
        // A reduced hull raises a warning because curved geometry is approximated by fewer planes
        // than there are faces.
        AddRuntimeMessage(_cachedReduced ? GH_RuntimeMessageLevel.Warning : GH_RuntimeMessageLevel.Remark, $"{geometryState} · {sideState}{(cached ? " · cached" : "")}");
        da.SetData(0, new MultiPlaneFoldNode(field, _cachedPlanes, iterations, ComponentUtil.ToNumerics(center), FoldTransformInputs.ReadIterationTransform(da, 5), contain, resolvePasses));
    }

    /// <summary>
    /// Returns null for unsupported geometry types, or when meshing a Brep yields nothing. The
    /// caller reports both cases as an error. A Brep is meshed with fast render settings, and its
    /// per-face meshes are appended into one mesh.
    /// </summary>
    private static Mesh? CreateCombinedMesh(GeometryBase geometry)
    {
        if (geometry is Mesh mesh) return mesh.DuplicateMesh();
        if (geometry is Surface surface) return Mesh.CreateFromSurface(surface);
        if (geometry is not Brep brep) return null;
        Mesh[]? meshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
        if (meshes is null || meshes.Length == 0) return null;
        var combined = new Mesh();
        foreach (var part in meshes) combined.Append(part);
        return combined;
    }

    private static bool TryPlaneHull(Mesh mesh, bool reverse, int planeBudget, out List<(Vector3 Origin, Vector3 Normal)> planes, out int sourceCount, out bool reduced, out bool closed)
    {
        planes = [];
        sourceCount = 0;
        reduced = false;
        closed = mesh.IsClosed;
        // The accurate bounding box supplies the hull reference centre and a size scale. The
        // diagonal is floored at 1e-6 so that a degenerate, point-like mesh still passes a
        // positive size.
        var bounds = mesh.GetBoundingBox(true);
        var sourcePlanes = new List<(Vector3 Origin, Vector3 Normal)>(mesh.Faces.Count);
        for (int i=0;i<mesh.Faces.Count;++i)
        {
            var face = mesh.Faces[i];
            // Only vertices A, B and C are used, so a quad face contributes the plane of its first
            // triangle.
            Point3d a = mesh.Vertices.Point3dAt(face.A), b = mesh.Vertices.Point3dAt(face.B), c = mesh.Vertices.Point3dAt(face.C);
            // The normal direction follows the A→B→C winding. For a=(0,0,0), b=(1,0,0), c=(0,1,0),
            // the normal is (0,0,1) and the origin is (1/3,1/3,0).
            Vector3d normal = Vector3d.CrossProduct(b-a,c-a);
            // A zero-area face gives a zero cross product, which fails to unitize, so the face is
            // skipped.
            if (!normal.Unitize()) continue;
            var origin = (a+b+c)/3.0;
            sourcePlanes.Add((ComponentUtil.ToNumerics(origin), ComponentUtil.ToNumerics(normal)));
        }

        var hull = PlaneHullReducer.Build(sourcePlanes, ComponentUtil.ToNumerics(bounds.Center), closed, reverse, planeBudget, (float)Math.Max(bounds.Diagonal.Length, 1e-6));
        planes = hull.Planes.ToList();
        sourceCount = hull.SourcePlaneCount;
        reduced = hull.Reduced;
        // Returning false on an empty hull lets the caller report the error instead of caching a
        // plane list with no planes.
        return planes.Count > 0;
    }
}
