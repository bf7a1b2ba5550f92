// Stand-in for Grasshopper (Grasshopper.Kernel): components, parameters, data access and a document that solves
// them in wire order. Only the members that Fractal SDF, its example host and its tests call. Not Grasshopper's code.
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel;

public enum GH_ParamAccess { item, list }
public enum GH_Exposure { hidden = 0, primary = 2, secondary = 4, tertiary = 8, quarternary = 16, quinary = 32 }
public enum GH_RuntimeMessageLevel { Remark, Warning, Error }

public abstract class GH_AssemblyInfo
{
    public virtual string Name => string.Empty;
    public virtual Bitmap Icon => null;
    public virtual string Description => string.Empty;
    public virtual Guid Id => Guid.Empty;
    public virtual string AuthorName => string.Empty;
    public virtual string AuthorContact => string.Empty;
    public virtual string Version => string.Empty;
}

public interface IGH_Component
{
    string NickName { get; }
}

public abstract class GH_DocumentObject
{
    protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
    {
        Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
    }
    public string Name { get; set; }
    public string NickName { get; set; }
    public string Description { get; set; }
    public string Category { get; set; }
    public string SubCategory { get; set; }
    public abstract Guid ComponentGuid { get; }
    public virtual GH_Exposure Exposure => GH_Exposure.primary;
    protected virtual Bitmap Icon => null;
    public Bitmap Icon_24x24 => Icon;
    protected GH_ComponentAttributes m_attributes;
    public GH_ComponentAttributes Attributes { get { if (m_attributes is null) CreateAttributes(); return m_attributes; } }
    public virtual void CreateAttributes() { }
    public virtual void RemovedFromDocument(GH_Document document) { }

    /// <summary>Builds the object's context menu, as the canvas does on a right click.</summary>
    public virtual bool AppendMenuItems(ToolStripDropDown menu) => true;

    public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click)
    {
        var item = new ToolStripMenuItem(text, click);
        menu.Items.Add(item);
        return item;
    }

    public static void Menu_AppendSeparator(ToolStripDropDown menu) => menu.Items.Add(new ToolStripSeparator());
}

public abstract class GH_ActiveObject : GH_DocumentObject
{
    private readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = [];
    protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
        : base(name, nickname, description, category, subCategory) { }
    public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => _messages.Add((level, text));
    public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) => _messages.Where(m => m.Level == level).Select(m => m.Text).ToList();
    public void ClearRuntimeMessages() => _messages.Clear();
}

public abstract class GH_Component : GH_ActiveObject, IGH_Component
{
    protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        : base(name, nickname, description, category, subCategory)
    {
        Params = new GH_ComponentParamServer();
        RegisterInputParams(new GH_InputParamManager(this));
        RegisterOutputParams(new GH_OutputParamManager(this));
    }
    public GH_ComponentParamServer Params { get; }
    public virtual bool IsPreviewCapable => false;
    public virtual BoundingBox ClippingBox => BoundingBox.Empty;
    protected abstract void RegisterInputParams(GH_InputParamManager pManager);
    protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
    protected virtual void BeforeSolveInstance() { }
    protected virtual void AfterSolveInstance() { }
    protected abstract void SolveInstance(IGH_DataAccess DA);
    protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }
    public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);

    public override bool AppendMenuItems(ToolStripDropDown menu)
    {
        // Grasshopper's component menu also lists standard items such as Preview, Enabled and
        // Bake; this stub appends only the additional ones.
        AppendAdditionalComponentMenuItems(menu);
        return true;
    }

    /// <summary>One solution: clears messages and outputs, then solves once unless a required input is empty.</summary>
    internal void ComputeData()
    {
        ClearRuntimeMessages();
        foreach (var output in Params.Output) output.ClearData();
        BeforeSolveInstance();
        var missing = Params.Input.FirstOrDefault(p => !p.Optional && p.VolatileData.DataCount == 0);
        if (missing is not null) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {missing.NickName} failed to collect data");
        else SolveInstance(new GH_DataAccess(this));
        AfterSolveInstance();
    }
}

