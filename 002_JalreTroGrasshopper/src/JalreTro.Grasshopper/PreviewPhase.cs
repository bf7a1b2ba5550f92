/*
 * Names four internal preview states: waiting, rendering, completed and failed.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using JalreTro.Core;

namespace JalreTro.Grasshopper;

internal enum PreviewPhase { Waiting, Rendering, Completed, Failed }
