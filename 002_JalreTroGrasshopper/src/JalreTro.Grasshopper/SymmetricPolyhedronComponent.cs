/*
 * Builds a Grasshopper component that turns a preset index, a scale, a rounding amount and a
 * colour into one GPU signed-distance node. Indices 0 to 4 map to dedicated solid nodes. Indices 5
 * to 7 map to plane hulls whose face planes are written out directly. Indices 8 to 10 map to hulls
 * whose planes are derived from generated vertex sets. Axes and Signs supply face normals for the
 * plane presets, and SignedPermutations supplies vertices for the others.
 */
using Grasshopper.Kernel;
using static System.MathF;
using static System.Numerics.Vector3;
using System.Numerics;
namespace JalreTro.Grasshopper;
public sealed class SymmetricPolyhedronComponent:GH_Component{public SymmetricPolyhedronComponent():base("SDF Symmetric Polyhedra","PolyCatalog","GPU presets: Platonic solids plus cuboctahedron, truncated octahedron and rhombic dodecahedron. For the complete Archimedean/Catalan catalogue or custom forms, use SDF Convex Polyhedron with its outward face planes.","Fractal SDF","02 Polyhedra"){}public override GH_Exposure Exposure=>GH_Exposure.secondary;public override Guid ComponentGuid=>new("51f9d4a9-e99d-44cf-92a1-0663d3a475e3");protected override System.Drawing.Bitmap Icon=>IconFactory.Get(ComponentIcon.PolyhedronCatalog);
protected override void RegisterInputParams(GH_InputParamManager p){p.AddIntegerParameter("Type","T","0 Tetrahedron; 1 Cube; 2 Octahedron; 3 Dodecahedron; 4 Icosahedron; 5 Cuboctahedron; 6 Truncated Octahedron; 7 Rhombic Dodecahedron; 8 Truncated Cube; 9 Rhombicuboctahedron; 10 Truncated Cuboctahedron.",GH_ParamAccess.item,5);p.AddNumberParameter("Scale","S","Support radius / half size",GH_ParamAccess.item,1);p.AddNumberParameter("Round","R","SDF inset/round for plane-hull presets",GH_ParamAccess.item,0);p.AddColourParameter("Color","C","Base color",GH_ParamAccess.item,System.Drawing.Color.Goldenrod);}protected override void RegisterOutputParams(GH_OutputParamManager p){p.AddGenericParameter("SDF","S","GPU SDF field",GH_ParamAccess.item);}
/// <summary>
/// Any input that cannot be read ends the solve with no output. Scale is clamped to at least
/// 0.00001, so a zero or negative value still gives a solid. Round reaches only presets 5 to 10;
/// the cube gets a fixed 0, and the other solids take no rounding. Indices outside 0 to 10 fall
/// back to the icosahedron.
/// </summary>
protected override void SolveInstance(IGH_DataAccess d){int type=5;double s=1,rr=0;var c=System.Drawing.Color.Goldenrod;if(!d.GetData(0,ref type)||!d.GetData(1,ref s)||!d.GetData(2,ref rr)||!d.GetData(3,ref c))return;float r=(float)Math.Max(s,.00001);var color=ComponentUtil.ToNumerics(c);JalreTro.Core.ISdfNode n=type switch{0=>new JalreTro.Core.TetrahedronNode(r,color),1=>new JalreTro.Core.BoxNode(new(r),0,color),2=>new JalreTro.Core.OctahedronNode(r,color),3=>new JalreTro.Core.DodecahedronNode(r,color),4=>new JalreTro.Core.IcosahedronNode(r,color),5=>Hull(Cuboctahedron(r),(float)rr,color),6=>Hull(TruncatedOctahedron(r),(float)rr,color),7=>Hull(RhombicDodecahedron(r),(float)rr,color),8=>VertexHull(TruncatedCubeVertices(r),(float)rr,color),9=>VertexHull(RhombicuboctahedronVertices(r),(float)rr,color),10=>VertexHull(TruncatedCuboctahedronVertices(r),(float)rr,color),_=>new JalreTro.Core.IcosahedronNode(r,color),};d.SetData(0,n);}    
static JalreTro.Core.ISdfNode Hull(System.Collections.Generic.IEnumerable<JalreTro.Core.PolyhedronPlane> p,float round,Vector3 c)=>new JalreTro.Core.PlaneHullNode(p,round,c);
/// <summary>
/// Converts the vertex list to face planes with a 0.0001 tolerance, then uses the same plane-hull
/// node as Hull.
/// </summary>
static JalreTro.Core.ISdfNode VertexHull(System.Collections.Generic.IEnumerable<Vector3> vertices,float round,Vector3 c)=>new JalreTro.Core.PlaneHullNode(JalreTro.Core.ConvexHullPlanes.FromPoints(vertices.ToArray(),0.0001f),round,c);
/// <summary>
/// Six square faces sit at distance r along the axes, and eight triangular faces sit on the cube
/// diagonals at 2r/√3. These match vertices like (r, r, 0), whose dot product with (1,1,1)/√3 is
/// 2r/√3.
/// </summary>
static System.Collections.Generic.IEnumerable<JalreTro.Core.PolyhedronPlane> Cuboctahedron(float r){foreach(var a in Axes())yield return new(a,-r);foreach(var s in Signs())yield return new(Normalize(s),-2*r/Sqrt(3));}
/// <summary>
/// Square faces at 2r and hexagons at √3·r fit vertices that permute (0, ±r, ±2r); for (0, r, 2r)
/// the diagonal dot product is 3r/√3 = √3·r.
/// </summary>
static System.Collections.Generic.IEnumerable<JalreTro.Core.PolyhedronPlane> TruncatedOctahedron(float r){foreach(var a in Axes())yield return new(a,-2*r);foreach(var s in Signs())yield return new(Normalize(s),-Sqrt(3)*r);}
/// <summary>
/// Three templates times four sign pairs give the twelve normals of the (±1, ±1, 0) type, each with
/// its face at distance r. The template only chooses which coordinate stays zero.
/// </summary>
static System.Collections.Generic.IEnumerable<JalreTro.Core.PolyhedronPlane> RhombicDodecahedron(float r){foreach(var pair in new[]{new Vector3(1,1,0),new Vector3(1,0,1),new Vector3(0,1,1)})foreach(var sx in new float[]{-1,1}) foreach(var sy in new float[]{-1,1}){var p=pair.X!=0&&pair.Y!=0?new Vector3(sx,sy,0):pair.X!=0?new Vector3(sx,0,sy):new Vector3(0,sx,sy);yield return new(Normalize(p),-r);}}
static System.Collections.Generic.IEnumerable<Vector3> Axes(){yield return UnitX;yield return -UnitX;yield return UnitY;yield return -UnitY;yield return UnitZ;yield return -UnitZ;}
static System.Collections.Generic.IEnumerable<Vector3> Signs(){for(int x=-1;x<=1;x+=2)for(int y=-1;y<=1;y+=2)for(int z=-1;z<=1;z+=2)yield return new(x,y,z);}
static System.Collections.Generic.IEnumerable<Vector3> TruncatedCubeVertices(float r){return SignedPermutations(1,Sqrt(2)-1,Sqrt(2)-1,r);}
/// <summary>
/// Scale multiplies the raw coordinates, so here the largest coordinate is (1+√2)·r, not r.
/// </summary>
static System.Collections.Generic.IEnumerable<Vector3> RhombicuboctahedronVertices(float r){return SignedPermutations(1,1,1+Sqrt(2),r);}
static System.Collections.Generic.IEnumerable<Vector3> TruncatedCuboctahedronVertices(float r){return SignedPermutations(1,1+Sqrt(2),1+2*Sqrt(2),r);}
static System.Collections.Generic.IEnumerable<Vector3> SignedPermutations(float a,float b,float c,float scale)
{
    var values=new[]{a,b,c};
    var emitted=new System.Collections.Generic.HashSet<string>();
    // Six orderings times eight sign patterns give 48 candidates. Repeated magnitudes produce
    // duplicates, so (1, 1, 1+√2) yields 24 points, while three distinct values yield all 48.
    for(int ix=0;ix<3;ix++)for(int iy=0;iy<3;iy++)if(iy!=ix)for(int iz=0;iz<3;iz++)if(iz!=ix&&iz!=iy)
        for(int x=-1;x<=1;x+=2)for(int y=-1;y<=1;y+=2)for(int z=-1;z<=1;z+=2)
        {
            var v=new Vector3(values[ix]*x,values[iy]*y,values[iz]*z)*scale;
            // Points are compared by coordinates rounded to four decimals in a string key, so the
            // set skips repeats.
            var key=$"{v.X:F4},{v.Y:F4},{v.Z:F4}";
            if(emitted.Add(key)) yield return v;
        }
}
}
