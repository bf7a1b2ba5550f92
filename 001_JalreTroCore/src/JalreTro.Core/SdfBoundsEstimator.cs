using System.Numerics;

namespace JalreTro.Core;

/// <summary>Estimates the bounds of a field by sampling it in a bounded volume around the origin.</summary>
public static class SdfBoundsEstimator
{
    private const float Extent = 10f;
    private const int Cells = 40;

    public static bool TryEstimate(ISdfNode node, out Bounds3 bounds)
    {
        // A coarse pass over the whole volume, then a finer pass inside what it found.
        if (!TrySample(node, new Bounds3(new Vector3(-Extent), new Vector3(Extent)), out bounds)) return false;
        if (TrySample(node, bounds, out var fine)) bounds = fine;
        return true;
    }

    public static Vector3 Center(Bounds3 bounds) => (bounds.Min + bounds.Max) * .5f;

    public static float Radius(Bounds3 bounds) => bounds.Size.Length() * .5f;

    private static bool TrySample(ISdfNode node, Bounds3 volume, out Bounds3 bounds)
    {
        var spacing = volume.Size / Cells;
        float reach = spacing.Length();
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        for (int z = 0; z <= Cells; z++)
        for (int y = 0; y <= Cells; y++)
        for (int x = 0; x <= Cells; x++)
        {
            var p = volume.Min + spacing * new Vector3(x, y, z);
            if (!(node.Evaluate(p).Distance <= reach)) continue;
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }
        bounds = new Bounds3(min - spacing, max + spacing);
        return min.X <= max.X;
    }
}
