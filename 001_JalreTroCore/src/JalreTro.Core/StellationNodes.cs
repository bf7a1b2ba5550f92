/*
 * Builds star-like shapes from a symmetric set of axis directions chosen by Axes. Index 0 gives
 * four tetrahedral diagonals, 1 gives the six coordinate directions, and any other value gives
 * twelve golden-ratio directions. RadialStellationNode pushes a sphere outward toward the nearest
 * axis. SharpStellationNode and FacetStellationNode instead take a core sphere and union it with
 * one cone or pyramid spike per axis, using min. FacetStellationNode also gets its spike
 * orientation from Frames over BidirectionalAxes, which adds each axis's opposite. Its Solid
 * method builds the same kind of star explicitly from PlaneHullNode spikes.
 */
using System.Numerics;

namespace JalreTro.Core;

public sealed class RadialStellationNode : SdfNode
{
    public RadialStellationNode(int symmetry, float radius, float amplitude, float sharpness, Vector3 color)
    {
        Symmetry = Math.Clamp(symmetry, 0, 2);
        Radius = MathF.Max(radius, 1e-5f);
        Amplitude = MathF.Max(amplitude, 0f);
        Sharpness = Math.Clamp(sharpness, 0.25f, 16f);
        Color = color;
    }

    public int Symmetry { get; }
    public float Radius { get; }
    public float Amplitude { get; }
    public float Sharpness { get; }
    public Vector3 Color { get; }
    public override string Name => "RadialStellation";

    public override SdfSample Evaluate(Vector3 p)
    {
        float radial = p.Length();
        // At the origin any direction would do, and UnitZ avoids dividing by zero.
        var direction = radial < 1e-7f ? Vector3.UnitZ : p / radial;
        float symmetric = -1f;
        foreach (var axis in Axes(Symmetry))
        {
            symmetric = MathF.Max(symmetric, Vector3.Dot(direction, axis));
        }
        // The best alignment with any axis, with negatives dropped, is raised to Sharpness. Higher
        // values narrow each bump around its axis.
        symmetric = MathF.Pow(MathF.Max(symmetric, 0f), Sharpness);
        // The raw displaced distance can change faster than true distance where bumps are steep.
        // Dividing by this factor, which grows with amplitude times sharpness over radius, shrinks
        // the returned value.
        float compensation = 1f + Amplitude * Sharpness / Radius;
        return new SdfSample((radial - Radius - Amplitude * symmetric) / compensation, Color,
            new Vector4(Abs(p), symmetric));
    }

    public static IReadOnlyList<Vector3> Axes(int symmetry)
    {
        var axes = new List<Vector3>();
        if (symmetry == 0)
        {
            foreach (float x in new[] { -1f, 1f })
            foreach (float y in new[] { -1f, 1f })
            foreach (float z in new[] { -1f, 1f })
            {
                // Only sign combinations with a positive product are kept: (1,1,1), (1,-1,-1),
                // (-1,1,-1) and (-1,-1,1). These are four alternate cube corners.
                if (x * y * z > 0f) axes.Add(Vector3.Normalize(new Vector3(x, y, z)));
            }
        }
        else if (symmetry == 1)
        {
            axes.AddRange(new[]
            {
                Vector3.UnitX, -Vector3.UnitX,
                Vector3.UnitY, -Vector3.UnitY,
                Vector3.UnitZ, -Vector3.UnitZ
            });
        }
        else
        {
            const float phi = 1.6180339887498948482f;
            foreach (var value in new[]
                     {
                         new Vector3(0f, 1f, phi),
                         new Vector3(1f, phi, 0f),
                         new Vector3(phi, 0f, 1f)
                     })
            foreach (float a in new[] { -1f, 1f })
            foreach (float b in new[] { -1f, 1f })
            {
                // Zero components stay zero, and the signs cycle through all four combinations on
                // the two non-zero ones. Three base vectors times four gives the twelve
                // icosahedron vertex directions.
                axes.Add(Vector3.Normalize(new Vector3(
                    value.X == 0f ? 0f : value.X * a,
                    value.Y == 0f ? 0f : value.Y * b,
                    value.Z == 0f ? 0f : value.Z * a * b)));
            }
        }
        return axes;
    }
}

