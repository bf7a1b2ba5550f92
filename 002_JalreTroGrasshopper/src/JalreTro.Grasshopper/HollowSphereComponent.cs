/*
 * Grasshopper primitive component that builds a HollowSphereNode shell from a radius, a
 * half-thickness and a base colour.
 */
using System; using System.Drawing; using Grasshopper.Kernel; using JalreTro.Core; using JalreTro.Grasshopper.UI;
namespace JalreTro.Grasshopper {
 public sealed class HollowSphereComponent : GH_Component {
  public HollowSphereComponent():base("SDF Hollow Sphere","HollowSphere","Shell sphere SDF.","Fractal SDF","01 Primitives"){}
  public override Guid ComponentGuid=>new Guid("f464b48b-9bda-4a69-a0fa-aaa1d0ba9626");
  protected override System.Drawing.Bitmap Icon=>IconFactory.Get(ComponentIcon.HollowSphere);
  protected override void RegisterInputParams(GH_InputParamManager p){p.AddNumberParameter("Radius","R","Shell radius",GH_ParamAccess.item,1);p.AddNumberParameter("Thickness","T","Shell half thickness",GH_ParamAccess.item,.08);p.AddColourParameter("Color","C","Base color",GH_ParamAccess.item,Color.Teal);}
  protected override void RegisterOutputParams(GH_OutputParamManager p){p.AddGenericParameter("SDF","S","Field",GH_ParamAccess.item);}
  /// <summary>
  /// An unread input stops the solve with no output. The thickness is handed to the node unchanged
  /// as a half-thickness, so the wall spans roughly twice this value. Neither number is clamped, so
  /// negative values reach the node as they are.
  /// </summary>
  protected override void SolveInstance(IGH_DataAccess d){double r=1,t=.08;Color c=Color.Teal;if(!d.GetData(0,ref r)||!d.GetData(1,ref t)||!d.GetData(2,ref c))return;d.SetData(0,new HollowSphereNode((float)r,(float)t,ComponentUtil.ToNumerics(c)));}
 }}
