/*
 * Grasshopper primitive component that turns bottom and top radii, a half height, a rim rounding
 * and a colour into a RoundedConeNode field.
 */
using System; using System.Drawing; using Grasshopper.Kernel; using JalreTro.Core; using JalreTro.Grasshopper.UI;
namespace JalreTro.Grasshopper {
 public sealed class RoundedConeComponent : GH_Component {
  public RoundedConeComponent():base("SDF Rounded Cone","RCone","Rounded capped cone/frustum.","Fractal SDF","01 Primitives"){}
  public override Guid ComponentGuid=>new Guid("3d1caef4-668c-4e8b-8bcb-f42fb0aac4de");
  protected override System.Drawing.Bitmap Icon=>IconFactory.Get(ComponentIcon.RoundedCone);
  protected override void RegisterInputParams(GH_InputParamManager p){p.AddNumberParameter("Bottom Radius","RB","Bottom radius",GH_ParamAccess.item,1);p.AddNumberParameter("Top Radius","RT","Top radius",GH_ParamAccess.item,.2);p.AddNumberParameter("Half Height","H","Half height",GH_ParamAccess.item,1);p.AddNumberParameter("Round","K","Rim round",GH_ParamAccess.item,.1);p.AddColourParameter("Color","C","Base color",GH_ParamAccess.item,Color.Teal);}
  protected override void RegisterOutputParams(GH_OutputParamManager p){p.AddGenericParameter("SDF","S","Field",GH_ParamAccess.item);}
  /// <summary>
  /// A failed read of any of the five inputs returns without output. All four lengths are narrowed
  /// to float and passed in order without validation. A top radius larger than the bottom, or a
  /// zero half height, therefore reaches the node as given.
  /// </summary>
  protected override void SolveInstance(IGH_DataAccess d){double rb=1,rt=.2,h=1,k=.1;Color c=Color.Teal;if(!d.GetData(0,ref rb)||!d.GetData(1,ref rt)||!d.GetData(2,ref h)||!d.GetData(3,ref k)||!d.GetData(4,ref c))return;d.SetData(0,new RoundedConeNode((float)rb,(float)rt,(float)h,(float)k,ComponentUtil.ToNumerics(c)));}
 }}
