/*
 * Grasshopper polyhedra component that passes radius, spike extension, shell thickness and colour
 * to the RegularStarPolyhedra.IcosaFaceSpikes factory. The factory's result is the output field.
 */
using System; using System.Drawing; using Grasshopper.Kernel; using JalreTro.Core; using JalreTro.Grasshopper.UI;
namespace JalreTro.Grasshopper {
public sealed class IcosaStellationComponent : GH_Component {
 public IcosaStellationComponent():base("SDF Icosa Face Spikes","IcosaSpikes","Twenty symmetric triangular pyramids on an icosahedron. This artistic face-spike construction is not a mathematical stellation.","Fractal SDF","02 Polyhedra"){}
 public override Guid ComponentGuid=>new Guid("c5e71bca-c970-4e43-a572-0f124e4fdc80");
 /// <summary>
 /// Quarternary exposure puts this component in the fourth group of its panel, with the other
 /// spike-style polyhedra.
 /// </summary>
 public override GH_Exposure Exposure=>GH_Exposure.quarternary; protected override Bitmap Icon=>IconFactory.Get(ComponentIcon.IcosaFaceSpikes);
 protected override void RegisterInputParams(GH_InputParamManager p){p.AddNumberParameter("Radius","R","Circumradius",GH_ParamAccess.item,1.0);p.AddNumberParameter("Extension","E","Face apex extension",GH_ParamAccess.item,0.5);p.AddNumberParameter("Thickness","H","Shell thickness",GH_ParamAccess.item,0.035);p.AddColourParameter("Color","C","Base color",GH_ParamAccess.item,Color.MediumPurple);}
 protected override void RegisterOutputParams(GH_OutputParamManager p){p.AddGenericParameter("SDF","S","Closed GPU icosahedral face-spike solid",GH_ParamAccess.item);} 
 /// <summary>
 /// Unlike the primitive components, this one does not build the node directly. It delegates to a
 /// static factory that returns the finished field. The three doubles are narrowed to float
 /// unvalidated, and any failed read leaves the output empty.
 /// </summary>
 protected override void SolveInstance(IGH_DataAccess d){double r=1,e=.5,t=.035;Color c=Color.MediumPurple;if(!d.GetData(0,ref r)||!d.GetData(1,ref e)||!d.GetData(2,ref t)||!d.GetData(3,ref c))return;d.SetData(0,RegularStarPolyhedra.IcosaFaceSpikes((float)r,(float)e,(float)t,ComponentUtil.ToNumerics(c)));}
}}
