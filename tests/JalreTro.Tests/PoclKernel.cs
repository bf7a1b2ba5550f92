/*
 * Runs compiled scene kernels on an OpenCL CPU device for the GPU tests. Render applies the
 * settings text replacements, lazily creates one device, context and queue, builds a program from
 * the source, passes every camera and settings value as kernel arguments in a fixed order,
 * launches one work item per pixel and reads back an RGBA byte buffer. The static handles are
 * shared by all calls, and Initialize and Build are reached only from inside Render's lock.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using JalreTro.Core;

namespace JalreTro.Tests;

/// <summary>
/// Builds and runs a GpuSceneCompiler kernel on POCL's CPU device with the argument order of OpenClRayMarcher, after
/// the source replacements of OpenClRayMarcher.ApplySettings, which OpenClRayMarcher.TryRender makes (which runs on Windows GPUs only).
/// </summary>
internal static unsafe class PoclKernel
{
    /// <summary>
    /// Resolved by the native loader under this Linux soname, so the tests need an OpenCL ICD
    /// loader installed.
    /// </summary>
    private const string Library = "libOpenCL.so.1";
    /// <summary>
    /// Serialises renders: concurrent calls would otherwise race on initialisation, on the shared
    /// queue and on kernel arguments.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// _context doubles as the initialised flag: it is zero until Initialize has run.
    /// </summary>
    private static IntPtr _context, _queue, _device;

    public static byte[] Render(string source, CameraFrame camera, RayMarchSettings settings)
    {
        // The edited text is what gets built, so the replacements take effect before compilation
        // and each render builds its own program.
        source = OpenClRayMarcher.ApplySettings(source, settings);
        // The default fog colour equals the environment colour default passed further down.
        var fog = settings.FogColor ?? new Vector3(0.08f, 0.11f, 0.18f);
        lock (Gate)
        {
            if (_context == IntPtr.Zero) Initialize();
            var kernel = Build(source);
            // Four bytes per pixel: 32 by 32 gives 4096.
            int width = settings.Width, height = settings.Height, bytes = width * height * 4, error;
            // A device buffer with no host pointer; its contents reach the host only through the
            // read after the kernel runs.
            var output = clCreateBuffer(_context, 1UL << 1, (nuint)bytes, IntPtr.Zero, out error);
            Check(error, "clCreateBuffer");
            uint arg = 0;
            // Set takes the address of its own by-value copy and passes sizeof(T) bytes, and arg++
            // advances the index, so the call order below is the kernel's parameter order;
            // inserting, dropping or reordering one call shifts every later argument.
            void Set<T>(T value) where T : unmanaged => Check(clSetKernelArg(kernel, arg++, (nuint)sizeof(T), (IntPtr)(&value)), "clSetKernelArg");
            // The buffer argument is the cl_mem handle itself, pointer-sized.
            Set(output); Set(width); Set(height);
            // Three-component vectors go in as Vector4 with w = 0 because an OpenCL float3
            // argument takes 16 bytes, like a float4.
            Set(new Vector4(camera.Origin, 0)); Set(new Vector4(camera.Forward, 0)); Set(new Vector4(camera.Right, 0)); Set(new Vector4(camera.Up, 0));
            Set(new Vector4(camera.FrustumLeft, camera.FrustumRight, camera.FrustumBottom, camera.FrustumTop));
            // Booleans travel as int 0 or 1, and the near and far distances as one float2.
            Set(new Vector2(camera.NearDistance, camera.FarDistance)); Set(camera.Orthographic ? 1 : 0);
            Set(settings.MaxSteps); Set(settings.MaxDistance); Set(settings.HitEpsilon); Set(settings.StepScale);
            Set(new Vector4(settings.LightDirection ?? new Vector3(-.5f, -.7f, -1), 0)); Set(new Vector4(settings.LightColor ?? Vector3.One, 0));
            // Clamped into the ranges the kernel takes: a roughness of 0 becomes 0.02 and a light
            // intensity of 25 becomes 20.
            Set(Math.Clamp(settings.LightIntensity, 0f, 20f)); Set(Math.Clamp(settings.Specular, 0, 1f)); Set(Math.Clamp(settings.Metallic, 0, 1f)); Set(Math.Clamp(settings.Roughness, .02f, 1));
            Set(new Vector4(settings.EnvironmentColor ?? new Vector3(.08f, .11f, .18f), 0)); Set(Math.Clamp(settings.EnvironmentIntensity, 0, 20f));
            Set(Math.Clamp(settings.ReflectionBounces, 0, 4)); Set(Math.Clamp(settings.Transmission, 0, 1f)); Set(Math.Clamp(settings.Ior, 1, 3f));
            Set((int)settings.ColorMode); Set(settings.AmbientOcclusion); Set(settings.AmbientOcclusionRadius); Set(settings.FogDensity);
            Set(new Vector4(fog, 0)); Set(settings.VolumeDensity); Set(settings.VolumeStepSize); Set(settings.TransparentBackground ? 1 : 0);
            // Gradient colours are used only when at least two are given, and at most the first
            // eight; three colours give a count of 3 with slots 3 to 7 zeroed, while a single
            // colour gives a count of 0.
            var gradient = settings.GradientColors is { Length: >= 2 } ? settings.GradientColors.Take(8).ToArray() : [];
            Set(gradient.Length);
            // Always eight slots, so the argument count stays fixed whatever the gradient length.
            for (int i = 0; i < 8; i++) Set(new Vector4(i < gradient.Length ? gradient[i] : Vector3.Zero, 0));
            // A two-dimensional range of width by height work items, one per pixel, with no offset
            // and the local size left to the implementation.
            Check(clEnqueueNDRangeKernel(_queue, kernel, 2, null, [(nuint)width, (nuint)height], null, 0, null, IntPtr.Zero), "clEnqueueNDRangeKernel");
            var result = new byte[bytes];
            // The read is blocking, so it returns once the kernel and copy on this in-order queue
            // are done, which lets the pinned array and buffer be released right after.
            fixed (byte* pointer = result) Check(clEnqueueReadBuffer(_queue, output, 1, 0, (nuint)bytes, (IntPtr)pointer, 0, null, IntPtr.Zero), "clEnqueueReadBuffer");
            clReleaseMemObject(output);
            clReleaseKernel(kernel);
            return result;
        }
    }

    /// <summary>
    /// Takes the first platform and the first device it reports, with the device-type mask passed
    /// as given.
    /// </summary>
    private static void Initialize()
    {
        Check(clGetPlatformIDs(1, out IntPtr platform, out _), "clGetPlatformIDs");
        Check(clGetDeviceIDs(platform, 0xFFFFFFFF, 1, out _device, out _), "clGetDeviceIDs");
        _context = clCreateContext(IntPtr.Zero, 1, [_device], IntPtr.Zero, IntPtr.Zero, out int error);
        Check(error, "clCreateContext");
        _queue = clCreateCommandQueue(_context, _device, 0, out error);
        Check(error, "clCreateCommandQueue");
    }

    private static IntPtr Build(string source)
    {
        // The trailing NUL lets the lengths argument be null, which OpenCL reads as
        // null-terminated strings.
        var bytes = Encoding.UTF8.GetBytes(source + "\0");
        fixed (byte* text = bytes)
        {
            var strings = (IntPtr)text;
            // strings is the address of a local holding the text pointer, the array of one string
            // pointer OpenCL expects with count 1.
            var program = clCreateProgramWithSource(_context, 1, (IntPtr)(&strings), IntPtr.Zero, out int error);
            Check(error, "clCreateProgramWithSource");
            // On failure the log is fetched in two calls, first with size 0 to learn its length,
            // then into a buffer of that size, and its text becomes the exception message.
            if (clBuildProgram(program, 1, [_device], "-cl-fast-relaxed-math", IntPtr.Zero, IntPtr.Zero) != 0)
            {
                clGetProgramBuildInfo(program, _device, 0x1183, 0, IntPtr.Zero, out nuint size);
                var log = new byte[(int)size];
                fixed (byte* l = log) clGetProgramBuildInfo(program, _device, 0x1183, size, (IntPtr)l, out _);
                throw new InvalidOperationException("OpenCL build failed: " + Encoding.UTF8.GetString(log));
            }
            // The kernel entry point has to be named render.
            var kernel = clCreateKernel(program, "render", out error);
            Check(error, "clCreateKernel");
            // The kernel keeps its program alive in OpenCL, so only the kernel handle has to be
            // kept.
            clReleaseProgram(program);
            return kernel;
        }
    }

    private static void Check(int error, string operation)
    {
        // OpenCL reports success as 0; any other code throws with the operation's name so the
        // failing step shows in the message.
        if (error != 0) throw new InvalidOperationException($"{operation} failed with OpenCL error {error}.");
    }

    /// <summary>
    /// Handles pass as IntPtr and sizes as nuint to match size_t; the single out parameters receive
    /// the one platform or device asked for.
    /// </summary>
    [DllImport(Library)] private static extern int clGetPlatformIDs(uint count, out IntPtr platform, out uint found);
    [DllImport(Library)] private static extern int clGetDeviceIDs(IntPtr platform, ulong type, uint count, out IntPtr device, out uint found);
    [DllImport(Library)] private static extern IntPtr clCreateContext(IntPtr properties, uint count, IntPtr[] devices, IntPtr notify, IntPtr data, out int error);
    [DllImport(Library)] private static extern IntPtr clCreateCommandQueue(IntPtr context, IntPtr device, ulong properties, out int error);
    [DllImport(Library)] private static extern IntPtr clCreateProgramWithSource(IntPtr context, uint count, IntPtr strings, IntPtr lengths, out int error);
    [DllImport(Library)] private static extern int clBuildProgram(IntPtr program, uint count, IntPtr[] devices, string options, IntPtr notify, IntPtr data);
    [DllImport(Library)] private static extern int clGetProgramBuildInfo(IntPtr program, IntPtr device, uint name, nuint size, IntPtr value, out nuint returned);
    [DllImport(Library)] private static extern IntPtr clCreateKernel(IntPtr program, string name, out int error);
    [DllImport(Library)] private static extern IntPtr clCreateBuffer(IntPtr context, ulong flags, nuint size, IntPtr host, out int error);
    [DllImport(Library)] private static extern int clSetKernelArg(IntPtr kernel, uint index, nuint size, IntPtr value);
    [DllImport(Library)] private static extern int clEnqueueNDRangeKernel(IntPtr queue, IntPtr kernel, uint dimensions, nuint[]? offset, nuint[] global, nuint[]? local, uint waits, IntPtr[]? events, IntPtr evt);
    [DllImport(Library)] private static extern int clEnqueueReadBuffer(IntPtr queue, IntPtr buffer, uint blocking, nuint offset, nuint size, IntPtr target, uint waits, IntPtr[]? events, IntPtr evt);
    [DllImport(Library)] private static extern int clReleaseMemObject(IntPtr memory);
    [DllImport(Library)] private static extern int clReleaseKernel(IntPtr kernel);
    [DllImport(Library)] private static extern int clReleaseProgram(IntPtr program);
}