public sealed class GH_ComponentParamServer
{
    public List<IGH_Param> Input { get; } = [];
    public List<IGH_Param> Output { get; } = [];
    public bool UnregisterInputParameter(IGH_Param parameter, bool isolate) => Input.Remove(parameter);
}

public interface IGH_Structure
{
    int DataCount { get; }
    IEnumerable<object> AllData(bool skipNulls);
}

public interface IGH_Param
{
    string Name { get; }
    string NickName { get; }
    string Description { get; }
    GH_ParamAccess Access { get; }
    bool Optional { get; set; }
    int SourceCount { get; }
    IList<IGH_Param> Sources { get; }
    IGH_Structure VolatileData { get; }
    void AddSource(IGH_Param source);
    void SetPersistentData(params object[] values);
    void ClearData();
}

/// <summary>One parameter of a component; Generic parameters wrap what they hold in GH_ObjectWrapper.</summary>
public sealed class GH_Param : IGH_Param, IGH_Structure
{
    private readonly List<object> _persistent = [];
    private readonly List<object> _volatile = [];
    internal GH_Param(string name, string nickname, string description, GH_ParamAccess access, bool generic)
    {
        Name = name; NickName = nickname; Description = description; Access = access; Generic = generic;
    }
    public string Name { get; }
    public string NickName { get; }
    public string Description { get; }
    public GH_ParamAccess Access { get; }
    internal bool Generic { get; }
    public bool Optional { get; set; }
    public IList<IGH_Param> Sources { get; } = new List<IGH_Param>();
    public int SourceCount => Sources.Count;
    public IGH_Structure VolatileData => this;
    public int DataCount => _volatile.Count;
    /// <summary>
    /// Data here is one flat list, whereas Grasshopper's volatile data is a tree with branch paths.
    /// </summary>
    public IEnumerable<object> AllData(bool skipNulls) => skipNulls ? _volatile.Where(v => v is not null) : _volatile;
    public void AddSource(IGH_Param source) => Sources.Add(source);
    public void SetPersistentData(params object[] values) { _persistent.Clear(); _persistent.AddRange(values); }
    public void ClearData() => _volatile.Clear();
    internal void Set(IEnumerable values) { _volatile.Clear(); foreach (var v in values) _volatile.Add(Generic && v is not null and not GH_ObjectWrapper ? new GH_ObjectWrapper(v) : v); }

    /// <summary>Collects the sources' data, else the persistent data.</summary>
    internal void Collect() => Set(Sources.Count > 0 ? Sources.SelectMany(s => s.VolatileData.AllData(false)).ToList() : _persistent);
}

public abstract class GH_ParamManager
{
    private protected GH_ParamManager(List<IGH_Param> list) { List = list; }
    private protected List<IGH_Param> List { get; }
    public IGH_Param this[int index] => List[index];

    private protected int Add(string name, string nickname, string description, GH_ParamAccess access, bool generic, object[] defaults)
    {
        var parameter = new GH_Param(name, nickname, description, access, generic);
        if (defaults.Length > 0) parameter.SetPersistentData(defaults);
        List.Add(parameter);
        return List.Count - 1;
    }
}

public sealed class GH_InputParamManager : GH_ParamManager
{
    public GH_InputParamManager(GH_Component component) : base(component.Params.Input) { }
    public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, true, []);
    public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, false, []);
    public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, false, []);
    public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add(name, nickname, description, access, false, [@default]);
    public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add(name, nickname, description, access, false, [@default]);
    public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add(name, nickname, description, access, false, [@default]);
    public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) => Add(name, nickname, description, access, false, [@default]);
    public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, false, []);
    public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access, Color @default) => Add(name, nickname, description, access, false, [@default]);
    public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access, Vector3d @default) => Add(name, nickname, description, access, false, [@default]);
    public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, false, []);
    public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access, Point3d @default) => Add(name, nickname, description, access, false, [@default]);
    public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, false, []);
    public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Plane @default) => Add(name, nickname, description, access, false, [@default]);
    public int AddBoxParameter(string name, string nickname, string description, GH_ParamAccess access, Box @default) => Add(name, nickname, description, access, false, [@default]);
}

