// The example host: does Grasshopper's part on the stand-ins and no more. It loads the plug-in, creates every
// component, then solves one small definition: Box + Torus -> Smooth Union -> Mesh SDF (OBJ), Ray March Capture
// (PNG) and Ray March Preview (the viewport's frame as PNG).
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

// The first argument, if given, names the output folder; otherwise it is "out" under the current
// directory.
string outDir = Path.GetFullPath(args.Length > 0 ? args[0] : "out");
Directory.CreateDirectory(outDir);

var plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "JalreTro.Grasshopper.dll"));
// Single throws unless the plug-in exports exactly one GH_AssemblyInfo subclass.
var info = (GH_AssemblyInfo)Activator.CreateInstance(plugin.GetExportedTypes().Single(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t)))!;
Console.WriteLine($"{info.Name} {info.Version}: {info.Description}");
// Each concrete exported component type is created once through its parameterless constructor,
// only so it can be listed and looked up by name.
var componentTypes = plugin.GetExportedTypes().Where(t => !t.IsAbstract && typeof(GH_Component).IsAssignableFrom(t)).ToList();
var components = componentTypes.Select(t => (GH_Component)Activator.CreateInstance(t)!).ToList();
Console.WriteLine($"{components.Count} components:");
foreach (var group in components.GroupBy(c => c.SubCategory).OrderBy(g => g.Key))
    Console.WriteLine($"  {group.Key}: {group.Count()}");

// Builds a new instance of the listed component with this name. Single throws if no component or
// more than one has that name.
GH_Component Create(string name) => (GH_Component)Activator.CreateInstance(components.Single(c => c.Name == name).GetType())!;
var doc = new GH_Document();
var box = Create("SDF Box");
var torus = Create("SDF Torus");
var union = Create("Smooth Union");
var mesher = Create("Mesh SDF");
var capture = Create("Ray March Capture");
var preview = Create("Ray March Preview");
// Passing false adds the objects without solving, so the first solution runs only after all the
// wiring below.
foreach (var component in new[] { box, torus, union, mesher, capture, preview }) doc.AddObject(component, false);
Instances.ActiveCanvas = new GH_Canvas(doc, new Size(900, 120));

// Inputs are indexed in the order each component registers them. A persistent value is read only
// while that input has no wires.
box.Params.Input[0].SetPersistentData(new Vector3d(0.6, 0.6, 0.6));
torus.Params.Input[0].SetPersistentData(1.1);
// Both wires go into one input, so the union receives the box's and the torus's outputs together
// as a single list, box first.
union.Params.Input[0].AddSource(box.Params.Output[0]);
union.Params.Input[0].AddSource(torus.Params.Output[0]);
union.Params.Input[1].SetPersistentData(0.3);
mesher.Params.Input[0].AddSource(union.Params.Output[0]);
mesher.Params.Input[2].SetPersistentData(48);
capture.Params.Input[0].AddSource(union.Params.Output[0]);
capture.Params.Input[2].SetPersistentData(Path.Combine(outDir, "capture.png"));
capture.Params.Input[3].SetPersistentData(480);
preview.Params.Input[0].AddSource(union.Params.Output[0]);
// The first solution runs before any camera framing.
doc.NewSolution(false);

// Frame the field in the viewport through the preview's context menu, then capture that camera.
var menu = new ToolStripDropDown();
preview.AppendMenuItems(menu);
// Single throws unless the preview's menu holds exactly one item with this text. PerformClick runs
// its handler immediately.
menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Zoom SDF in active Rhino view").PerformClick();
// Capture input 1 is switched on only now, after the zoom, and the next solution runs with it.
capture.Params.Input[1].SetPersistentData(true);
doc.NewSolution(false);

var view = RhinoDoc.ActiveDoc.Views.ActiveView;
var deadline = DateTime.UtcNow.AddMinutes(2);
// Redraws every 100 ms until the view reports a drawn bitmap or two minutes pass.
do { view.Redraw(); Thread.Sleep(100); } while (view.BitmapsDrawn == 0 && DateTime.UtcNow < deadline);
using (var frame = view.CaptureToBitmap()) frame.Save(Path.Combine(outDir, "preview.png"), ImageFormat.Png);
// One more solution runs after the frame is saved, so the outputs printed below come from it.
doc.NewSolution(false);

foreach (var component in new[] { box, torus, union, mesher, capture, preview })
{
    Console.WriteLine($"{component.Name}:");
    for (int i = 0; i < component.Params.Output.Count; i++)
        Console.WriteLine($"  {component.Params.Output[i].Name}: {string.Join(", ", component.Params.Output[i].VolatileData.AllData(true).Select(Describe))}");
    foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
        foreach (var message in component.RuntimeMessages(level)) Console.WriteLine($"  {level}: {message}");
}

// Single throws unless Mesh SDF produced exactly one item, and the cast throws if that item is not
// a Mesh.
var mesh = (Mesh)mesher.Params.Output[0].VolatileData.AllData(true).Single();
using (var obj = new StreamWriter(Path.Combine(outDir, "mesh.obj")))
{
    for (int i = 0; i < mesh.Vertices.Count; i++)
    {
        var v = mesh.Vertices.Point3dAt(i);
        // Invariant culture keeps a dot as the decimal separator whatever the machine's locale.
        obj.WriteLine(string.Create(CultureInfo.InvariantCulture, $"v {v.X} {v.Y} {v.Z}"));
    }
    // OBJ counts vertices from 1, hence the +1 on each face corner.
    for (int i = 0; i < mesh.Faces.Count; i++) obj.WriteLine($"f {mesh.Faces[i].A + 1} {mesh.Faces[i].B + 1} {mesh.Faces[i].C + 1}");
}
Console.WriteLine($"Wrote {Path.Combine(outDir, "mesh.obj")}, capture.png and preview.png ({(view.BitmapsDrawn > 0 ? "preview completed" : "preview did not complete")}).");
// Exit code 1 means no preview frame was drawn before the deadline.
return view.BitmapsDrawn > 0 ? 0 : 1;

// Generic outputs hold values inside GH_ObjectWrapper, so bitmaps are matched through its Value.
static string Describe(object value) => value switch
{
    Mesh m => $"Mesh ({m.Vertices.Count} vertices, {m.Faces.Count} faces, closed: {m.IsClosed})",
    Grasshopper.Kernel.Types.GH_ObjectWrapper { Value: Bitmap b } => $"Bitmap {b.Width}x{b.Height}",
    _ => value.ToString() ?? "",
};
