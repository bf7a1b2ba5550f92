/*
 * Grasshopper material component that wraps a child SDF field in a MaterialRampNode. The node
 * carries a ramp mode, an axis, a frequency and parallel stop lists for colour, metallic,
 * roughness, transmission and IOR. The field, mode, axis and frequency are required. The five stop
 * lists are optional and are clamped per channel before they are stored as float arrays.
 */
using System; using System.Collections.Generic; using System.Drawing; using Grasshopper.Kernel; using Grasshopper.Kernel.Types; using Rhino.Geometry; using JalreTro.Core; using JalreTro.Grasshopper.UI; using System.Linq;
namespace JalreTro.Grasshopper {
 public sealed class MaterialRampSdfComponent : GH_Component {
  public MaterialRampSdfComponent():base("Material Ramp SDF","MatRamp","Multi-stop color and physical-material ramp. Connect Grasshopper Gradient colours and independent numeric lists for each material channel.","Fractal SDF","07 Materials"){}
  public override Guid ComponentGuid=>new Guid("18ffb773-32b5-49f4-a622-191d2c9cfa1d");
  protected override Bitmap Icon=>IconFactory.Get(ComponentIcon.MaterialRamp);
  /// <summary>
  /// Inputs 4 through 8 are the five stop lists, and marking them optional lets the component solve
  /// with any of them left unconnected.
  /// </summary>
  protected override void RegisterInputParams(GH_InputParamManager p){p.AddGenericParameter("Field","F","SDF field",GH_ParamAccess.item);p.AddIntegerParameter("Mode","M","0 Linear Gradient, 1 Checker, 2 Bands, 3 Orbit Trap, 4 Distance Bands",GH_ParamAccess.item,0);p.AddVectorParameter("Axis","A","Ramp axis",GH_ParamAccess.item,Vector3d.ZAxis);p.AddNumberParameter("Frequency","Fr","Ramp frequency",GH_ParamAccess.item,1);p.AddColourParameter("Colors","C","Ramp colour stops",GH_ParamAccess.list);p.AddNumberParameter("Metallic","M","Metallic stops",GH_ParamAccess.list);p.AddNumberParameter("Roughness","R","Roughness stops",GH_ParamAccess.list);p.AddNumberParameter("Transmission","TR","Transmission stops",GH_ParamAccess.list);p.AddNumberParameter("IOR","IOR","Index of refraction stops",GH_ParamAccess.list);for(int i=4;i<9;i++)p[i].Optional=true;}
  protected override void RegisterOutputParams(GH_OutputParamManager p)=>p.AddGenericParameter("SDF","S","Multi-stop material SDF",GH_ParamAccess.item);
  protected override void SolveInstance(IGH_DataAccess d){object? source=null;int mode=0;var axis=Vector3d.ZAxis;double frequency=1;var colors=new List<Color>();var metallic=new List<double>();var roughness=new List<double>();var transmission=new List<double>();var ior=new List<double>();
   // Only these four inputs gate the solve. A failure here returns with no output.
   if(!d.GetData(0,ref source)||!d.GetData(1,ref mode)||!d.GetData(2,ref axis)||!d.GetData(3,ref frequency))return;
   // The results of these list reads are ignored. An unconnected channel stays an empty list and
   // becomes an empty array on the node.
   d.GetDataList(4,colors);d.GetDataList(5,metallic);d.GetDataList(6,roughness);d.GetDataList(7,transmission);d.GetDataList(8,ior);
   // If the input cannot be unwrapped to an SDF node, the component reports an error instead of
   // producing a material.
   var child=ComponentUtil.Unwrap(source);if(child is null){AddRuntimeMessage(GH_RuntimeMessageLevel.Error,"Field must be a Fractal SDF.");return;}
   // The frequency uses its absolute value floored at 0.0001, so -2 becomes 2 and 0 becomes
   // 0.0001. Metallic and transmission are clamped to 0–1, roughness to 0.02–1 and IOR to 1–3. The
   // mode is passed unclamped. The output is wrapped in GH_ObjectWrapper, unlike the other SDF
   // components here.
   d.SetData(0,new GH_ObjectWrapper(new MaterialRampNode(child,mode,ComponentUtil.ToNumerics(axis),(float)Math.Max(.0001,Math.Abs(frequency)),colors.Select(ComponentUtil.ToNumerics).ToArray(),metallic.Select(x=>(float)Math.Clamp(x,0,1)).ToArray(),roughness.Select(x=>(float)Math.Clamp(x,.02,1)).ToArray(),transmission.Select(x=>(float)Math.Clamp(x,0,1)).ToArray(),ior.Select(x=>(float)Math.Clamp(x,1,3)).ToArray())));
  }
 }}
