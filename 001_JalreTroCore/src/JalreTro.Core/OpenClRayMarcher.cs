/*
 * Renders a signed-distance-field scene on an OpenCL GPU and returns an RGBA byte buffer, one
 * 4-byte pixel per work item. TryRender compiles the scene to kernel source once per node object,
 * patches that source with per-call settings through ApplySettings, and then hands it to a single
 * shared Runtime under a lock. Runtime owns the native context, queue, program, kernel and output
 * buffer. It rebuilds the kernel only when the patched source's hash changes, and it reallocates
 * the buffer only when the image size changes. Failures come back as a status string, while
 * cancellation is rethrown.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace JalreTro.Core;

public static class OpenClRayMarcher
{
    /// <summary>
    /// Result of one compile attempt, cached per scene node; Source is only used when Supported is
    /// true, and Reason becomes the status otherwise.
    /// </summary>
    private sealed record CompiledScene(bool Supported, string Source, string Reason);

    private readonly record struct Float2(float X, float Y);
    /// <summary>
    /// Four-float value passed by address to clSetKernelArg, so its 16-byte layout is what the
    /// kernel receives; the Vector3 constructor pads W with 0.
    /// </summary>
    private readonly record struct Float4(float X, float Y, float Z, float W)
    {
        public Float4(Vector3 v) : this(v.X, v.Y, v.Z, 0) { }
    }

    /// <summary>
    /// Serialises every use of _runtime and _initializationError, so runtime creation, kernel
    /// rebuilds, argument setting and enqueueing never interleave between threads.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Keyed on node identity, so each scene object is compiled at most once, and its entry goes
    /// away when the node is collected; a structurally equal but distinct node compiles again.
    /// </summary>
    private static readonly ConditionalWeakTable<ISdfNode, CompiledScene> SceneCache = [];
    private static Runtime? _runtime;
    /// <summary>
    /// Once set, every later TryRender fails fast with this message and never retries runtime
    /// creation.
    /// </summary>
    private static string? _initializationError;

    public static string DeviceName
    {
        get
        {
            // Reports the device once the runtime exists, the stored error after a failed start,
            // and otherwise an initializing placeholder.
            lock (Gate) return _runtime?.DeviceName ?? (_initializationError is null ? "OpenCL GPU (initializing)" : "Unavailable: " + _initializationError);
        }
    }

    public static bool TryRender(ISdfNode scene, CameraFrame camera, RayMarchSettings settings, CancellationToken token, out byte[] pixels, out string status)
    {
        pixels = [];
        // The native binding loads OpenCL.dll, so other platforms stop here before any scene
        // compilation.
        if (!OperatingSystem.IsWindows()) { status = "OpenCL GPU renderer currently targets Windows."; return false; }

        // GetValue runs outside Gate; the table is thread-safe, so two threads racing on a new
        // node may both compile, but only one result is stored.
        var compiled = SceneCache.GetValue(scene, node =>
        {
            bool ok = GpuSceneCompiler.TryCompile(node, out string source, out string reason);
            return new CompiledScene(ok, source, reason);
        });
        if (!compiled.Supported) { status = compiled.Reason!; return false; }

        try
        {
            lock (Gate)
            {
                token.ThrowIfCancellationRequested();
                // A recorded initialization error short-circuits before the constructor is
                // attempted again.
                if (_initializationError is not null) { status = _initializationError; return false; }
                try { _runtime ??= new Runtime(); }
                catch (Exception ex) { _initializationError = ex.Message; status = ex.Message; return false; }

                // Patching happens per call because the AO radius and fog colour are baked into
                // the source text; changing either yields a new hash and therefore a kernel
                // rebuild.
                string source = ApplySettings(compiled.Source!, settings);

                pixels = _runtime.Render(source, camera, settings, token);
                status = "GPU · " + _runtime.DeviceName;
                return true;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { status = "OpenCL render failed: " + ex.Message; return false; }
    }

    /// <summary>Writes the AO radius and the fog colour of the settings into a GpuSceneCompiler kernel source.</summary>
    internal static string ApplySettings(string source, RayMarchSettings settings)
    {
        // The radius is floored at 0.001, so 0 or a negative value becomes the literal for 0.001.
        float ao = MathF.Max(settings.AmbientOcclusionRadius, 0.001f);
        string aoLiteral = GpuSceneCompiler.Builder.F(ao);
        // Redirects the compiler's default AO call to the radius-taking variant; if the text is
        // absent, Replace leaves the source unchanged.
        source = source.Replace("ambient_occlusion(p,n,hitEps)", $"ambient_occlusion_radius(p,n,hitEps,{aoLiteral})", StringComparison.Ordinal);
        var fogBackground = settings.FogColor ?? new Vector3(0.08f, 0.11f, 0.18f);
        string fog = GpuSceneCompiler.Builder.V(fogBackground);
        // Replaces the sky expression that blends two colours by ray.z with one flat colour, so
        // the background is the fog colour; with no FogColor the flat colour equals the gradient's
        // upper end.
        return source.Replace("mix((float3)(0.015f,0.02f,0.03f),(float3)(0.08f,0.11f,0.18f),0.5f+0.5f*ray.z)", fog, StringComparison.Ordinal);
    }

    private sealed class Runtime : IDisposable
    {
        private IntPtr _context, _queue, _device, _program, _kernel, _output;
        private int _outputBytes;
        private string _sourceHash = string.Empty;
        public string DeviceName { get; }

        /// <summary>
        /// Picks the first platform that reports a GPU and the first GPU on it, then creates a
        /// one-device context and a command queue.
        /// </summary>
        public Runtime()
        {
            Check(OpenCl.clGetPlatformIDs(0, null, out uint platformCount), nameof(OpenCl.clGetPlatformIDs));
            if (platformCount == 0) throw new InvalidOperationException("No OpenCL platform was found.");
            var platforms = new IntPtr[platformCount];
            Check(OpenCl.clGetPlatformIDs(platformCount, platforms, out _), nameof(OpenCl.clGetPlatformIDs));
            foreach (var platform in platforms)
            {
                // A nonzero status or zero count only skips this platform, so a platform without
                // GPUs doesn't abort the search.
                if (OpenCl.clGetDeviceIDs(platform, OpenCl.CL_DEVICE_TYPE_GPU, 0, null, out uint count) != 0 || count == 0) continue;
                var devices = new IntPtr[count];
                Check(OpenCl.clGetDeviceIDs(platform, OpenCl.CL_DEVICE_TYPE_GPU, count, devices, out _), nameof(OpenCl.clGetDeviceIDs));
                _device = devices[0];
                break;
            }
            if (_device == IntPtr.Zero) throw new InvalidOperationException("No OpenCL GPU device was found.");
            _context = OpenCl.clCreateContext(IntPtr.Zero, 1, [_device], IntPtr.Zero, IntPtr.Zero, out int error);
            Check(error, nameof(OpenCl.clCreateContext));
            try
            {
                _queue = OpenCl.clCreateCommandQueue(_context, _device, 0, out error);
                Check(error, nameof(OpenCl.clCreateCommandQueue));
                DeviceName = GetDeviceString(_device, OpenCl.CL_DEVICE_NAME);
            }
            catch { Dispose(); throw; }
        }

        public byte[] Render(string source, CameraFrame camera, RayMarchSettings settings, CancellationToken token)
        {
            EnsureKernel(source);
            // Both sides are clamped to 16..8192, so 1920x1080 gives 1920*1080*4 = 8,294,400
            // bytes; the largest case, 8192*8192*4 = 268,435,456, still fits in int.
            int width = Math.Clamp(settings.Width, 16, 8192), height = Math.Clamp(settings.Height, 16, 8192);
            int bytes = checked(width * height * 4);
            EnsureOutput(bytes);
            // Argument indices are positional and must match the kernel's parameter order exactly;
            // this sequence sets indices 0 through 41, ending with eight gradient slots.
            uint arg = 0;
            SetArg(arg++, _output);
            SetArg(arg++, width); SetArg(arg++, height);
            SetArg(arg++, new Float4(camera.Origin)); SetArg(arg++, new Float4(camera.Forward));
            SetArg(arg++, new Float4(camera.Right)); SetArg(arg++, new Float4(camera.Up));
            SetArg(arg++, new Float4(camera.FrustumLeft, camera.FrustumRight, camera.FrustumBottom, camera.FrustumTop));
            SetArg(arg++, new Float2(camera.NearDistance, camera.FarDistance));
            SetArg(arg++, camera.Orthographic ? 1 : 0);
            // These settings pass with their C# type's size, so the kernel parameter must have the
            // same width.
            SetArg(arg++, settings.MaxSteps); SetArg(arg++, settings.MaxDistance); SetArg(arg++, settings.HitEpsilon); SetArg(arg++, settings.StepScale);
            // Absent light direction or colour falls back to fixed defaults, each padded to four
            // floats.
            SetArg(arg++, new Float4(settings.LightDirection ?? new Vector3(-.5f, -.7f, -1))); SetArg(arg++, new Float4(settings.LightColor ?? Vector3.One));
            SetArg(arg++, Math.Clamp(settings.LightIntensity, 0f, 20f));
            SetArg(arg++, Math.Clamp(settings.Specular, 0, 1)); SetArg(arg++, Math.Clamp(settings.Metallic, 0, 1)); SetArg(arg++, Math.Clamp(settings.Roughness, .02f, 1));
            SetArg(arg++, new Float4(settings.EnvironmentColor ?? new Vector3(.08f, .11f, .18f))); SetArg(arg++, Math.Clamp(settings.EnvironmentIntensity, 0, 20));
            SetArg(arg++, Math.Clamp(settings.ReflectionBounces, 0, 4)); SetArg(arg++, Math.Clamp(settings.Transmission, 0, 1)); SetArg(arg++, Math.Clamp(settings.Ior, 1, 3));
            SetArg(arg++, (int)settings.ColorMode); SetArg(arg++, settings.AmbientOcclusion); SetArg(arg++, settings.AmbientOcclusionRadius); SetArg(arg++, settings.FogDensity);
            SetArg(arg++, new Float4(settings.FogColor ?? new Vector3(.08f, .11f, .18f)));
            SetArg(arg++, settings.VolumeDensity);
            SetArg(arg++, settings.VolumeStepSize);
            SetArg(arg++, settings.TransparentBackground ? 1 : 0);
            // Fewer than two gradient colours sends a count of 0; more than eight are cut to the
            // first eight.
            var gradient = settings.GradientColors is { Length: >= 2 } ? settings.GradientColors.Take(8).ToArray() : Array.Empty<Vector3>();
            SetArg(arg++, gradient.Length);
            // All eight slots are always set, with unused ones zeroed, so the kernel signature has
            // a fixed arity.
            for (int i = 0; i < 8; i++) SetArg(arg++, new Float4(i < gradient.Length ? gradient[i] : Vector3.Zero));
            token.ThrowIfCancellationRequested();
            // One work item per pixel over a width-by-height grid; the null local size leaves the
            // group size to the driver.
            nuint[] global = [(nuint)width, (nuint)height];
            Check(OpenCl.clEnqueueNDRangeKernel(_queue, _kernel, 2, null, global, null, 0, null, IntPtr.Zero), nameof(OpenCl.clEnqueueNDRangeKernel));
            var result = new byte[bytes];
            // The array is pinned so the GC can't move it while OpenCL writes through the raw
            // address.
            var handle = GCHandle.Alloc(result, GCHandleType.Pinned);
            // CL_TRUE makes the read blocking, so the bytes are in result once the call returns.
            try { Check(OpenCl.clEnqueueReadBuffer(_queue, _output, OpenCl.CL_TRUE, 0, (nuint)bytes, handle.AddrOfPinnedObject(), 0, null, IntPtr.Zero), nameof(OpenCl.clEnqueueReadBuffer)); }
            finally { handle.Free(); }
            Check(OpenCl.clFinish(_queue), nameof(OpenCl.clFinish));
            // A cancellation during the GPU work is only noticed here, after the frame completes,
            // and the result is then discarded.
            token.ThrowIfCancellationRequested();
            return result;
        }

        private void EnsureKernel(string source)
        {
            // The SHA-256 of the patched source identifies the built kernel, so identical source
            // reuses the existing program.
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
            if (_kernel != IntPtr.Zero && hash == _sourceHash) return;
            ReleaseKernel();
            // The source is null-terminated and the lengths pointer is zero, which tells OpenCL to
            // read up to the terminator.
            var bytes = Encoding.UTF8.GetBytes(source + "\0");
            var sourcePtr = Marshal.AllocHGlobal(bytes.Length);
            // A one-element array of string pointers, as clCreateProgramWithSource expects.
            var ptrArray = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                Marshal.Copy(bytes, 0, sourcePtr, bytes.Length);
                Marshal.WriteIntPtr(ptrArray, sourcePtr);
                _program = OpenCl.clCreateProgramWithSource(_context, 1, ptrArray, IntPtr.Zero, out int error);
                Check(error, nameof(OpenCl.clCreateProgramWithSource));
                error = OpenCl.clBuildProgram(_program, 1, [_device], "-cl-fast-relaxed-math", IntPtr.Zero, IntPtr.Zero);
                // The build log is appended to the message so kernel compile errors reach the
                // status text.
                if (error != 0) throw new InvalidOperationException($"OpenCL build failed ({error}): {GetBuildLog(_program, _device)}");
                _kernel = OpenCl.clCreateKernel(_program, "render", out error);
                Check(error, nameof(OpenCl.clCreateKernel));
                // The hash is stored only after a full success, so a failed build leaves it empty
                // and the next call tries again.
                _sourceHash = hash;
            }
            finally { Marshal.FreeHGlobal(ptrArray); Marshal.FreeHGlobal(sourcePtr); }
        }

        private void EnsureOutput(int bytes)
        {
            // The buffer is reused while the image size stays the same; a size change frees the
            // old one first.
            if (_output != IntPtr.Zero && _outputBytes == bytes) return;
            if (_output != IntPtr.Zero) OpenCl.clReleaseMemObject(_output);
            _output = OpenCl.clCreateBuffer(_context, OpenCl.CL_MEM_WRITE_ONLY, (nuint)bytes, IntPtr.Zero, out int error);
            Check(error, nameof(OpenCl.clCreateBuffer));
            _outputBytes = bytes;
        }

        private unsafe void SetArg<T>(uint index, T value) where T : unmanaged
        {
            // Passes the address of the local copy; clSetKernelArg copies the bytes during the
            // call, so the stack address needn't outlive it.
            Check(OpenCl.clSetKernelArg(_kernel, index, (nuint)sizeof(T), (IntPtr)(&value)), $"clSetKernelArg[{index}]");
        }

        private static string GetDeviceString(IntPtr device, uint parameter)
        {
            // The first query gets the byte size; the second fills a buffer of that size.
            Check(OpenCl.clGetDeviceInfo(device, parameter, 0, IntPtr.Zero, out nuint size), nameof(OpenCl.clGetDeviceInfo));
            var ptr = Marshal.AllocHGlobal((int)size);
            // Trailing nulls are trimmed, and a null result falls back to a generic name.
            try { Check(OpenCl.clGetDeviceInfo(device, parameter, size, ptr, out _), nameof(OpenCl.clGetDeviceInfo)); return Marshal.PtrToStringAnsi(ptr)?.TrimEnd('\0') ?? "OpenCL GPU"; }
            finally { Marshal.FreeHGlobal(ptr); }
        }

        private static string GetBuildLog(IntPtr program, IntPtr device)
        {
            // Status codes are ignored here because this runs only while a build error is already
            // being reported.
            OpenCl.clGetProgramBuildInfo(program, device, OpenCl.CL_PROGRAM_BUILD_LOG, 0, IntPtr.Zero, out nuint size);
            if (size == 0) return "No build log.";
            var ptr = Marshal.AllocHGlobal((int)size);
            try { OpenCl.clGetProgramBuildInfo(program, device, OpenCl.CL_PROGRAM_BUILD_LOG, size, ptr, out _); return Marshal.PtrToStringAnsi(ptr)?.TrimEnd('\0') ?? "No build log."; }
            finally { Marshal.FreeHGlobal(ptr); }
        }
        private static void Check(int error, string operation)
        {
            // Any nonzero code counts as failure, since success is 0.
            if (error != 0) throw new InvalidOperationException($"{operation} failed with OpenCL error {error}.");
        }
        private void ReleaseKernel()
        {
            if (_kernel != IntPtr.Zero) { OpenCl.clReleaseKernel(_kernel); _kernel = IntPtr.Zero; }
            if (_program != IntPtr.Zero) { OpenCl.clReleaseProgram(_program); _program = IntPtr.Zero; }
            // Clearing the hash forces EnsureKernel to rebuild on its next call.
            _sourceHash = string.Empty;
        }
        public void Dispose()
        {
            ReleaseKernel();
            if (_output != IntPtr.Zero) OpenCl.clReleaseMemObject(_output);
            if (_queue != IntPtr.Zero) OpenCl.clReleaseCommandQueue(_queue);
            if (_context != IntPtr.Zero) OpenCl.clReleaseContext(_context);
            // Handles are zeroed, like the kernel handles in ReleaseKernel, so a second Dispose
            // releases nothing twice.
            _output = _queue = _context = IntPtr.Zero;
        }
    }

    private static class OpenCl
    {
        internal const int CL_SUCCESS = 0;
        internal const ulong CL_DEVICE_TYPE_GPU = 1UL << 2, CL_MEM_WRITE_ONLY = 1UL << 1;
        internal const uint CL_TRUE = 1, CL_DEVICE_NAME = 0x102B, CL_PROGRAM_BUILD_LOG = 0x1183;
        /// <summary>
        /// Windows library name, matching the platform check in TryRender.
        /// </summary>
        private const string Library = "OpenCL.dll";

        [DllImport(Library)] internal static extern int clGetPlatformIDs(uint numEntries, [Out] IntPtr[]? platforms, out uint numPlatforms);
        [DllImport(Library)] internal static extern int clGetDeviceIDs(IntPtr platform, ulong deviceType, uint numEntries, [Out] IntPtr[]? devices, out uint numDevices);
        [DllImport(Library)] internal static extern IntPtr clCreateContext(IntPtr properties, uint numDevices, [In] IntPtr[] devices, IntPtr notify, IntPtr userData, out int error);
        [DllImport(Library)] internal static extern IntPtr clCreateCommandQueue(IntPtr context, IntPtr device, ulong properties, out int error);
        [DllImport(Library)] internal static extern IntPtr clCreateProgramWithSource(IntPtr context, uint count, IntPtr strings, IntPtr lengths, out int error);
        /// <summary>
        /// The options string and the kernel name are marshalled as ANSI char pointers, as the C
        /// API expects.
        /// </summary>
        [DllImport(Library, CharSet = CharSet.Ansi)] internal static extern int clBuildProgram(IntPtr program, uint numDevices, [In] IntPtr[] devices, string options, IntPtr notify, IntPtr userData);
        [DllImport(Library, CharSet = CharSet.Ansi)] internal static extern IntPtr clCreateKernel(IntPtr program, string kernelName, out int error);
        [DllImport(Library)] internal static extern IntPtr clCreateBuffer(IntPtr context, ulong flags, nuint size, IntPtr hostPointer, out int error);
        [DllImport(Library)] internal static extern int clSetKernelArg(IntPtr kernel, uint index, nuint size, IntPtr value);
        [DllImport(Library)] internal static extern int clEnqueueNDRangeKernel(IntPtr queue, IntPtr kernel, uint dimensions, [In] nuint[]? offset, [In] nuint[] global, [In] nuint[]? local, uint waitCount, [In] IntPtr[]? waitList, IntPtr resultEvent);
        [DllImport(Library)] internal static extern int clEnqueueReadBuffer(IntPtr queue, IntPtr buffer, uint blocking, nuint offset, nuint size, IntPtr destination, uint waitCount, [In] IntPtr[]? waitList, IntPtr resultEvent);
        [DllImport(Library)] internal static extern int clFinish(IntPtr queue);
        [DllImport(Library)] internal static extern int clGetDeviceInfo(IntPtr device, uint parameter, nuint size, IntPtr value, out nuint valueSize);
        [DllImport(Library)] internal static extern int clGetProgramBuildInfo(IntPtr program, IntPtr device, uint parameter, nuint size, IntPtr value, out nuint valueSize);
        [DllImport(Library)] internal static extern int clReleaseMemObject(IntPtr memory);
        [DllImport(Library)] internal static extern int clReleaseKernel(IntPtr kernel);
        [DllImport(Library)] internal static extern int clReleaseProgram(IntPtr program);
        [DllImport(Library)] internal static extern int clReleaseCommandQueue(IntPtr queue);
        [DllImport(Library)] internal static extern int clReleaseContext(IntPtr context);
    }
}
