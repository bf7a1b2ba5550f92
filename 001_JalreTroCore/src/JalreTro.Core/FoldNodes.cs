/*
 * Reflects the query point across planes before sampling a child, so the child is mirrored into
 * the half-spaces the planes cut off. PlaneFoldNode uses one plane; MultiPlaneFoldNode reflects
 * against a plane set until stable, optionally applies a per-iteration transform about Center,
 * divides the child distance by the accumulated scale and can clip the result to the planes'
 * positive sides.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Numerics;namespace JalreTro.Core;
public sealed class PlaneFoldNode:SdfNode{readonly Vector3 _normal;readonly int _repetitions;
 public PlaneFoldNode(ISdfNode child,Vector3 origin,Vector3 normal,int repetitions=1){_normal=normal.LengthSquared()<1e-12f?Vector3.UnitZ:Vector3.Normalize(normal);_repetitions=Math.Clamp(repetitions,1,64);Child=child;Origin=origin;}
 public ISdfNode Child{get;} public Vector3 Origin{get;} public Vector3 Normal=>_normal;public int Repetitions=>_repetitions;
 public override string Name=>"PlaneFold("+Child.Name+")";
 /// <summary>
 /// Only points on the negative side move: with origin 0 and normal +X, p=(-2,1,0) gives d=-2 and
 /// becomes (2,1,0).
 /// </summary>
 public override SdfSample Evaluate(Vector3 p){for(int i=0;i<_repetitions;i++){float d=Vector3.Dot(p-Origin,_normal);if(d<0)p-=2*d*_normal;}return Child.Evaluate(p);}
}
public sealed class MultiPlaneFoldNode:SdfNode{readonly int _iterations;
 public MultiPlaneFoldNode(ISdfNode child,IReadOnlyList<(Vector3 Origin,Vector3 Normal)>planes,int iterations=1,Vector3 center=default,FoldIterationTransform transform=default,bool contain=false,int resolvePasses=16){_iterations=Math.Clamp(iterations,1,64);Child=child;Planes=planes.Select(x=>(x.Origin,x.Normal.LengthSquared()<1e-12f?Vector3.UnitZ:Vector3.Normalize(x.Normal))).ToArray();Center=center;Transform=transform==default?FoldIterationTransform.Default:transform;Contain=contain;ResolvePasses=Math.Clamp(resolvePasses,1,64);}
 public ISdfNode Child{get;} public IReadOnlyList<(Vector3 Origin,Vector3 Normal)>Planes{get;} public int Iterations=>_iterations; public Vector3 Center{get;} public FoldIterationTransform Transform{get;} public bool Contain{get;} public int ResolvePasses{get;}
 public override string Name=>"MultiPlaneFold("+Child.Name+")";
 public override SdfSample Evaluate(Vector3 p){var original=p;float scale=1;var transform=Transform;int iterations=transform.IsIdentity?1:_iterations;for(int iteration=0;iteration<iterations;iteration++){
  // Passes repeat until none moves the point or ResolvePasses runs out; the -1e-6 tolerance leaves
  // points lying on a plane in place.
  for(int pass=0;pass<ResolvePasses;pass++){bool moved=false;foreach(var plane in Planes){float d=Vector3.Dot(p-plane.Origin,plane.Normal);if(!(d>=-1e-6f)){p-=2*d*plane.Normal;moved=true;}}if(!moved)break;}
  p=transform.Apply(p-Center,iteration,out float s)+Center;scale*=s;}
 var sample=Child.Evaluate(p);float distance=sample.Distance/MathF.Max(scale,1e-8f);
 // The max with each plane's negated signed distance at the unfolded point intersects the result
 // with the planes' positive half-spaces.
 if(Contain)foreach(var plane in Planes)distance=MathF.Max(distance,-Vector3.Dot(original-plane.Origin,plane.Normal));
 return sample with{Distance=distance};
}
}
