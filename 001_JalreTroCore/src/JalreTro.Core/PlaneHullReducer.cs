/*
 * Turns raw (origin, normal) plane pairs into an oriented, de-duplicated set. When the set exceeds
 * a budget, it is cut down by greedy farthest-point selection. The result keeps the chosen origins
 * and normals, the de-duplicated candidate count, and whether any cut happened.
 */
using System.Numerics;

namespace JalreTro.Core;

public static class PlaneHullReducer
{
    public static PlaneHullReduction Build(
        IReadOnlyList<(Vector3 Origin, Vector3 Normal)> rawPlanes,
        Vector3 center,
        bool closed,
        bool reverse,
        int planeBudget,
        float diagonal)
    {
        // The budget is clamped to 4..64, and `diagonal` is kept positive because it divides the
        // offset distances.
        planeBudget = Math.Clamp(planeBudget, 4, 64);
        diagonal = MathF.Max(diagonal, 1e-6f);

        // Orient raw supports and remove planes whose outward half-spaces coincide.
        List<(Vector3 Origin, Vector3 Normal, float Offset)> candidates = [];
        // The offset tolerance scales with the model size.
        var offsetTolerance = diagonal * 1e-5f;
        foreach (var pair in rawPlanes)
        {
            if (pair.Normal.LengthSquared() < 1e-12f) continue;
            var normal = Vector3.Normalize(pair.Normal);
            // Here the offset is `normal·origin`, the opposite sign of the `PolyhedronPlane`
            // convention; it is used only for de-duplication and scoring.
            var offset = Vector3.Dot(pair.Origin, normal);
            // After this flip, `center` lies on the non-negative side of the normal.
            if (closed && Vector3.Dot(center - pair.Origin, normal) < 0f)
            {
                normal = -normal; offset = -offset;
            }
            if (reverse) { normal = -normal; offset = -offset; }
            // Among near-coincident planes the first kept candidate wins.
            if (candidates.Any(x => Vector3.Dot(x.Normal, normal) > .99995f && MathF.Abs(x.Offset - offset) < offsetTolerance))
                continue;
            candidates.Add((pair.Origin, normal, offset));
        }

        // When nothing needs cutting, the flag is false and every candidate is returned.
        if (candidates.Count <= planeBudget)
            return new([.. candidates.Select(x => (x.Origin, x.Normal))], candidates.Count, false);

        // Greedy farthest-point selection: starting from the first candidate, keep
        // adding the plane whose normal and offset lie farthest from all planes
        // chosen so far until the plane budget is full.
        List<int> selected = [0];
        var used = new bool[candidates.Count]; used[0] = true;
        // `score[i]` keeps candidate i's smallest distance to any selected plane. Each pass
        // compares it only against the newest selection, so the array must persist across passes.
        var score = Enumerable.Repeat(float.PositiveInfinity, candidates.Count).ToArray();
        while (selected.Count < planeBudget)
        {
            var reference = candidates[selected[^1]];
            var best = -1; var bestScore = float.NegativeInfinity;
            for (var i = 0; i < candidates.Count; i++)
            {
                if (used[i]) continue;
                var value = candidates[i];
                var angularDistance = 1f - Vector3.Dot(value.Normal, reference.Normal);
                var offsetDistance = MathF.Abs(value.Offset - reference.Offset) / diagonal;
                // Opposite normals with equal offsets score 2; parallel normals whose offsets
                // differ by one diagonal score 0.2. On ties, the strict `>` keeps the lower index.
                score[i] = MathF.Min(score[i], angularDistance + 0.2f * offsetDistance);
                if (score[i] > bestScore) { bestScore = score[i]; best = i; }
            }
            if (best < 0) break;
            selected.Add(best); used[best] = true;
        }

        // The flag is true here, and the count reports the candidates before reduction.
        return new([.. selected.Select(i => (candidates[i].Origin, candidates[i].Normal))], candidates.Count, true);
    }
}
