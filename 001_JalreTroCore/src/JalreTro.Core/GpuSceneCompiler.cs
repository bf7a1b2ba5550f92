using System.Collections;
using System.Globalization;
using System.Numerics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace JalreTro.Core;

/// <summary>
/// Compiles a field into the OpenCL source that <see cref="OpenClRayMarcher"/> builds: one function per node with its
/// parameters baked in, computing what the node's Evaluate computes, and a <c>render</c> kernel with the image model of
/// <see cref="RayMarcher"/>.
/// </summary>
public static class GpuSceneCompiler
{
    /// <summary>
    /// Compiles the whole tree or nothing. A node type without a case throws NotSupportedException,
    /// which becomes false, with its message in reason and an empty source. Other exceptions
    /// propagate.
    /// </summary>
    public static bool TryCompile(ISdfNode node, out string source, out string reason)
    {
        var builder = new Builder();
        try
        {
            // Emitting the root first appends every child function, so each function is defined
            // before any call to it.
            string root = builder.Emit(node);
            // Order matters: the prelude defines Sample and the helpers used by node functions,
            // and the renderer calls scene, so scene must come before it.
            source = Prelude + builder.Functions + "Sample scene(float3 p) { return " + root + "(p); }\n" + Renderer;
            reason = string.Empty;
            return true;
        }
        catch (NotSupportedException ex)
        {
            source = string.Empty;
            reason = ex.Message;
            return false;
        }
    }

