/*
 * Changes space around a child distance shape, or changes the child's distance afterward.
 * Symmetry, mirror, bend and kaleidoscope modes move the query point before the child is
 * evaluated; ClipBox and Offset act only on the returned distance. Bend also divides the distance
 * by a stretch factor. FormulaPresetLibrary builds one of five fixed step lists for a
 * FormulaSequenceNode, clamping the preset index.
 */
using System.Numerics;
namespace JalreTro.Core;
public enum DomainTransformMode { AbsSymmetry, DotSymmetry, Bend, Mirror, ClipBox, Offset, Kaleidoscope }
public sealed class DomainTransformNode : SdfNode
{
    public DomainTransformNode(ISdfNode child,DomainTransformMode mode,Vector3 a,Vector3 b,float strength,float secondary,int count)
    {Child=child;Mode=mode;A=a;B=b;Strength=strength;Secondary=secondary;Count=Math.Clamp(count,1,64);}
    public ISdfNode Child{get;}public DomainTransformMode Mode{get;}public Vector3 A{get;}public Vector3 B{get;}public float Strength{get;}public float Secondary{get;}public int Count{get;}
    public override string Name=>$"Domain {Mode}";
    public override SdfSample Evaluate(Vector3 p)
    {
        // The unwarped point is kept because ClipBox measures its box in original space and Bend's
        // stretch uses the original radius.
        var original=p; float stretch=1;
        switch(Mode){
        // Each axis whose A component exceeds 0.5 is folded about the plane through B, e.g. B.X =
        // 1 and p.X = 0 give |−1| + 1 = 2.
        case DomainTransformMode.AbsSymmetry:p=new Vector3(A.X>.5f?MathF.Abs(p.X-B.X)+B.X:p.X,A.Y>.5f?MathF.Abs(p.Y-B.Y)+B.Y:p.Y,A.Z>.5f?MathF.Abs(p.Z-B.Z)+B.Z:p.Z);break;
        case DomainTransformMode.DotSymmetry:case DomainTransformMode.Mirror:
            // d is the signed distance to the plane with normal A (UnitX when A is zero) through
            // B, shifted by Strength; Mirror always reflects, DotSymmetry reflects only points
            // with d < 0 onto the positive side.
            var n=A.LengthSquared()<1e-10f?Vector3.UnitX:Vector3.Normalize(A);var d=Vector3.Dot(p-B,n)-Strength;if(Mode==DomainTransformMode.Mirror||d<0)p-=2*d*n;break;
        case DomainTransformMode.Bend:
            // Twists about the X axis by an angle linear in x; the stretch 1 + |Strength| × radius
            // shrinks the distance to offset the twist's stretching, e.g. Strength 0.5 at radius 2
            // halves it.
            var angle=Strength*p.X+Secondary;var c=MathF.Cos(angle);var s=MathF.Sin(angle);p=new Vector3(p.X,c*p.Y-s*p.Z,s*p.Y+c*p.Z);stretch+=MathF.Abs(Strength)*MathF.Sqrt(original.Y*original.Y+original.Z*original.Z);break;
        case DomainTransformMode.Kaleidoscope:
            // The XY angle around B, rotated by Secondary, is folded into [0, sector/2], so every
            // sector mirrors the wedge next to angle zero while radius and Z stay unchanged.
            var center=B;var local=p-center;var sector=MathF.Tau/Math.Max(Count,1);var theta=MathF.Atan2(local.Y,local.X)-Secondary;
            theta=MathF.Abs(theta-MathF.Round(theta/sector)*sector);var vector=new Vector2(local.X,local.Y);var r=vector.Length();p=new Vector3(MathF.Cos(theta)*r,MathF.Sin(theta)*r,local.Z)+center;break;
        }
        var sample=Child.Evaluate(p);
        switch(Mode){
        case DomainTransformMode.ClipBox:
            // The child is intersected (max) with a box centered at B, half-extents |A| floored at
            // 1e-4, rounded outward by Strength.
            var e=Vector3.Max(Vector3.Abs(A),new Vector3(1e-4f));var clip=Vector3.Abs(original-B)-e;var box=Vector3.Max(clip,Vector3.Zero).Length()+MathF.Min(MathF.Max(clip.X,MathF.Max(clip.Y,clip.Z)),0)-Strength;sample.Distance=MathF.Max(sample.Distance,box);break;
        case DomainTransformMode.Offset:sample.Distance-=Strength;break;
        // Only Bend can leave stretch above 1.
        default:if(stretch>1)sample.Distance/=stretch;break;
        }
        return sample;
    }
}
public static class FormulaPresetLibrary
{
    /// <summary>
    /// Entries are listed in preset-index order 0..4.
    /// </summary>
    public static string[] Names => ["Amazing Box Hybrid","Bulb Helix Hybrid","Kleinian Cayley","Greek Kaleidoscope","Supershape Orbit"];
    public static FormulaSequenceNode Create(int preset,int iterations,float scale,Vector3 rotation,Vector3 julia,Vector3 colorA,Vector3 colorB)
    {
        // Out-of-range indices are clamped, so −3 builds preset 0 and 9 builds preset 4.
        preset=Math.Clamp(preset,0,Names.Length-1);
        // Each arm pairs space-folding steps with one dIFS shape step; after clamping, only index
        // 4 reaches the discard arm.
        FormulaStep[] steps = preset switch {
            0 => [new(FormulaStepKind.BoxFold,0,63,Vector3.One),new(FormulaStepKind.SphereFold,0,63,Vector3.Zero,Vector3.Zero,.5f,1),new(FormulaStepKind.Rotate,0,63,Vector3.UnitZ,Vector3.UnitY,rotation.Z,0,rotation.Y),
                   new(FormulaStepKind.ScaleOffset,0,63,new Vector3(.45f,.25f,.15f),Vector3.Zero,scale,1,1,1),new(FormulaStepKind.AddConstant,0,63,Vector3.One),new(FormulaStepKind.DifsBox,0,63,new Vector3(.8f),Vector3.Zero,1,.8f,.04f)],
            1 => [new(FormulaStepKind.AbsSymmetry,0,63,new Vector3(1,1,0)),new(FormulaStepKind.MandelbulbPower,0,63,Vector3.One,Vector3.Zero,MathF.Max(MathF.Abs(scale),2),rotation.X,rotation.Z),
                   new(FormulaStepKind.Rotate,0,63,Vector3.UnitY,Vector3.Zero,rotation.Y),new(FormulaStepKind.DifsHelix,0,63,Vector3.Zero,Vector3.Zero,1,.75f,.08f,.42f)],
            2 => [new(FormulaStepKind.BoxFold,0,63,new Vector3(.924f,.924f,1.3f)),new(FormulaStepKind.SphereFold,0,63,Vector3.Zero,Vector3.Zero,.45f,1),new(FormulaStepKind.Rotate,0,63,Vector3.UnitZ,Vector3.UnitX,rotation.Z,0,rotation.X),
                   new(FormulaStepKind.ScaleOffset,0,63,new Vector3(0,0,1),Vector3.Zero,scale,1,1,.1f),new(FormulaStepKind.DifsCayley,0,63,Vector3.Zero,Vector3.Zero,1,1,1,.025f)],
            3 => [new(FormulaStepKind.AbsSymmetry,0,63,Vector3.One),new(FormulaStepKind.DotFold,0,63,Vector3.Normalize(new Vector3(1,-1,0))),
                   new(FormulaStepKind.Rotate,0,63,Vector3.UnitZ,Vector3.Zero,rotation.Z,rotation.X),new(FormulaStepKind.ScaleOffset,0,63,new Vector3(-1,-.7f,-.35f),Vector3.Zero,MathF.Max(MathF.Abs(scale),1.2f),1,1),
                   new(FormulaStepKind.DifsGreek,0,63,new Vector3(0,0,.12f),Vector3.Zero,1,.7f,.07f,8)],
            _ => [new(FormulaStepKind.Rotate,0,63,Vector3.UnitY,Vector3.UnitZ,rotation.Y,0,rotation.Z),
                   new(FormulaStepKind.ScaleOffset,0,63,new Vector3(.12f,.08f,-.18f),Vector3.Zero,MathF.Max(MathF.Abs(scale),1.05f),1,1,.2f),new(FormulaStepKind.AddConstant,0,63,Vector3.One),new(FormulaStepKind.DifsSupershape,0,63,new Vector3(.45f,1.7f,1.7f),new Vector3(5,.65f,1.4f),1,.9f,0,7)],
        };
        return new FormulaSequenceNode(steps,iterations,8,julia,false,1,.32f,colorA,colorB);
    }
}
