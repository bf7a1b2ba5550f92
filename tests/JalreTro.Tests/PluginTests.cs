/*
 * Checks the Grasshopper plug-in assembly as a whole: its assembly info, that each exported
 * concrete GH_Component subclass can be created and is set up consistently, and that the
 * FractalSdfHost example writes a mesh and two pictures. The collection definition keeps the tests
 * in the "Rhino viewport" collection, here and in RenderJobTests, from running in parallel.
 */
using System.Drawing;
using System.Reflection;
using Grasshopper.Kernel;
using JalreTro.Grasshopper;
using Xunit;

namespace JalreTro.Tests;

[CollectionDefinition("Rhino viewport", DisableParallelization = true)]
public class RhinoViewportCollection { }

[Collection("Rhino viewport")]
public class PluginTests
{
    [Fact]
    public void PluginLoadsEveryComponentWithParametersAUniqueGuidTheCategoryAndAnIcon()
    {
        var plugin = typeof(FractalSdfAssemblyInfo).Assembly;
        // Single fails if the assembly exports no GH_AssemblyInfo subclass or more than one.
        var info = (GH_AssemblyInfo)Activator.CreateInstance(plugin.GetExportedTypes().Single(t => t.IsSubclassOf(typeof(GH_AssemblyInfo))))!;
        Assert.Equal("Fractal SDF", info.Name);
        Assert.Equal(new Size(24, 24), info.Icon.Size);
        var components = plugin.GetExportedTypes().Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(GH_Component))).Select(t => (GH_Component)Activator.CreateInstance(t)!).ToList();
        // Exact count, so adding or removing a component means updating 90.
        Assert.Equal(90, components.Count);
        // Equal counts before and after Distinct mean no two components share a GUID.
        Assert.Equal(components.Count, components.Select(c => c.ComponentGuid).Distinct().Count());
        Assert.All(components, c =>
        {
            Assert.Equal("Fractal SDF", c.Category);
            Assert.NotEmpty(c.Params.Output);
            Assert.Equal(new Size(24, 24), c.Icon_24x24.Size);
        });
    }

    [Fact]
    public void ExampleDefinitionWritesAMeshAndTwoPicturesOfTheField()
    {
        string folder = Path.Combine(Path.GetTempPath(), "fractal-sdf-example-" + Guid.NewGuid().ToString("N"));
        // Runs the example host's entry point in this process with the temp folder as its only
        // argument; the int it returns is its exit code.
        var host = Assembly.Load("FractalSdfHost").EntryPoint!;
        Assert.Equal(0, host.Invoke(null, [new[] { folder }]));
        var obj = File.ReadAllLines(Path.Combine(folder, "mesh.obj"));
        Assert.True(obj.Count(l => l.StartsWith("v ")) > 1000 && obj.Count(l => l.StartsWith("f ")) > 300);
        using var capture = new Bitmap(Path.Combine(folder, "capture.png"));
        // An opaque centre and a transparent corner at (2, 2) show the capture has a transparent
        // background, while the preview only needs its corner and centre to differ.
        Assert.Equal(255, capture.GetPixel(capture.Width / 2, capture.Height / 2).A);
        Assert.Equal(0, capture.GetPixel(2, 2).A);
        using var preview = new Bitmap(Path.Combine(folder, "preview.png"));
        Assert.NotEqual(preview.GetPixel(2, 2), preview.GetPixel(preview.Width / 2, preview.Height / 2));
        Directory.Delete(folder, true);
    }
}