    /// <summary>Equal for scenes of the same node types, parameters and tree; different when any parameter changes.</summary>
    public static string Fingerprint(ISdfNode node)
    {
        // Walks every instance field by reflection, public or not, so fields that never reach the
        // GPU source still change the fingerprint. The result is uppercase hex SHA-256.
        var text = new StringBuilder();
        // Reference equality, so distinct objects with value equality are each walked and cycles
        // are tracked by identity.
        Describe(text, node, new HashSet<object>(ReferenceEqualityComparer.Instance));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    private static void Describe(StringBuilder text, object? value, HashSet<object> visiting)
    {
        switch (value)
        {
            case null: text.Append("null"); return;
            // Round-trip format with invariant culture: the text does not depend on the machine's
            // culture and tells every distinct float apart.
            case float f: text.Append(f.ToString("R", CultureInfo.InvariantCulture)); return;
            case double d: text.Append(d.ToString("R", CultureInfo.InvariantCulture)); return;
            // Quotes keep a string reading null distinct from a null value.
            case string s: text.Append('"').Append(s).Append('"'); return;
            // Delegates and pointers add nothing, so scenes differing only in them share a
            // fingerprint.
            case Delegate or Pointer or IntPtr: return;
        }
        var type = value.GetType();
        // Enums print their names; primitives print with invariant culture.
        if (type.IsPrimitive || type.IsEnum) { text.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); return; }
        // A reference already on the current path prints cycle instead of recursing forever. Value
        // types are not tracked.
        if (!type.IsValueType && !visiting.Add(value)) { text.Append("cycle"); return; }
        // Collections are described by their items, not their internal fields, so capacity or
        // spare array slots do not affect the hash.
        if (value is IEnumerable items)
        {
            text.Append('[');
            foreach (var item in items) { Describe(text, item, visiting); text.Append(','); }
            text.Append(']');
        }
        else
        {
            // The full type name separates node types whose fields happen to match.
            text.Append(type.FullName).Append('{');
            // Using DeclaredOnly at each level of the hierarchy picks up private base-class fields
            // exactly once.
            for (var t = type; t is not null && t != typeof(object); t = t.BaseType)
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    text.Append(field.Name).Append('=');
                    Describe(text, field.GetValue(value), visiting);
                    text.Append(';');
                }
            text.Append('}');
        }
        // Removing on the way out cuts only cycles; an object shared by two branches is described
        // in both.
        if (!type.IsValueType) visiting.Remove(value);
    }

    /// <summary>
    /// Emits one OpenCL function per node, named n0, n1, ... in emission order. Nothing is cached,
    /// so a node reached twice is emitted twice.
    /// </summary>
    internal sealed class Builder
    {
        private readonly StringBuilder _functions = new();
        private int _next;
        public string Functions => _functions.ToString();

        /// <summary>Appends the function of a node (after those of its children) and returns its name.</summary>
        public string Emit(ISdfNode node)
        {
            // Body runs first and emits the children, so they take lower numbers and precede this
            // function.
            string body = Body(node);
            string name = "n" + _next++;
            _functions.Append("Sample ").Append(name).Append("(float3 p)\n{\n").Append(body).Append("\n}\n");
            return name;
        }

        /// <summary>
        /// NaN and infinities have no numeric literal form, so they map to the OpenCL macros.
        /// </summary>
        internal static string F(float v) =>
            float.IsNaN(v) ? "NAN" : float.IsPositiveInfinity(v) ? "INFINITY" : float.IsNegativeInfinity(v) ? "(-INFINITY)" : Literal(v);

        private static string Literal(float v)
        {
            string s = v.ToString("R", CultureInfo.InvariantCulture);
            // Round-trip text can be 3 or 1E-08; only the first needs .0 to become a float literal
            // (3.0f).
            if (!s.Contains('.') && !s.Contains('E')) s += ".0";
            // Negative values are parenthesized so templates like l-{F(r)} never produce l--2.0f,
            // which would lex as a decrement. The StartsWith test also catches -0, which v < 0
            // misses.
            return v < 0 || s.StartsWith('-') ? "(" + s + "f)" : s + "f";
        }

        internal static string V(Vector3 v) => $"(float3)({F(v.X)},{F(v.Y)},{F(v.Z)})";
        private static string V(Vector4 v) => $"(float4)({F(v.X)},{F(v.Y)},{F(v.Z)},{F(v.W)})";
        private static string V(Vector2 v) => $"(float2)({F(v.X)},{F(v.Y)})";
        private static string B(bool b) => b ? "1" : "0";
        /// <summary>
        /// Normalizes, or returns fallback when the squared length is below threshold.
        /// </summary>
        private static Vector3 Unit(Vector3 v, float threshold, Vector3 fallback) => v.LengthSquared() < threshold ? fallback : Vector3.Normalize(v);
        /// <summary>
        /// Components above .5 take fabs, the same rule KaleidoscopicIfsNode applies to MirrorMask.
        /// </summary>
        private static string Mask(Vector3 mask, string v) =>
            $"(float3)({(mask.X > .5f ? $"fabs({v}.x)" : v + ".x")},{(mask.Y > .5f ? $"fabs({v}.y)" : v + ".y")},{(mask.Z > .5f ? $"fabs({v}.z)" : v + ".z")})";

        /// <summary>
        /// Axes are normalized with fallbacks here. The argument order must match the fold_apply
        /// parameters that follow p and i.
        /// </summary>
        private static string FoldArgs(FoldIterationTransform t)
        {
            var axis = Unit(t.Axis, 1e-8f, Vector3.UnitZ);
            var precession = Unit(t.PrecessionAxis, 1e-8f, Vector3.UnitY);
            return $"{V(axis)},{F(t.AngleRadians)},{V(precession)},{F(t.PrecessionRadians)},{F(t.Scale)},{F(t.ScaleMultiplier)},{V(t.Offset)},{F(t.OffsetScale)}";
        }

        /// <summary>
        /// mk leaves density 0, surface 1 and the material fields at -1, which the renderer reads
        /// as "use the global setting".
        /// </summary>
        private static string Plain(string distance, Vector3 color, string trap) => $"return mk({distance},{V(color)},{trap});";

        /// <summary>
        /// Each case must reproduce the node's Evaluate, or GPU and CPU images differ. Parameters
        /// are baked in as literals, so any parameter change needs a recompile. The last arm turns
        /// unknown types into a failed compile.
        /// </summary>
        private string Body(ISdfNode node) => node switch
        {
            SphereNode n => $"float l=length(p); {Plain($"l-{F(n.Radius)}", n.Color, "(float4)(fabs(p),l)")}",
            BoxNode n => $"float3 q=fabs(p)-{V(n.HalfSize)}; float d=length(fmax(q,(float3)(0.0f)))+fmin(fmax(q.x,fmax(q.y,q.z)),0.0f)-{F(n.Round)}; {Plain("d", n.Color, "(float4)(fabs(p),length(q))")}",
            PlaneNode n => Plain($"dot(p,{V(n.Normal)})+{F(n.Offset)}", n.Color, "(float4)(fabs(p),0.0f)"),
            TorusNode n => $"float2 q=(float2)(length(p.xy)-{F(n.MajorRadius)},p.z); {Plain($"length(q)-{F(n.MinorRadius)}", n.Color, "(float4)(fabs(p),length(q))")}",
            CapsuleNode n => $"float3 ab={V(n.B - n.A)}; float3 pa=p-{V(n.A)}; float t=clamp(dot(pa,ab)/fmax(dot(ab,ab),1e-12f),0.0f,1.0f); {Plain($"length(pa-ab*t)-{F(n.Radius)}", n.Color, "(float4)(fabs(p),t)")}",
            CylinderNode n => $"float2 d=(float2)(length(p.xy)-{F(n.Radius)},fabs(p.z)-{F(n.HalfHeight)}); {Plain("fmin(fmax(d.x,d.y),0.0f)+length(fmax(d,(float2)(0.0f)))", n.Color, "(float4)(fabs(p),length(d))")}",
            CappedConeNode n => $"float radius=length(p.xy); float t=clamp((p.z+{F(n.HalfHeight)})/{F(2 * n.HalfHeight)},0.0f,1.0f); float r={F(n.RadiusBottom)}+{F(n.RadiusTop - n.RadiusBottom)}*t; {Plain($"fmax(radius-r,fabs(p.z)-{F(n.HalfHeight)})", n.Color, "(float4)(fabs(p),radius)")}",
            HexPrismNode n => $"float3 q=fabs(p); float hex=fmax(q.x*0.8660254f+q.y*0.5f,q.y)-{F(n.Radius)}; {Plain($"fmax(hex,q.z-{F(n.HalfHeight)})", n.Color, "(float4)(q,hex)")}",
            TriPrismNode n => $"float2 q=p.xy; float tri=fmax(fmax(q.y,-0.5f*q.y+0.8660254f*q.x),-0.5f*q.y-0.8660254f*q.x)-{F(n.Radius)}; {Plain($"fmax(tri,fabs(p.z)-{F(n.HalfHeight)})", n.Color, "(float4)(fabs(p),tri)")}",
            LinkNode n => $"float3 q=(float3)(p.x,fmax(fabs(p.y)-{F(n.HalfLength)},0.0f),p.z); float2 ring=(float2)(length(q.xy)-{F(n.MajorRadius)},q.z); {Plain($"length(ring)-{F(n.MinorRadius)}", n.Color, "(float4)(fabs(p),length(q))")}",
            TetrahedronNode n => Support(n.Radius, n.Color, false, [new(1 / MathF.Sqrt(3)), new(1 / MathF.Sqrt(3), -1 / MathF.Sqrt(3), -1 / MathF.Sqrt(3)), new(-1 / MathF.Sqrt(3), 1 / MathF.Sqrt(3), -1 / MathF.Sqrt(3)), new(-1 / MathF.Sqrt(3), -1 / MathF.Sqrt(3), 1 / MathF.Sqrt(3))]),
            OctahedronNode n => $"float d=(fabs(p.x)+fabs(p.y)+fabs(p.z)-{F(n.Radius)})*0.57735026f; {Plain("d", n.Color, "(float4)(fabs(p),d)")}",
            DodecahedronNode n => Support(n.Radius, n.Color, true, [Vector3.Normalize(new(0, 1, 1.618034f)), Vector3.Normalize(new(1, 1.618034f, 0)), Vector3.Normalize(new(1.618034f, 0, 1))]),
            IcosahedronNode n => Support(n.Radius, n.Color, true, [Vector3.Normalize(new(1, 1, 1)), Vector3.Normalize(new(0, .618034f, 1.618034f)), Vector3.Normalize(new(.618034f, 1.618034f, 0)), Vector3.Normalize(new(1.618034f, 0, .618034f))]),
            EllipsoidNode n => $"float k0=length(p/{V(n.Radii)}); float k1=length(p/{V(n.Radii * n.Radii)}); {Plain("k0*(k0-1.0f)/fmax(k1,1e-6f)", n.Color, "(float4)(fabs(p),k0)")}",
            RoundedCylinderNode n => $"float2 d=(float2)(length(p.xy)-{F(n.Radius)}+{F(n.Round)},fabs(p.z)-{F(n.HalfHeight)}+{F(n.Round)}); {Plain($"fmin(fmax(d.x,d.y),0.0f)+length(fmax(d,(float2)(0.0f)))-{F(n.Round)}", n.Color, "(float4)(fabs(p),length(d))")}",
            CappedTorusNode n => $"p.x=fabs(p.x); float2 sc={V(new Vector2(MathF.Sin(n.CapAngle), MathF.Cos(n.CapAngle)))}; float k=sc.y*p.x>sc.x*p.y?dot(p.xy,sc):length(p.xy); {Plain($"sqrt(dot(p,p)+{F(n.MajorRadius * n.MajorRadius)}-{F(2f * n.MajorRadius)}*k)-{F(n.MinorRadius)}", n.Color, "(float4)(fabs(p),k)")}",
            SquarePyramidNode n => SquarePyramid(n),
            CutSphereNode n => $"float d=fmax(length(p)-{F(n.Radius)},p.z-{F(n.CutHeight)}); {Plain("d", n.Color, "(float4)(fabs(p),d)")}",
            HollowSphereNode n => $"float d=fabs(length(p)-{F(n.Radius)})-{F(n.Thickness)}; {Plain("d", n.Color, "(float4)(fabs(p),d)")}",
            RoundedConeNode n => RoundedCone(n),
            SolidAngleNode n => $"float d=fmax({F(MathF.Cos(n.HalfAngle))}*length(p.xy)-{F(MathF.Sin(n.HalfAngle))}*p.z,length(p)-{F(n.Radius)}); {Plain("d", n.Color, "(float4)(fabs(p),d)")}",
            RegularPrismNode n => RegularPrism(n),
            RhombusPrismNode n => $"float d=fmax(fabs(p.y)-{F(n.HalfHeight)},fabs(p.x-{F(n.Shear)}*p.y)-{F(n.HalfWidth)}); d=fmax(d,fabs(p.z)-{F(n.HalfDepth)}); {Plain("d", n.Color, "(float4)(fabs(p),d)")}",
            SuperquadricNode n => $"float3 q=fabs(p)/{V(n.Radii)}; float e={F(n.Exponent)}; float norm=pow(pow(q.x,e)+pow(q.y,e)+pow(q.z,e),{F(1 / n.Exponent)}); {Plain($"(norm-1.0f)*{F(MathF.Min(n.Radii.X, MathF.Min(n.Radii.Y, n.Radii.Z)))}", n.Color, "(float4)(fabs(p),norm)")}",
            PlaneHullNode n => PlaneHull(n),
            TriangleShellNode n => TriangleShell(n),
            RadialStellationNode n => RadialStellation(n),
            SharpStellationNode n => SharpStellation(n),
            FacetStellationNode n => FacetStellation(n),
            MandelbulbNode n => Mandelbulb(n),
            MengerNode n => Menger(n),
            KaleidoscopicIfsNode n => KaleidoscopicIfs(n),
            MandelboxNode n => Mandelbox(n),
            KaliSetNode n => KaliSet(n),
            SierpinskiNode n => Sierpinski(n),
            QuaternionJuliaNode n => QuaternionJulia(n),
            TrigBulbNode n => TrigBulb(n),
            MandelbrotExtrusionNode n => MandelbrotExtrusion(n),
            KochIfsNode n => KochIfs(n),
            PseudoKleinianNode n => PseudoKleinian(n),
            AmazingSurfaceNode n => AmazingSurface(n),
            JosKleinianNode n => JosKleinian(n),
            SphereIfsNode n => SphereIfs(n),
            BoxIfsNode n => BoxIfs(n),
            HypercomplexJuliaNode n => HypercomplexJulia(n),
            DifsLibraryNode n => $"float d=difs_distance({(int)n.Shape},p,{F(n.Primary)},{F(n.Secondary)},{F(n.Tertiary)},{F(n.Quaternary)},{V(n.A)},{V(n.B)}); {Plain("d", n.Color, "(float4)(fabs(p),fabs(d))")}",
            FormulaSequenceNode n => FormulaSequence(n),
            BoxFoldNode n => BoxFold(n),
            SphereFoldNode n => SphereFold(n),
            SdfBoundaryFoldNode n => BoundaryFold(n),
            PlaneFoldNode n => $"for(int i=0;i<{n.Repetitions};i++){{float d=dot(p-{V(n.Origin)},{V(n.Normal)}); if(d<0.0f) p-=2.0f*d*{V(n.Normal)};}} return {Emit(n.Child)}(p);",
            MultiPlaneFoldNode n => MultiPlaneFold(n),
            BooleanNode n => Boolean(n),
            TransformNode n => Transform(n),
            RepeatNode n => $"p=(float3)({RepeatAxis("p.x", n.Period.X, n.Limits.X)},{RepeatAxis("p.y", n.Period.Y, n.Limits.Y)},{RepeatAxis("p.z", n.Period.Z, n.Limits.Z)}); return {Emit(n.Child)}(p);",
            SymmetryCompoundNode n => SymmetryCompound(n),
            TwistNode n => $"float a={F(n.RadiansPerUnit)}*p.z; float c=cos(a),s=sin(a); Sample r={Emit(n.Child)}((float3)(c*p.x-s*p.y,s*p.x+c*p.y,p.z)); float k=1.0f+{F(MathF.Abs(n.RadiansPerUnit))}*sqrt(p.x*p.x+p.y*p.y); r.d=r.d/k; return r;",
            ColorNode n => $"Sample s={Emit(n.Child)}(p); s.albedo={V(n.Color)}; return s;",
            MaterialNode n => $"Sample s={Emit(n.Child)}(p); s.albedo={V(n.Color)}; s.metallic={F(n.Metallic)}; s.roughness={F(n.Roughness)}; s.transmission={F(n.Transmission)}; s.ior={F(n.Ior)}; return s;",
            FieldFusionNode n => FieldFusion(n),
            OrbitWarpNode n => OrbitWarp(n),
            DomainTransformNode n => DomainTransform(n),
            PaletteNode n => $"Sample s={Emit(n.Child)}(p); float v=s.trap.{(n.TrapChannel is >= 0 and <= 2 ? "xyz"[n.TrapChannel] : 'w')}; float t=0.5f+0.5f*cos(v*{F(n.Frequency)}+{F(n.Phase)}); s.albedo=mix({V(n.ColorA)},{V(n.ColorB)},t); return s;",
            ProceduralMaterialNode n => $"Sample s={Emit(n.Child)}(p); float field=dot(p,{V(n.Axis)})*{F(n.Scale)}; float m={MaterialMask(n.Mode, n.Scale)}; s.albedo=mix({V(n.ColorA)},{V(n.ColorB)},m); s.metallic={F(n.MetallicA)}+{F(n.MetallicB - n.MetallicA)}*m; s.roughness={F(n.RoughnessA)}+{F(n.RoughnessB - n.RoughnessA)}*m; s.transmission={F(n.TransmissionA)}+{F(n.TransmissionB - n.TransmissionA)}*m; s.ior={F(n.IorA)}+{F(n.IorB - n.IorA)}*m; return s;",
            MaterialRampNode n => MaterialRamp(n),
            VolumeNode n => Volume(n),
            _ => throw new NotSupportedException($"{node.GetType().Name} ({node.Name}) cannot be compiled for the GPU."),
        };

        /// <summary>
        /// Convex polyhedron as the largest signed distance to its face planes, minus radius.
        /// Without mirroring, exactly four normals are read; with it, the normals cover one octant
        /// and are tested against fabs(p).
        /// </summary>
        private static string Support(float radius, Vector3 color, bool mirrored, Vector3[] normals)
        {
            string v = mirrored ? "q" : "p";
            var terms = normals.Select(n => $"dot({v},{V(n)})").ToArray();
            // Reversing before folding keeps the terms in list order: [a,b,c] becomes
            // fmax(a,fmax(b,c)).
            string max = mirrored ? terms.Reverse().Aggregate((acc, t) => $"fmax({t},{acc})") : $"fmax(fmax({terms[0]},{terms[1]}),fmax({terms[2]},{terms[3]}))";
            return $"float3 q=fabs(p); float d={max}-{F(radius)}; {Plain("d", color, mirrored ? "(float4)(q,d)" : "(float4)(fabs(p),d)")}";
        }

        private static string SquarePyramid(SquarePyramidNode n)
        {
            // Side planes are |x| + slope*z = half, scaled by inverse to unit normals. With
            // BaseHalfSize 1 and HalfHeight 1, slope is .5 and half is .5, so a side reaches |x| =
            // 1 at the base z = -1 and 0 at the apex z = 1.
            float slope = n.BaseHalfSize / (2f * n.HalfHeight), inverse = 1f / MathF.Sqrt(1f + slope * slope), half = n.BaseHalfSize * .5f;
            return $"float d=fmax(p.z-{F(n.HalfHeight)},-p.z-{F(n.HalfHeight)}); d=fmax(d,(fabs(p.x)+{F(slope)}*p.z-{F(half)})*{F(inverse)}); d=fmax(d,(fabs(p.y)+{F(slope)}*p.z-{F(half)})*{F(inverse)}); {Plain("d", n.Color, "(float4)(fabs(p),d)")}";
        }

        private static string RoundedCone(RoundedConeNode n)
        {
            // The core is shrunk by Round in every dimension, then Round is subtracted at the end,
            // so the outer size matches the unrounded cone. The 1e-5 floors keep the divisions
            // below finite.
            float height = MathF.Max(n.HalfHeight - n.Round, 1e-5f), bottom = MathF.Max(n.BottomRadius - n.Round, 1e-5f), top = MathF.Max(n.TopRadius - n.Round, 1e-5f);
            // delta is the slope of the side profile and s its cosine, floored so it never reaches
            // zero. crossing chooses between the bottom cap, the top cap and the slanted side.
            float delta = (bottom - top) / (2f * height), s = MathF.Sqrt(MathF.Max(1f - delta * delta, 1e-6f));
            return $"float2 cp=(float2)(length(p.xy),p.z+{F(height)}); float crossing=dot(cp,{V(new Vector2(-delta, s))}); float d; if(crossing<0.0f) d=length(cp)-{F(bottom)}; else if(crossing>{F(s * 2f * height)}) d=length(cp-(float2)(0.0f,{F(2f * height)}))-{F(top)}; else d=dot(cp,{V(new Vector2(s, delta))})-{F(bottom)}; d-={F(n.Round)}; {Plain("d", n.Color, "(float4)(fabs(p),d)")}";
        }

        /// <summary>
        /// One half-plane per side, unrolled at compile time. The apothem is Radius*cos(pi/Sides),
        /// e.g. .866 for a hexagon of radius 1.
        /// </summary>
        private static string RegularPrism(RegularPrismNode n)
        {
            var code = new StringBuilder("float shape=-FLT_MAX;");
            float apothem = n.Radius * MathF.Cos(MathF.PI / n.Sides);
            for (int i = 0; i < n.Sides; i++)
            {
                // Half-step angles put the edge normals between corners, and the corners at whole
                // steps plus Rotation.
                float angle = n.Rotation + (i + 0.5f) * MathF.Tau / n.Sides;
                code.Append($" shape=fmax(shape,p.x*{F(MathF.Cos(angle))}+p.y*{F(MathF.Sin(angle))}-{F(apothem)});");
            }
            return code + $" shape=fmax(shape,fabs(p.z)-{F(n.HalfHeight)}); {Plain("shape", n.Color, "(float4)(fabs(p),shape)")}";
        }

        private static string PlaneHull(PlaneHullNode n)
        {
            // An empty hull is empty space (INFINITY). Otherwise the maximum starts at -FLT_MAX so
            // the first plane sets it.
            var code = new StringBuilder(n.Planes.Count == 0 ? "float d=INFINITY;" : "float d=-FLT_MAX;");
            foreach (var plane in n.Planes) code.Append($" d=fmax(d,dot(p,{V(plane.Normal)})+{F(plane.Offset)});");
            return code + $" d-={F(n.Round)}; {Plain("d", n.Color, "(float4)(fabs(p),d)")}";
        }

        private string TriangleShell(TriangleShellNode n)
        {
            // With no triangles the distance is huge but finite, rather than INFINITY.
            if (n.Triangles.Length == 0) return Plain($"sqrt(FLT_MAX)-{F(n.Thickness)}", n.Color, "(float4)(0.0f)");
            // The table name uses the number this node's function will get, so it is unique, and
            // it is appended at file scope before that function.
            string table = "shell" + _next;
            _functions.Append($"__constant float4 {table}[{n.Triangles.Length}]={{")
                .Append(string.Join(",", n.Triangles.Select(i => V(new Vector4(n.Vertices[i], 0))))).Append("};\n");
            // tri_dist2 returns squared distances, so sqrt is taken once after the minimum.
            return $"float best=FLT_MAX; for(int i=0;i<{n.Triangles.Length};i+=3) best=fmin(best,tri_dist2(p,{table}[i].xyz,{table}[i+1].xyz,{table}[i+2].xyz)); {Plain($"sqrt(best)-{F(n.Thickness)}", n.Color, "(float4)(0.0f)")}";
        }

        private static string RadialStellation(RadialStellationNode n)
        {
            // At the origin, dir falls back to +Z to avoid dividing by zero.
            var code = new StringBuilder("float radial=length(p); float3 dir=radial<1e-7f?(float3)(0.0f,0.0f,1.0f):p/radial; float sym=-1.0f;");
            foreach (var axis in RadialStellationNode.Axes(n.Symmetry)) code.Append($" sym=fmax(sym,dot(dir,{V(axis)}));");
            // Spikes steepen the field, so the estimate is divided by 1 +
            // Amplitude*Sharpness/Radius; Amplitude .5, Sharpness 4 and Radius 1 give 3.
            float compensation = 1f + n.Amplitude * n.Sharpness / n.Radius;
            // fmax before pow keeps the base non-negative; directions facing away from every axis
            // add no bump.
            return code + $" sym=pow(fmax(sym,0.0f),{F(n.Sharpness)}); {Plain($"(radial-{F(n.Radius)}-{F(n.Amplitude)}*sym)/{F(compensation)}", n.Color, "(float4)(fabs(p),sym)")}";
        }

        private static string SharpStellation(SharpStellationNode n)
        {
            // Each spike spans along = .12 Radius to Radius + Amplitude, and its width tapers
            // linearly from root at the minimum to zero at the maximum. The denominator floor
            // guards against max == min.
            float min = n.Radius * 0.12f, max = n.Radius + n.Amplitude, root = n.Radius * n.BaseRatio;
            // A core sphere of .52 Radius is unioned with every spike through fmin.
            var code = new StringBuilder($"float d=length(p)-{F(n.Radius * 0.52f)}; float along, across, limit;");
            foreach (var axis in RadialStellationNode.Axes(n.Symmetry))
                code.Append($" along=dot(p,{V(axis)}); across=length(p-{V(axis)}*along); limit=fmax(0.0f,({F(max)}-along)*{F(root)}/{F(MathF.Max(max - min, 1e-5f))}); d=fmin(d,fmax(across-limit,fmax({F(min)}-along,along-{F(max)})));");
            return code + " " + Plain("d", n.Color, "(float4)(fabs(p),d)");
        }

        private static string FacetStellation(FacetStellationNode n)
        {
            // Multiplying by cos(pi/FaceSides) makes root the polygon's apothem, so its corners
            // reach Radius*BaseRatio at the spike base.
            float min = n.Radius * 0.12f, max = n.Radius + n.Amplitude, root = n.Radius * n.BaseRatio * MathF.Cos(MathF.PI / n.FaceSides);
            var code = new StringBuilder($"float d=length(p)-{F(n.Radius * 0.52f)}; float along, x, y, limit, facegon;");
            foreach (var frame in FacetStellationNode.Frames(n.Symmetry))
            {
                code.Append($" along=dot(p,{V(frame.Axis)}); x=dot(p,{V(frame.U)}); y=dot(p,{V(frame.V)}); limit=fmax(0.0f,({F(max)}-along)*{F(root)}/{F(MathF.Max(max - min, 1e-5f))}); facegon=-FLT_MAX;");
                for (int i = 0; i < n.FaceSides; i++)
                {
                    // Edge normals sit at half steps, as in RegularPrism.
                    float angle = (i + 0.5f) * MathF.Tau / n.FaceSides;
                    code.Append($" facegon=fmax(facegon,x*{F(MathF.Cos(angle))}+y*{F(MathF.Sin(angle))}-limit);");
                }
                code.Append($" d=fmin(d,fmax(facegon,fmax({F(min)}-along,along-{F(max)})));");
            }
            return code + " " + Plain("d", n.Color, "(float4)(fabs(p),d)");
        }

        /// <summary>
        /// Mirrors MandelbulbNode.Evaluate step by step. Products such as Power*RadialPower are
        /// folded into one literal.
        /// </summary>
        private static string Mandelbulb(MandelbulbNode n) => $$"""
            float3 z=p; float dr=1.0f, r=0.0f; float4 trap=(float4)(FLT_MAX); int i=0;
            for(;i<{{n.Iterations}};i++){
             {{(n.AbsFold ? "z=fabs(z);" : "")}} z*={{V(n.AxisScale)}}; r=length(z); trap=fmin(trap,(float4)(fabs(z),r)); if(r>{{F(n.Bailout)}}) break;
             float rr=fmax(r,1e-8f); float polar=acos(clamp(z.z/rr,-1.0f,1.0f)); float azimuth=atan2(z.y,z.x); float exponent={{F(n.Power * n.RadialPower)}};
             float zrp=pow(rr,exponent); dr=pow(rr,exponent-1.0f)*fabs(exponent)*dr+1.0f; float basePolar=polar;
             polar=polar*{{F(n.Power)}}*{{F(n.PolarPower)}}-{{F(n.PolarPhase)}}+{{F(n.PolarBias)}}*sin(2.0f*basePolar); azimuth=azimuth*{{F(n.Power)}}*{{F(n.AzimuthPower)}}+{{F(n.AzimuthPhase)}};
             z=rot3(zrp*(float3)(sin(polar)*cos(azimuth),sin(polar)*sin(azimuth),cos(polar)),{{V(n.IterationRotation)}})+p*{{V(n.CScale)}}+{{V(n.Julia)}};
            }
            float d=0.175f*log(fmax(r,1e-8f))*r/fmax(dr,1e-8f);
            return mk(d,mix({{V(n.Color * .55f)}},{{V(n.Color * 1.35f)}},i/(float){{n.Iterations}}),trap);
            """;

        /// <summary>
        /// fmodp is the floored modulus that matches MengerNode.Mod; OpenCL fmod truncates toward
        /// zero instead.
        /// </summary>
        private static string Menger(MengerNode n) => $$"""
            float3 a=fabs(p); float d=fmax(a.x,fmax(a.y,a.z))-1.0f; float s=1.0f; float4 trap=(float4)(a,length(a));
            for(int i=0;i<{{n.Iterations}};i++){
             float3 r=(float3)(fmodp(a.x*s,2.0f)-1.0f,fmodp(a.y*s,2.0f)-1.0f,fmodp(a.z*s,2.0f)-1.0f); s*={{F(n.Scale)}};
             float3 h=fabs((float3)(1.0f)-{{F(n.Scale)}}*fabs(r)); float cr=(fmin(fmax(h.x,h.y),fmin(fmax(h.y,h.z),fmax(h.z,h.x)))-1.0f)/s;
             d=fmax(d,cr); trap=fmin(trap,(float4)(h,cr));
            }
            return mk(d,{{V(n.Color)}},trap);
            """;

        /// <summary>
        /// Offset*(Scale-1) is precomputed, so the kernel keeps the same fixed point as the CPU
        /// version.
        /// </summary>
        private static string KaleidoscopicIfs(KaleidoscopicIfsNode n) => $$"""
            float3 z=p; float4 trap=(float4)(FLT_MAX); float sp=1.0f; float t;
            for(int i=0;i<{{n.Iterations}};i++){
             z={{Mask(n.MirrorMask, "z")}}; z*={{V(n.AxisScale)}}; z=rot3(z,{{V(n.Rotation)}});
             if(z.x<z.y){t=z.x;z.x=z.y;z.y=t;} if(z.x<z.z){t=z.x;z.x=z.z;z.z=t;} if(z.y<z.z){t=z.y;z.y=z.z;z.z=t;}
             z=z*{{F(n.Scale)}}-{{V(n.Offset * (n.Scale - 1f))}}; sp*={{F(n.Scale)}}; trap=fmin(trap,(float4)(fabs(z),length(z)));
            }
            return mk((length(z)-1.0f)/sp,{{V(n.Color)}},trap);
            """;

        /// <summary>
        /// min and fixedMin are squared radii. Inside min, the sphere fold scales by fixedMin/min;
        /// MinRadius .5 and FixedRadius 1 give 4. dr uses the largest AxisScale component.
        /// JuliaMode makes c constant instead of following p.
        /// </summary>
        private static string Mandelbox(MandelboxNode n)
        {
            float min = n.MinRadius * n.MinRadius, fixedMin = n.FixedRadius * n.FixedRadius, maxScale = MathF.Max(n.AxisScale.X, MathF.Max(n.AxisScale.Y, n.AxisScale.Z));
            return $$"""
                float3 z=p; float dr=1.0f; float4 trap=(float4)(FLT_MAX); float3 c={{(n.JuliaMode ? V(n.Julia) : "p+" + V(n.Julia))}};
                for(int i=0;i<{{n.Iterations}};i++){
                 float3 lo=z-{{V(n.BoxFoldCenter)}}; z=clamp(lo,(float3)({{F(-n.FoldLimit)}}),(float3)({{F(n.FoldLimit)}}))*2.0f-lo+{{V(n.BoxFoldCenter)}};
                 float3 sl=z-{{V(n.SphereFoldCenter)}}; float r2=dot(sl,sl); float m=r2<{{F(min)}}?{{F(fixedMin / min)}}:r2<{{F(fixedMin)}}?{{F(fixedMin)}}/fmax(r2,1e-8f):1.0f;
                 z=sl*m+{{V(n.SphereFoldCenter)}}; dr*=fabs(m); z=rot3(z,{{V(n.RotationRadians)}})*{{V(n.AxisScale)}};
                 z=z*{{F(n.Scale)}}+c; dr=dr*{{F(MathF.Abs(n.Scale))}}*{{F(maxScale)}}+1.0f; trap=fmin(trap,(float4)(fabs(z),sqrt(r2)));
                }
                return mk(0.5f*length(z)/fmax(fabs(dr),1e-8f),{{V(n.Color)}},trap);
                """;
        }

        /// <summary>
        /// Same squared-radius sphere fold as Mandelbox, with the box fold at the origin and c
        /// scaled by CScale outside JuliaMode.
        /// </summary>
        private static string KaliSet(KaliSetNode n)
        {
            float min = n.MinRadius * n.MinRadius, fixedMin = n.FixedRadius * n.FixedRadius;
            return $$"""
                float3 z=p; float dr=1.0f; float4 trap=(float4)(FLT_MAX); float3 c={{(n.JuliaMode ? V(n.Julia) : $"p*{V(n.CScale)}+{V(n.Julia)}")}};
                for(int i=0;i<{{n.Iterations}};i++){
                 z=clamp(z,(float3)({{F(-n.FoldLimit)}}),(float3)({{F(n.FoldLimit)}}))*2.0f-z; float r2=dot(z,z);
                 float m=r2<{{F(min)}}?{{F(fixedMin / min)}}:r2<{{F(fixedMin)}}?{{F(fixedMin)}}/fmax(r2,1e-8f):1.0f; z*=m; dr*=fabs(m);
                 z=z*{{F(n.Scale)}}+c+{{V(n.Offset)}}; dr=dr*{{F(MathF.Abs(n.Scale))}}+1.0f; trap=fmin(trap,(float4)(fabs(z),sqrt(r2)));
                }
                return mk(0.35f*length(z)/fmax(dr,1e-8f),{{V(n.Color)}},trap);
                """;
        }

        /// <summary>
        /// Each swap with negation reflects across a plane such as x + y = 0, folding space into
        /// one wedge before scaling about Offset.
        /// </summary>
        private static string Sierpinski(SierpinskiNode n) => $$"""
            float3 z=p; float dr=1.0f; float4 trap=(float4)(FLT_MAX); float t;
            for(int i=0;i<{{n.Iterations}};i++){
             if(z.x+z.y<0.0f){t=z.x;z.x=-z.y;z.y=-t;} if(z.x+z.z<0.0f){t=z.x;z.x=-z.z;z.z=-t;} if(z.y+z.z<0.0f){t=z.y;z.y=-z.z;z.z=-t;}
             z=z*{{F(n.Scale)}}-{{V(n.Offset * (n.Scale - 1f))}}; dr*={{F(n.Scale)}}; trap=fmin(trap,(float4)(fabs(z),length(z)));
            }
            return mk((length(z)-1.0f)/dr,{{V(n.Color)}},trap);
            """;

        /// <summary>
        /// Quaternion squaring with w as the real part: (2w*xyz, w*w - |xyz|^2). The derivative
        /// uses the largest AxisScale component.
        /// </summary>
        private static string QuaternionJulia(QuaternionJuliaNode n) => $$"""
            float4 z=(float4)(p,{{F(n.SliceW)}}); float dr=1.0f; float4 trap=(float4)(FLT_MAX);
            for(int i=0;i<{{n.Iterations}};i++){
             float3 xyz=z.xyz; float radius=length(z); trap=fmin(trap,(float4)(fabs(xyz),radius)); if(radius>{{F(n.Bailout)}}) break;
             dr=2.0f*radius*dr*{{F(MathF.Max(n.AxisScale.X, MathF.Max(n.AxisScale.Y, n.AxisScale.Z)))}}+1.0f;
             z=(float4)(2.0f*z.w*xyz*{{V(n.AxisScale)}},z.w*z.w-dot(xyz,xyz))+{{V(n.Constant)}}; z=rot4(z,{{V(n.RotationA)}},{{V(n.RotationB)}});
            }
            float lz=fmax(length(z),1e-6f);
            return mk(0.14f*log(lz)*lz/fmax(dr,1e-6f),{{V(n.Color * new Vector3(.8f, 1.05f, 1.2f))}},trap);
            """;

        /// <summary>
        /// The twist factor stays between .44 and 1 and scales each step's radius by the new polar
        /// angle.
        /// </summary>
        private static string TrigBulb(TrigBulbNode n) => $$"""
            float3 z=p; float dr=1.0f; float4 trap=(float4)(FLT_MAX);
            for(int i=0;i<{{n.Iterations}};i++){
             float radius=fmax(length(z),1e-7f); trap=fmin(trap,(float4)(fabs(z),radius)); if(radius>{{F(n.Bailout)}}) break;
             float phi=atan2(sqrt(z.x*z.x+z.y*z.y),z.z)*{{F(n.Power)}}; float theta=atan2(z.y,z.x)*{{F(n.Power)}}; float sp=sin(phi);
             float r=pow(radius,{{F(n.Power)}}); dr=pow(radius,{{F(n.Power - 1f)}})*{{F(MathF.Abs(n.Power))}}*dr+1.0f; float twist=0.72f+0.28f*cos(phi);
             z=r*twist*(float3)(sp*cos(theta),sp*sin(theta),cos(phi))+p+{{V(n.Julia)}};
            }
            float lz=fmax(length(z),1e-7f);
            return mk(0.15f*log(lz)*lz/fmax(dr,1e-7f),{{V(n.Color)}},trap);
            """;

        /// <summary>
        /// 2D Mandelbrot in xy, bounded to |z| &lt;= HalfHeight. Points that never escape get a
        /// slightly negative sheet distance, so they count as inside. The escape test compares
        /// squared magnitudes against Bailout squared.
        /// </summary>
        private static string MandelbrotExtrusion(MandelbrotExtrusionNode n) => $$"""
            float2 c=p.xy+{{V(n.COffset)}}, z=(float2)(0.0f), dz=(float2)(0.0f); float4 trap=(float4)(FLT_MAX); int i=0;
            for(;i<{{n.Iterations}};i++){
             dz=2.0f*cmul(z,dz)+(float2)(1.0f); z=cmul(z,z)+c; trap=fmin(trap,(float4)(fabs(z.x),fabs(z.y),i/(float){{n.Iterations}},length(z)));
             if(dot(z,z)>{{F(n.Bailout * n.Bailout)}}) break;
            }
            float dr=fmax(length(z),1e-8f); float sheet=i=={{n.Iterations}}?-1e-3f:0.5f*log(dr)*dr/fmax(length(dz),1e-8f); float hd=fabs(p.z)-{{F(n.HalfHeight)}};
            float d=fmin(fmax(sheet,hd),0.0f)+length((float2)(fmax(sheet,0.0f),fmax(hd,0.0f)));
            return mk(d,mix({{V(n.Color * .5f)}},{{V(n.Color * 1.4f)}},i/(float){{n.Iterations}}),trap);
            """;

        /// <summary>
        /// third is plus or minus 1/3 as NegativeThird chooses; the y fold sits at YFold*Scale/3.
        /// </summary>
        private static string KochIfs(KochIfsNode n)
        {
            float third = (n.NegativeThird ? -1f : 1f) / 3f;
            return $$"""
                float3 z=p; float de=1.0f, dist=FLT_MAX; float4 trap=(float4)(FLT_MAX); float t, y={{F(n.YFold * n.Scale / 3f)}};
                for(int i=0;i<{{n.Iterations}};i++){
                 z={{Mask(n.AbsMask, "z")}}; if(z.y>z.x){t=z.x;z.x=z.y;z.y=t;} z.y=y-fabs(z.y-y); z.x+={{F(third)}};
                 if(z.z>z.x){t=z.x;z.x=z.z;z.z=t;} z.x-={{F(2f * third)}}; if(z.z>z.x){t=z.x;z.x=z.z;z.z=t;} z.x+={{F(third)}};
                 z-={{V(n.Offset)}}; z*={{F(n.Scale)}}; de=de*{{F(MathF.Abs(n.Scale))}}+1.0f; z+={{V(n.Offset)}}; z=rot3(z,{{V(n.Rotation)}});
                 dist=fmin(dist,length(z)/fmax(de,1e-6f)-{{F(n.SurfaceRadius)}}); trap=fmin(trap,(float4)(fabs(z),length(z)));
                }
                return mk(dist,{{V(n.Color)}},trap);
                """;
        }

        /// <summary>
        /// k is at least 1, so the inversion only enlarges points inside InversionRadius. DeTweak
        /// takes the place of the usual +1 in the derivative.
        /// </summary>
        private static string PseudoKleinian(PseudoKleinianNode n) => $$"""
            float3 z=p; float de=1.0f; float4 trap=(float4)(FLT_MAX);
            for(int i=0;i<{{n.Iterations}};i++){
             z=clamp(z,{{V(-n.BoxSize)}},{{V(n.BoxSize)}})*2.0f-z; float r2=fmax(dot(z,z),1e-8f); float k=fmax({{F(n.InversionRadius)}}/r2,1.0f);
             z=rot3(z*k*{{F(n.Scale)}},{{V(n.Rotation)}})+{{V(n.Offset)}}; de=de*fabs(k*{{F(n.Scale)}})+{{F(n.DeTweak)}}; trap=fmin(trap,(float4)(fabs(z),sqrt(r2)));
            }
            float cyl=sqrt(z.x*z.x+z.y*z.y); float sr=fmax(length(z),1e-6f); float sph=fabs(cyl*z.z)/sr-{{F(n.Thickness)}};
            return mk(0.28f*fmax(cyl-{{F(n.BoxSize.X * 3.5f)}},sph)/fmax(fabs(de),1e-6f),{{V(n.Color)}},trap);
            """;

        /// <summary>
        /// The fold threshold compares the squared radius with sqrt(MinRadius), and c is added with
        /// x and y swapped. Julia mode uses a .3 factor instead of .08.
        /// </summary>
        private static string AmazingSurface(AmazingSurfaceNode n) => $$"""
            float3 z=p; float dr=1.0f; float4 trap=(float4)(FLT_MAX); float3 c={{(n.JuliaMode ? V(n.Julia) : "p+" + V(n.Julia))}};
            for(int i=0;i<{{n.Iterations}};i++){
             z.x=fabs(z.x+{{F(n.Fold)}})-fabs(z.x-{{F(n.Fold)}})-z.x; z.y=fabs(z.y+{{F(n.Fold)}})-fabs(z.y-{{F(n.Fold)}})-z.y;
             float r2={{(n.CylindricalFold ? "z.x*z.x+z.y*z.y" : "dot(z,z)")}}; float m={{F(MathF.Sqrt(n.MinRadius))}}; float fold=r2<m?m:fmin(r2,1.0f);
             float t={{F(n.Scale)}}/fmax(fold,1e-7f); z*=(t-1.0f)*{{F(n.Scale1)}}+1.0f; dr=dr*fabs(t)+1.0f; z+=(float3)(c.y,c.x,c.z)*{{V(n.CScale)}};
             z=rot3(z,{{V(n.Rotation)}}); trap=fmin(trap,(float4)(fabs(z),sqrt(fmax(r2,0.0f))));
            }
            return mk({{F(n.JuliaMode ? 0.3f : 0.08f)}}*length(z)/fmax(dr,1e-6f),{{V(n.Color)}},trap);
            """;

        /// <summary>
        /// Distance to a cylinder of radius Fold.X and half height Fold.Z, shrunk by .4 and by the
        /// derivative.
        /// </summary>
        private static string JosKleinian(JosKleinianNode n) => $$"""
            float3 z=p; float dr=1.0f; float4 trap=(float4)(FLT_MAX);
            for(int i=0;i<{{n.Iterations}};i++){
             z=clamp(z,{{V(-n.Fold)}},{{V(n.Fold)}})*2.0f-z; float r2=fmax(dot(z,z),1e-7f); float t=fmax({{F(n.MinRadius)}}/r2,1.0f);
             z=rot3(z*t*{{F(n.Scale)}},{{V(n.Rotation)}})+p+{{V(n.Julia)}}; dr=dr*fabs(t*{{F(n.Scale)}})+1.0f; trap=fmin(trap,(float4)(fabs(z),sqrt(r2)));
            }
            float rr=sqrt(z.x*z.x+z.y*z.y); float d=fmax(rr-{{F(n.Fold.X)}},fabs(z.z)-{{F(n.Fold.Z)}})*0.4f;
            return mk(d/fmax(dr,1e-6f),{{V(n.Color)}},trap);
            """;

        /// <summary>
        /// Inside FoldRadius the point is inverted and dr grows by the same factor, keeping the
        /// estimate consistent.
        /// </summary>
        private static string SphereIfs(SphereIfsNode n) => $$"""
            float3 z=p; float dr=1.0f; float4 trap=(float4)(FLT_MAX);
            for(int i=0;i<{{n.Iterations}};i++){
             float r2=fmax(dot(z,z),1e-8f); if(r2<{{F(n.FoldRadius * n.FoldRadius)}}){ z*={{F(n.FoldRadius * n.FoldRadius)}}/r2; dr*={{F(n.FoldRadius * n.FoldRadius)}}/r2; }
             z=fabs(z)*{{F(n.Scale)}}-{{V(n.Offset * (n.Scale - 1))}}; dr*={{F(n.Scale)}}; trap=fmin(trap,(float4)(fabs(z),sqrt(r2)));
            }
            return mk((length(z)-{{F(n.Radius)}})/dr,{{V(n.Color)}},trap);
            """;

        /// <summary>
        /// The final shape is a rounded box of half size Fold, divided by the total scale.
        /// </summary>
        private static string BoxIfs(BoxIfsNode n) => $$"""
            float3 z=p; float dr=1.0f; float4 trap=(float4)(FLT_MAX);
            for(int i=0;i<{{n.Iterations}};i++){ z=clamp(z,{{V(-n.Fold)}},{{V(n.Fold)}})*2.0f-z; z=fabs(z)*{{F(n.Scale)}}-{{V(n.Offset * (n.Scale - 1))}}; dr*={{F(n.Scale)}}; trap=fmin(trap,(float4)(fabs(z),length(z))); }
            float3 d=fabs(z)-{{V(n.Fold)}}; float sd=length(fmax(d,(float3)(0.0f)))+fmin(fmax(d.x,fmax(d.y,d.z)),0.0f)-{{F(n.Round)}};
            return mk(sd/dr,{{V(n.Color)}},trap);
            """;

        /// <summary>
        /// Cubic mode grows the derivative by 3*len^2, every other mode by 2*len. DeSafety scales
        /// the final estimate.
        /// </summary>
        private static string HypercomplexJulia(HypercomplexJuliaNode n) => $$"""
            float4 z=(float4)(p,{{F(n.SliceW)}}); float der=1.0f; float4 trap=(float4)(FLT_MAX);
            for(int i=0;i<{{n.Iterations}};i++){
             float len=fmax(length(z),1e-7f); trap=fmin(trap,(float4)(fabs(z.xyz),len)); if(len>{{F(n.Bailout)}}) break;
             z=hyper_iterate(z,{{(int)n.Mode}},{{V(n.AxisScale)}})+{{V(n.Constant)}}; z=rot4(z,{{V(n.RotationA)}},{{V(n.RotationB)}});
             der=({{(n.Mode == HypercomplexMode.QuaternionCubic ? "3.0f*len*len" : "2.0f*len")}})*der+1.0f;
            }
            float f=fmax(length(z),1e-6f);
            return mk({{F(n.DeSafety)}}*0.5f*log(f)*f/fmax(der,1e-6f),{{V(n.Color)}},trap);
            """;

        /// <summary>
        /// Steps are emitted in list order and run only inside their iteration range on each loop.
        /// hasEscape and hasDifs are set by the steps that actually run, and they choose between
        /// the escape-time, sphere-bound and DIFS distances.
        /// </summary>
        private static string FormulaSequence(FormulaSequenceNode n)
        {
            var steps = new StringBuilder();
            foreach (var s in n.Steps)
            {
                // The range runs from max(0, start) to max(start, end), so an end before the start
                // runs only the start iteration. Braces scope each step's locals, so steps can
                // reuse names. A non-finite z returns distance 10000 at once.
                steps.Append($"  if(it>={Math.Max(0, s.StartIteration)}&&it<={Math.Max(s.StartIteration, s.EndIteration)}){{ {FormulaStep(s)} if(!finite3(z)) return mk(10000.0f,{V(n.ColorA)},mn); }}\n");
            }
            return $$"""
                float3 z=p; float3 c={{(n.JuliaMode ? V(n.Julia) : "p+" + V(n.Julia))}}; float der=1.0f, ds=1.0f, dist=FLT_MAX; float4 mn=(float4)(FLT_MAX);
                int escaped=0, escapeIteration={{n.Iterations}}, hasDifs=0, hasEscape=0;
                for(int it=0;it<{{n.Iterations}};it++){
                {{steps}}  float r=length(z); mn=fmin(mn,(float4)(fabs(z),fmin(r,1000000.0f))); if(r>{{F(n.Bailout)}}){escaped=1;escapeIteration=it;break;}
                }
                float rr=fmax(length(z),1e-6f);
                float bounded=hasEscape&&escaped?0.5f*log(rr)*rr/fmax(fabs(der),1e-6f):(rr-{{F(n.SurfaceRadius)}})/fmax(fabs(der),1e-6f);
                float sg=hasDifs?dist:bounded; if(hasDifs&&hasEscape&&escaped) sg=fmin(sg,bounded); sg*={{F(n.DeSafety)}};
                float w=clamp((escapeIteration+fmin(mn.w,{{F(n.Bailout)}})/{{F(n.Bailout)}})/{{F(Math.Max(n.Iterations, 1))}},0.0f,1.0f);
                return mk(sg,mix({{V(n.ColorA)}},{{V(n.ColorB)}},w),mn);
                """;
        }

        private static string FormulaStep(FormulaStep s)
        {
            // A zero A means scale 1 on every axis for the constant terms.
            var constant = s.A == Vector3.Zero ? Vector3.One : s.A;
            switch (s.Kind)
            {
                case FormulaStepKind.AbsSymmetry: return $"z={Mask(s.A, "z")};";
                // Reflects when z lies more than X behind the plane through B with normal A.
                case FormulaStepKind.DotFold: { var n = Unit(s.A, 1e-10f, Vector3.UnitX); return $"float m=dot(z-{V(s.B)},{V(n)})-{F(s.X)}; if(m<0.0f) z-=2.0f*m*{V(n)};"; }
                // The half size is at least 1e-4 on each axis.
                case FormulaStepKind.BoxFold: { var size = Vector3.Max(Vector3.Abs(s.A), new(1e-4f)); return $"float3 q=z-{V(s.B)}; z=clamp(q,{V(-size)},{V(size)})*2.0f-q+{V(s.B)};"; }
                case FormulaStepKind.SphereFold:
                {
                    // inner is at least 1e-4 and outer strictly above it, which keeps the inner
                    // scale finite; X .5 and Y 1 give 4.
                    float inner = MathF.Max(MathF.Abs(s.X), 1e-4f), outer = MathF.Max(MathF.Abs(s.Y), inner + 1e-4f);
                    return $"float3 q=z-{V(s.A)}; float r2=fmax(dot(q,q),1e-9f); float sc=r2<{F(inner * inner)}?{F(outer * outer / (inner * inner))}:r2<{F(outer * outer)}?{F(outer * outer)}/r2:1.0f; z=q*sc+{V(s.A)}; der*=fabs(sc); ds*=fabs(sc);";
                }
                case FormulaStepKind.Rotate:
                {
                    var axis = Unit(s.A, 1e-10f, Vector3.UnitZ);
                    // The twist is emitted only when non-negligible; it precesses the axis about B
                    // by Z*it.
                    string twist = MathF.Abs(s.Z) > 1e-8f ? $"ax=qrot(ax,{V(Unit(s.B, 1e-10f, Vector3.UnitY))},{F(s.Z)}*it);" : "";
                    return $"float3 ax={V(axis)}; {twist} z=qrot(z,ax,{F(s.X)}+{F(s.Y)}*it);";
                }
                case FormulaStepKind.ScaleOffset:
                {
                    string exponent = MathF.Abs(s.Z) < 1e-7f ? "1.0f" : $"pown({F(s.Z)},it)";
                    // a = X*Y^it, with Y near zero treated as 1. An |a| below 1e-4 is pushed to
                    // plus or minus 1e-4, and zero to +1e-4, so der and ds never collapse. A is
                    // weighted by Z^it, or by 1 when Z is near zero.
                    return $"float a={F(s.X)}*pown({F(MathF.Abs(s.Y) < 1e-7f ? 1f : s.Y)},it); if(fabs(a)<1e-4f) a=copysign(1e-4f,a==0.0f?1.0f:a); z=z*a+{V(s.A)}*{exponent}+{V(s.B)}; der=der*fabs(a)+{F(MathF.Abs(s.W))}; ds*=fabs(a);";
                }
                case FormulaStepKind.AddConstant: return $"z+=c*{V(constant)}+{V(s.B)}; der+={F(MathF.Abs(s.X))};";
                case FormulaStepKind.MandelbulbPower:
                {
                    // A power near zero means 8; other values are clamped to .1..32.
                    float power = Math.Clamp(MathF.Abs(s.X) < .01f ? 8 : s.X, .1f, 32);
                    return $"hasEscape=1; float r=fmax(length(z),1e-7f); float th=acos(clamp(z.z/r,-1.0f,1.0f)); float ph=atan2(z.y,z.x); der=pow(r,{F(power - 1)})*{F(MathF.Abs(power))}*der+1.0f; float rp=pow(r,{F(power)}); th=th*{F(power)}+{F(s.Y)}; ph=ph*{F(power)}+{F(s.Z)}; z=rp*(float3)(sin(th)*cos(ph),sin(th)*sin(ph),cos(th))+c*{V(constant)}+{V(s.B)};";
                }
                default:
                {
                    // Every other kind maps to a DIFS shape, Box when none matches.
                    var shape = s.Kind switch { FormulaStepKind.DifsKnot => DifsShape.Knot, FormulaStepKind.DifsHelix => DifsShape.Helix, FormulaStepKind.DifsCayley => DifsShape.Cayley, FormulaStepKind.DifsGreek => DifsShape.Greek, FormulaStepKind.DifsSupershape => DifsShape.Supershape, FormulaStepKind.DifsSphere => DifsShape.Sphere, _ => DifsShape.Box };
                    // Dividing by ds maps the DIFS distance back out of the folded space.
                    return $"hasDifs=1; float dz=difs_distance({(int)shape},z,{F(s.X)},{F(s.Y)},{F(s.Z)},{F(s.W)},{V(s.A)},{V(s.B)}); dist=fmin(dist,dz/fmax(ds,1e-7f));";
                }
            }
        }

        /// <summary>
        /// Box fold about Center, then fold_apply. ds multiplies the per-iteration scales so the
        /// child distance can be divided back. Contain intersects with the box at the unfolded
        /// point o.
        /// </summary>
        private string BoxFold(BoxFoldNode n) => $$"""
            float3 o=p; float ds=1.0f, s;
            for(int i=0;i<{{n.Iterations}};i++){ float3 l=p-{{V(n.Center)}}; l=clamp(l,{{V(-n.Limit)}},{{V(n.Limit)}})*2.0f-l; l=fold_apply(l,i,{{FoldArgs(n.Transform)}},&s); ds*=s; p=l+{{V(n.Center)}}; }
            Sample r={{Emit(n.Child)}}(p); float d=r.d/ds;
            {{(n.Contain ? $"float3 dl=fabs(o-{V(n.Center)})-{V(n.Limit)}; d=fmax(d,length(fmax(dl,(float3)(0.0f)))+fmin(fmax(dl.x,fmax(dl.y,dl.z)),0.0f));" : "")}}
            return with_d(r,d);
            """;

        private string SphereFold(SphereFoldNode n)
        {
            // Squared radii as in Mandelbox. Each iteration's scale includes both the fold factor
            // and the transform scale.
            float min2 = n.MinRadius * n.MinRadius, fixed2 = n.FixedRadius * n.FixedRadius;
            return $$"""
                float3 o=p; float ds=1.0f, s;
                for(int i=0;i<{{n.Iterations}};i++){ float3 l=p-{{V(n.Center)}}; float r2=dot(l,l); float sc=r2<{{F(min2)}}?{{F(fixed2 / min2)}}:(r2<{{F(fixed2)}}?{{F(fixed2)}}/fmax(r2,1e-8f):1.0f); l=fold_apply(l*sc,i,{{FoldArgs(n.Transform)}},&s); p=l+{{V(n.Center)}}; ds*=fabs(sc)*s; }
                Sample r={{Emit(n.Child)}}(p); float d=r.d/fmax(ds,1e-8f);
                {{(n.Contain ? $"d=fmax(d,length(o-{V(n.Center)})-{F(n.FixedRadius)});" : "")}}
                return with_d(r,d);
                """;
        }

        /// <summary>
        /// Points outside the boundary are reflected through it along a central-difference
        /// gradient, at seven boundary evaluations per iteration. Points inside are left alone. The
        /// boundary function is emitted once and called from every site.
        /// </summary>
        private string BoundaryFold(SdfBoundaryFoldNode n)
        {
            string b = Emit(n.Boundary), c = Emit(n.Child);
            return $$"""
                float3 o=p; const float h=0.0025f;
                for(int i=0;i<{{n.Iterations}};i++){
                 float d={{b}}(p).d; if(d<=0.0f) continue;
                 float3 g=(float3)({{b}}(p+(float3)(h,0.0f,0.0f)).d-{{b}}(p-(float3)(h,0.0f,0.0f)).d,{{b}}(p+(float3)(0.0f,h,0.0f)).d-{{b}}(p-(float3)(0.0f,h,0.0f)).d,{{b}}(p+(float3)(0.0f,0.0f,h)).d-{{b}}(p-(float3)(0.0f,0.0f,h)).d);
                 float3 n=dot(g,g)<1e-10f?(float3)(0.0f,0.0f,1.0f):normalize(g); p-=2.0f*d*n;
                }
                Sample r={{c}}(p);
                {{(n.Contain ? $"r.d=fmax(r.d,{b}(o).d);" : "")}}
                return r;
                """;
        }

        /// <summary>
        /// Mirrors MultiPlaneFoldNode.Evaluate with the plane loop unrolled; !(d&gt;=-1e-6f) keeps
        /// the same tolerance.
        /// </summary>
        private string MultiPlaneFold(MultiPlaneFoldNode n)
        {
            var planes = new StringBuilder();
            foreach (var (origin, normal) in n.Planes) planes.Append($"d=dot(p-{V(origin)},{V(normal)}); if(!(d>=-1e-6f)){{p-=2.0f*d*{V(normal)};moved=1;}} ");
            var contain = new StringBuilder();
            if (n.Contain) foreach (var (origin, normal) in n.Planes) contain.Append($"dist=fmax(dist,-dot(o-{V(origin)},{V(normal)})); ");
            return $$"""
                float3 o=p; float sc=1.0f, s, d;
                for(int it=0;it<{{(n.Transform.IsIdentity ? 1 : n.Iterations)}};it++){
                 for(int pass=0;pass<{{n.ResolvePasses}};pass++){ int moved=0; {{planes}}if(!moved) break; }
                 p=fold_apply(p-{{V(n.Center)}},it,{{FoldArgs(n.Transform)}},&s)+{{V(n.Center)}}; sc*=s;
                }
                Sample r={{Emit(n.Child)}}(p); float dist=r.d/fmax(sc,1e-8f); {{contain}}
                return with_d(r,dist);
                """;
        }

        private string Boolean(BooleanNode n)
        {
            // Children are combined left to right, so Difference with three children subtracts
            // both later children from the first.
            var names = n.Children.Select(Emit).ToArray();
            string combine = n.Mode switch
            {
                BooleanMode.Union => "b_union(a,{0})",
                BooleanMode.Intersection => "b_inter(a,{0})",
                BooleanMode.Difference => "b_diff(a,{0})",
                BooleanMode.SmoothUnion => "b_smooth(a,{0},0,0," + F(n.Smoothness) + ")",
                BooleanMode.SmoothIntersection => "b_smooth(a,{0},1,0," + F(n.Smoothness) + ")",
                BooleanMode.SmoothDifference => "b_smooth(a,{0},1,1," + F(n.Smoothness) + ")",
                _ => "a",
            };
            // The {0} in the combine template is replaced by each child's call.
            return $"Sample a={names[0]}(p); " + string.Concat(names.Skip(1).Select(c => "a=" + string.Format(CultureInfo.InvariantCulture, combine, c + "(p)") + "; ")) + "return a;";
        }

        private string Transform(TransformNode n)
        {
            // Matches Vector3.Transform(p, LocalFromWorld) for the row-vector layout of Matrix4x4:
            // x = p.x*M11 + p.y*M21 + p.z*M31 + M41. DistanceScale corrects the distance for
            // scaling.
            var m = n.LocalFromWorld;
            return $"float3 q=(float3)(p.x*{F(m.M11)}+p.y*{F(m.M21)}+p.z*{F(m.M31)}+{F(m.M41)},p.x*{F(m.M12)}+p.y*{F(m.M22)}+p.z*{F(m.M32)}+{F(m.M42)},p.x*{F(m.M13)}+p.y*{F(m.M23)}+p.z*{F(m.M33)}+{F(m.M43)}); Sample r={Emit(n.Child)}(q); r.d=r.d*{F(n.DistanceScale)}; return r;";
        }

        private static string RepeatAxis(string x, float period, float limit)
        {
            // A near-zero period leaves the axis unrepeated.
            if (MathF.Abs(period) < 1e-6f) return x;
            string c = $"rint({x}/{F(period)})";
            // A negative limit repeats without bound; otherwise the cell index is clamped. With
            // period 2, x = 4.6 is in cell 2 and maps to .6; with limit 1 it stays in cell 1 and
            // maps to 2.6.
            if (limit >= 0) c = $"clamp({c},{F(-limit)},{F(limit)})";
            return $"{x}-{F(period)}*{c}";
        }

        /// <summary>
        /// Evaluates Copies rotations about Z at equal angles plus TwistRadians and keeps the
        /// nearest sample; the first copy seeds best. Mirror adds an x-flipped copy of each.
        /// </summary>
        private string SymmetryCompound(SymmetryCompoundNode n) => $$"""
            Sample best, r; float3 q;
            for(int i=0;i<{{n.Copies}};i++){
             float angle={{F(n.TwistRadians)}}+i*6.2831855f/{{n.Copies}}; float c=cos(angle),s=sin(angle); q=(float3)(c*p.x-s*p.y,s*p.x+c*p.y,p.z);
             r={{Emit(n.Child)}}(q); if(i==0||r.d<best.d) best=r;
             {{(n.Mirror ? $"q.x=-q.x; r={Emit(n.Child)}(q); if(r.d<best.d) best=r;" : "")}}
            }
            return best;
            """;

        private string FieldFusion(FieldFusionNode n)
        {
            // st is the signed strength and s its magnitude. Most modes divide by 1 + s so the
            // fused field does not step faster than its inputs.
            string a = Emit(n.A), b = Emit(n.B), st = F(n.Strength), s = F(MathF.Abs(n.Strength));
            string value = n.Mode switch
            {
                FusionMode.Add => $"(x+{st}*y)/(1.0f+{s})",
                FusionMode.Subtract => $"(x-{st}*y)/(1.0f+{s})",
                FusionMode.Multiply => $"x*y*{st}/({s}*(fabs(x)+fabs(y))+1e-4f)",
                FusionMode.Divide => $"x/(1.0f+{s}*fabs(y))",
                FusionMode.AbsoluteDifference => $"fabs(x-{st}*y)/(1.0f+{s})",
                FusionMode.Minimum => $"fmin(x,{st}*y)/fmax(1.0f,{s})",
                FusionMode.Maximum => $"fmax(x,{st}*y)/fmax(1.0f,{s})",
                _ => "x",
            };
            // blend_phys treats -1 as unset, so a material set on only one side survives.
            return $"Sample sa={a}(p), sb={b}(p); float x=sa.d, y=sb.d; Sample r; r.d=({value})*{F(n.Safety)}; r.albedo=mix(sa.albedo,sb.albedo,0.5f); r.trap=mix(sa.trap,sb.trap,0.5f); r.density=fmax(sa.density,sb.density); r.surface=fmax(sa.surface,sb.surface); r.metallic=blend_phys(sa.metallic,sb.metallic); r.roughness=blend_phys(sa.roughness,sb.roughness); r.transmission=blend_phys(sa.transmission,sb.transmission); r.ior=blend_phys(sa.ior,sb.ior); return r;";
        }

        /// <summary>
        /// Displaces the target along the controller's gradient by tanh of its trap sum, bounded by
        /// Strength. The divisor 1 + |Strength|*max(1,|Feedback|)*2 is 4 for Strength .5 and
        /// Feedback 3.
        /// </summary>
        private string OrbitWarp(OrbitWarpNode n)
        {
            string c = Emit(n.Controller), t = Emit(n.Target);
            return $$"""
                const float h=0.0125f; float4 trap={{c}}(p).trap;
                float3 g=(float3)({{c}}(p+(float3)(h,0.0f,0.0f)).d-{{c}}(p-(float3)(h,0.0f,0.0f)).d,{{c}}(p+(float3)(0.0f,h,0.0f)).d-{{c}}(p-(float3)(0.0f,h,0.0f)).d,{{c}}(p+(float3)(0.0f,0.0f,h)).d-{{c}}(p-(float3)(0.0f,0.0f,h)).d);
                float3 dir=dot(g,g)<1e-10f?(float3)(0.0f,0.0f,1.0f):normalize(g); float disp=tanh((trap.x+trap.y+trap.z)*{{F(MathF.Abs(n.Feedback))}})*{{F(n.Strength)}};
                Sample r={{t}}(p+dir*disp); r.d/={{F(1 + MathF.Abs(n.Strength) * MathF.Max(1, MathF.Abs(n.Feedback)) * 2f)}}; return r;
                """;
        }

        /// <summary>
        /// o keeps the unwarped point for the Bend stretch and the ClipBox test. The default
        /// after-step divides by stretch only when Bend raised it above 1.
        /// </summary>
        private string DomainTransform(DomainTransformNode n)
        {
            var normal = Unit(n.A, 1e-10f, Vector3.UnitX);
            string before = n.Mode switch
            {
                DomainTransformMode.AbsSymmetry => $"p=(float3)({(n.A.X > .5f ? $"fabs(p.x-{F(n.B.X)})+{F(n.B.X)}" : "p.x")},{(n.A.Y > .5f ? $"fabs(p.y-{F(n.B.Y)})+{F(n.B.Y)}" : "p.y")},{(n.A.Z > .5f ? $"fabs(p.z-{F(n.B.Z)})+{F(n.B.Z)}" : "p.z")});",
                DomainTransformMode.DotSymmetry or DomainTransformMode.Mirror => $"float d=dot(p-{V(n.B)},{V(normal)})-{F(n.Strength)}; if({(n.Mode == DomainTransformMode.Mirror ? "1" : "d<0.0f")}) p-=2.0f*d*{V(normal)};",
                DomainTransformMode.Bend => $"float angle={F(n.Strength)}*p.x+{F(n.Secondary)}; float c=cos(angle),s=sin(angle); p=(float3)(p.x,c*p.y-s*p.z,s*p.y+c*p.z); stretch+={F(MathF.Abs(n.Strength))}*sqrt(o.y*o.y+o.z*o.z);",
                DomainTransformMode.Kaleidoscope => $"float3 l=p-{V(n.B)}; float sector={F(MathF.Tau / Math.Max(n.Count, 1))}; float th=atan2(l.y,l.x)-{F(n.Secondary)}; th=fabs(th-rint(th/sector)*sector); float r=length(l.xy); p=(float3)(cos(th)*r,sin(th)*r,l.z)+{V(n.B)};",
                _ => "",
            };
            // Each clip half extent is at least 1e-4.
            var extent = Vector3.Max(Vector3.Abs(n.A), new Vector3(1e-4f));
            string after = n.Mode switch
            {
                DomainTransformMode.ClipBox => $"float3 clip=fabs(o-{V(n.B)})-{V(extent)}; res.d=fmax(res.d,length(fmax(clip,(float3)(0.0f)))+fmin(fmax(clip.x,fmax(clip.y,clip.z)),0.0f)-{F(n.Strength)});",
                DomainTransformMode.Offset => $"res.d-={F(n.Strength)};",
                _ => "if(stretch>1.0f) res.d/=stretch;",
            };
            return $"float3 o=p; float stretch=1.0f; {before} Sample res={Emit(n.Child)}(p); {after} return res;";
        }

        /// <summary>
        /// Mask modes: 0 linear ramp, 1 checkerboard parity, 2 sine stripes, 3 orbit-trap falloff,
        /// any other value distance bands. Modes 3 and above read s, so the mask must follow the
        /// Sample s declaration.
        /// </summary>
        private static string MaterialMask(int mode, float scale) => mode switch
        {
            0 => "clamp(0.5f+0.5f*field,0.0f,1.0f)",
            1 => $"(float)((((int)floor(p.x*{F(scale)}))+((int)floor(p.y*{F(scale)}))+((int)floor(p.z*{F(scale)})))&1)",
            2 => "0.5f+0.5f*sin(field*6.2831855f)",
            3 => "clamp(exp(-3.0f*(s.trap.x+s.trap.y+s.trap.z)/3.0f),0.0f,1.0f)",
            _ => $"0.5f+0.5f*sin(fabs(s.d)*{F(scale)}*6.2831855f)",
        };

        private static string Ramp(string target, IReadOnlyList<string> values, string type)
        {
            // A single stop needs no interpolation.
            if (values.Count == 1) return $"{target}={values[0]};";
            // Stops are evenly spaced, and the index is capped at count - 2 so t = 1 lands at the
            // end of the last segment. With three stops at t = .75, q = 1.5, halfway between v[1]
            // and v[2].
            return $"{{{type} v[{values.Count}]={{{string.Join(",", values)}}}; float q=clamp(t,0.0f,1.0f)*{values.Count - 1}; int i=min((int)q,{values.Count - 2}); {target}=v[i]+(v[i+1]-v[i])*(q-i);}}";
        }

        private string MaterialRamp(MaterialRampNode n) =>
            $"Sample s={Emit(n.Child)}(p); float field=dot(p,{V(n.Axis)})*{F(n.Scale)}; float t={MaterialMask(n.Mode, n.Scale)}; " +
            Ramp("s.albedo", n.Colors.Select(V).ToArray(), "float3") + " " + Ramp("s.metallic", n.Metallic.Select(F).ToArray(), "float") + " " +
            Ramp("s.roughness", n.Roughness.Select(F).ToArray(), "float") + " " + Ramp("s.transmission", n.Transmission.Select(F).ToArray(), "float") + " " +
            Ramp("s.ior", n.Ior.Select(F).ToArray(), "float") + " return s;";

        /// <summary>
        /// Without KeepSurface, the distance is held at EdgeWidth*.2 or more and surface is 0, so
        /// march never stops here and only picks up density.
        /// </summary>
        private string Volume(VolumeNode n) => $$"""
            Sample s={{Emit(n.Child)}}(p); float ud=fabs(s.d);
            float coverage={{(n.UnsignedFractal ? $"exp(-ud/{F(n.EdgeWidth)})" : $"clamp(-s.d/{F(n.EdgeWidth)},0.0f,1.0f)")}};
            float noise=fbm(p*{{F(n.NoiseScale)}},{{n.Octaves}}); float texture=clamp((noise-{{F(n.Threshold)}})/{{F(MathF.Max(1 - n.Threshold, 1e-4f))}},0.0f,1.0f);
            float density={{F(n.Density)}}*coverage*texture;
            {{(n.KeepSurface ? "" : $"s.d=fmax(fabs(s.d),{F(n.EdgeWidth * .2f)}); s.surface=0.0f;")}} {{(n.KeepSurface ? "s.surface=1.0f;" : "")}} s.density=density; return s;
            """;
    }

    /// <summary>
    /// finite1 tests the exponent bits directly: all ones means infinity or NaN. b_diff returns a
    /// or the negated b, whichever is larger. Material fields below 0 mean unset, and blend_mat and
    /// blend_phys then take the other side. fold_apply precesses the axis by precession*i, rotates,
    /// then scales by scale*scaleMultiplier^i, pushed away from zero to plus or minus 1e-4, and
    /// adds offset*offsetScale^i, writing the absolute scale to distanceScale. fbm divides by 1 -
    /// .5^octaves so the sum spans 0..1.
    /// </summary>
    private const string Prelude = """
typedef struct { float d; float3 albedo; float4 trap; float density; float surface; float metallic; float roughness; float transmission; float ior; } Sample;
Sample mk(float d, float3 c, float4 trap) { Sample s; s.d = d; s.albedo = c; s.trap = trap; s.density = 0.0f; s.surface = 1.0f; s.metallic = -1.0f; s.roughness = -1.0f; s.transmission = -1.0f; s.ior = -1.0f; return s; }
Sample with_d(Sample s, float d) { s.d = d; return s; }
int finite1(float v) { return (as_uint(v) & 0x7f800000u) != 0x7f800000u; }
int finite3(float3 v) { return finite1(v.x) && finite1(v.y) && finite1(v.z); }
float fmodp(float x, float y) { return x - y * floor(x / y); }
float2 cmul(float2 a, float2 b) { return (float2)(a.x * b.x - a.y * b.y, a.x * b.y + a.y * b.x); }
float3 rot3(float3 p, float3 a) { float sx = sin(a.x), cx = cos(a.x), sy = sin(a.y), cy = cos(a.y), sz = sin(a.z), cz = cos(a.z); p = (float3)(p.x, p.y * cx - p.z * sx, p.y * sx + p.z * cx); p = (float3)(p.x * cy + p.z * sy, p.y, -p.x * sy + p.z * cy); return (float3)(p.x * cz - p.y * sz, p.x * sz + p.y * cz, p.z); }
float3 qrot(float3 v, float3 axis, float angle) { float c = cos(angle), s = sin(angle); return v * c + cross(axis, v) * s + axis * dot(axis, v) * (1.0f - c); }
float2 rot2(float x, float y, float angle) { float c = cos(angle), s = sin(angle); return (float2)(x * c + y * s, -x * s + y * c); }
float4 rot4(float4 q, float3 a, float3 b) { float2 r; r = rot2(q.x, q.y, a.x); q.x = r.x; q.y = r.y; r = rot2(q.y, q.z, a.y); q.y = r.x; q.z = r.y; r = rot2(q.x, q.z, a.z); q.x = r.x; q.z = r.y; r = rot2(q.x, q.w, b.x); q.x = r.x; q.w = r.y; r = rot2(q.y, q.w, b.y); q.y = r.x; q.w = r.y; r = rot2(q.z, q.w, b.z); q.z = r.x; q.w = r.y; return q; }
float3 fold_apply(float3 p, int i, float3 axis, float angle, float3 precessionAxis, float precession, float scale, float scaleMultiplier, float3 offset, float offsetScale, float* distanceScale) { if (fabs(precession) > 1e-7f) axis = qrot(axis, precessionAxis, precession * i); p = qrot(p, axis, angle); float s = scale * pown(scaleMultiplier, i); if (fabs(s) < 1e-4f) s = s < 0.0f ? -1e-4f : 1e-4f; *distanceScale = fabs(s); return p * s + offset * pown(offsetScale, i); }
Sample b_union(Sample a, Sample b) { return a.d <= b.d ? a : b; }
Sample b_inter(Sample a, Sample b) { return a.d >= b.d ? a : b; }
Sample b_diff(Sample a, Sample b) { if (a.d >= -b.d) return a; b.d = -b.d; return b; }
float blend_mat(float a, float b, float h) { return a < 0.0f ? b : b < 0.0f ? a : b + (a - b) * h; }
Sample b_smooth(Sample a, Sample b, int invertMin, int invertB, float k) { float A = invertMin ? -a.d : a.d, B = invertB ? -b.d : b.d, Bm = invertMin ? -B : B; float h = clamp(0.5f + 0.5f * (Bm - A) / k, 0.0f, 1.0f), r = Bm + (A - Bm) * h - k * h * (1.0f - h); if (invertMin) r = -r; Sample s; s.d = r; s.albedo = mix(b.albedo, a.albedo, h); s.trap = mix(b.trap, a.trap, h); s.density = fmax(a.density, b.density); s.surface = fmax(a.surface, b.surface); s.metallic = blend_mat(a.metallic, b.metallic, h); s.roughness = blend_mat(a.roughness, b.roughness, h); s.transmission = blend_mat(a.transmission, b.transmission, h); s.ior = blend_mat(a.ior, b.ior, h); return s; }
float blend_phys(float a, float b) { return a < 0.0f ? b : b < 0.0f ? a : 0.5f * (a + b); }
float seg_dist2(float3 p, float3 e) { float t = clamp(dot(e, p) / fmax(dot(e, e), 1e-20f), 0.0f, 1.0f); float3 q = e * t - p; return dot(q, q); }
float tri_dist2(float3 p, float3 a, float3 b, float3 c) { float3 ba = b - a, pa = p - a, cb = c - b, pb = p - b, ac = a - c, pc = p - c; float3 n = cross(ba, ac); int outside = (int)(sign(dot(cross(ba, n), pa)) + sign(dot(cross(cb, n), pb)) + sign(dot(cross(ac, n), pc))) < 2; if (!outside && dot(n, n) > 1e-20f) return dot(n, pa) * dot(n, pa) / dot(n, n); return fmin(fmin(seg_dist2(pa, ba), seg_dist2(pb, cb)), seg_dist2(pc, ac)); }
float noise_hash(float x, float y, float z) { float n = sin(dot((float3)(x, y, z), (float3)(127.1f, 311.7f, 74.7f))) * 43758.5453f; return n - floor(n); }
float value_noise(float3 p) { float3 i = floor(p); float3 f = p - i; f = f * f * ((float3)(3.0f) - 2.0f * f); float c00 = noise_hash(i.x, i.y, i.z) + (noise_hash(i.x + 1, i.y, i.z) - noise_hash(i.x, i.y, i.z)) * f.x; float c10 = noise_hash(i.x, i.y + 1, i.z) + (noise_hash(i.x + 1, i.y + 1, i.z) - noise_hash(i.x, i.y + 1, i.z)) * f.x; float c01 = noise_hash(i.x, i.y, i.z + 1) + (noise_hash(i.x + 1, i.y, i.z + 1) - noise_hash(i.x, i.y, i.z + 1)) * f.x; float c11 = noise_hash(i.x, i.y + 1, i.z + 1) + (noise_hash(i.x + 1, i.y + 1, i.z + 1) - noise_hash(i.x, i.y + 1, i.z + 1)) * f.x; float c0 = c00 + (c10 - c00) * f.y, c1 = c01 + (c11 - c01) * f.y; return c0 + (c1 - c0) * f.z; }
float fbm(float3 p, int octaves) { float sum = 0.0f, amp = 0.5f; for (int i = 0; i < octaves; i++) { sum += amp * value_noise(p); p = p * 2.03f + (float3)(17.1f, 9.2f, 13.7f); amp *= 0.5f; } return clamp(sum / (1.0f - pown(0.5f, octaves)), 0.0f, 1.0f); }
float super_shape(float angle, float om, float n1, float n2, float n3) { float t = pow(fabs(cos(om * angle / 4.0f)), n2) + pow(fabs(sin(om * angle / 4.0f)), n3); return pow(fmax(t, 1e-6f), -1.0f / n1); }
float difs_distance(int shape, float3 p, float x, float y, float z, float w, float3 a, float3 b)
{
    float scale = fmax(fabs(x), 0.0001f); float3 q = p / scale; float raw;
    if (shape == 0) { float radius = fmax(fabs(y), 0.05f), tube = fmax(fabs(z), 0.01f); int wraps = clamp((int)rint(fabs(w)), 1, 24); float t = atan2(q.y, q.x); float3 center = (float3)(radius * cos(t), radius * sin(t), sin(t * wraps) * (a.x == 0.0f ? radius * 0.35f : a.x)); raw = length(q - center) - tube; }
    else if (shape == 1) { float axial = fmax(fabs(y), 0.05f), tube = fmax(fabs(z), 0.01f), pitch = fmax(fabs(w), 0.02f); float angle = atan2(q.y, q.x); float radial = length(q.xy) - axial; float coil = q.z - pitch * angle / 6.2831855f; coil -= rint(coil / pitch) * pitch; raw = length((float2)(radial, coil)) - tube; }
    else if (shape == 2) { float alpha = y == 0.0f ? 1.0f : y, beta = z == 0.0f ? 1.0f : z; float value = q.x * q.x + q.y * q.y + q.z * q.z - 2.0f * alpha * q.x * q.y * q.z - beta; float gradient = length((float3)(2.0f * q.x - 2.0f * alpha * q.y * q.z, 2.0f * q.y - 2.0f * alpha * q.x * q.z, 2.0f * q.z - 2.0f * alpha * q.x * q.y)); raw = fabs(value) / fmax(gradient, 0.2f) - fmax(fabs(w), 0.01f); }
    else if (shape == 3) { int n = clamp((int)rint(fabs(w)), 3, 24); float angle = atan2(q.y, q.x); float sector = 6.2831855f / n; angle = fabs(angle - rint(angle / sector) * sector); float r = length(q.xy); float annulus = fabs(r - fmax(fabs(y), 0.1f)) - fmax(fabs(z), 0.02f); float wedge = fmax(fabs(angle) * r - fmax(fabs(z), 0.02f), fabs(q.z) - fmax(fabs(a.z), 0.08f)); raw = fmax(annulus, wedge); }
    else if (shape == 4) { float m = fmax(fabs(w), 1.0f), n1 = fmax(fabs(a.x), 0.05f), n2 = fmax(fabs(a.y), 0.05f), n3 = fmax(fabs(a.z), 0.05f); float t1 = atan2(q.y, q.x), t2 = atan2(q.z, length(q.xy)); float r = fmax(fabs(y), 0.1f) * super_shape(t1, m, n1, n2, n3) * super_shape(t2, fmax(fabs(b.x), m), fmax(fabs(b.y), n1), fmax(fabs(b.z), n2), n3); raw = length(q) - r; }
    else if (shape == 5) raw = length(q) - fmax(fabs(y), 0.01f);
    else { float3 extent = fmax(fabs(a), (float3)(fmax(fabs(y), 0.01f))); float3 delta = fabs(q) - extent; raw = length(fmax(delta, (float3)(0.0f))) + fmin(fmax(delta.x, fmax(delta.y, delta.z)), 0.0f) - fmax(fabs(z), 0.0f); }
    return raw * scale;
}
float4 hyper_iterate(float4 q, int mode, float3 axis)
{
    if (mode == 0) { float2 a = q.xy, b = q.zw; float2 re = cmul(a, a) - cmul(b, b); float2 ab = 2.0f * cmul(a, b); return (float4)(re.x * axis.x, re.y * axis.y, ab.x * axis.z, ab.y); }
    float3 xyz = q.xyz;
    if (mode == 1) { float4 product = (float4)(2.0f * q.w * xyz, q.w * q.w + xyz.x * xyz.x - xyz.y * xyz.y - xyz.z * xyz.z); return (float4)(product.xyz * axis, product.w); }
    float4 square = (float4)(2.0f * q.w * xyz, q.w * q.w - dot(xyz, xyz)); float3 s = square.xyz;
    if (mode == 3) return (float4)(s * axis, square.w);
    return (float4)((square.w * xyz + q.w * s + cross(s, xyz)) * axis, square.w * q.w - dot(s, xyz));
}
""";

    /// <summary>
    /// march counts a hit only where surface &gt; 0, so volume-only samples are passed through
    /// while densityT records the first sample with density. The hit threshold grows with t beyond
    /// 1000 units, and each step is at least hitEps/2, so the ray always advances. A non-finite
    /// distance ends the ray. Reflections stop after at most four bounces, and roughness 1 drops
    /// the reflection weight to zero. Rows run from frustum.w at y = 0 to frustum.z. Perspective
    /// rays pass through the frustum at the near distance; orthographic rays start on the image
    /// plane. Volume light is composited in front of the surface colour, which is attenuated by the
    /// volume's transmittance. Output is BGRA bytes, with gamma 2.2 on colour but not on alpha.
    /// </summary>
    private const string Renderer = """
typedef struct { int maxSteps; float maxDistance, hitEps, stepScale; float3 lightDir, lightColor; float lightIntensity, specular, metallic, roughness; float3 envColor; float envIntensity; int bounces; float transmission, ior; int colorMode; float ao, fogDensity; float3 fogColor; float volumeDensity, volumeStep; int gradientCount; float3 gradient[8]; } RS;
typedef struct { int found; float t; int steps; Sample s; float densityT; } Hit;
typedef struct { float3 p, n, albedo; float metallic, roughness, transmission, ior; } Surface;
Hit march(float3 ro, float3 rd, const RS* rs)
{
    Hit h; h.found = 0; h.densityT = -1.0f; h.steps = max(rs->maxSteps, 1); h.s = mk(0.0f, (float3)(0.0f), (float4)(0.0f));
    float t = 0.0f;
    for (int i = 0; i < h.steps; i++)
    {
        Sample s = scene(ro + rd * t);
        if (s.density > 0.0f && h.densityT < 0.0f) h.densityT = t;
        float d = s.d;
        if (!finite1(d)) break;
        if (d < rs->hitEps * fmax(1.0f, t * 0.001f) && s.surface > 0.0f) { h.found = 1; h.t = t; h.steps = i; h.s = s; return h; }
        t += fmax(d * rs->stepScale, rs->hitEps * 0.5f);
        if (t > rs->maxDistance) break;
    }
    h.t = t;
    return h;
}
float3 background(float3 ray) { return mix((float3)(0.015f,0.02f,0.03f),(float3)(0.08f,0.11f,0.18f),0.5f+0.5f*ray.z); }
float3 fog(float3 color, float t, const RS* rs) { return mix(color, rs->fogColor, 1.0f - exp(-fmax(rs->fogDensity, 0.0f) * t)); }
float3 scene_normal(float3 p, float epsilon)
{
    float h = fmax(epsilon, 1e-4f);
    float3 n = (float3)(scene(p + (float3)(h, 0.0f, 0.0f)).d - scene(p - (float3)(h, 0.0f, 0.0f)).d, scene(p + (float3)(0.0f, h, 0.0f)).d - scene(p - (float3)(0.0f, h, 0.0f)).d, scene(p + (float3)(0.0f, 0.0f, h)).d - scene(p - (float3)(0.0f, 0.0f, h)).d);
    return dot(n, n) < 1e-20f ? (float3)(0.0f, 0.0f, 1.0f) : normalize(n);
}
float3 cosine_palette(float t) { return (float3)(0.5f + 0.5f * cos(6.2831855f * t), 0.5f + 0.5f * cos(6.2831855f * (t + 0.33f)), 0.5f + 0.5f * cos(6.2831855f * (t + 0.67f))); }
float3 base_color(Sample s, float3 p, float3 n, int steps, const RS* rs)
{
    float3 color = rs->colorMode == 1 ? n * 0.5f + (float3)(0.5f) : rs->colorMode == 2 ? clamp(p * 0.5f + (float3)(0.5f), 0.0f, 1.0f) : rs->colorMode == 3 ? cosine_palette(clamp(s.trap.w, 0.0f, 4.0f) * 0.25f) : rs->colorMode == 4 ? cosine_palette(steps / (float)max(rs->maxSteps, 1) * 4.0f) : s.albedo;
    if (rs->gradientCount < 2 || rs->colorMode == 0) return color;
    int count = min(rs->gradientCount, 8);
    float value = clamp(dot(color, (float3)(0.299f, 0.587f, 0.114f)), 0.0f, 1.0f) * (count - 1);
    int index = min((int)value, count - 2);
    return mix(rs->gradient[index], rs->gradient[index + 1], value - index);
}
Surface surface_at(float3 ro, float3 rd, Hit h, const RS* rs)
{
    Surface s; s.p = ro + rd * h.t; s.n = scene_normal(s.p, fmax(rs->hitEps, 1e-4f)); s.albedo = base_color(h.s, s.p, s.n, h.steps, rs);
    s.metallic = clamp(h.s.metallic >= 0.0f ? h.s.metallic : rs->metallic, 0.0f, 1.0f);
    s.roughness = clamp(h.s.roughness >= 0.0f ? h.s.roughness : rs->roughness, 0.02f, 1.0f);
    s.transmission = clamp(h.s.transmission >= 0.0f ? h.s.transmission : rs->transmission, 0.0f, 1.0f);
    s.ior = clamp(h.s.ior >= 0.0f ? h.s.ior : rs->ior, 1.0f, 3.0f);
    return s;
}
float soft_shadow(float3 p, float3 toLight, const RS* rs)
{
    float result = 1.0f, t = fmax(rs->hitEps, 1e-4f) * 10.0f;
    for (int i = 0; i < 48 && t < fmin(rs->maxDistance, 50.0f); i++)
    {
        float h = scene(p + toLight * t).d;
        if (h < rs->hitEps * 0.5f) return 0.0f;
        result = fmin(result, 8.0f * h / t);
        t += clamp(h, 0.01f, 0.5f);
    }
    return clamp(result, 0.0f, 1.0f);
}
float ambient_occlusion_radius(float3 p, float3 n, float hitEps, float radius)
{
    radius = fmax(radius, 0.001f);
    float occlusion = 0.0f, weight = 1.0f;
    for (int i = 1; i <= 5; i++)
    {
        float h = radius * i / 5;
        occlusion += (h - scene(p + n * h).d) / radius * weight;
        weight *= 0.5f;
    }
    return clamp(1.0f - occlusion, 0.0f, 1.0f);
}
float ambient_occlusion(float3 p, float3 n, float hitEps) { return ambient_occlusion_radius(p, n, hitEps, 0.2f); }
float3 direct(Surface s, float3 rd, const RS* rs)
{
    float3 p = s.p, n = s.n;
    float hitEps = fmax(rs->hitEps, 1e-4f);
    float3 toLight = -normalize(rs->lightDir);
    float3 light = rs->lightColor * clamp(rs->lightIntensity, 0.0f, 20.0f);
    float3 environment = rs->envColor * clamp(rs->envIntensity, 0.0f, 20.0f);
    float shadow = soft_shadow(p + n * hitEps * 4.0f, toLight, rs);
    float occlusion = 1.0f - clamp(rs->ao, 0.0f, 1.0f) * (1.0f - ambient_occlusion(p,n,hitEps));
    float diffuse = fmax(dot(n, toLight), 0.0f);
    float3 halfway = normalize(toLight - rd);
    float specular = clamp(rs->specular, 0.0f, 1.0f) * pow(fmax(dot(n, halfway), 0.0f), 2.0f / (s.roughness * s.roughness) + 2.0f) * diffuse;
    float3 f0 = mix((float3)(0.04f), s.albedo, s.metallic);
    return s.albedo * (1.0f - s.metallic) * (light * diffuse * shadow + environment * occlusion) + f0 * light * specular * shadow;
}
float3 exit_point(float3 p, float3 rd, const RS* rs)
{
    float eps = fmax(rs->hitEps, 1e-4f);
    for (int i = 0; i < 64; i++) { float d = scene(p).d; if (d >= 0.0f) break; p += rd * fmax(-d, eps); }
    return p + rd * eps * 4.0f;
}
float3 refract_dir(float3 d, float3 n, float eta)
{
    float c = dot(-d, n), k = 1.0f - eta * eta * (1.0f - c * c);
    return k < 0.0f ? d - 2.0f * dot(d, n) * n : normalize(eta * d + (eta * c - sqrt(k)) * n);
}
float3 radiance(float3 ro, float3 rd, Hit h, const RS* rs)
{
    int bounces = clamp(rs->bounces, 0, 4);
    float eps = fmax(rs->hitEps, 1e-4f);
    float3 color = (float3)(0.0f), weight = (float3)(1.0f);
    for (int bounce = 0; ; bounce++)
    {
        if (!h.found) { color += weight * background(rd); break; }
        Surface s = surface_at(ro, rd, h, rs);
        float3 lit = direct(s, rd, rs);
        if (s.transmission > 0.0f && bounce < bounces)
        {
            float3 refracted = refract_dir(rd, s.n, 1.0f / s.ior);
            float3 exitp = exit_point(s.p - s.n * eps * 4.0f, refracted, rs);
            Hit behindHit = march(exitp, refracted, rs);
            float3 behind = behindHit.found ? fog(direct(surface_at(exitp, refracted, behindHit, rs), refracted, rs), behindHit.t, rs) : background(refracted);
            lit = mix(lit, behind * mix((float3)(1.0f), s.albedo, 0.5f), s.transmission);
        }
        color += weight * fog(lit, h.t, rs);
        if (bounce >= bounces) break;
        float fresnel = 0.04f + 0.96f * pow(1.0f - fmax(dot(s.n, -rd), 0.0f), 5.0f);
        weight *= mix((float3)(fresnel), mix((float3)(0.04f), s.albedo, s.metallic), s.metallic) * (1.0f - s.roughness);
        ro = s.p + s.n * eps * 4.0f;
        rd = rd - 2.0f * dot(rd, s.n) * s.n;
        h = march(ro, rd, rs);
    }
    return color;
}
float4 integrate_volume(float3 ro, float3 rd, float start, float end, const RS* rs)
{
    float step = fmax(rs->volumeStep, 1e-3f), transmittance = 1.0f;
    float3 light = (float3)(0.0f);
    float3 lightColor = rs->lightColor * clamp(rs->lightIntensity, 0.0f, 20.0f);
    float3 environment = rs->envColor * clamp(rs->envIntensity, 0.0f, 20.0f);
    float t = fmax(start - step, 0.0f);
    for (int i = 0; i < 256 && t < end && transmittance > 0.01f; i++, t += step)
    {
        Sample s = scene(ro + rd * t);
        if (s.density <= 0.0f) continue;
        float absorbed = 1.0f - exp(-s.density * fmax(rs->volumeDensity, 0.0f) * step);
        light += transmittance * absorbed * s.albedo * (lightColor * 0.6f + environment + (float3)(0.25f));
        transmittance *= 1.0f - absorbed;
    }
    return (float4)(light, transmittance);
}
uchar to_byte(float v) { return (uchar)clamp((int)rint(v * 255.0f), 0, 255); }
__kernel void render(__global uchar* output, int width, int height, float4 origin, float4 forward, float4 right, float4 up, float4 frustum, float2 nearFar, int orthographic,
    int maxSteps, float maxDistance, float hitEps, float stepScale, float4 lightDir, float4 lightColor, float lightIntensity, float specular, float metallic, float roughness,
    float4 envColor, float envIntensity, int bounces, float transmission, float ior, int colorMode, float ao, float aoRadius, float fogDensity, float4 fogColor,
    float volumeDensity, float volumeStep, int transparent, int gradientCount, float4 g0, float4 g1, float4 g2, float4 g3, float4 g4, float4 g5, float4 g6, float4 g7)
{
    int x = get_global_id(0), y = get_global_id(1);
    if (x >= width || y >= height) return;
    RS rs; rs.maxSteps = maxSteps; rs.maxDistance = maxDistance; rs.hitEps = hitEps; rs.stepScale = stepScale; rs.lightDir = lightDir.xyz; rs.lightColor = lightColor.xyz;
    rs.lightIntensity = lightIntensity; rs.specular = specular; rs.metallic = metallic; rs.roughness = roughness; rs.envColor = envColor.xyz; rs.envIntensity = envIntensity;
    rs.bounces = bounces; rs.transmission = transmission; rs.ior = ior; rs.colorMode = colorMode; rs.ao = ao; rs.fogDensity = fogDensity; rs.fogColor = fogColor.xyz;
    rs.volumeDensity = volumeDensity; rs.volumeStep = volumeStep; rs.gradientCount = gradientCount;
    rs.gradient[0] = g0.xyz; rs.gradient[1] = g1.xyz; rs.gradient[2] = g2.xyz; rs.gradient[3] = g3.xyz; rs.gradient[4] = g4.xyz; rs.gradient[5] = g5.xyz; rs.gradient[6] = g6.xyz; rs.gradient[7] = g7.xyz;
    float u = (x + 0.5f) / width, v = (y + 0.5f) / height;
    float px = frustum.x + (frustum.y - frustum.x) * u, py = frustum.w + (frustum.z - frustum.w) * v;
    float3 fw = normalize(forward.xyz), ro, rd;
    if (orthographic) { ro = origin.xyz + right.xyz * px + up.xyz * py; rd = fw; }
    else { ro = origin.xyz; rd = normalize(fw * nearFar.x + right.xyz * px + up.xyz * py); }
    Hit h = march(ro, rd, &rs);
    float3 color = h.found ? radiance(ro, rd, h, &rs) : background(rd);
    float alpha = h.found || !transparent ? 1.0f : 0.0f;
    if (h.densityT >= 0.0f)
    {
        float4 volume = integrate_volume(ro, rd, h.densityT, h.found ? h.t : FLT_MAX, &rs);
        color = volume.xyz + color * volume.w;
        if (!h.found && transparent) alpha = 1.0f - volume.w;
    }
    int i = (y * width + x) * 4;
    output[i] = to_byte(pow(clamp(color.z, 0.0f, 1.0f), 1.0f / 2.2f));
    output[i + 1] = to_byte(pow(clamp(color.y, 0.0f, 1.0f), 1.0f / 2.2f));
    output[i + 2] = to_byte(pow(clamp(color.x, 0.0f, 1.0f), 1.0f / 2.2f));
    output[i + 3] = to_byte(alpha);
}
""";
}
