/*
 * Builds signed-distance solids for star-shaped polyhedra out of convex PlaneHullNode pieces. Most
 * builders make a convex core hull and add one pyramid per face, with its apex pushed outward,
 * joined by BooleanNode Union. The concave variants instead combine the core with inward-pointing
 * pyramids using Difference. Vertex tables come from golden-ratio coordinates scaled to the
 * requested radius. Face lists come from flat index arrays or are found geometrically from support
 * planes, and ValidateTopology checks the tables. TriangleShellNode helpers triangulate pentagram
 * faces, or keep only the subdivided facets that lie on the outermost or innermost surface seen
 * from the origin.
 */
using System.Collections.Generic;
using System.Linq;

namespace JalreTro.Core;

/// <summary>
/// Each public builder returns a BooleanNode of PlaneHullNode pieces. The private helpers supply
/// vertex tables, face index lists and geometric tests.
/// </summary>
public static class RegularStarPolyhedra
{
    /// <summary>
    /// Rebuilds the hull's corner points, groups them by plane into faces, and adds one or two
    /// pyramids per face. Each apex sits extension*growth^stage along the face normal from the face
    /// centre. For example, extension 1, growth 1.5 and two stages give apexes at 1 and 1.5.
    /// </summary>
    public static ISdfNode HullFaceSpikes(PlaneHullNode hull, float extension, int stages, float growth, float thickness, System.Numerics.Vector3 color)
    {
        // Fewer than four planes cannot enclose a volume in 3D.
        if (hull.Planes.Count < 4) throw new System.ArgumentException("Stellation requires a closed convex PlaneHull.", nameof(hull));
        // Any stage count is forced into 1..2, so 0 builds one pyramid per face and 5 builds two.
        stages = System.Math.Clamp(stages, 1, 2);
        // Growth 0 would make Pow(0,1) zero and put the second apex on the face itself; the floor
        // keeps it positive.
        growth = System.MathF.Max(growth, .01f);
        var vertices = HullVertices(hull.Planes);
        // The core reuses the input planes, rounded by at least the hull's own Round or 20% of a
        // non-negative thickness.
        var pieces = new System.Collections.Generic.List<ISdfNode> { new PlaneHullNode(hull.Planes, System.MathF.Max(hull.Round, System.MathF.Max(thickness, 0) * .2f), color) };
        // The tolerance scales with hull size: 0.02% of the farthest vertex distance, never below
        // 1e-5. A radius of 10 gives 0.002.
        float faceTolerance = System.MathF.Max(1e-5f, vertices.Max(x => x.Length()) * .0002f);
        foreach (var plane in hull.Planes)
        {
            // Collects the vertices that satisfy n·x + d ≈ 0 for this plane, which form that
            // plane's face.
            int[] face = System.Linq.Enumerable.Range(0, vertices.Count)
                .Where(i => System.MathF.Abs(System.Numerics.Vector3.Dot(vertices[i], plane.Normal) + plane.Offset) < faceTolerance).ToArray();
            // Planes that touch the vertex set only at an edge or a corner give fewer than three
            // points and produce no pyramid.
            if (face.Length < 3) continue;
            var centre = face.Aggregate(System.Numerics.Vector3.Zero, (sum,i)=>sum+vertices[i]) / face.Length;
            // Crossing with an axis nearly parallel to the normal would give a near-zero vector,
            // so X replaces Z when the normal is close to Z.
            var helper = System.MathF.Abs(plane.Normal.Z) < 0.9f ? System.Numerics.Vector3.UnitZ : System.Numerics.Vector3.UnitX;
            var u = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(helper, plane.Normal));
            var v = System.Numerics.Vector3.Cross(plane.Normal, u);
            // Sorts the face vertices by polar angle about the centre in the (u, v) frame, which
            // puts them in cyclic order around the face.
            face = face.OrderBy(i => System.MathF.Atan2(System.Numerics.Vector3.Dot(vertices[i]-centre,v), System.Numerics.Vector3.Dot(vertices[i]-centre,u))).ToArray();
            for (int stage=0; stage<stages; stage++)
            {
                // A negative extension is treated as zero, which puts the apex on the face centre.
                var apex = centre + plane.Normal * System.MathF.Max(extension,0) * System.MathF.Pow(growth, stage);
                var triPoints = face.Select(i=>vertices[i]).Append(apex).ToArray();
                pieces.Add(new PlaneHullNode(ConvexHullPlanes.FromPoints(triPoints), System.MathF.Max(thickness,0)*.2f, color));
            }
        }
        // Only the core piece is left when no plane produced a face with at least three vertices.
        if (pieces.Count == 1) throw new System.ArgumentException("No valid polygon faces could be recovered from this hull.", nameof(hull));
        return new BooleanNode(pieces, BooleanMode.Union);
    }

    /// <summary>
    /// Intersects every triple of planes and keeps the points that lie inside all planes, within an
    /// absolute 0.002, as hull corners. This costs O(n³) triples with an O(n) inside test for each.
    /// </summary>
    private static System.Collections.Generic.List<System.Numerics.Vector3> HullVertices(System.Collections.Generic.IReadOnlyList<PolyhedronPlane> planes)
    {
        var points = new System.Collections.Generic.List<System.Numerics.Vector3>();
        for (int a=0; a<planes.Count-2; a++) for (int b=a+1; b<planes.Count-1; b++) for (int c=b+1; c<planes.Count; c++)
        {
            var A=planes[a]; var B=planes[b]; var Cp=planes[c];
            // Plane equations are n·x + d = 0. Solve the intersection of the three planes.
            var v=System.Numerics.Vector3.Cross(B.Normal,Cp.Normal);
            float denom=System.Numerics.Vector3.Dot(A.Normal,v);
            // A near-zero triple product means two of the planes are parallel or all three share a
            // line, so there is no single point.
            if (System.MathF.Abs(denom)<1e-6f) continue;
            // Three-plane intersection formula. For example, the planes x=1, y=1 and z=1 (axis
            // normals, offset -1) give denom 1 and p = X + Y + Z = (1,1,1).
            var p=(-A.Offset*v + -B.Offset*System.Numerics.Vector3.Cross(Cp.Normal,A.Normal) + -Cp.Offset*System.Numerics.Vector3.Cross(A.Normal,B.Normal))/denom;
            if (planes.Any(plane => System.Numerics.Vector3.Dot(p,plane.Normal)+plane.Offset > .002f)) continue;
            // Corners where more than three planes meet come out once per triple; points closer
            // than 0.001 to a kept point are dropped.
            if (!points.Any(q=>System.Numerics.Vector3.DistanceSquared(p,q)<1e-6f)) points.Add(p);
        }
        // At least four distinct corners are needed to span a 3D solid.
        if (points.Count < 4) throw new System.ArgumentException("Hull planes did not produce a closed 3D vertex set.", nameof(planes));
        return points;
    }

    /// <summary>
    /// Takes an icosahedron hull and, for each of its 20 triangles, a cutting pyramid that reaches
    /// inward to 16% of the radius, then combines them with Difference.
    /// </summary>
    public static ISdfNode GreatIcosahedron(float radius, float thickness, System.Numerics.Vector3 color)
    {
        var vertices = IcosaVertices(radius);
        var faces = IcosaFaces();
        return ConcaveFaceSolid(vertices, faces, .16f, thickness, color);
    }

    /// <summary>
    /// The 20-vertex table and its twelve pentagons are checked by ValidateTopology first. The
    /// returned solid is then built from an icosahedron at 42% of the radius with spikes reaching
    /// the full radius.
    /// </summary>
    public static ISdfNode GreatStellatedDodecahedron(float radius, float thickness, System.Numerics.Vector3 color)
    {
        // ScaleToRadius puts the farthest table vertex exactly at the requested radius.
        var vertices = ScaleToRadius(new[]{
            new System.Numerics.Vector3(.5f,0,.19098301f), new System.Numerics.Vector3(.5f,0,-.19098301f),
            new System.Numerics.Vector3(-.5f,0,.19098301f), new System.Numerics.Vector3(-.5f,0,-.19098301f),
            new System.Numerics.Vector3(0,.19098301f,.5f), new System.Numerics.Vector3(0,.19098301f,-.5f),
            new System.Numerics.Vector3(0,-.19098301f,.5f), new System.Numerics.Vector3(0,-.19098301f,-.5f),
            new System.Numerics.Vector3(.19098301f,.5f,0), new System.Numerics.Vector3(-.19098301f,.5f,0),
            new System.Numerics.Vector3(.19098301f,-.5f,0), new System.Numerics.Vector3(-.19098301f,-.5f,0),
            new System.Numerics.Vector3(-.5f*.618034f,-.5f*.618034f,-.5f*.618034f), new System.Numerics.Vector3(-.5f*.618034f,-.5f*.618034f,.5f*.618034f),
            new System.Numerics.Vector3(.5f*.618034f,-.5f*.618034f,-.5f*.618034f), new System.Numerics.Vector3(.5f*.618034f,-.5f*.618034f,.5f*.618034f),
            new System.Numerics.Vector3(-.5f*.618034f,.5f*.618034f,-.5f*.618034f), new System.Numerics.Vector3(-.5f*.618034f,.5f*.618034f,.5f*.618034f),
            new System.Numerics.Vector3(.5f*.618034f,.5f*.618034f,-.5f*.618034f), new System.Numerics.Vector3(.5f*.618034f,.5f*.618034f,.5f*.618034f)}, radius);
        // Sixty indices give twelve pentagons of five vertices each.
        var faces = Faces5(new[]{0,2,14,4,12, 0,12,8,10,16, 0,16,6,18,2, 7,6,16,10,17, 7,17,1,3,19, 7,19,11,18,6,
            9,11,19,3,15, 9,15,5,4,14, 9,14,2,18,11, 13,1,17,10,8, 13,8,12,4,5, 13,5,15,3,1});
        // Twelve pentagons use 60 edge slots, so a closed figure needs 30 distinct edges, each
        // shared by exactly two faces.
        ValidateTopology(vertices.Length, faces, 12, 30, "great stellated dodecahedron");
        float r = System.MathF.Max(radius,.00001f);
        // Each of the 20 inner triangles gets a pyramid whose apex lies at distance r along the
        // direction of the face centre.
        var smallHullVertices = IcosaVertices(r * .42f);
        var smallHullFaces = IcosaFaces();
        return SolidFaceSpikes(smallHullVertices, smallHullFaces, r, thickness, color);
    }

    /// <summary>
    /// Same construction as GreatIcosahedron, but the cutting pyramids reach inward to 18% of the
    /// radius.
    /// </summary>
    public static ISdfNode GreatDodecahedron(float radius, float thickness, System.Numerics.Vector3 color)
    {
        var vertices = IcosaVertices(radius);
        var faces = IcosaFaces();
        return ConcaveFaceSolid(vertices, faces, .18f, thickness, color);
    }

    public static ISdfNode IcosaFaceSpikes(float radius, float extension, float thickness, System.Numerics.Vector3 color)
    {
        var vertices = IcosaVertices(radius);
        // Spike apexes sit at the circumradius plus 45% of a non-negative extension. For example,
        // radius 1 and extension 2 give 1.9.
        float targetRadius = vertices.Max(x => x.Length()) + System.MathF.Max(extension, 0f) * .45f;
        return SolidFaceSpikes(vertices, IcosaFaces(), targetRadius, thickness, color);
    }

    public static ISdfNode DodecaFaceSpikes(float radius, float extension, float thickness, System.Numerics.Vector3 color)
    {
        // The pentagonal faces are found geometrically, not from a table, so they always match
        // this vertex order.
        var vertices = DodecaVertices(radius);
        var faces = ConvexPentagonalFaces(vertices);
        return SolidFaceSpikes(vertices, faces, vertices.Max(x => x.Length()) + System.MathF.Max(extension, 0f) * .45f, thickness, color);
    }

    /// <summary>
    /// Small stellated dodecahedron: 12 vertices, 30 edges, using the common 12 dodecahedron
    /// faces. A regular dodecahedron hull is built and each hull face is extended outward into a pentagonal spike.
    /// </summary>
    public static ISdfNode SmallStellatedDodecahedron(float radius, float thickness, System.Numerics.Vector3 color)
    {
        // ScaleToRadius puts the farthest of these 12 vertices at the requested radius.
        var vertices = ScaleToRadius(new[]{
            new System.Numerics.Vector3(0,.5f,-.309017f),new System.Numerics.Vector3(0,.5f,.309017f),new System.Numerics.Vector3(0,-.5f,-.309017f),new System.Numerics.Vector3(0,-.5f,.309017f),new System.Numerics.Vector3(.5f,-.309017f,0),new System.Numerics.Vector3(-.5f,-.309017f,0),
            new System.Numerics.Vector3(.5f,.309017f,0),new System.Numerics.Vector3(-.5f,.309017f,0),new System.Numerics.Vector3(-.309017f,0,.5f),new System.Numerics.Vector3(-.309017f,0,-.5f),new System.Numerics.Vector3(.309017f,0,.5f),new System.Numerics.Vector3(.309017f,0,-.5f)}, radius);
        // The twelve common dodecahedron faces of the small stellated dodecahedron.
        var faces = CommonDodecaFaces();
        // Twelve pentagons over 12 vertices must give 30 edges, each shared by exactly two faces.
        ValidateTopology(vertices.Length, faces, 12, 30, "small stellated dodecahedron");
        // Build the pentagonal dodecahedron hull.
        float r = System.MathF.Max(radius, .00001f);
        // The inner dodecahedron sits at 52% of r, and SolidFaceSpikes pushes each pentagon's apex
        // out to r.
        var smallHullVertices = DodecaVertices(r * .52f);
        var smallHullFaces = ConvexPentagonalFaces(smallHullVertices);
        return SolidFaceSpikes(smallHullVertices, smallHullFaces, r, thickness, color);
    }

    /// <summary>
    /// Unions the convex hull of all vertices with one pyramid per face. Each pyramid's apex lies
    /// along the direction of the face centre at targetRadius. Every piece is rounded by 25% of a
    /// non-negative round.
    /// </summary>
    private static ISdfNode SolidFaceSpikes(System.Collections.Generic.IReadOnlyList<System.Numerics.Vector3> vertices,
        System.Collections.Generic.IReadOnlyList<int[]> faces, float targetRadius, float round, System.Numerics.Vector3 color)
    {
        var pieces = new System.Collections.Generic.List<ISdfNode> { new PlaneHullNode(ConvexHullPlanes.FromPoints(vertices), System.MathF.Max(round,0)*.25f, color) };
        foreach (var face in faces)
        {
            var center = face.Aggregate(System.Numerics.Vector3.Zero, (sum,i)=>sum+vertices[i]) / face.Length;
            // The apex is kept at least 1e-5 beyond the face centre so no pyramid is flat. For
            // example, a centre length of 0.8 and a targetRadius of 0.5 give an apex at 0.80001.
            var apex = System.Numerics.Vector3.Normalize(center) * System.MathF.Max(targetRadius, center.Length()+.00001f);
            var triPoints = face.Select(i=>vertices[i]).Append(apex).ToArray();
            pieces.Add(new PlaneHullNode(ConvexHullPlanes.FromPoints(triPoints), System.MathF.Max(round,0)*.25f, color));
        }
        return new BooleanNode(pieces, BooleanMode.Union);
    }

    /// <summary>
    /// Combines the convex hull with one pyramid per face using Difference. Each pyramid has a
    /// slightly enlarged face as its base and a tip pointing inward toward the origin. The cutting
    /// pyramids get no rounding.
    /// </summary>
    private static ISdfNode ConcaveFaceSolid(System.Collections.Generic.IReadOnlyList<System.Numerics.Vector3> vertices,
        System.Collections.Generic.IReadOnlyList<int[]> faces, float insetRatio, float round, System.Numerics.Vector3 color)
    {
        var pieces = new System.Collections.Generic.List<ISdfNode> { new PlaneHullNode(ConvexHullPlanes.FromPoints(vertices), System.MathF.Max(round,0)*.15f, color) };
        float radius = vertices.Max(x => x.Length());
        foreach (var face in faces)
        {
            var center = face.Aggregate(System.Numerics.Vector3.Zero, (sum,i)=>sum+vertices[i]) / face.Length;
            // The inset ratio is clamped to 0.02..0.8 of the circumradius. For example, radius 2
            // and ratio 0.16 put the tip 0.32 from the origin.
            var n = System.Numerics.Vector3.Normalize(center) * (radius * System.Math.Clamp(insetRatio,.02f,.8f));
            // Scaling the base by 1.04 places the cutter's base beyond the hull face instead of on
            // it.
            var pts = face.Select(i=>vertices[i]*1.04f).Append(n).ToArray();
            pieces.Add(new PlaneHullNode(ConvexHullPlanes.FromPoints(pts), 0, color));
        }
        return new BooleanNode(pieces, BooleanMode.Difference);
    }

    /// <summary>
    /// Twelve icosahedron vertices from cyclic permutations of (0, ±1, ±φ), where φ is the golden
    /// ratio computed on the next line.
    /// </summary>
    private static System.Numerics.Vector3[] IcosaVertices(float radius)
    {
        float p=(1+System.MathF.Sqrt(5))*.5f;
        return ScaleToRadius(new[]{new System.Numerics.Vector3(-1,p,0), new System.Numerics.Vector3(1,p,0), new System.Numerics.Vector3(-1,-p,0), new System.Numerics.Vector3(1,-p,0),
            new System.Numerics.Vector3(0,-1,p), new System.Numerics.Vector3(0,1,p), new System.Numerics.Vector3(0,-1,-p), new System.Numerics.Vector3(0,1,-p),
            new System.Numerics.Vector3(p,0,-1), new System.Numerics.Vector3(p,0,1), new System.Numerics.Vector3(-p,0,-1), new System.Numerics.Vector3(-p,0,1)}, radius);
    }
    /// <summary>
    /// Twenty triangles written as 60 indices into the IcosaVertices order.
    /// </summary>
    private static System.Collections.Generic.List<int[]> IcosaFaces()
    {
        return Triangles(new[]{0,11,5,0,5,1,0,1,7,0,7,10,0,10,11,1,5,9,5,11,4,11,10,2,10,7,6,7,1,8,3,9,4,3,4,2,3,2,6,3,6,8,3,8,9,4,9,5,2,4,11,6,2,10,8,6,7,9,8,1});
    }
    /// <summary>
    /// Twelve pentagons written as 60 indices over vertices 0..11.
    /// </summary>
    private static System.Collections.Generic.List<int[]> CommonDodecaFaces() => Faces5(new[]{0,2,7,11,5, 0,5,1,9,8, 0,8,6,7,10, 1,3,6,8,4, 1,4,0,10,11, 1,11,7,6,9, 2,0,4,9,6, 2,6,3,11,10, 2,10,5,4,8, 3,1,5,10,7, 3,7,2,8,9, 3,9,4,5,11});
    /// <summary>
    /// Scales every vertex uniformly so the farthest one lands at radius, which is floored at 1e-5.
    /// A farthest length of 2 with radius 1 gives scale 0.5.
    /// </summary>
    private static System.Numerics.Vector3[] ScaleToRadius(System.Numerics.Vector3[] vertices, float radius)
    {
        float scale = System.MathF.Max(radius,.00001f) / vertices.Max(v=>v.Length());
        return vertices.Select(v=>v*scale).ToArray();
    }
    /// <summary>
    /// Splits a flat index list into consecutive groups of five, so 60 indices give 12 faces.
    /// </summary>
    private static System.Collections.Generic.List<int[]> Faces5(int[] flat)
    {
        if(flat.Length%5!=0) throw new System.ArgumentException("Pentagonal face index count must be divisible by five.",nameof(flat));
        return System.Linq.Enumerable.Range(0,flat.Length/5).Select(i=>flat.Skip(i*5).Take(5).ToArray()).ToList();
    }
    /// <summary>
    /// Splits a flat index list into consecutive triples.
    /// </summary>
    private static System.Collections.Generic.List<int[]> Triangles(int[] flat)
    {
        if(flat.Length%3!=0) throw new System.ArgumentException("Triangle index count must be divisible by three.",nameof(flat));
        return System.Linq.Enumerable.Range(0,flat.Length/3).Select(i=>flat.Skip(i*3).Take(3).ToArray()).ToList();
    }

    /// <summary>
    /// Copies the source vertices, then appends five crossing points and five tip triangles for
    /// each star. The shell thickness is at least 5.5% of the farthest source vertex.
    /// </summary>
    private static TriangleShellNode PentagramShell(System.Collections.Generic.IReadOnlyList<System.Numerics.Vector3> source, System.Collections.Generic.IReadOnlyList<int[]> stars, float thickness, System.Numerics.Vector3 color)
    {
        // The capacity of 15 per star matches five triangles of three indices each.
        var vertices=System.Linq.Enumerable.ToList(source); var triangles=new System.Collections.Generic.List<int>(stars.Count*15);
        foreach(var star in stars) AppendPentagramFace(vertices,triangles,star);
        return new TriangleShellNode(vertices,triangles,System.MathF.Max(thickness,source.Max(x=>x.Length())*.055f),color);
    }

    /// <summary>
    /// Appends the face centroid as a new vertex and fans one triangle from it across each edge,
    /// giving n triangles for an n-gon.
    /// </summary>
    private static void AppendPolygonFace(System.Collections.Generic.List<System.Numerics.Vector3> vertices, System.Collections.Generic.List<int> triangles, System.Collections.Generic.IReadOnlyList<int> face)
    {
        // The centroid's index is the current count, because it is the next vertex added.
        int center=vertices.Count;
        vertices.Add(face.Aggregate(System.Numerics.Vector3.Zero,(sum,i)=>sum+vertices[i])/face.Count);
        for(int i=0;i<face.Count;i++) triangles.AddRange([center,face[i],face[(i+1)%face.Count]]);
    }

    /// <summary>
    /// Expects the five indices in pentagram drawing order. It projects them onto their plane,
    /// finds where non-adjacent edges cross, and builds a ten-point ring alternating tips and
    /// crossings. It then emits one triangle per tip.
    /// </summary>
    private static void AppendPentagramFace(System.Collections.Generic.List<System.Numerics.Vector3> vertices, System.Collections.Generic.List<int> triangles, System.Collections.Generic.IReadOnlyList<int> star)
    {
        var p = star.Select(i=>vertices[i]).ToArray();
        // The plane normal comes from the first three points.
        var normal = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(p[1]-p[0],p[2]-p[0]));
        var origin = p.Aggregate(System.Numerics.Vector3.Zero,(sum,x)=>sum+x)/5;
        // u points from the centroid toward the first tip, and v completes the in-plane frame.
        var u = System.Numerics.Vector3.Normalize(p[0]-origin); var v = System.Numerics.Vector3.Cross(normal,u);
        var projected = p.Select(x=>new System.Numerics.Vector2(System.Numerics.Vector3.Dot(x-origin,u), System.Numerics.Vector3.Dot(x-origin,v))).ToArray();
        var hits = new System.Collections.Generic.List<System.Numerics.Vector2>();
        // Of the ten edge pairs among five edges, five are adjacent and share a vertex, so they
        // are skipped. The other five each cross once in a pentagram.
        for(int a=0;a<5;a++) for(int b=a+1;b<5;b++)
        {
            if(a==b || (a+1)%5==b || (b+1)%5==a) continue; if(!SegmentIntersection(projected[a],projected[(a+1)%5],projected[b],projected[(b+1)%5],out var hit)) continue;
            // Crossings closer than 1e-4 to a found one are treated as duplicates.
            if(!hits.Any(h=>System.Numerics.Vector2.DistanceSquared(h,hit)<1e-8f)) hits.Add(hit);
        }
        // Points in convex-pentagon order have no crossings and end up here with zero.
        if(hits.Count!=5) throw new System.InvalidOperationException($"Pentagram triangulation expected five crossings, found {hits.Count}.");
        var order = System.Linq.Enumerable.Range(0,5).OrderBy(i=>Angle(projected[i])).ToArray();
        var hullHits = hits.OrderBy(Angle).ToArray();
        var hull = new System.Collections.Generic.List<int>(10);
        // Walks the tips in angular order. After each tip it adds the crossing that lies in the
        // angular gap before the next tip.
        foreach(int vi in order)
        {
            hull.Add(star[vi]);
            float a0 = PositiveAngle(Angle(projected[vi]));
            float a1 = PositiveAngle(Angle(projected[order[(System.Array.IndexOf(order,vi)+1)%5]]));
            // The arc end is unwrapped past 2π when needed. For example, a0 = 5.9 and a1 = 0.3
            // give a1 = 6.58.
            if(a1<=a0) a1 += System.MathF.Tau;
            // Picks the crossing nearest the middle of the arc; crossings outside the arc carry a
            // +100 penalty.
            var hit = hullHits.OrderBy(p=>AngularDistanceWithin(PositiveAngle(Angle(p)),a0,a1)).First();
            // The chosen crossing is mapped back to 3D and appended as a new vertex.
            int hi=vertices.Count; vertices.Add(origin + u*hit.X + v*hit.Y); hull.Add(hi);
        }
        for(int i=0;i<5;i++)
        {
            int h=i*2;
            // Even ring slots hold tips and odd slots hold crossings. The triangle joins a tip to
            // the crossings on either side, so i=0 uses ring slots 0, 1 and 9.
            triangles.AddRange([hull[h],hull[(h+1)%10],hull[(h+9)%10]]);
        }
    }
    /// <summary>
    /// Cuts each source triangle into divisions² small triangles and keeps those whose centroid
    /// lies on the outermost surface (exterior) or innermost surface along its ray from the origin.
    /// With divisions 2, each triangle yields three upright pieces and one inverted piece.
    /// </summary>
    private static TriangleShellNode ExteriorFaceletShell(System.Collections.Generic.IReadOnlyList<System.Numerics.Vector3> source, System.Collections.Generic.IReadOnlyList<int[]> sourceTriangles, int divisions, float thickness, System.Numerics.Vector3 color, bool exterior)
    {
        var vertices=new System.Collections.Generic.List<System.Numerics.Vector3>(); var indices=new System.Collections.Generic.List<int>();
        foreach(var tri in sourceTriangles)
        {
            var a=source[tri[0]]; var b=source[tri[1]]; var c=source[tri[2]];
            for(int i=0;i<divisions;i++) for(int j=0;j<divisions-i;j++)
            {
                var p00=Bary(a,b,c,i,j,divisions); var p10=Bary(a,b,c,i+1,j,divisions); var p01=Bary(a,b,c,i,j+1,divisions);
                Keep(p00,p10,p01);
                // The inverted triangle fills the gap between upright ones, except in the last row
                // where none fits.
                if(i+j+1<divisions) Keep(p10,Bary(a,b,c,i+1,j+1,divisions),p01);
            }
        }
        if(!exterior && vertices.Count>0)
        {
            // An interior shell is scaled so its farthest kept vertex matches the farthest source
            // vertex. For example, r = 0.5 and R = 1.5 give s = 3.
            float r = vertices.Max(x => x.Length()); float R = source.Max(x=>x.Length());
            if(r > 1e-6f) { float s=R/r; for(int i=0;i<vertices.Count;i++) vertices[i]*=s; }
        }
        // The shell thickness is at least 5.5% of the farthest source vertex.
        return new TriangleShellNode(vertices, indices, System.MathF.Max(thickness, source.Max(x=>x.Length())*.055f), color);
        void Keep(System.Numerics.Vector3 p, System.Numerics.Vector3 q, System.Numerics.Vector3 r)
        {
            // A centroid at the origin has no ray direction and is skipped.
            var mid=(p+q+r)/3; float len=mid.Length(); if(len<1e-7f) return;
            var dir=mid/len;
            // Exterior facets keep the farthest ray hit, interior facets the nearest one.
            float rMax=exterior?0:float.MaxValue; foreach(var tri2 in sourceTriangles) if(RayTriangle(dir,source[tri2[0]],source[tri2[1]],source[tri2[2]],out var d)) rMax=exterior?System.MathF.Max(rMax,d):System.MathF.Min(rMax,d);
            // The facet is kept only if its centroid lies within an absolute 0.002 of the chosen
            // hit distance.
            if(System.MathF.Abs(len-rMax)>.002f) return;
            indices.AddRange([AddVertex(p),AddVertex(q),AddVertex(r)]);
        }
        // Linear search that reuses any vertex within 1e-5, so facets from neighbouring triangles
        // share corners.
        int AddVertex(System.Numerics.Vector3 p) { for(int i=0;i<vertices.Count;i++) if(System.Numerics.Vector3.DistanceSquared(vertices[i],p)<1e-10f) return i; vertices.Add(p); return vertices.Count-1; }
    }
    /// <summary>
    /// Grid point i/d of the way along ab plus j/d along ac. For example, i=1, j=0, d=2 gives the
    /// midpoint of ab.
    /// </summary>
    private static System.Numerics.Vector3 Bary(System.Numerics.Vector3 a, System.Numerics.Vector3 b, System.Numerics.Vector3 c, int i, int j, int divisions)
        => a + (b-a)*(i/(float)divisions) + (c-a)*(j/(float)divisions);
    /// <summary>
    /// Möller–Trumbore test for a ray from the origin. The small margins accept hits slightly past
    /// an edge, so rays through shared edges are not lost.
    /// </summary>
    private static bool RayTriangle(System.Numerics.Vector3 direction, System.Numerics.Vector3 a, System.Numerics.Vector3 b, System.Numerics.Vector3 c, out float distance)
    {
        var e1=b-a; var e2=c-a; var p=System.Numerics.Vector3.Cross(direction,e2); var det=System.Numerics.Vector3.Dot(e1,p);
        // A near-zero determinant means the ray is parallel to the triangle's plane.
        if(System.MathF.Abs(det)<1e-7f) { distance=0; return false; }
        float invDet=1/det; var t=-a; float u=invDet*System.Numerics.Vector3.Dot(t,p);
        if(u<-1e-5f || u>1.00001f) { distance=0; return false; }
        var q=System.Numerics.Vector3.Cross(t,e1); float v=invDet*System.Numerics.Vector3.Dot(direction,q);
        if(v<-1e-5f || u+v>1.00001f) { distance=0; return false; }
        // Only hits in front of the origin count.
        distance=invDet*System.Numerics.Vector3.Dot(e2,q); return distance>1e-6f;
    }
    private static float Angle(System.Numerics.Vector2 p) => System.MathF.Atan2(p.Y,p.X);
    /// <summary>
    /// Maps the Atan2 range onto [0, 2π).
    /// </summary>
    private static float PositiveAngle(float a) => a < 0 ? a + System.MathF.Tau : a;
    /// <summary>
    /// Scores an angle by its distance from the midpoint of [start, end], first wrapping it by 2π
    /// if it lies below start. For example, start 5.9, end 6.58 and angle 0.1 give 6.383 and a
    /// score of about 0.143.
    /// </summary>
    private static float AngularDistanceWithin(float angle,float start,float end)
    {
        if(angle<start) angle+=System.MathF.Tau;
        float mid=(start+end)/2;
        // Angles outside the arc, allowing 0.0001 slack, get +100 so that any in-arc candidate
        // wins.
        return angle>=start-.0001f && angle<=end+.0001f ? System.MathF.Abs(angle-mid) : 100+System.MathF.Abs(angle-mid);
    }
    /// <summary>
    /// Solves p + t·r = q + u·s and reports true only for crossings strictly inside both segments.
    /// Touching at an endpoint, as adjacent edges do, does not count.
    /// </summary>
    private static bool SegmentIntersection(System.Numerics.Vector2 p,System.Numerics.Vector2 p2,System.Numerics.Vector2 q,System.Numerics.Vector2 q2,out System.Numerics.Vector2 hit)
    {
        // Parallel or nearly parallel segments have no single crossing point.
        var r=p2-p; var s=q2-q; float den=r.X*s.Y-r.Y*s.X; if(System.MathF.Abs(den)<1e-7f) { hit=default; return false; }
        var d=q-p; float t=(d.X*s.Y-d.Y*s.X)/den, u=(d.X*r.Y-d.Y*r.X)/den; hit=p+t*r;
        return t>1e-5f && t<.99999f && u>1e-5f && u<.99999f;
    }
    /// <summary>
    /// Checks the face count, that each edge has in-range, distinct endpoints, and that the number
    /// of undirected edges matches with each used by exactly two faces.
    /// </summary>
    private static void ValidateTopology(int vertexCount, System.Collections.Generic.IReadOnlyList<int[]> faces, int expectedFaces, int expectedEdges, string name)
    {
        if(faces.Count!=expectedFaces) throw new System.InvalidOperationException($"Expected {expectedFaces} {name} faces, found {faces.Count}.");
        var incidence=new System.Collections.Generic.Dictionary<(int,int),int>();
        foreach(var face in faces) for(int i=0;i<face.Length;i++)
        {
            int a=face[i], b=face[(i+1)%face.Length];
            if(a<0||a>=vertexCount||b<0||b>=vertexCount||a==b) throw new System.InvalidOperationException("Invalid " + name + " edge.");
            // The key is ordered smaller index first, so (3,7) and (7,3) count as the same edge.
            var key=a<b?(a,b):(b,a); incidence[key]=incidence.GetValueOrDefault(key)+1;
        }
        if(incidence.Count!=expectedEdges || incidence.Values.Any(n=>n!=2)) throw new System.InvalidOperationException($"{name} topology expected {expectedEdges} edges used twice; found {incidence.Count} edges with incidences {string.Join(',',incidence.Values.Distinct())}.");
    }

    /// <summary>
    /// Twenty dodecahedron vertices: the eight cube corners (±1,±1,±1), then (0,±1/φ,±φ),
    /// (±1/φ,±φ,0) and (±φ,0,±1/φ).
    /// </summary>
    private static System.Numerics.Vector3[] DodecaVertices(float radius)
    {
        float p = (1 + System.MathF.Sqrt(5)) * .5f;
        float q = 1 / p;
        var v = new System.Collections.Generic.List<System.Numerics.Vector3>();
        foreach (float x in new[]{-1f,1})
        foreach (float y in new[]{-1f,1})
        foreach (float z in new[]{-1f,1})
            v.Add(new System.Numerics.Vector3(x,y,z));
        foreach (float y in new[]{-q,q})
        foreach (float z2 in new[]{-p,p})
            v.Add(new System.Numerics.Vector3(0,y,z2));
        foreach (float x in new[]{-q,q})
        foreach (float z2 in new[]{-p,p})
            v.Add(new System.Numerics.Vector3(x,z2,0));
        foreach (float z2 in new[]{-p,p})
        foreach (float x in new[]{-q,q})
            v.Add(new System.Numerics.Vector3(z2,0,x));

        // Every raw vertex has length √3, so scaling by radius/√3 places them all on the sphere of
        // that radius.
        float scale = System.MathF.Max(radius, .00001f) / v.Max(value => value.Length());
        return v.Select(value => value * scale).ToArray();
    }

    /// <summary>
    /// Finds faces by brute force. Each vertex triple defines a plane; if every vertex lies on one
    /// side, the coplanar vertices form a face. Exactly 12 five-vertex faces must result.
    /// </summary>
    private static System.Collections.Generic.List<int[]> ConvexPentagonalFaces(
        System.Collections.Generic.IReadOnlyList<System.Numerics.Vector3> vertices)
    {
        var faces = new System.Collections.Generic.List<int[]>();
        var seen = new System.Collections.Generic.HashSet<string>();
        for (int i=0;i<vertices.Count;i++)
        for (int j=i+1;j<vertices.Count;j++)
        for (int k=j+1;k<vertices.Count;k++)
        {
            var normal = System.Numerics.Vector3.Cross(vertices[j]-vertices[i], vertices[k]-vertices[i]);
            // Near-collinear triples give no usable plane.
            if (normal.LengthSquared() < 1e-4f) continue;
            normal = System.Numerics.Vector3.Normalize(normal);
            float offset = System.Numerics.Vector3.Dot(normal, vertices[i]);
            float min = float.MaxValue, max = float.MinValue;
            for (int v=0;v<vertices.Count;v++)
            {
                float d = System.Numerics.Vector3.Dot(normal, vertices[v]) - offset;
                min = System.MathF.Min(min,d); max = System.MathF.Max(max,d);
            }
            // A plane with vertices on both sides cuts through the solid and is not a face.
            if (min < -1e-4f && max > 1e-4f) continue;
            var face = System.Linq.Enumerable.Range(0, vertices.Count)
                .Where(v => System.MathF.Abs(System.Numerics.Vector3.Dot(normal, vertices[v]) - offset) < 1e-4f).ToArray();
            // Only five-vertex planes are kept as faces.
            if (face.Length != 5) continue;
            // Each pentagon is reached from C(5,3) = 10 triples; the sorted index key keeps just
            // one copy.
            string key = string.Join(",", face.Order());
            if (!seen.Add(key)) continue;
            var centre = face.Aggregate(System.Numerics.Vector3.Zero, (sum,v)=>sum+vertices[v]) / 5f;
            var e1 = System.Numerics.Vector3.Normalize(vertices[face[0]] - centre);
            var e2 = System.Numerics.Vector3.Cross(normal, e1);
            // Orders the five vertices by angle about the centre in the (e1, e2) frame, giving a
            // cyclic face.
            faces.Add(face.OrderBy(v => System.MathF.Atan2(
                System.Numerics.Vector3.Dot(vertices[v]-centre,e2),
                System.Numerics.Vector3.Dot(vertices[v]-centre,e1))).ToArray());
        }
        if (faces.Count != 12)
            throw new System.InvalidOperationException($"Expected 12 dodecahedron faces, found {faces.Count}.");
        return faces;
    }
}