public sealed class SharpStellationNode : SdfNode
{
    public SharpStellationNode(int symmetry, float radius, float amplitude, float baseRatio, Vector3 color)
    {
        Symmetry = Math.Clamp(symmetry, 0, 2);
        Radius = MathF.Max(radius, 1e-5f);
        Amplitude = MathF.Max(amplitude, 1e-5f);
        BaseRatio = Math.Clamp(baseRatio, 0.1f, 2f);
        Color = color;
    }

    public int Symmetry { get; }
    public float Radius { get; }
    public float Amplitude { get; }
    public float BaseRatio { get; }
    public Vector3 Color { get; }
    public override string Name => "SharpStellation";

    public override SdfSample Evaluate(Vector3 p)
    {
        // The core sphere has radius 0.52·Radius, and each spike is unioned onto it by min.
        float distance = p.Length() - Radius * 0.52f;
        float min = Radius * 0.12f;
        float max = Radius + Amplitude;
        float rootRadius = Radius * BaseRatio;

        foreach (var axis in RadialStellationNode.Axes(Symmetry))
        {
            float along = Vector3.Dot(p, axis);
            float across = (p - axis * along).Length();
            // Each spike is a cone along the axis between min and max. Its radius tapers linearly
            // from rootRadius at along = min to zero at the tip. Example: Radius 1, Amplitude 1
            // and BaseRatio 0.5 give min 0.12, max 2 and a radius of 0.25 at along 1.06.
            float limit = MathF.Max(0f, (max - along) * rootRadius / MathF.Max(max - min, 1e-5f));
            // Each spike's distance combines the radial overshoot with the slab between min and
            // max using max. The outcome is then merged into the running union.
            distance = MathF.Min(distance, MathF.Max(across - limit, MathF.Max(min - along, along - max)));
        }
        return new SdfSample(distance, Color, new Vector4(Abs(p), distance));
    }
}

public sealed class FacetStellationNode : SdfNode
{
    public FacetStellationNode(int symmetry, int faceSides, float radius, float amplitude, float baseRatio, Vector3 color)
    {
        Symmetry = Math.Clamp(symmetry, 0, 2);
        FaceSides = Math.Clamp(faceSides, 3, 8);
        Radius = MathF.Max(radius, 1e-5f);
        Amplitude = MathF.Max(amplitude, 1e-5f);
        BaseRatio = Math.Clamp(baseRatio, 0.1f, 2f);
        Color = color;
    }

    public int Symmetry { get; }
    public int FaceSides { get; }
    public float Radius { get; }
    public float Amplitude { get; }
    public float BaseRatio { get; }
    public Vector3 Color { get; }
    public override string Name => "FacetStellation";

    /// <summary>
    /// Solid builds an explicit mesh version of the star. It re-clamps its own inputs, does not
    /// clamp symmetry, and uses its own core and base constants.
    /// </summary>
    public static ISdfNode Solid(int symmetry, int faceSides, float radius, float amplitude, float baseRatio, Vector3 color)
    {
        radius = MathF.Max(radius, 1e-5f);
        amplitude = MathF.Max(amplitude, 1e-5f);
        faceSides = Math.Clamp(faceSides, 3, 8);
        baseRatio = Math.Clamp(baseRatio, 0.1f, 2f);
        var children = new List<ISdfNode> { new SphereNode(radius * 0.68f, color) };
        float min = radius * 0.62f;
        float rootRadius = radius * baseRatio * 0.34f;
        foreach (var frame in Frames(symmetry))
        {
            var points = new List<Vector3>(faceSides + 1);
            for (int i = 0; i < faceSides; i++)
            {
                float angle = (i + 0.5f) * MathF.Tau / faceSides;
                // The base polygon sits 0.62·radius out along the axis, and its corners are spaced
                // around the frame's U/V plane. The extra apex point at radius + amplitude makes
                // each hull a pyramid.
                points.Add(frame.Axis * min + (frame.U * MathF.Cos(angle) + frame.V * MathF.Sin(angle)) * rootRadius);
            }
            points.Add(frame.Axis * (radius + amplitude));
            children.Add(new PlaneHullNode(ConvexHullPlanes.FromPoints(points, 0.0001f), 0f, color));
        }
        // The sphere and every pyramid are joined as a union.
        return new BooleanNode(children, BooleanMode.Union, 0f);
    }

