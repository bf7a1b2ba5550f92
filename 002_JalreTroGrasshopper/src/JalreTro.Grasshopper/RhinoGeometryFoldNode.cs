/*
 * An SDF node that folds the sample point against live Rhino geometry rather than against a
 * precomputed plane hull. On each iteration it finds the closest point and normal on the geometry
 * and mirrors the point across that tangent plane if it lies on the folded side. It then applies
 * the per-iteration transform about the centre. The child's distance is divided by the accumulated
 * scale so that the distance stays in world units.
 */
using System.Numerics;
using JalreTro.Core;
using Rhino;
using Rhino.Geometry;
namespace JalreTro.Grasshopper;
internal sealed class RhinoGeometryFoldNode : SdfNode
{
    private ISdfNode _child; private GeometryBase _geometry; private bool _reverse; private Vector3 _center;
    private readonly int _iterations;
    private readonly FoldIterationTransform _transform;
    /// <summary>
    /// Iterations are clamped to 1..32. A default-valued transform struct is replaced by
    /// FoldIterationTransform.Default.
    /// </summary>
    public RhinoGeometryFoldNode(ISdfNode child,GeometryBase geometry,int iterations,bool reverse,Vector3 center,FoldIterationTransform transform){_child=child;_geometry=geometry;_reverse=reverse;_center=center;_iterations=Math.Clamp(iterations,1,32);_transform=transform==default?FoldIterationTransform.Default:transform;}
    public override string Name=>"GeometryFold("+_child.Name+")";
    public override SdfSample Evaluate(Vector3 p)
    {
        float scale=1;
        for(int i=0;i<_iterations;i++)
        {
            // This reflects the point across the tangent plane. With n=(0,0,1), the origin at 0
            // and p=(0,0,3), d is 3 and p becomes (0,0,-3). Reverse mirrors points on the negative
            // side instead. If no frame is found, the reflection is skipped but the transform
            // below still runs.
            if(ClosestFrame(p.ToRhino(),out var origin,out var normal)){var n=normal.ToNumerics();float d=Vector3.Dot(p-origin.ToNumerics(),n);if(_reverse?d<0:d>0)p-=2*d*n;}
            p=_transform.Apply(p-_center,i,out float s)+_center;scale*=s;
        }
        var sample=_child.Evaluate(p);
        // The scale is floored at 1e-8 so that a zero scale cannot cause a division by zero.
        return sample with{Distance=sample.Distance/MathF.Max(scale,1e-8f)};
    }
    private bool ClosestFrame(Point3d point,out Point3d origin,out Vector3d normal)
    {
        origin=Point3d.Unset;normal=Vector3d.Unset;
        switch(_geometry)
        {
            // A maximum distance of 0 lets the closest-point search run without a distance limit.
            case Mesh m:var mp=m.ClosestMeshPoint(point,0.0);if(mp is null)return false;origin=mp.Point;normal=m.NormalAt(mp);return normal.Unitize();
            case Brep b:if(!b.ClosestPoint(point,out origin,out _,out _,out _,0.0,out normal))return false;return normal.Unitize();
            case Surface s:if(!s.ClosestPoint(point,out var u,out var v))return false;origin=s.PointAt(u,v);normal=s.NormalAt(u,v);return normal.Unitize();
            default:return false;
        }
    }
}
