/*
 * Grasshopper primitive component that turns a radius, a Z cut height and a colour into a
 * CutSphereNode field.
 */
using System; using System.Drawing; using Grasshopper.Kernel; using JalreTro.Core; using JalreTro.Grasshopper.UI;
namespace JalreTro.Grasshopper {
 public sealed class CutSphereComponent : GH_Component {
  public CutSphereComponent():base("SDF Cut Sphere","CutSphere","Sphere clipped by a Z plane.","Fractal SDF","01 Primitives"){}
  public override Guid ComponentGuid=>new Guid("11b1ea2d-7434-4ec4-af65-2e36d785d934");
  protected override System.Drawing.Bitmap Icon=>IconFactory.Get(ComponentIcon.CutSphere);
  protected override void RegisterInputParams(GH_InputParamManager p){p.AddNumberParameter("Radius","R","Sphere radius",GH_ParamAccess.item,1);p.AddNumberParameter("Cut Height","H","Maximum Z height",GH_ParamAccess.item,.4);p.AddColourParameter("Color","C","Base color",GH_ParamAccess.item,Color.Teal);}
  protected override void RegisterOutputParams(GH_OutputParamManager p){p.AddGenericParameter("SDF","S","Field",GH_ParamAccess.item);}
  /// <summary>
  /// If any input fails to read, the method returns without setting output. The radius and height
  /// pass through as floats with no range checks. The colour is converted through
  /// ComponentUtil.ToNumerics before it reaches the node.
  /// </summary>
  protected override void SolveInstance(IGH_DataAccess d){double r=1,h=.4;Color c=Color.Teal;if(!d.GetData(0,ref r)||!d.GetData(1,ref h)||!d.GetData(2,ref c))return;d.SetData(0,new CutSphereNode((float)r,(float)h,ComponentUtil.ToNumerics(c)));}
 }}
