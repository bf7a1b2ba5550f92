/*
 * Grasshopper components that each read their inputs, convert Rhino vectors and System.Drawing
 * colors into System.Numerics values through ComponentUtil, and emit one fractal field node on
 * their first output. Each SolveInstance reads every input in registration order and returns with
 * no output as soon as one read fails. Integer selectors are clamped before they are cast to an
 * enum or used as an index, and rotation inputs entered in degrees are converted to radians.
 * Domain Transform is the only component that takes a field as input: it unwraps it and reports an
 * error when the input is not a field node. Formula Preset also emits the preset's steps, a JSON
 * form and its name.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using JalreTro.Core;
using System;
using System.Drawing;
using System.Linq;
using System.Numerics;

namespace JalreTro.Grasshopper;
public sealed class FormulaPresetComponent:GH_Component{ public FormulaPresetComponent():base("Formula Preset","FPreset","Five GPU hybrid presets demonstrating ordered escape-time, dIFS, fold and transform stacks.","Fractal SDF","04 Fractals"){}
 /// <summary>
 /// Grasshopper identifies saved instances by this GUID, so changing it stops existing definitions
 /// from resolving the component.
 /// </summary>
 public override Guid ComponentGuid=>new("76b1773c-dfd8-43c7-886b-f07e9ac04ef1");
 protected override System.Drawing.Bitmap Icon=>IconFactory.Get(ComponentIcon.FormulaPreset);
 /// <summary>
 /// The registration order fixes the indices SolveInstance reads: Preset is 0, Iterations 1, Scale
 /// 2, Rotation 3, Julia C 4, Color A 5 and Color B 6.
 /// </summary>
 protected override void RegisterInputParams(GH_InputParamManager p){ p.AddIntegerParameter("Preset","P","0 Amazing Box Hybrid; 1 Bulb Helix; 2 Kleinian Cayley; 3 Greek Kaleidoscope; 4 Supershape Orbit",GH_ParamAccess.item,0); p.AddIntegerParameter("Iterations","I","Iteration count",GH_ParamAccess.item,12); p.AddNumberParameter("Scale","S","Main formula scale/power",GH_ParamAccess.item,-1.5); p.AddVectorParameter("Rotation","R","XYZ rotation in degrees",GH_ParamAccess.item,Vector3d.Zero); p.AddVectorParameter("Julia C","J","c-pixel offset",GH_ParamAccess.item,Vector3d.Zero); p.AddColourParameter("Color A","CA","First color",GH_ParamAccess.item,System.Drawing.Color.DodgerBlue); p.AddColourParameter("Color B","CB","Second color",GH_ParamAccess.item,System.Drawing.Color.HotPink); }
 /// <summary>
 /// The outputs are indexed in the same way: the field is 0, the step list 1, the JSON text 2 and
 /// the name 3.
 /// </summary>
 protected override void RegisterOutputParams(GH_OutputParamManager p){ p.AddGenericParameter("SDF","F","Preset field"); p.AddGenericParameter("Steps","S","Editable ordered steps",GH_ParamAccess.list); p.AddTextParameter("JSON","JSON","Portable preset graph"); p.AddTextParameter("Name","N","Preset name"); }
 /// <summary>
 /// Preset is clamped to the last valid index of Names before it is passed to Create and used to
 /// read Names, so 9 becomes 4 when there are five names. Names must not be empty, because
 /// Math.Clamp throws when the maximum (-1) is below the minimum. Rotation is scaled by π/180, so
 /// 90° becomes about 1.5708. Julia C is passed through unscaled. Every step is wrapped separately,
 /// so downstream components receive one item per step.
 /// </summary>
 protected override void SolveInstance(IGH_DataAccess d){ int preset=0,i=12; double s=-1.5; Vector3d r=Vector3d.Zero,j=Vector3d.Zero; Color a=Color.DodgerBlue,b=Color.HotPink; if(!d.GetData(0,ref preset)||!d.GetData(1,ref i)||!d.GetData(2,ref s)||!d.GetData(3,ref r)||!d.GetData(4,ref j)||!d.GetData(5,ref a)||!d.GetData(6,ref b))return; preset=Math.Clamp(preset,0,FormulaPresetLibrary.Names.Length-1); var node=FormulaPresetLibrary.Create(preset,i,(float)s,ComponentUtil.ToNumerics(r)*(float)(Math.PI/180),ComponentUtil.ToNumerics(j),ComponentUtil.ToNumerics(a),ComponentUtil.ToNumerics(b)); d.SetData(0,new GH_ObjectWrapper(node)); d.SetDataList(1,node.Steps.Select(step=>new GH_ObjectWrapper(step))); d.SetData(2,FormulaGraphCodec.Serialize(node)); d.SetData(3,FormulaPresetLibrary.Names[preset]); }
}
public sealed class DifsLibraryComponent:GH_Component{ public DifsLibraryComponent():base("dIFS Library","dIFS","GPU dIFS terminals: knot, helix, Cayley surface, Greek motif, supershape, sphere and box.","Fractal SDF","04 Fractals"){}
 public override Guid ComponentGuid=>new("b1d0ab72-0207-49d7-9cb4-8aa24f12570b");
 protected override System.Drawing.Bitmap Icon=>IconFactory.Get(ComponentIcon.DifsLibrary);
 /// <summary>
 /// Inputs are indexed 0 (Shape) to 7 (Color). The four numbers and the A and B vectors are passed
 /// to the node in that order whatever shape is chosen.
 /// </summary>
 protected override void RegisterInputParams(GH_InputParamManager p){ p.AddIntegerParameter("Shape","S","0 Knot; 1 Helix; 2 Cayley; 3 Greek; 4 Supershape; 5 Sphere; 6 Box",GH_ParamAccess.item,0); p.AddNumberParameter("Primary Scale","X","Global scale",GH_ParamAccess.item,1); p.AddNumberParameter("Secondary","Y","Shape radius/parameter",GH_ParamAccess.item,.8); p.AddNumberParameter("Tertiary","Z","Thickness/parameter",GH_ParamAccess.item,.08); p.AddNumberParameter("Quaternary","W","Turns/count/parameter",GH_ParamAccess.item,5); p.AddVectorParameter("A","A","Shape parameter vector",GH_ParamAccess.item,new Vector3d(.4,1.7,1.7)); p.AddVectorParameter("B","B","Secondary parameter vector",GH_ParamAccess.item,new Vector3d(5,.65,1.4)); p.AddColourParameter("Color","C","Base color",GH_ParamAccess.item,System.Drawing.Color.MediumTurquoise); }
 protected override void RegisterOutputParams(GH_OutputParamManager p)=>p.AddGenericParameter("SDF","F","GPU dIFS field");
 /// <summary>
 /// Shape is clamped to 0–6 before the cast to DifsShape, so -3 yields shape 0 and 10 yields shape
 /// 6. Doubles are narrowed to float, and the node is wrapped in GH_ObjectWrapper for output.
 /// </summary>
 protected override void SolveInstance(IGH_DataAccess d){ int type=0; double s=1,y=.8,z=.08,w=5; Vector3d a=new(.4,1.7,1.7),b=new(5,.65,1.4); Color c=Color.MediumTurquoise; if(!d.GetData(0,ref type)||!d.GetData(1,ref s)||!d.GetData(2,ref y)||!d.GetData(3,ref z)||!d.GetData(4,ref w)||!d.GetData(5,ref a)||!d.GetData(6,ref b)||!d.GetData(7,ref c))return; d.SetData(0,new GH_ObjectWrapper(new DifsLibraryNode((DifsShape)Math.Clamp(type,0,6),(float)s,(float)y,(float)z,(float)w,ComponentUtil.ToNumerics(a),ComponentUtil.ToNumerics(b),ComponentUtil.ToNumerics(c)))); }
}
public sealed class HypercomplexJuliaComponent:GH_Component{ public HypercomplexJuliaComponent():base("Hypercomplex Julia","HyperJulia","GPU bicomplex, split-quaternion and quaternion-cubic Julia families.","Fractal SDF","04 Fractals"){}
 public override Guid ComponentGuid=>new("971414e6-c9be-4b03-a2c3-4ee6eb2fb2d8");
 protected override System.Drawing.Bitmap Icon=>IconFactory.Get(ComponentIcon.Hypercomplex);
 /// <summary>
 /// The eleven inputs are indexed 0 (Mode) to 10 (Color). SolveInstance depends on this order when
 /// it reads them.
 /// </summary>
 protected override void RegisterInputParams(GH_InputParamManager p){ p.AddIntegerParameter("Mode","M","0 Bicomplex; 1 Split Quaternion; 2 Quaternion Cubic",GH_ParamAccess.item,0); p.AddIntegerParameter("Iterations","I","Iteration count",GH_ParamAccess.item,12); p.AddNumberParameter("Bailout","B","Escape radius",GH_ParamAccess.item,8); p.AddVectorParameter("Constant XYZ","C","Julia constant XYZ",GH_ParamAccess.item,new Vector3d(.2,.3,.1)); p.AddNumberParameter("Constant W","CW","Julia constant W",GH_ParamAccess.item,.1); p.AddNumberParameter("Slice W","SW","4D slice position",GH_ParamAccess.item,0); p.AddVectorParameter("Axis Scale","S","Hypercomplex axis scale",GH_ParamAccess.item,new Vector3d(1,1,1)); p.AddVectorParameter("Rotation A","RA","XY/YZ/XZ rotation degrees",GH_ParamAccess.item,Vector3d.Zero); p.AddVectorParameter("Rotation B","RB","XW/YW/ZW rotation degrees",GH_ParamAccess.item,Vector3d.Zero); p.AddNumberParameter("DE Safety","DE","Conservative DE multiplier",GH_ParamAccess.item,.3); p.AddColourParameter("Color","C","Base color",GH_ParamAccess.item,System.Drawing.Color.CornflowerBlue); }
 protected override void RegisterOutputParams(GH_OutputParamManager p)=>p.AddGenericParameter("SDF","F","GPU hypercomplex field");
 /// <summary>
 /// Mode is clamped to 0–2 before the cast to HypercomplexMode. The 4D constant is assembled as
 /// (C.x, C.y, C.z, CW), so C=(.2,.3,.1) with CW=.1 gives (.2,.3,.1,.1). Both rotation vectors are
 /// converted from degrees to radians. Iterations, bailout, slice, axis scale and DE safety are
 /// passed through unclamped.
 /// </summary>
 protected override void SolveInstance(IGH_DataAccess d){ int mode=0,i=12; double bail=8,cw=.1,w=0,de=.3; Vector3d c=new(.2,.3,.1),s=new(1,1,1),a=Vector3d.Zero,b=Vector3d.Zero; Color col=Color.CornflowerBlue; if(!d.GetData(0,ref mode)||!d.GetData(1,ref i)||!d.GetData(2,ref bail)||!d.GetData(3,ref c)||!d.GetData(4,ref cw)||!d.GetData(5,ref w)||!d.GetData(6,ref s)||!d.GetData(7,ref a)||!d.GetData(8,ref b)||!d.GetData(9,ref de)||!d.GetData(10,ref col))return; d.SetData(0,new GH_ObjectWrapper(new HypercomplexJuliaNode((HypercomplexMode)Math.Clamp(mode,0,2),i,(float)bail,new System.Numerics.Vector4(ComponentUtil.ToNumerics(c),(float)cw),(float)w,ComponentUtil.ToNumerics(s),ComponentUtil.ToNumerics(a)*(float)(Math.PI/180),ComponentUtil.ToNumerics(b)*(float)(Math.PI/180),(float)de,ComponentUtil.ToNumerics(col)))); }
}
public sealed class DomainTransformComponent:GH_Component{ public DomainTransformComponent():base("Domain Transform","DomainX","GPU domain abs/dot symmetry, bend, mirror, clip, offset and kaleidoscope.","Fractal SDF","05 Operators"){}
 public override Guid ComponentGuid=>new("39e02fdb-f6d7-4933-aed9-d7aa9ab7d55b");
 protected override System.Drawing.Bitmap Icon=>IconFactory.Get(ComponentIcon.DomainTransform);
 /// <summary>
 /// The Field input is generic, so any object can be connected, and SolveInstance checks its type
 /// after reading it. Depending on the mode, A is read as an axis, an enabled-axes mask or a clip
 /// half-size.
 /// </summary>
 protected override void RegisterInputParams(GH_InputParamManager p){ p.AddGenericParameter("Field","F","Input SDF field"); p.AddIntegerParameter("Mode","M","0 Abs; 1 Dot; 2 Bend; 3 Mirror; 4 Clip Box; 5 Offset; 6 Kaleidoscope",GH_ParamAccess.item,0); p.AddVectorParameter("A","A","Axis, enabled axes, or clip half-size",GH_ParamAccess.item,new Vector3d(1,0,0)); p.AddVectorParameter("B","B","Center/origin",GH_ParamAccess.item,Vector3d.Zero); p.AddNumberParameter("Strength","S","Bend, plane, clip round or offset amount",GH_ParamAccess.item,0); p.AddNumberParameter("Secondary","P","Phase/secondary amount",GH_ParamAccess.item,0); p.AddIntegerParameter("Count","N","Kaleidoscope sectors",GH_ParamAccess.item,6); }
 protected override void RegisterOutputParams(GH_OutputParamManager p)=>p.AddGenericParameter("SDF","F","Transformed GPU field");
 /// <summary>
 /// The field is read as a plain object and unwrapped with ComponentUtil.Unwrap. A null result
 /// means the input was not a field node, so an error is shown and nothing is output. Mode is
 /// clamped to 0–6 before the cast. Count is passed on as given.
 /// </summary>
 protected override void SolveInstance(IGH_DataAccess d){ object field=null; int mode=0,count=6; Vector3d a=new(1,0,0),b=Vector3d.Zero; double s=0,sec=0; if(!d.GetData(0,ref field)||!d.GetData(1,ref mode)||!d.GetData(2,ref a)||!d.GetData(3,ref b)||!d.GetData(4,ref s)||!d.GetData(5,ref sec)||!d.GetData(6,ref count))return; var input=ComponentUtil.Unwrap(field); if(input==null){ AddRuntimeMessage(GH_RuntimeMessageLevel.Error,"Field must be a Fractal SDF."); return; } d.SetData(0,new GH_ObjectWrapper(new DomainTransformNode(input,(DomainTransformMode)Math.Clamp(mode,0,6),ComponentUtil.ToNumerics(a),ComponentUtil.ToNumerics(b),(float)s,(float)sec,count))); }
}
public sealed class MandelboxComponent:GH_Component{ public MandelboxComponent():base("Mandelbox","MBox","3D Mandelbox with adjustable box/sphere folds and Julia offset.","Fractal SDF","04 Fractals"){}
 /// <summary>
 /// Like every ComponentGuid here, this value must stay fixed for saved definitions to keep loading
 /// this component.
 /// </summary>
 public override Guid ComponentGuid=>new Guid("F33D6F56-B2D0-4384-A1D6-0B4E53E2E791");
 protected override System.Drawing.Bitmap Icon=>IconFactory.Get(ComponentIcon.Mandelbox);

 /// <summary>
 /// The twelve inputs are indexed 0 (Iterations) to 11 (Color), with Julia C at 7 and Julia Mode at
 /// 8.
 /// </summary>
 protected override void RegisterInputParams(GH_InputParamManager p){
  p.AddIntegerParameter("Iterations","I","Iteration count",GH_ParamAccess.item,12);
  p.AddNumberParameter("Scale","S","Signed iteration scale",GH_ParamAccess.item,-1.5);
  p.AddNumberParameter("Fold Limit","F","Box-fold half extent",GH_ParamAccess.item,1.0);
  p.AddNumberParameter("Min Radius","Rmin","Inner sphere-fold radius",GH_ParamAccess.item,0.5);
  p.AddNumberParameter("Fixed Radius","Rfix","Outer sphere-fold radius",GH_ParamAccess.item,1.0);
  p.AddVectorParameter("Box Fold Center","BC","Center of the box mirror fold.",GH_ParamAccess.item,Vector3d.Zero);
  p.AddVectorParameter("Sphere Fold Center","SC","Center of the spherical inversion fold.",GH_ParamAccess.item,Vector3d.Zero);
  p.AddVectorParameter("Julia C","J","Formula constant. In normal mode this offsets c = p; in Julia Mode it becomes the fixed c.",GH_ParamAccess.item,Vector3d.Zero);
  p.AddBooleanParameter("Julia Mode","JM","False: classic Mandelbox c = p + Julia C. True: fixed Julia C.",GH_ParamAccess.item,false);
  p.AddVectorParameter("Axis Scale","AS","Per-iteration XYZ deformation scale.",GH_ParamAccess.item,new Vector3d(1,1,1));
  p.AddVectorParameter("Rotation","Rot","Per-iteration XYZ rotation in degrees.",GH_ParamAccess.item,Vector3d.Zero);
  p.AddColourParameter("Color","C","Base color",GH_ParamAccess.item,System.Drawing.Color.MediumPurple);
 }
 protected override void RegisterOutputParams(GH_OutputParamManager p)=>p.AddGenericParameter("SDF","S","Mandelbox SDF field");
 /// <summary>
 /// The local defaults match the registered defaults. They are replaced whenever GetData succeeds.
 /// </summary>
 protected override void SolveInstance(IGH_DataAccess da){
  int i=12; double s=-1.5,f=1,minR=.5,fixR=1;
  Vector3d o=Vector3d.Zero,boxC=Vector3d.Zero,sphereC=Vector3d.Zero,axisScale=new(1,1,1),rotation=Vector3d.Zero;
  Color col=System.Drawing.Color.MediumPurple; bool juliaMode=false;
  // Julia C at index 7 is read into o, which later becomes the node's offset argument.
  if(!da.GetData(0,ref i)||!da.GetData(1,ref s)||!da.GetData(2,ref f)||!da.GetData(3,ref minR)||!da.GetData(4,ref fixR)||!da.GetData(5,ref boxC)||!da.GetData(6,ref sphereC)||!da.GetData(7,ref o)||!da.GetData(8,ref juliaMode)||!da.GetData(9,ref axisScale)||!da.GetData(10,ref rotation)||!da.GetData(11,ref col))return;
  // Only Rotation is converted from degrees to radians. Axis Scale and the fold centers stay in
  // their original units.
  Vector3 rot=ComponentUtil.ToNumerics(rotation)*(float)(Math.PI/180.0);
  // The constructor order differs from the input order: offset and color come before the two fold
  // centers. Unlike the preset, dIFS, hypercomplex and domain components, this node is passed to
  // SetData without a GH_ObjectWrapper.
  da.SetData(0,new MandelboxNode(i,(float)s,(float)f,(float)minR,(float)fixR,ComponentUtil.ToNumerics(o),ComponentUtil.ToNumerics(col),ComponentUtil.ToNumerics(boxC),ComponentUtil.ToNumerics(sphereC),ComponentUtil.ToNumerics(axisScale),rot,juliaMode));
 }
}
public sealed class KaliSetComponent:GH_Component{ public KaliSetComponent():base("KaliSet","Kali","3D Kali folding fractal with independently adjustable folds.","Fractal SDF","04 Fractals"){}
 public override Guid ComponentGuid=>new Guid("A7A30EBF-84CD-4474-BBC9-53CE3CA530EF");
 protected override System.Drawing.Bitmap Icon=>IconFactory.Get(ComponentIcon.KaliSet);

 /// <summary>
 /// The ten inputs are indexed 0 (Iterations) to 9 (Color), with Offset at 5, Julia C at 6, Julia
 /// Mode at 7 and C Scale at 8.
 /// </summary>
 protected override void RegisterInputParams(GH_InputParamManager p){
  p.AddIntegerParameter("Iterations","I","Iteration count",GH_ParamAccess.item,12);
  p.AddNumberParameter("Scale","S","Signed scale",GH_ParamAccess.item,-1.8);
  p.AddNumberParameter("Fold Limit","F","Box-fold half extent",GH_ParamAccess.item,1.0);
  p.AddNumberParameter("Min Radius","Rmin","Inner sphere-fold radius",GH_ParamAccess.item,0.5);
  p.AddNumberParameter("Fixed Radius","Rfix","Outer sphere-fold radius",GH_ParamAccess.item,1.0);
  p.AddVectorParameter("Offset","O","Per-iteration offset",GH_ParamAccess.item,Vector3d.Zero);
  p.AddVectorParameter("Julia C","J","Julia constant, or offset added to c = p in normal mode.",GH_ParamAccess.item,Vector3d.Zero);
  p.AddBooleanParameter("Julia Mode","JM","False: c = p + Julia C. True: fixed Julia C.",GH_ParamAccess.item,false);
  p.AddVectorParameter("C Scale","CS","XYZ multiplier for the original sample in normal mode.",GH_ParamAccess.item,new Vector3d(1,1,1));
  p.AddColourParameter("Color","C","Base color",GH_ParamAccess.item,System.Drawing.Color.Cyan);
 }
 protected override void RegisterOutputParams(GH_OutputParamManager p)=>p.AddGenericParameter("SDF","S","KaliSet SDF field");
 protected override void SolveInstance(IGH_DataAccess da){
  int i=12;double s=-1.8,f=1,minR=.5,fixR=1;
  Vector3d o=Vector3d.Zero,co=Vector3d.Zero,cs=new(1,1,1);bool jm=false;Color col=System.Drawing.Color.Cyan;
  // Offset is read into o and Julia C into co. The two are easy to mix up because their defaults
  // are both zero.
  if(!da.GetData(0,ref i)||!da.GetData(1,ref s)||!da.GetData(2,ref f)||!da.GetData(3,ref minR)||!da.GetData(4,ref fixR)||!da.GetData(5,ref o)||!da.GetData(6,ref co)||!da.GetData(7,ref jm)||!da.GetData(8,ref cs)||!da.GetData(9,ref col))return;
  // The arguments are passed as offset, color, Julia C, Julia Mode and C Scale, which is not the
  // input order. The node is set directly, without a wrapper.
  da.SetData(0,new KaliSetNode(i,(float)s,(float)f,(float)minR,(float)fixR,ComponentUtil.ToNumerics(o),ComponentUtil.ToNumerics(col),ComponentUtil.ToNumerics(co),jm,ComponentUtil.ToNumerics(cs)));
 }
}
public sealed class SierpinskiIfsComponent:GH_Component{ public SierpinskiIfsComponent():base("Sierpinski IFS","Sierpinski","3D tetrahedral folding IFS.","Fractal SDF","04 Fractals"){}
 /// <summary>
 /// Secondary exposure places this component in the second group of the 04 Fractals panel.
 /// </summary>
 public override GH_Exposure Exposure=>GH_Exposure.secondary;
 public override Guid ComponentGuid=>new Guid("E7A7E621-6CC6-4EA6-BEB4-0C64AF7C6CE2");
 protected override System.Drawing.Bitmap Icon=>IconFactory.Get(ComponentIcon.Sierpinski);

 protected override void RegisterInputParams(GH_InputParamManager p){
  p.AddIntegerParameter("Iterations","I","Iteration count",GH_ParamAccess.item,10);
  p.AddNumberParameter("Scale","S","IFS scale",GH_ParamAccess.item,2);
  p.AddVectorParameter("Offset","O","Tetrahedral offset",GH_ParamAccess.item,new Vector3d(1,1,1));
  p.AddColourParameter("Color","C","Base color",GH_ParamAccess.item,System.Drawing.Color.Orange);
 }
 protected override void RegisterOutputParams(GH_OutputParamManager p)=>p.AddGenericParameter("SDF","S","Sierpinski SDF field");
 protected override void SolveInstance(IGH_DataAccess da){
  int i=10;double s=2;Vector3d o=new(1,1,1);Color col=System.Drawing.Color.Orange;
  // Iterations, scale and offset are read without clamping, so a zero or negative value reaches
  // SierpinskiNode unchanged.
  if(!da.GetData(0,ref i)||!da.GetData(1,ref s)||!da.GetData(2,ref o)||!da.GetData(3,ref col))return;
  // The scale is narrowed to float, and the offset and color are converted before the node is set
  // directly on the output.
  da.SetData(0,new SierpinskiNode(i,(float)s,ComponentUtil.ToNumerics(o),ComponentUtil.ToNumerics(col)));
 }
}
