// Stand-in for the few Windows Forms types that Grasshopper's API hands to a plug-in (the context menu and the
// canvas control). Windows Forms does not run on .NET 8 off Windows; only the members the project calls.
namespace System.Windows.Forms;

public class ToolStripItem
{
    public string Text { get; set; }
}

public class ToolStripMenuItem : ToolStripItem
{
    public ToolStripMenuItem(string text, EventHandler onClick) { Text = text; if (onClick is not null) Click += onClick; }
    public event EventHandler Click;
    public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
}

public class ToolStripSeparator : ToolStripItem { }

public class ToolStripDropDown
{
    public List<ToolStripItem> Items { get; } = [];
}

public class Control : IDisposable
{
    public bool IsDisposed { get; private set; }
    public bool IsHandleCreated { get; protected set; } = true;
    public bool InvokeRequired => false;
    protected bool Invalidated { get; set; }
    public IAsyncResult BeginInvoke(Delegate method) { method.DynamicInvoke(); return Task.CompletedTask; }
    public void Invalidate(bool invalidateChildren) => Invalidated = true;
    /// <summary>Paints the control when it was invalidated.</summary>
    public void Update() { if (Invalidated) { Invalidated = false; OnPaint(); } }
    protected virtual void OnPaint() { }
    public void Dispose() => IsDisposed = true;
}
