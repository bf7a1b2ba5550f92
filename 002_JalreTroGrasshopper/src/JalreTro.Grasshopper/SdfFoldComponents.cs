/*
 * Wraps an incoming distance field in a box, sphere or multi-plane fold node for Grasshopper. Each
 * component reads its fold-specific inputs by fixed index and unwraps the field with
 * ComponentUtil.Unwrap. It then passes the eight per-layer transform inputs to
 * FoldTransformInputs.ReadIterationTransform, which turns them into a FoldIterationTransform.
 * Because inputs are addressed by position, three things must agree: the order in
 * RegisterInputParams, the block added by AddTransformInputs, and the start index given to the
 * reader. Contain always sits directly after that eight-input block.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;
using JalreTro.Core;

namespace JalreTro.Grasshopper
{
    internal static class FoldTransformInputs
    {
        /// <summary>
        /// Reads eight consecutive inputs, start through start+7, in the same order
        /// AddTransformInputs registers them: axis, angle, precession axis, precession, scale,
        /// scale multiplier, offset and offset multiplier. If any read fails, it returns
        /// FoldIterationTransform.Default rather than a partial transform.
        /// </summary>
        public static FoldIterationTransform ReadIterationTransform(IGH_DataAccess da, int start)
        {
            var axis = new Vector3d(0, 0, 1); double angle = 0;
            var precessionAxis = new Vector3d(0, 1, 0); double precession = 0; double scale = 1, scaleMul = 1;
            var offset = Vector3d.Zero; double offsetMul = 1;
            if (!da.GetData(start, ref axis) || !da.GetData(start+1, ref angle) || !da.GetData(start+2, ref precessionAxis) || !da.GetData(start+3, ref precession) || !da.GetData(start+4, ref scale) || !da.GetData(start+5, ref scaleMul) || !da.GetData(start+6, ref offset) || !da.GetData(start+7, ref offsetMul))
                return FoldIterationTransform.Default;
            // Both angles arrive in degrees and are converted to radians before narrowing to
            // float; for example, Angle 90 becomes 90 × π / 180 ≈ 1.5708. Vectors and multipliers
            // pass through with only the float or System.Numerics conversion.
            return new FoldIterationTransform(
                axis.ToNumerics(), (float)(angle * Math.PI / 180.0),
                precessionAxis.ToNumerics(), (float)(precession * Math.PI / 180.0),
                (float)scale, (float)scaleMul, offset.ToNumerics(), (float)offsetMul);
        }
    }
    /// <summary>
    /// Box fold input layout: field at 0, iterations at 1, half limits at 2, center at 3, the
    /// transform block at 4 to 11, and Contain at 12.
    /// </summary>
    public sealed class BoxFoldComponent : GH_Component
    {
        public BoxFoldComponent() : base("Box Fold","BoxFold","Mirror-fold any SDF in an adjustable axis-aligned box.","Fractal SDF","06 Folding") {}
        public override Guid ComponentGuid => new Guid("873914ee-5f6a-4aeb-9cc1-2cec52f97380");
        protected override System.Drawing.Bitmap Icon => IconFactory.Get(ComponentIcon.BoxFold);
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Field","F","SDF field",GH_ParamAccess.item);
            p.AddIntegerParameter("Iterations","I","Fold repetitions",GH_ParamAccess.item,1);
            p.AddVectorParameter("Limit","L","XYZ fold half limits",GH_ParamAccess.item,new Vector3d(1,1,1));
            p.AddPointParameter("Center","C","Rhino/GH point at the box-fold center",GH_ParamAccess.item,Point3d.Origin);
            AddTransformInputs(p);
            p.AddBooleanParameter("Contain","In","Clip mirrored copies outside the fold box",GH_ParamAccess.item,false);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p) { p.AddGenericParameter("SDF","S","Folded SDF",GH_ParamAccess.item); }
        protected override void SolveInstance(IGH_DataAccess da)
        {
            object sdf=null; Vector3d lim=new Vector3d(1,1,1); int it=1; Point3d c=Point3d.Origin;
            bool contain=false;
            // Any failed read, including Contain at index 12, ends the solve with no output. Index
            // 12 is the start index 4 plus the eight transform inputs.
            if(!da.GetData(0,ref sdf)||!da.GetData(1,ref it)||!da.GetData(2,ref lim)||!da.GetData(3,ref c)||!da.GetData(12, ref contain)) return;
            var node=ComponentUtil.Unwrap(sdf);
            // When Unwrap returns null, the component reports an error and sets no output.
            if(node==null){ AddRuntimeMessage(GH_RuntimeMessageLevel.Error,"Input is not a Fractal SDF field."); return; }
            // The transform block is read from start index 4. The limit vector and center point
            // are converted to System.Numerics types before the node is built.
            da.SetData(0,new BoxFoldNode(node,lim.ToNumerics(),it,c.ToNumerics(), FoldTransformInputs.ReadIterationTransform(da,4), contain));
        }
        /// <summary>
        /// Registers the eight transform inputs in exactly the order ReadIterationTransform reads
        /// them. Reordering or inserting an input here shifts every later index, Contain included.
        /// </summary>
        private static void AddTransformInputs(GH_InputParamManager p)
        {
            p.AddVectorParameter("Rotation Axis", "RA", "Axis of each layer rotation", GH_ParamAccess.item, new Vector3d(0,0,1));
            p.AddNumberParameter("Angle", "A", "Rotation per layer in degrees", GH_ParamAccess.item, 0);
            p.AddVectorParameter("Precession Axis", "PA", "Axis that rotates Rotation Axis each layer", GH_ParamAccess.item, new Vector3d(0,1,0));
            p.AddNumberParameter("Precession", "P", "Axis precession per layer in degrees", GH_ParamAccess.item, 0);
            p.AddNumberParameter("Scale", "S", "First layer scale", GH_ParamAccess.item, 1);
            p.AddNumberParameter("Scale Multiplier", "SM", "Scale multiplier per layer", GH_ParamAccess.item, 1);
            p.AddVectorParameter("Offset", "O", "First layer offset", GH_ParamAccess.item, Vector3d.Zero);
            p.AddNumberParameter("Offset Scale", "OS", "Offset multiplier per layer", GH_ParamAccess.item, 1);
        }
    }
    /// <summary>
    /// Sphere fold has one more leading input than box fold, because Min and Fixed Radius take the
    /// place of Limit. Its transform block is therefore 5 to 12 and Contain is 13.
    /// </summary>
    public sealed class SphereFoldComponent : GH_Component
    {
        public SphereFoldComponent() : base("Sphere Fold","SphereFold","Invert-fold any SDF between adjustable inner and outer radii.","Fractal SDF","06 Folding") {}
        public override Guid ComponentGuid => new Guid("1f0508c7-17b0-40ed-926b-c3b695bfd0f1");
        protected override System.Drawing.Bitmap Icon => IconFactory.Get(ComponentIcon.SphereFold);
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Field","F","SDF field",GH_ParamAccess.item);
            p.AddIntegerParameter("Iterations","I","Fold repetitions",GH_ParamAccess.item,1);
            p.AddNumberParameter("Min Radius","Rmin","Inner fold radius",GH_ParamAccess.item,0.5);
            p.AddNumberParameter("Fixed Radius","Rfix","Outer fold radius",GH_ParamAccess.item,1.0);
            p.AddPointParameter("Center","C","Rhino/GH point at the sphere-fold center",GH_ParamAccess.item,Point3d.Origin);
            AddTransformInputs(p);
            p.AddBooleanParameter("Contain","In","Clip mirrored copies outside Fixed Radius",GH_ParamAccess.item,false);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p) { p.AddGenericParameter("SDF","S","Folded SDF",GH_ParamAccess.item); }
        protected override void SolveInstance(IGH_DataAccess da)
        {
            object sdf=null; double mn=.5; double fx=1; int it=1; Point3d c=Point3d.Origin;
            bool contain=false;
            // Any failed read, including Contain at index 13, returns without setting output.
            if(!da.GetData(0,ref sdf)||!da.GetData(1,ref it)||!da.GetData(2,ref mn)||!da.GetData(3,ref fx)||!da.GetData(4,ref c)||!da.GetData(13, ref contain)) return;
            var node=ComponentUtil.Unwrap(sdf);
            if(node==null){ AddRuntimeMessage(GH_RuntimeMessageLevel.Error,"Input is not a Fractal SDF field."); return; }
            // Reads the transform block from index 5. Both radii are narrowed to float and passed
            // as given, with no check here on how they compare.
            da.SetData(0,new SphereFoldNode(node,(float)mn,(float)fx,it,c.ToNumerics(), FoldTransformInputs.ReadIterationTransform(da,5), contain));
        }
        private static void AddTransformInputs(GH_InputParamManager p)
        {
            p.AddVectorParameter("Rotation Axis", "RA", "Axis of each layer rotation", GH_ParamAccess.item, new Vector3d(0,0,1));
            p.AddNumberParameter("Angle", "A", "Rotation per layer in degrees", GH_ParamAccess.item, 0);
            p.AddVectorParameter("Precession Axis", "PA", "Axis that rotates Rotation Axis each layer", GH_ParamAccess.item, new Vector3d(0,1,0));
            p.AddNumberParameter("Precession", "P", "Axis precession per layer in degrees", GH_ParamAccess.item, 0);
            p.AddNumberParameter("Scale", "S", "First layer scale", GH_ParamAccess.item, 1);
            p.AddNumberParameter("Scale Multiplier", "SM", "Scale multiplier per layer", GH_ParamAccess.item, 1);
            p.AddVectorParameter("Offset", "O", "First layer offset", GH_ParamAccess.item, Vector3d.Zero);
            p.AddNumberParameter("Offset Scale", "OS", "Offset multiplier per layer", GH_ParamAccess.item, 1);
        }
    }
    /// <summary>
    /// Plane fold takes a list of planes at index 2 instead of a single item. Its transform block
    /// is 4 to 11, Contain is 12, and Resolve Passes is 13, the last input.
    /// </summary>
    public sealed class PlaneFoldComponent : GH_Component
    {
        public PlaneFoldComponent() : base("Plane Fold","PlaneFold","Repeatedly reflect coordinates into the chamber defined by Rhino/Grasshopper planes.","Fractal SDF","06 Folding") {}
        public override Guid ComponentGuid => new Guid("32ad583b-83a8-4f40-b306-c86748dcba82");
        protected override System.Drawing.Bitmap Icon => IconFactory.Get(ComponentIcon.PlaneFold);
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Field","F","SDF field",GH_ParamAccess.item);
            p.AddIntegerParameter("Iterations","I","Repeat the plane sequence",GH_ParamAccess.item,1);
            p.AddPlaneParameter("Planes","P","Boundary planes; each plane's positive-normal side is the accepted half-space",GH_ParamAccess.list);
            p.AddPointParameter("Center","C","Center for the per-layer transform",GH_ParamAccess.item,Point3d.Origin);
            AddTransformInputs(p);
            p.AddBooleanParameter("Contain","In","Optional final clip to the original chamber (not part of the fold transform)",GH_ParamAccess.item,false);
            p.AddIntegerParameter("Resolve Passes","RP","Maximum boundary-resolution passes per fractal layer; exits early as soon as all planes are satisfied",GH_ParamAccess.item,16);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p) { p.AddGenericParameter("SDF","S","Folded SDF",GH_ParamAccess.item); }
        protected override void SolveInstance(IGH_DataAccess da)
        {
            object src=null; var planes=new System.Collections.Generic.List<Plane>(); int it=1; int resolvePasses=16; Point3d c=Point3d.Origin;
            bool contain=false;
            // Only the field, iterations, plane list and center must be read before the planes are
            // converted. Contain and Resolve Passes are read later.
            if(!da.GetData(0,ref src)||!da.GetData(1,ref it)||!da.GetDataList(2,planes)||!da.GetData(3,ref c)) return;
            var node=ComponentUtil.Unwrap(src);
            // A missing field and an empty plane list give the same error message, and no node is
            // produced for either.
            if(node==null||planes.Count==0){ AddRuntimeMessage(GH_RuntimeMessageLevel.Error,"A field and at least one plane are required."); return; }
            // Each Rhino plane becomes an (origin, normal) pair of System.Numerics vectors, kept
            // in list order; the plane's X and Y axes are dropped. For example, a world XY plane
            // at the origin becomes ((0,0,0),(0,0,1)).
            var converted=new System.Collections.Generic.List<(System.Numerics.Vector3,System.Numerics.Vector3)>(System.Linq.Enumerable.Select(planes,x=>(x.Origin.ToNumerics(),x.Normal.ToNumerics())));
            // A failed Contain read still ends the solve at this point, after the planes have been
            // converted.
            if(!da.GetData(12, ref contain))return;
            // The result of this read is not checked, so a failed read does not stop the solve.
            // The node receives whatever value resolvePasses holds, which starts at 16.
            da.GetData(13,ref resolvePasses);
            // Uses the same transform start index, 4, as box fold. The converted planes, Contain
            // and the pass limit all go to MultiPlaneFoldNode.
            da.SetData(0,new MultiPlaneFoldNode(node,converted,it,c.ToNumerics(), FoldTransformInputs.ReadIterationTransform(da,4), contain, resolvePasses));
        }
        private static void AddTransformInputs(GH_InputParamManager p)
        {
            p.AddVectorParameter("Rotation Axis", "RA", "Axis of each layer rotation", GH_ParamAccess.item, new Vector3d(0,0,1));
            p.AddNumberParameter("Angle", "A", "Rotation per layer in degrees", GH_ParamAccess.item, 0);
            p.AddVectorParameter("Precession Axis", "PA", "Axis that rotates Rotation Axis each layer", GH_ParamAccess.item, new Vector3d(0,1,0));
            p.AddNumberParameter("Precession", "P", "Axis precession per layer in degrees", GH_ParamAccess.item, 0);
            p.AddNumberParameter("Scale", "S", "First layer scale", GH_ParamAccess.item, 1);
            p.AddNumberParameter("Scale Multiplier", "SM", "Scale multiplier per layer", GH_ParamAccess.item, 1);
            p.AddVectorParameter("Offset", "O", "First layer offset", GH_ParamAccess.item, Vector3d.Zero);
            p.AddNumberParameter("Offset Scale", "OS", "Offset multiplier per layer", GH_ParamAccess.item, 1);
        }
    }
}
