/*
 * Converts a FormulaSequenceNode to indented JSON and back. Serialize writes the top-level
 * settings and a "steps" array with one object per step, storing vectors as three-number arrays
 * and the step kind by its enum name. Deserialize rebuilds the node from the same keys, gives any
 * absent field a fixed default, and reports bad input as FormatException.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalreTro.Core;

/// <summary>The portable ordered formula graph: a Formula Sequence's steps and settings as JSON.</summary>
public static class FormulaGraphCodec
{
    public static string Serialize(FormulaSequenceNode node)
    {
        // Array order is step order, and Deserialize rebuilds Steps in that same order.
        var steps = new JsonArray();
        foreach (var step in node.Steps)
            steps.Add(new JsonObject
            {
                ["kind"] = step.Kind.ToString(), ["start"] = step.StartIteration, ["end"] = step.EndIteration,
                ["a"] = Write(step.A), ["b"] = Write(step.B),
                ["x"] = step.X, ["y"] = step.Y, ["z"] = step.Z, ["w"] = step.W, ["enabled"] = step.Enabled,
            });
        return new JsonObject
        {
            ["iterations"] = node.Iterations, ["bailout"] = node.Bailout, ["julia"] = Write(node.Julia), ["juliaMode"] = node.JuliaMode,
            ["surfaceRadius"] = node.SurfaceRadius, ["deSafety"] = node.DeSafety, ["colorA"] = Write(node.ColorA), ["colorB"] = Write(node.ColorB),
            ["steps"] = steps,
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    public static FormulaSequenceNode Deserialize(string json)
    {
        try
        {
            // Parse gives null for the text "null", which the ?? turns into an error. A top-level
            // array or plain value makes AsObject throw InvalidOperationException, which is caught
            // below.
            var root = JsonNode.Parse(json)?.AsObject() ?? throw new FormatException("Formula graph JSON is empty.");
            var steps = (root["steps"]?.AsArray() ?? throw new FormatException("Formula graph JSON has no \"steps\" array.")).Select(item =>
            {
                var step = item?.AsObject() ?? throw new FormatException("Formula graph step is not an object.");
                string kind = step["kind"]?.GetValue<string>() ?? throw new FormatException("Formula graph step has no \"kind\".");
                // Parsing is case-sensitive. TryParse also accepts numeric text such as "99",
                // which IsDefined then rejects unless some kind has that value.
                if (!Enum.TryParse(kind, false, out FormulaStepKind parsed) || !Enum.IsDefined(parsed)) throw new FormatException($"Unknown formula step kind \"{kind}\".");
                // Absent step fields default to iterations 0 through 63, zero vectors and numbers,
                // and enabled.
                return new FormulaStep(parsed, Int(step, "start", 0), Int(step, "end", 63), Vector(step, "a"), Vector(step, "b"),
                    Float(step, "x", 0), Float(step, "y", 0), Float(step, "z", 0), Float(step, "w", 0), step["enabled"]?.GetValue<bool>() ?? true);
            }).ToArray();
            // Absent settings default to 12 iterations, bailout 8, surface radius 1, DE safety .35
            // and Julia mode off.
            return new FormulaSequenceNode(steps, Int(root, "iterations", 12), Float(root, "bailout", 8), Vector(root, "julia"), root["juliaMode"]?.GetValue<bool>() ?? false,
                Float(root, "surfaceRadius", 1), Float(root, "deSafety", .35f), Vector(root, "colorA"), Vector(root, "colorB"));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Only JSON syntax errors and nodes of the wrong kind are wrapped here, with the
            // original kept as the inner exception. A FormatException thrown above passes through
            // unchanged.
            throw new FormatException("Formula graph JSON is malformed: " + ex.Message, ex);
        }
    }

    private static JsonArray Write(Vector3 v) => new(v.X, v.Y, v.Z);

    /// <summary>
    /// An absent key and a JSON null both yield the fallback, so "start": null reads as 0.
    /// </summary>
    private static int Int(JsonObject o, string name, int fallback) => o[name]?.GetValue<int>() ?? fallback;

    private static float Float(JsonObject o, string name, float fallback) => o[name]?.GetValue<float>() ?? fallback;

    private static Vector3 Vector(JsonObject o, string name)
    {
        // A missing key or any non-array value, such as "julia": 5, reads as the zero vector
        // instead of failing.
        if (o[name] is not JsonArray a) return Vector3.Zero;
        if (a.Count != 3) throw new FormatException($"\"{name}\" must hold three numbers.");
        return new Vector3(a[0]!.GetValue<float>(), a[1]!.GetValue<float>(), a[2]!.GetValue<float>());
    }
}