public sealed class GH_OutputParamManager : GH_ParamManager
{
    public GH_OutputParamManager(GH_Component component) : base(component.Params.Output) { }
    public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, true, []);
    public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, false, []);
    public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, access, false, []);
}

public interface IGH_DataAccess
{
    bool GetData<T>(int index, ref T destination);
    bool GetDataList<T>(int index, List<T> list);
    bool SetData(int paramIndex, object data);
    bool SetDataList(int paramIndex, IEnumerable data);
}

internal sealed class GH_DataAccess(GH_Component component) : IGH_DataAccess
{
    public bool GetData<T>(int index, ref T destination)
    {
        if (index < 0 || index >= component.Params.Input.Count) return false;
        var value = component.Params.Input[index].VolatileData.AllData(true).FirstOrDefault();
        if (value is null || !TryConvert(value, out T converted)) return false;
        destination = converted;
        return true;
    }

    public bool GetDataList<T>(int index, List<T> list)
    {
        if (index < 0 || index >= component.Params.Input.Count) return false;
        int before = list.Count;
        foreach (var value in component.Params.Input[index].VolatileData.AllData(true))
            if (TryConvert(value, out T converted)) list.Add(converted);
        return list.Count > before;
    }

    public bool SetData(int paramIndex, object data) => SetDataList(paramIndex, new[] { data });

    public bool SetDataList(int paramIndex, IEnumerable data)
    {
        if (paramIndex < 0 || paramIndex >= component.Params.Output.Count) return false;
        ((GH_Param)component.Params.Output[paramIndex]).Set(data);
        return true;
    }

    /// <summary>An object target receives the wrapper; other targets the value, with numbers converted.</summary>
    private bool TryConvert<T>(object value, out T converted)
    {
        if (typeof(T) == typeof(object)) { converted = (T)value; return true; }
        while (value is GH_ObjectWrapper wrapper) value = wrapper.Value;
        if (value is T same) { converted = same; return true; }
        if (value is IConvertible && (typeof(T) == typeof(int) || typeof(T) == typeof(double) || typeof(T) == typeof(bool) || typeof(T) == typeof(string)))
        {
            try
            {
                converted = typeof(T) == typeof(int) && value is double d ? (T)(object)(int)Math.Round(d) : (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { }
        }
        component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {value?.GetType().Name} to {typeof(T).Name}");
        converted = default;
        return false;
    }
}

public sealed class GH_Document
{
    private readonly List<GH_DocumentObject> _objects = [];
    public IReadOnlyList<GH_DocumentObject> Objects => _objects;

    public bool AddObject(GH_DocumentObject obj, bool update)
    {
        obj.Attributes.Bounds = new RectangleF(20 + 140 * _objects.Count, 20, 120, 60);
        _objects.Add(obj);
        if (update) NewSolution(false);
        return true;
    }

    public bool RemoveObject(GH_DocumentObject obj, bool update)
    {
        if (!_objects.Remove(obj)) return false;
        foreach (var parameter in _objects.OfType<GH_Component>().SelectMany(c => c.Params.Input))
            if (obj is GH_Component removed) foreach (var output in removed.Params.Output) parameter.Sources.Remove(output);
        obj.RemovedFromDocument(this);
        if (update) NewSolution(false);
        return true;
    }

    /// <summary>Solves every component once, each after the components its inputs are wired to.</summary>
    public void NewSolution(bool expireAllObjects)
    {
        // expireAllObjects is ignored and every component is solved each time. Grasshopper, given
        // false, recomputes only the objects that were expired.
        var solved = new HashSet<GH_Component>();
        var components = _objects.OfType<GH_Component>().ToList();
        while (solved.Count < components.Count)
        {
            var ready = components.Where(c => !solved.Contains(c) && c.Params.Input.All(p => p.Sources.All(s => !components.Any(o => o.Params.Output.Contains(s)) || components.Any(o => solved.Contains(o) && o.Params.Output.Contains(s))))).ToList();
            if (ready.Count == 0) throw new InvalidOperationException("The definition has a wire loop.");
            foreach (var component in ready)
            {
                foreach (var input in component.Params.Input) ((GH_Param)input).Collect();
                component.ComputeData();
                solved.Add(component);
            }
        }
    }
}
