/*
 * Enumerates icon keys for the components, grouped roughly as primitives, polyhedra, fractals and
 * formulas, field operations, materials and output. Components pass a member to IconFactory.Get to
 * obtain their Bitmap.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using Grasshopper.Kernel;
using JalreTro.Core;

namespace JalreTro.Grasshopper.UI;

/// <summary>
/// Members take implicit integer values from their position. Inserting a name in the middle
/// therefore shifts every later value, and any code that stores or compares those numbers would
/// pick up different icons.
/// </summary>
public enum ComponentIcon
{
    Sphere,Box,Torus,Capsule,Cylinder,Plane,Cone,HexPrism,TriPrism,Link,Tetrahedron,Octahedron,Dodecahedron,
    Icosahedron,ConvexHull,PointHull,PolyhedronCatalog,PolyhedronDual,PolyhedronTruncate,PolyhedronRectify,
    Archimedean,Catalan,KeplerPoinsot,RoundKepler,SmallStarDodeca,GreatDodeca,GreatStellatedDodeca,GreatIcosa,
    HullFaceSpikes,DodecaFaceSpikes,IcosaFaceSpikes,FacetSpikes,ConeSpikes,RadialSpikes,SymmetryCompound,
    Ellipsoid,RoundedCylinder,CappedTorus,Pyramid,CutSphere,HollowSphere,RoundedCone,SolidAngle,RhombusPrism,
    RegularPrism,Antiprism,Superquadric,RegularPyramid,Bipyramid,
    Mandelbulb,Mandelbrot,Menger,Kaleidoscope,Mandelbox,AmazingBox,KaliSet,Sierpinski,QuaternionJulia,
    TrigBulb,PseudoKleinian,KochIfs,AmazingSurface,JosKleinian,SphereIfs,BoxIfs,BoxFold,SphereFold,
    FormulaStep,FormulaSequence,FormulaPreset,DifsLibrary,Hypercomplex,
    DomainTransform,BooleanUnion,BooleanIntersection,BooleanDifference,
    SmoothUnion,SmoothIntersection,SmoothDifference,Transform,Twist,Repeat,Fusion,OrbitWarp,PlaneFold,GeometryFold,SdfBoundaryFold,Color,Palette,Material,ProceduralMaterial,MaterialRamp,
  Volume,Mesh,RayMarch,RayMarchCapture,RayMarchShading,RayMarchDisplay
}
