/*
 * Nodes that keep a child's distance and rewrite its surface material from a scalar computed at
 * the sample point. Both pick that scalar by the same five modes: a clamped linear gradient along
 * an axis, a 3D checker, sine bands along the axis, a falloff from the child's orbit trap, or sine
 * bands over the child's distance. ProceduralMaterialNode blends two materials by that scalar;
 * MaterialRampNode interpolates up to eight stops per property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace JalreTro.Core;

/// <summary>
/// Mode is clamped to 0..4, a near-zero axis falls back to +Z and Scale is at least 1e-4. A
/// negative B property copies its A counterpart, so an omitted B keeps that property constant
/// across the blend.
/// </summary>
public sealed class ProceduralMaterialNode:SdfNode{public ProceduralMaterialNode(ISdfNode child,int mode,Vector3 colorA,Vector3 colorB,Vector3 axis,float scale=1,float metallicA=-1,float roughnessA=-1,float transmissionA=-1,float iorA=-1,float metallicB=-1,float roughnessB=-1,float transmissionB=-1,float iorB=-1){Child=child;Mode=Math.Clamp(mode,0,4);ColorA=colorA;ColorB=colorB;Axis=axis.LengthSquared()<1e-10f?Vector3.UnitZ:Vector3.Normalize(axis);Scale=MathF.Max(MathF.Abs(scale),1e-4f);MetallicA=metallicA;RoughnessA=roughnessA;TransmissionA=transmissionA;IorA=iorA;MetallicB=metallicB<0?metallicA:metallicB;RoughnessB=roughnessB<0?roughnessA:roughnessB;TransmissionB=transmissionB<0?transmissionA:transmissionB;IorB=iorB<0?iorA:iorB;} public ISdfNode Child{get;} public int Mode{get;} public Vector3 ColorA{get;} public Vector3 ColorB{get;} public Vector3 Axis{get;} public float Scale{get;} public float MetallicA{get;} public float RoughnessA{get;} public float TransmissionA{get;} public float IorA{get;} public float MetallicB{get;} public float RoughnessB{get;} public float TransmissionB{get;} public float IorB{get;} public override string Name=>"ProceduralMaterial("+Child.Name+")";
 public override SdfSample Evaluate(Vector3 p){
  var s=Child.Evaluate(p);
  // field is the signed position along Axis in units of 1/Scale.
  float field=Vector3.Dot(p,Axis)*Scale;
  // Mode 0 maps field -1..1 to 0..1 (axis Z, scale 1 and z=.5 give .75); mode 1 is the parity of
  // the summed cell indices; mode 3 is exp of the negated trap component sum, 1 when that sum is
  // 0.
  float mix=Mode switch{0=>Math.Clamp(.5f+.5f*field,0,1),1=>((int)MathF.Floor(p.X*Scale)+(int)MathF.Floor(p.Y*Scale)+(int)MathF.Floor(p.Z*Scale))&1,2=>.5f+.5f*MathF.Sin(field*MathF.Tau),3=>Math.Clamp(MathF.Exp(-3f*(s.Trap.X+s.Trap.Y+s.Trap.Z)/3f),0,1),_=>.5f+.5f*MathF.Sin(MathF.Abs(s.Distance)*Scale*MathF.Tau)};
  s.Albedo=Vector3.Lerp(ColorA,ColorB,mix);s.Metallic=MetallicA+(MetallicB-MetallicA)*mix;s.Roughness=RoughnessA+(RoughnessB-RoughnessA)*mix;s.Transmission=TransmissionA+(TransmissionB-TransmissionA)*mix;s.Ior=IorA+(IorB-IorA)*mix;return s;
 }}

/// <summary>
/// Colors keep at most eight entries and an empty list becomes one grey stop; each float list is
/// cleaned separately, so properties may have different stop counts.
/// </summary>
public sealed class MaterialRampNode:SdfNode{public MaterialRampNode(ISdfNode child,int mode,Vector3 axis,float scale,IReadOnlyList<Vector3>colors,IReadOnlyList<float>metallic,IReadOnlyList<float>roughness,IReadOnlyList<float>transmission,IReadOnlyList<float>ior){Child=child;Mode=Math.Clamp(mode,0,4);Axis=axis.LengthSquared()<1e-10f?Vector3.UnitZ:Vector3.Normalize(axis);Scale=MathF.Max(MathF.Abs(scale),1e-4f);Colors=colors.Take(8).DefaultIfEmpty(new Vector3(.72f)).ToArray();Metallic=Clean(metallic,0);Roughness=Clean(roughness,.5f);Transmission=Clean(transmission,0);Ior=Clean(ior,1.45f);} public ISdfNode Child{get;} public int Mode{get;} public Vector3 Axis{get;} public float Scale{get;} public Vector3[]Colors{get;} public float[]Metallic{get;} public float[]Roughness{get;} public float[]Transmission{get;} public float[]Ior{get;}
 public override string Name=>"MaterialRamp("+Child.Name+")";
 public override SdfSample Evaluate(Vector3 p){var s=Child.Evaluate(p);float field=Vector3.Dot(p,Axis)*Scale;float t=Mode switch{0=>Math.Clamp(.5f+.5f*field,0,1),1=>((int)MathF.Floor(p.X*Scale)+(int)MathF.Floor(p.Y*Scale)+(int)MathF.Floor(p.Z*Scale))&1,2=>.5f+.5f*MathF.Sin(field*MathF.Tau),3=>Math.Clamp(MathF.Exp(-3f*(s.Trap.X+s.Trap.Y+s.Trap.Z)/3f),0,1),_=>.5f+.5f*MathF.Sin(MathF.Abs(s.Distance)*Scale*MathF.Tau)};s.Albedo=Ramp(Colors,t);s.Metallic=Ramp(Metallic,t);s.Roughness=Ramp(Roughness,t);s.Transmission=Ramp(Transmission,t);s.Ior=Ramp(Ior,t);return s;}
 /// <summary>
 /// Non-finite entries become the fallback, and an empty list becomes a single fallback stop.
 /// </summary>
 static float[]Clean(IReadOnlyList<float>values,float fallback)=>values.Take(8).Select(x=>float.IsFinite(x)?x:fallback).DefaultIfEmpty(fallback).ToArray();
 /// <summary>
 /// t spreads across the stops: with three stops and t=.75, p=1.5 and i=1, giving the midpoint of
 /// stops 1 and 2; at t=1 the Min keeps i=1 and the fraction 1 returns the last stop. A single stop
 /// is returned directly because i would otherwise be -1.
 /// </summary>
 static float Ramp(IReadOnlyList<float>v,float t){if(v.Count==1)return v[0];float p=Math.Clamp(t,0,1)*(v.Count-1);int i=Math.Min((int)p,v.Count-2);return v[i]+(v[i+1]-v[i])*(p-i);}
 static Vector3 Ramp(IReadOnlyList<Vector3>v,float t){if(v.Count==1)return v[0];float p=Math.Clamp(t,0,1)*(v.Count-1);int i=Math.Min((int)p,v.Count-2);return Vector3.Lerp(v[i],v[i+1],p-i);} }
