/*
 * Bundles origin-normal plane pairs with a source plane count and a reduction flag.
 */
using System.Collections.Generic;
using System.Numerics;

namespace JalreTro.Core;

public readonly record struct PlaneHullReduction(IReadOnlyList<(Vector3 Origin, Vector3 Normal)> Planes, int SourcePlaneCount, bool Reduced);
