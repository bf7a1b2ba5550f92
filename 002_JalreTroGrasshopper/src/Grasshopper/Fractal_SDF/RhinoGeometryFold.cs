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
    public RhinoGeometryFoldNode(ISdfNode child,GeometryBase geometry,int iterations,bool reverse,Vector3 center,FoldIterationTransform transform){_child=child;_geometry=geometry;_reverse=reverse;_center=center;_iterations=Math.Clamp(iterations,1,32);_transform=transform==default?FoldIterationTransform.Default:transform;}
    public override string Name=>"GeometryFold("+_child.Name+")";
    private bool ClosestFrame(Point3d point,out Point3d origin,out Vector3d normal)
    {
        origin=Point3d.Unset;normal=Vector3d.Unset;
        switch(_geometry)
        {
            case Mesh m:var mp=m.ClosestMeshPoint(point,0.0);if(mp is null)return false;origin=mp.Point;normal=m.NormalAt(mp);return normal.Unitize();
            case Brep b:if(!b.ClosestPoint(point,out origin,out _,out _,out _,0.0,out normal))return false;return normal.Unitize();
            case Surface s:if(!s.ClosestPoint(point,out var u,out var v))return false;origin=s.PointAt(u,v);normal=s.NormalAt(u,v);return normal.Unitize();
            default:return false;
        }
    }
}
