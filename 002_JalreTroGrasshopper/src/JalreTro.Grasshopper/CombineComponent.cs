/*
 * A hidden, legacy Grasshopper component that merges several SDF fields into one BooleanNode. The
 * fields arrive as a generic list and are unwrapped through ComponentUtil. An integer input picks
 * the Boolean mode, and a radius input sets the blend for the smooth modes.
 */
using System; using System.Collections.Generic; using System.Linq; using Grasshopper.Kernel; using JalreTro.Core; namespace JalreTro.Grasshopper {
public sealed class CombineComponent:GH_Component {public CombineComponent():base("Combine SDF (Legacy)","Combine","Legacy multi-mode Boolean component. Use the explicit Boolean components for new definitions.","Fractal SDF","05 Operators"){}
 public override Guid ComponentGuid=>new Guid("01b16f5a-51bd-4b46-bef0-9eb9a9d82a14");
 protected override System.Drawing.Bitmap Icon=>JalreTro.Grasshopper.UI.IconFactory.Get(JalreTro.Grasshopper.UI.ComponentIcon.BooleanUnion);
 public override GH_Exposure Exposure=>GH_Exposure.hidden;
 protected override void RegisterInputParams(GH_InputParamManager p){p.AddGenericParameter("Fields","F","SDF fields",GH_ParamAccess.list);p.AddIntegerParameter("Mode","M","0 Union, 1 Intersection, 2 Difference, 3 Smooth Union, 4 Smooth Intersection, 5 Smooth Difference",GH_ParamAccess.item,3);p.AddNumberParameter("Smoothness","K","Blend radius",GH_ParamAccess.item,.2);}
 protected override void RegisterOutputParams(GH_OutputParamManager p){p.AddGenericParameter("SDF","S","Combined SDF",GH_ParamAccess.item);}
 /// <summary>
 /// Entries that unwrap to null are dropped before the count check, so a list of only invalid items
 /// reports the error. The mode is clamped into 0–5 rather than rejected: 9 becomes 5 (smooth
 /// difference) and -1 becomes 0 (union). The smoothness is narrowed to float without clamping.
 /// </summary>
 protected override void SolveInstance(IGH_DataAccess da){var input=new List<object?>();int mode=3;double k=.2;if(!da.GetDataList(0,input)||!da.GetData(1,ref mode)||!da.GetData(2,ref k))return;var nodes=input.Select(ComponentUtil.Unwrap).Where(x=>x is not null).Cast<ISdfNode>().ToList();if(nodes.Count==0){AddRuntimeMessage(GH_RuntimeMessageLevel.Error,"Connect at least one SDF field.");return;}da.SetData(0,new BooleanNode(nodes,(BooleanMode)Math.Clamp(mode,0,5),(float)k));}
}}
