/*
 * Grasshopper rendering component that samples an SDF field inside a box with MarchingTetrahedra.
 * It converts the resulting mesh data into a Rhino mesh for preview, baking or rendering.
 */
using System; using System.Threading; using Grasshopper.Kernel; using Rhino.Geometry; using JalreTro.Core; using JalreTro.Grasshopper.UI;
namespace JalreTro.Grasshopper {
 public sealed class MeshSdfComponent : GH_Component {
  public MeshSdfComponent():base("Mesh SDF","MeshSDF","Extract a Rhino renderable mesh using marching tetrahedra. Increase resolution for final rendering.","Fractal SDF","08 Rendering"){}
  public override Guid ComponentGuid=>new Guid("a55fa6ed-3ae8-46da-826e-e9fe417af653");
  protected override System.Drawing.Bitmap Icon=>IconFactory.Get(ComponentIcon.Mesh);
  public override GH_Exposure Exposure=>GH_Exposure.primary;
  /// <summary>
  /// The default bounds span -2 to 2 on each world axis. The resolution counts cells along the
  /// box's longest side only.
  /// </summary>
  protected override void RegisterInputParams(GH_InputParamManager p){p.AddGenericParameter("Field","F","SDF field",GH_ParamAccess.item);p.AddBoxParameter("Bounds","B","Finite sampling bounds",GH_ParamAccess.item,new Box(Plane.WorldXY,new Interval(-2,2),new Interval(-2,2),new Interval(-2,2)));p.AddIntegerParameter("Resolution","R","Cells on the longest box side",GH_ParamAccess.item,64);}
  protected override void RegisterOutputParams(GH_OutputParamManager p)=>p.AddMeshParameter("Mesh","M","Mesh suitable for Custom Preview, baking, and Rhino Render",GH_ParamAccess.item);
  /// <summary>
  /// Each axis gets cells in proportion to its extent relative to the longest one, with a minimum
  /// of 2. A 4 × 2 × 1 box at resolution 64 yields 64 × 32 × 16 cells. An axis at 1% of the longest
  /// rounds to 1 and is raised to 2. The default cancellation token means the build cannot be
  /// cancelled from here.
  /// </summary>
  protected override void SolveInstance(IGH_DataAccess da){object? source=null;Box bounds=Box.Unset;int res=64;if(!da.GetData(0,ref source)||!da.GetData(1,ref bounds)||!da.GetData(2,ref res))return;var node=ComponentUtil.Unwrap(source);if(node is null||!bounds.IsValid){AddRuntimeMessage(GH_RuntimeMessageLevel.Error,"A valid Fractal SDF field and finite box are required.");return;}var bb=bounds.BoundingBox;var diag=bb.Diagonal;double longest=Math.Max(diag.X,Math.Max(diag.Y,diag.Z));int nx=Math.Max(2,(int)Math.Round(res*diag.X/longest));int ny=Math.Max(2,(int)Math.Round(res*diag.Y/longest));int nz=Math.Max(2,(int)Math.Round(res*diag.Z/longest));var data=MarchingTetrahedra.Build(node,new Bounds3(ComponentUtil.ToNumerics(bb.Min),ComponentUtil.ToNumerics(bb.Max)),nx,ny,nz,default(CancellationToken));da.SetData(0,ComponentUtil.ToRhinoMesh(data));}
 }}
