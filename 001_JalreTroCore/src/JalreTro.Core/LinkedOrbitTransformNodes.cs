/*
 * Two nodes that combine a pair of child fields. FieldFusionNode samples both children at the same
 * point, merges their distances with an arithmetic rule kept bounded by the strength and a safety
 * factor, then mixes their material data. OrbitWarpNode uses a controller field's gradient and
 * orbit trap to push the sample point before evaluating its target, and shrinks the result
 * distance to offset the warp.
 */
using System;
using System.Numerics;

namespace JalreTro.Core;

public enum FusionMode{Add,Subtract,Multiply,Divide,AbsoluteDifference,Minimum,Maximum}

public sealed class FieldFusionNode:SdfNode{
    /// <summary>
    /// Safety is the magnitude of the given value held to 0.05..1, so the fused distance is never
    /// amplified.
    /// </summary>
    public FieldFusionNode(ISdfNode a,ISdfNode b,FusionMode mode,float strength=1,float safety=.65f){A=a;B=b;Mode=mode;Strength=strength;Safety=Math.Clamp(MathF.Abs(safety),.05f,1);}
    public ISdfNode A{get;}
    public ISdfNode B{get;}
    public FusionMode Mode{get;}
    public float Strength{get;}
    public float Safety{get;}
    public override string Name=>$"Fusion({Mode})";
    public override SdfSample Evaluate(Vector3 p){
        var sampleA=A.Evaluate(p);
        var sampleB=B.Evaluate(p);
        float strength=Strength;
        float s=MathF.Abs(strength);
        float a=sampleA.Distance;
        float b=sampleB.Distance;
        // Dividing by 1+|strength| keeps each blend near the inputs' magnitude: Add with a=1, b=2
        // and strength 1 gives 3/2=1.5, which Safety .65 turns into 0.975.
        float value=Mode switch{
            FusionMode.Add=>(a+strength*b)/(1+s),
            FusionMode.Subtract=>(a-strength*b)/(1+s),
            FusionMode.Multiply=>a*b*strength/(s*(MathF.Abs(a)+MathF.Abs(b))+1e-4f),
            FusionMode.Divide=>a/(1+s*MathF.Abs(b)),
            FusionMode.AbsoluteDifference=>MathF.Abs(a-strength*b)/(1+s),
            FusionMode.Minimum=>MathF.Min(a,strength*b)/MathF.Max(1,s),
            FusionMode.Maximum=>MathF.Max(a,strength*b)/MathF.Max(1,s),
            _=>a};
        // Albedo and trap are averaged, while density and surface weight take the larger value.
        return new(value*Safety,Vector3.Lerp(sampleA.Albedo,sampleB.Albedo,.5f),Vector4.Lerp(sampleA.Trap,sampleB.Trap,.5f),MathF.Max(sampleA.Density,sampleB.Density),MathF.Max(sampleA.SurfaceWeight,sampleB.SurfaceWeight),BlendPhysical(sampleA.Metallic,sampleB.Metallic),BlendPhysical(sampleA.Roughness,sampleB.Roughness),BlendPhysical(sampleA.Transmission,sampleB.Transmission),BlendPhysical(sampleA.Ior,sampleB.Ior));
    }
    /// <summary>
    /// A negative value on one side yields the other side, so only non-negative values are
    /// averaged.
    /// </summary>
    private static float BlendPhysical(float a,float b){
        if(a<0)return b;
        if(b<0)return a;
        return .5f*(a+b);
    }
}

public sealed class OrbitWarpNode:SdfNode{
    public OrbitWarpNode(ISdfNode target,ISdfNode controller,float strength=.25f,float feedback=1){
        Target=target;
        Controller=controller;
        Strength=strength;
        Feedback=feedback;
    }
    public ISdfNode Target{get;}
    public ISdfNode Controller{get;}
    public float Strength{get;}
    public float Feedback{get;}
    public override string Name=>"OrbitWarp";
    public override SdfSample Evaluate(Vector3 p){
        const float h=.0125f;
        var controller=Controller.Evaluate(p);
        var trap=controller.Trap;
        // Central differences with step h, six extra controller samples in all, estimate the
        // controller gradient; a near-zero gradient falls back to +Z.
        var gx=Controller.Evaluate(p+new Vector3(h,0,0)).Distance-Controller.Evaluate(p-new Vector3(h,0,0)).Distance;
        var gy=Controller.Evaluate(p+new Vector3(0,h,0)).Distance-Controller.Evaluate(p-new Vector3(0,h,0)).Distance;
        var gz=Controller.Evaluate(p+new Vector3(0,0,h)).Distance-Controller.Evaluate(p-new Vector3(0,0,h)).Distance;
        var normal=new Vector3(gx,gy,gz);
        var direction=normal.LengthSquared()<1e-10f?Vector3.UnitZ:Vector3.Normalize(normal);
        // tanh bounds the push to |Strength| however large the trap sum grows.
        float displacement=MathF.Tanh((trap.X+trap.Y+trap.Z)*MathF.Abs(Feedback))*Strength;
        var sample=Target.Evaluate(p+direction*displacement);
        // The divisor grows with strength and feedback: strength .25 and feedback 1 give
        // 1+.25*1*2=1.5.
        sample.Distance/=1+MathF.Abs(Strength)*MathF.Max(1,MathF.Abs(Feedback))*2f;
        return sample;
    }
}
