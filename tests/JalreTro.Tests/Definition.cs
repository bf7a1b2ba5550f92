/*
 * Lets tests build Grasshopper definitions in code: Add creates components and fills or wires
 * their inputs by position, Solve runs one solution of the shared Document, and the static readers
 * take the first output item, an SDF field, a distance sample or the error messages. Components
 * have to be added before Solve, and the readers see only the data of the latest solution.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using JalreTro.Core;
using Xunit;

namespace JalreTro.Tests;

/// <summary>A Grasshopper document on the stand-in: components created, inputs set or wired by index, solved.</summary>
internal sealed class Definition
{
    public GH_Document Document { get; } = new();

    /// <summary>Adds a component; an input value that is a component wires its first output, a list sets several items, null keeps the default.</summary>
    public T Add<T>(params object?[] inputs) where T : GH_Component, new()
    {
        var component = new T();
        for (int i = 0; i < inputs.Length; i++)
        {
            // Case order matters: a single component is wired before the array cases are tried,
            // and component arrays are caught before the general object[] case; Add<X>(torus,
            // null, 5) wires input 0 to the first output of torus, leaves input 1 alone and sets
            // input 2 to 5.
            switch (inputs[i])
            {
                case null: break;
                case GH_Component source: component.Params.Input[i].AddSource(source.Params.Output[0]); break;
                case GH_Component[] sources: foreach (var source in sources) component.Params.Input[i].AddSource(source.Params.Output[0]); break;
                case object[] items: component.Params.Input[i].SetPersistentData(items); break;
                default: component.Params.Input[i].SetPersistentData(inputs[i]!); break;
            }
        }
        Document.AddObject(component, false);
        return component;
    }

    public GH_Component Add(Type type)
    {
        var component = (GH_Component)Activator.CreateInstance(type)!;
        Document.AddObject(component, false);
        return component;
    }

    public Definition Solve()
    {
        Document.NewSolution(false);
        return this;
    }

    public static object? Output(GH_Component component, int index = 0)
    {
        // AllData(true) flattens every branch and skips null items, and any nested
        // GH_ObjectWrapper layers are peeled, so callers get the raw value, or null when the
        // output holds nothing.
        var value = component.Params.Output[index].VolatileData.AllData(true).FirstOrDefault();
        while (value is GH_ObjectWrapper wrapper) value = wrapper.Value;
        return value;
    }

    /// <summary>
    /// Fails the test rather than returning null when the first output item is not an ISdfNode.
    /// </summary>
    public static ISdfNode Field(GH_Component component) => Assert.IsAssignableFrom<ISdfNode>(Output(component));

    public static float Distance(GH_Component component, float x, float y, float z) => Field(component).Evaluate(new(x, y, z)).Distance;

    public static string Errors(GH_Component component) => string.Join(" ", component.RuntimeMessages(GH_RuntimeMessageLevel.Error));
}