    public override SdfSample Evaluate(Vector3 p)
    {
        float distance = p.Length() - Radius * 0.52f;
        float min = Radius * 0.12f;
        float max = Radius + Amplitude;
        // rootRadius here is the polygon's apothem at the base. Multiplying by cos(π/FaceSides)
        // puts the polygon corners at Radius·BaseRatio.
        float rootRadius = Radius * BaseRatio * MathF.Cos(MathF.PI / FaceSides);
        foreach (var frame in Frames(Symmetry))
        {
            var axis = frame.Axis;
            var u = frame.U;
            var v = frame.V;
            float along = Vector3.Dot(p, axis);
            float x = Vector3.Dot(p, u);
            float y = Vector3.Dot(p, v);
            float facegon = float.MinValue;
            for (int i = 0; i < FaceSides; i++)
            {
                float angle = (i + 0.5f) * MathF.Tau / FaceSides;
                float limit = MathF.Max(0f, (max - along) * rootRadius / MathF.Max(max - min, 1e-5f));
                facegon = MathF.Max(facegon, x * MathF.Cos(angle) + y * MathF.Sin(angle) - limit);
            }
            // The polygon's face distances, the max over all sides, are intersected with the
            // min/max slab. Each resulting spike is then unioned onto the core.
            distance = MathF.Min(distance, MathF.Max(facegon, MathF.Max(min - along, along - max)));
        }
        return new SdfSample(distance, Color, new Vector4(Abs(p), distance));
    }

    public static IReadOnlyList<(Vector3 Axis, Vector3 U, Vector3 V)> Frames(int symmetry)
    {
        var axes = BidirectionalAxes(symmetry);
        var frames = new List<(Vector3 Axis, Vector3 U, Vector3 V)>(axes.Count);
        foreach (var axis in axes)
        {
            // The nearest other axis, the one with the largest dot below 0.999, fixes each spike's
            // rotation. The list always contains at least the axis's opposite, so First has a
            // candidate.
            var reference = axes.Where(x => Vector3.Dot(x, axis) < 0.999f).OrderByDescending(x => Vector3.Dot(x, axis)).First();
            var u = Vector3.Normalize(reference - axis * Vector3.Dot(reference, axis));
            // U is that neighbour projected onto the plane perpendicular to the axis and
            // normalised. V completes a right-handed frame.
            var v = Vector3.Cross(axis, u);
            frames.Add((axis, u, v));
        }
        return frames;
    }

    public static IReadOnlyList<Vector3> BidirectionalAxes(int symmetry)
    {
        var axes = new List<Vector3>();
        foreach (var axis in RadialStellationNode.Axes(symmetry).Select(Vector3.Normalize))
        {
            // Duplicates closer than 1e-4 are skipped, so the sets already closed under negation
            // stay at 6 and 12 axes. The tetrahedral set grows to 8.
            if (!axes.Any(x => Vector3.DistanceSquared(x, axis) < 1e-8f)) axes.Add(axis);
            if (!axes.Any(x => Vector3.DistanceSquared(x, -axis) < 1e-8f)) axes.Add(-axis);
        }
        return axes;
    }
}
