/*
 * Two Grasshopper components that build a fractal formula pipeline. The Step component packs one
 * formula operation, its active iteration range and its vector and scalar parameters into a
 * FormulaStep. The Sequence component gathers wired steps in list order, together with iteration,
 * bailout, Julia and colour settings, into a FormulaSequenceNode. It outputs that node along with
 * its JSON serialization. A non-blank JSON input replaces the wired steps and the scalar inputs,
 * so a saved graph can be restored without the upstream Step components.
 */
using System.Drawing;
using System.Numerics;
using Grasshopper.Kernel;
using JalreTro.Core;

namespace JalreTro.Grasshopper;

public sealed class FormulaStepComponent : GH_Component
{
    public FormulaStepComponent() : base("Formula Step", "FStep", "One ordered MB3D/Mandelbulber-style formula, transform, fold, or dIFS step.", "Fractal SDF", "04 Fractals") { }
    public override Guid ComponentGuid => new("8f18476a-3d20-4b35-a61e-b5dcb2a87310");
    public override GH_Exposure Exposure => GH_Exposure.secondary;
    protected override System.Drawing.Bitmap Icon => IconFactory.Get(ComponentIcon.FormulaStep);
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddIntegerParameter("Kind","K","0 Abs; 1 DotFold; 2 BoxFold; 3 SphereFold; 4 Rotate; 5 ScaleOffset; 6 Add C; 7 Bulb; 8 Knot; 9 Helix; 10 Cayley; 11 Greek; 12 Supershape; 13 Sphere; 14 Box",GH_ParamAccess.item,2);
        p.AddIntegerParameter("Start Iteration","IS","First active iteration",GH_ParamAccess.item,0);p.AddIntegerParameter("End Iteration","IE","Last active iteration",GH_ParamAccess.item,63);
        p.AddVectorParameter("A","A","Primary vector/axis/size",GH_ParamAccess.item,Rhino.Geometry.Vector3d.Zero);p.AddVectorParameter("B","B","Secondary vector/center/offset",GH_ParamAccess.item,Rhino.Geometry.Vector3d.Zero);
        p.AddNumberParameter("X","X","Primary scalar",GH_ParamAccess.item,0);p.AddNumberParameter("Y","Y","Secondary scalar",GH_ParamAccess.item,0);p.AddNumberParameter("Z","Z","Tertiary scalar",GH_ParamAccess.item,0);p.AddNumberParameter("W","W","Quaternary scalar",GH_ParamAccess.item,0);p.AddBooleanParameter("Enabled","E","Include step",GH_ParamAccess.item,true);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p){p.AddGenericParameter("Step","S","Ordered formula step",GH_ParamAccess.item);p.AddTextParameter("Description","D","Resolved step kind and range",GH_ParamAccess.item);}    
    protected override void SolveInstance(IGH_DataAccess d)
    {
        int kind=2,start=0,end=63;Rhino.Geometry.Vector3d va=new(),vb=new();double x=0,y=0,z=0,w=0;bool e=true;
        // The reads short-circuit, so the first input that fails to read ends the solve and leaves
        // both outputs empty.
        if(!d.GetData(0,ref kind)||!d.GetData(1,ref start)||!d.GetData(2,ref end)||!d.GetData(3,ref va)||!d.GetData(4,ref vb)||!d.GetData(5,ref x)||!d.GetData(6,ref y)||!d.GetData(7,ref z)||!d.GetData(8,ref w)||!d.GetData(9,ref e)) return;
        // An out-of-range kind is pinned to the nearest enum value rather than rejected. With N
        // enum values, -3 becomes 0 and any value above N-1 becomes N-1.
        var kindValue=(FormulaStepKind)Math.Clamp(kind,0,Enum.GetValues<FormulaStepKind>().Length-1);
        var step=new FormulaStep(kindValue,start,end,ComponentUtil.ToNumerics(va),ComponentUtil.ToNumerics(vb),(float)x,(float)y,(float)z,(float)w,e);
        // The description only normalizes the range for display; the raw start and end were
        // already passed to FormulaStep above. For example, start -2 and end 5 display as [0..5],
        // and start 10 with end 4 displays as [10..10].
        d.SetData(0,new global::Grasshopper.Kernel.Types.GH_ObjectWrapper(step));d.SetData(1,$"{kindValue} [{Math.Max(0,start)}..{Math.Max(start,end)}]");
    }
}

