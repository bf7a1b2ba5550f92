/*
 * Legacy Grasshopper component that maps a style index to one of four fixed (length, width) preset
 * pairs. It scales the pair by the user's multipliers and builds a SharpStellationNode from the
 * result.
 */
using System; using System.Drawing; using Grasshopper.Kernel; using JalreTro.Core; using JalreTro.Grasshopper.UI;
namespace JalreTro.Grasshopper {
/// <summary>Legacy compatibility name retained for existing artistic spike-style definitions.</summary>
public sealed class KeplerPoinsotComponent : GH_Component {
 public KeplerPoinsotComponent():base("SDF Kepler Spike Style","KeplerSpikes","Legacy editable spike presets. These are artistic fields, not the exact four regular Kepler-Poinsot polyhedra; use them for style while the exact surface component provides the mathematical family.","Fractal SDF","02 Polyhedra"){}
 public override Guid ComponentGuid=>new Guid("4b1670e2-8356-4587-a4a2-e951092bea69");
 public override GH_Exposure Exposure=>GH_Exposure.quarternary; protected override Bitmap Icon=>IconFactory.Get(ComponentIcon.KeplerPoinsot);
 protected override void RegisterInputParams(GH_InputParamManager p){p.AddIntegerParameter("Style","T","0 through 3 spike presets",GH_ParamAccess.item,0);p.AddNumberParameter("Radius","R","Core radius",GH_ParamAccess.item,1.0);p.AddNumberParameter("Stellation","S","Spike length multiplier",GH_ParamAccess.item,1.0);p.AddNumberParameter("Sharpness","K","Spike width multiplier",GH_ParamAccess.item,1.0);p.AddColourParameter("Color","C","Base color",GH_ParamAccess.item,Color.MediumPurple);}
 protected override void RegisterOutputParams(GH_OutputParamManager p){p.AddGenericParameter("SDF","S","GPU spike-style field",GH_ParamAccess.item);} 
 /// <summary>
 /// The style index is clamped to 0–3, so out-of-range values pick the first or last preset. Both
 /// multipliers are floored at 0.01 before scaling. For example, style 1 with S = 2 and K = 0 gives
 /// a length of 0.75 × 2 = 1.5 and a width of 0.55 × 0.01 = 0.0055. The leading constant argument
 /// is passed unchanged for every style.
 /// </summary>
 protected override void SolveInstance(IGH_DataAccess d){int k=0;double r=1,s=1,sh=1;Color c=Color.MediumPurple;if(!d.GetData(0,ref k)||!d.GetData(1,ref r)||!d.GetData(2,ref s)||!d.GetData(3,ref sh)||!d.GetData(4,ref c))return;var presets=new[]{(.95f,.9f),(.75f,.55f),(1.2f,1.15f),(.9f,.72f)};int i=Math.Clamp(k,0,3);d.SetData(0,new SharpStellationNode(2,(float)r,presets[i].Item1*(float)Math.Max(s,.01),presets[i].Item2*(float)Math.Max(sh,.01),ComponentUtil.ToNumerics(c)));}
}}
