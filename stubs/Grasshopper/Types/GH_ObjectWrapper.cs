// Stand-in for Grasshopper (Grasshopper.Kernel.Types): the wrapper of a generic parameter's value.
namespace Grasshopper.Kernel.Types;

public sealed class GH_ObjectWrapper
{
    public GH_ObjectWrapper(object value) { Value = value; }
    public object Value { get; set; }
    public override string ToString() => Value?.ToString() ?? "<null>";
}