public sealed class FormulaSequenceComponent : GH_Component
{
    public FormulaSequenceComponent() : base("Formula Sequence", "FSeq", "Executes formula steps in cable/list order on CPU and GPU; JSON can restore a portable graph.", "Fractal SDF", "04 Fractals") { }
    public override Guid ComponentGuid => new("3bd53419-d1a4-4c67-9c36-d46f9a24e003");
    protected override System.Drawing.Bitmap Icon => IconFactory.Get(ComponentIcon.FormulaSequence);
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddGenericParameter("Steps","S","Ordered Formula Step list",GH_ParamAccess.list);p[0].Optional=true;
        p.AddIntegerParameter("Iterations","I","Formula iterations",GH_ParamAccess.item,12);
        p.AddNumberParameter("Bailout","B","Escape radius",GH_ParamAccess.item,8);
        p.AddNumberParameter("Surface Radius","R","Terminal surface radius when no escape-time step exists",GH_ParamAccess.item,1);
        p.AddVectorParameter("Julia C","J","Fixed/offset c-pixel",GH_ParamAccess.item,Rhino.Geometry.Vector3d.Zero);
        p.AddBooleanParameter("Julia Mode","JM","Use fixed Julia C",GH_ParamAccess.item,false);p.AddNumberParameter("DE Safety","DE","Conservative distance multiplier",GH_ParamAccess.item,0.35);
        p.AddColourParameter("Color A","CA","Start/orbit color",GH_ParamAccess.item,Color.DodgerBlue);p.AddColourParameter("Color B","CB","End/orbit color",GH_ParamAccess.item,Color.HotPink);
        p.AddTextParameter("JSON","JSON","Optional portable graph JSON; when supplied it overrides other inputs",GH_ParamAccess.item,string.Empty);p[9].Optional=true;
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p){p.AddGenericParameter("SDF","F","GPU formula field",GH_ParamAccess.item);p.AddTextParameter("JSON","JSON","Portable ordered formula graph",GH_ParamAccess.item);}    
    protected override void SolveInstance(IGH_DataAccess d)
    {
        var goos=new List<object?>();int it=12;double bail=8,surf=1,de=.35;Rhino.Geometry.Vector3d c=new();bool julia=false;Color a=Color.DodgerBlue,b=Color.HotPink;string json=string.Empty;
        // The step list read is not checked because Steps is optional; an unconnected input just
        // leaves goos empty. Every scalar and colour input must still read, even when JSON will
        // later replace them.
        d.GetDataList(0,goos);if(!d.GetData(1,ref it)||!d.GetData(2,ref bail)||!d.GetData(3,ref surf)||!d.GetData(4,ref c)||!d.GetData(5,ref julia)||!d.GetData(6,ref de)||!d.GetData(7,ref a)||!d.GetData(8,ref b)) return;
        // JSON is read without checking the result, so a missing value keeps the empty default and
        // falls through to the wired steps.
        d.GetData(9,ref json);
        FormulaSequenceNode node;
        try
        {
            if(!string.IsNullOrWhiteSpace(json)) node=FormulaGraphCodec.Deserialize(json);
            else
            {
                // Items that are not FormulaStep after unwrapping are dropped silently, and wire
                // order is kept.
                var steps=goos.Select(UnwrapStep).OfType<FormulaStep>().ToArray();
                if(steps.Length==0){AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,"Connect Formula Step components or provide JSON.");return;}
                node=new FormulaSequenceNode(steps,it,(float)bail,ComponentUtil.ToNumerics(c),julia,(float)surf,(float)de,ComponentUtil.ToNumerics(a),ComponentUtil.ToNumerics(b));
            }
        }
        catch(Exception ex){AddRuntimeMessage(GH_RuntimeMessageLevel.Error,ex.Message);return;}
        // The JSON output is always produced from the node just built, whether it came from JSON
        // or from wired steps.
        d.SetData(0,new global::Grasshopper.Kernel.Types.GH_ObjectWrapper(node));d.SetData(1,FormulaGraphCodec.Serialize(node));
    }
    /// <summary>
    /// A step may arrive wrapped more than once, so wrappers are peeled in a loop until a
    /// non-wrapper value remains. A FormulaStep is returned, and anything else gives null.
    /// </summary>
    private static FormulaStep? UnwrapStep(object? value){while(value is global::Grasshopper.Kernel.Types.GH_ObjectWrapper g)value=g.Value;return value as FormulaStep;}
}
