using System.Collections.Generic;
using System.Numerics;

namespace JalreTro.Core;

public readonly record struct PlaneHullReduction(IReadOnlyList<(Vector3 Normal, Vector3 Point)> Planes, int SourcePlaneCount, bool Reduced);
