/*
 * Nodes that combine, move, replicate and recolor child fields. BooleanNode folds any number of
 * children left to right with hard or polynomial smooth set operations; TransformNode, RepeatNode,
 * SymmetryCompoundNode and TwistNode remap the query point before evaluating one child, shrinking
 * the distance where the remap stretches space; ColorNode and MaterialNode overwrite the child's
 * material fields.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace JalreTro.Core;
public enum BooleanMode{Union,Intersection,Difference,SmoothUnion,SmoothIntersection,SmoothDifference}
public sealed class BooleanNode:SdfNode{
 readonly IReadOnlyList<ISdfNode>_children; readonly float _k;
 /// <summary>
 /// Smoothness is kept above zero because Smooth divides by it.
 /// </summary>
 public BooleanNode(IReadOnlyList<ISdfNode>children,BooleanMode mode,float smoothness=.2f){if(children.Count<=0)throw new ArgumentException("At least one child is required.");_children=children;_k=MathF.Max(smoothness,1e-6f);Mode=mode;}
 public IReadOnlyList<ISdfNode>Children=>_children; public BooleanMode Mode{get;} public float Smoothness=>_k; public override string Name=>Mode.ToString();
 /// <summary>
 /// Children combine in order, so a Difference with three children subtracts the second and third
 /// from the first.
 /// </summary>
 public override SdfSample Evaluate(Vector3 p){var a=_children[0].Evaluate(p);for(int i=1;i<_children.Count;i++)a=Combine(a,_children[i].Evaluate(p));return a;}
 /// <summary>
 /// Hard modes return the whole winning sample, so its material comes along; Difference is
 /// max(a,-b) with the distance of b negated.
 /// </summary>
 SdfSample Combine(SdfSample a,SdfSample b)=>Mode switch{BooleanMode.Union=>a.Distance<=b.Distance?a:b,BooleanMode.Intersection=>a.Distance>=b.Distance?a:b,BooleanMode.Difference=>a.Distance>= -b.Distance?a:b.WithDistance(-b.Distance),BooleanMode.SmoothUnion=>Smooth(a,b,false,false),BooleanMode.SmoothIntersection=>Smooth(a,b,true,false),BooleanMode.SmoothDifference=>Smooth(a,b,true,true),_=>a};
 SdfSample Smooth(SdfSample a,SdfSample b,bool invertMin,bool invertB){
 // Intersection and difference reuse the smooth minimum by negating inputs and result: smooth
 // max(a,b) is -smin(-a,-b), and difference feeds -b in as the second input.
 float A=invertMin?-a.Distance:a.Distance,B=invertB?-b.Distance:b.Distance,Bm=invertMin?-B:B;
 // h is the weight of a: union with a=.1, b=.3 and k=.2 gives h=1 and r=.1; a=b=.2 gives h=.5 and
 // r=.2-.2*.25=.15.
 float h=Math.Clamp(.5f+.5f*(Bm-A)/_k,0,1),r=Bm+(A-Bm)*h-_k*h*(1-h); if(invertMin)r=-r;
 var color=Vector3.Lerp(b.Albedo,a.Albedo,h);
 var trap=Vector4.Lerp(b.Trap,a.Trap,h);
 return new SdfSample(r,color,trap,MathF.Max(a.Density,b.Density),MathF.Max(a.SurfaceWeight,b.SurfaceWeight),BlendMaterial(a.Metallic,b.Metallic,h),BlendMaterial(a.Roughness,b.Roughness,h),BlendMaterial(a.Transmission,b.Transmission,h),BlendMaterial(a.Ior,b.Ior,h));
 }
 /// <summary>
 /// A negative value on one side defers to the other; otherwise it interpolates by h toward a.
 /// </summary>
 static float BlendMaterial(float a,float b,float h)=>a<0?b:b<0?a:b+(a-b)*h;
}
public sealed class TransformNode:SdfNode{
 readonly Matrix4x4 _localFromWorld; readonly float _distanceScale;
 /// <summary>
 /// A singular matrix falls back to identity for the point mapping.
 /// </summary>
 public TransformNode(ISdfNode child,Matrix4x4 worldFromLocal){_localFromWorld=Matrix4x4.Invert(worldFromLocal,out var inv)?inv:Matrix4x4.Identity;_distanceScale=MinimumAxisScale(worldFromLocal);Child=child;} public ISdfNode Child{get;} public Matrix4x4 LocalFromWorld=>_localFromWorld; public float DistanceScale=>_distanceScale;
 public override string Name=>"Transform("+Child.Name+")";
 /// <summary>
 /// Multiplying by the shortest axis length keeps the distance from overshooting under non-uniform
 /// scale: a uniform scale of 2 turns a local distance of 1 into 2.
 /// </summary>
 public override SdfSample Evaluate(Vector3 p){var q=Vector3.Transform(p,_localFromWorld);var r=Child.Evaluate(q);return r.WithDistance(r.Distance*_distanceScale);}
 static float MinimumAxisScale(Matrix4x4 m){float x=new Vector3(m.M11,m.M12,m.M13).Length(), y=new Vector3(m.M21,m.M22,m.M23).Length(), z=new Vector3(m.M31,m.M32,m.M33).Length();return MathF.Max(MathF.Min(x,MathF.Min(y,z)),1e-6f);} }
public sealed class RepeatNode:SdfNode{
 public RepeatNode(ISdfNode child,Vector3 period,Vector3 limits){Child=child;Period=period;Limits=limits;} public ISdfNode Child{get;} public Vector3 Period{get;} public Vector3 Limits{get;}
 public override string Name=>"Repeat("+Child.Name+")";
 /// <summary>
 /// Each axis snaps to the nearest cell center and a non-negative limit caps the cell index: with
 /// period 2, x=5.3 gives c=3 and x=-.7, but with limit 1, c=1 and x=3.3. A near-zero period leaves
 /// that axis alone and a negative limit repeats without bound.
 /// </summary>
 public override SdfSample Evaluate(Vector3 p){float Fold(float x,float period,float limit){if(MathF.Abs(period)<1e-6f)return x;float c=MathF.Round(x/period);if(limit>=0)c=Math.Clamp(c,-limit,limit);return x-period*c;} p=new(Fold(p.X,Period.X,Limits.X),Fold(p.Y,Period.Y,Limits.Y),Fold(p.Z,Period.Z,Limits.Z));return Child.Evaluate(p);} }
public sealed class SymmetryCompoundNode:SdfNode{
 public SymmetryCompoundNode(ISdfNode child,int copies,float twistDegrees,bool mirror){Child=child;Copies=Math.Clamp(copies,2,32);TwistRadians=twistDegrees*MathF.PI/180f;Mirror=mirror;}
 public ISdfNode Child{get;} public int Copies{get;} public float TwistRadians{get;} public bool Mirror{get;}
 public override string Name=>"SymmetryCompound";
 /// <summary>
 /// Each copy rotates the point about Z by the twist plus an even share of a full turn, and the
 /// closest child sample wins; Mirror also tries each rotated point with X negated. Copies is at
 /// least 2, so best is set before returning.
 /// </summary>
 public override SdfSample Evaluate(Vector3 p){SdfSample? best=null;for(int i=0;i<Copies;i++){float angle=TwistRadians+i*MathF.Tau/Copies;float c=MathF.Cos(angle),s=MathF.Sin(angle);Vector3 q=new(c*p.X-s*p.Y,s*p.X+c*p.Y,p.Z);var r=Child.Evaluate(q);if(best is null||r.Distance<best.Value.Distance)best=r;if(Mirror){q.X=-q.X;r=Child.Evaluate(q);if(r.Distance<best.Value.Distance)best=r;}}return best!.Value;} }
public sealed class TwistNode:SdfNode{
 public TwistNode(ISdfNode child,float radiansPerUnit){Child=child;RadiansPerUnit=radiansPerUnit;} public ISdfNode Child{get;} public float RadiansPerUnit{get;}
 public override string Name=>"Twist("+Child.Name+")";
 /// <summary>
 /// The angle grows with z; dividing by 1+|rate|*radius offsets the stretch, so rate .5 at radius 2
 /// halves the distance.
 /// </summary>
 public override SdfSample Evaluate(Vector3 p){float a=RadiansPerUnit*p.Z;float c=MathF.Cos(a),s=MathF.Sin(a);var r=new Vector3(c*p.X-s*p.Y,s*p.X+c*p.Y,p.Z);var sample=Child.Evaluate(r);float k=1+MathF.Abs(RadiansPerUnit)*MathF.Sqrt(p.X*p.X+p.Y*p.Y);return sample with{Distance=sample.Distance/k};} }
public sealed class ColorNode:SdfNode{
 public ColorNode(ISdfNode child,Vector3 color){Child=child;Color=color;} public ISdfNode Child{get;} public Vector3 Color{get;}
 public override string Name=>"Color("+Child.Name+")";
 public override SdfSample Evaluate(Vector3 p){var s=Child.Evaluate(p);s.Albedo=Color;return s;} }

/// <summary>
/// Every material field, including the -1 defaults, is written; the blending in BooleanNode and
/// FieldFusionNode treats negative values as absent.
/// </summary>
public sealed class MaterialNode:SdfNode{public MaterialNode(ISdfNode child,Vector3 color,float metallic=-1,float roughness=-1,float transmission=-1,float ior=-1){Child=child;Color=color;Metallic=metallic;Roughness=roughness;Transmission=transmission;Ior=ior;} public ISdfNode Child{get;} public Vector3 Color{get;} public float Metallic{get;} public float Roughness{get;} public float Transmission{get;} public float Ior{get;} public override string Name=>"Material("+Child.Name+")"; public override SdfSample Evaluate(Vector3 p){var s=Child.Evaluate(p);s.Albedo=Color;s.Metallic=Metallic;s.Roughness=Roughness;s.Transmission=Transmission;s.Ior=Ior;return s;}}
