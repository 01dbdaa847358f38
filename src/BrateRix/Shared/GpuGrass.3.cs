using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using SteadyFrame;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrateRix.Shared
{
    // Draws the grass on the card instead of drawing every grass patch from the CPU
    // every frame. Every mod that carries this file offers it; the highest version wins.
    //
    // Each grass renderer's matrices go once into a compute buffer the card keeps; a
    // kernel tests each patch's sphere against the camera planes and writes the
    // visible instances, and every kind of grass is drawn with one indirect call.
    internal static class GpuGrass
    {
        /// <summary>
        /// Put first in each offer array that Offer builds, so the election can rank the copies by
        /// it.
        /// </summary>
        private const int Version = 5;

        // The slot under which the offers are collected and the winner's hooks are published.
        private const string Slot = "BrateRix.Shared.GpuGrass";

        /// <summary>
        /// ForeignBuild leaves out owners equal to this id, so this code's own generator patches
        /// never count as another mod's.
        /// </summary>
        private const string HarmonyId = "BrateRix.Shared.GpuGrass";

        // Compares the patch table, instance rows, allocations and indirect draws on the
        // card with what was submitted, when the check is switched on: first after 40 s,
        // then every AuditEvery seconds or when a snapshot asks for it.
        private const float AuditEvery = 20f;
        /// <summary>
        /// Only the first eight details of each problem category go into the report; the category's
        /// count still includes every one found.
        /// </summary>
        private const int AuditLogged = 8;
        /// <summary>
        /// A Time.time value in seconds; AuditIfDue moves it AuditEvery seconds ahead each time an
        /// audit starts.
        /// </summary>
        private static float _nextAudit = 40f;
        /// <summary>
        /// The audit whose readbacks are still in flight; while it is set, AuditIfDue starts no new
        /// one.
        /// </summary>
        private static Audit _audit;

        // An older SteadyFrame draws the grass on the GPU itself; this path is then left out.
        private const string SteadyFrameGuid = "ru.renvitia.steadyframe";

        /// <summary>
        /// Passed to SharedElection.Elect and SharedElection.HandedOn together with the slot and
        /// WithChecks.
        /// </summary>
        private const int RunsAt = 5;

        /// <summary>
        /// Created only in Install of the copy that installs; EndPass, LateTick, ForeignBuild and
        /// Patch_Pass's transpiler write through it.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// The wanted callback of every offer (element 3), so Opinion can combine all copies'
        /// settings.
        /// </summary>
        private static Func<bool?>[] _opinions;
        /// <summary>
        /// Recomputed from Opinion at the start of each pass; everything else reads it through
        /// Wanted and Active.
        /// </summary>
        private static bool _wanted;

        // ---- the card's data -----------------------------------------------------

        // Size classes k hold runs of 2^(MinClass + k) matrices.
        private const int MinClass = 4;
        /// <summary>
        /// With MinClass 4, the seven classes hold runs of 16, 32, 64, 128, 256, 512 and 1024
        /// matrices.
        /// </summary>
        private const int Classes = 7;
        /// <summary>
        /// The first size of both matrix buffers, in matrices: 524288 matrices at three 16-byte
        /// rows each is 24 MiB per buffer.
        /// </summary>
        private const int StartSlots = 524288;
        /// <summary>
        /// The high-water mark of handed-out slots; Allocate takes new runs from here, and freed
        /// runs go back to Free instead of lowering it.
        /// </summary>
        private static int _top;
        /// <summary>
        /// Counted in matrices; each matrix takes three float4 rows, so each buffer holds _capacity
        /// * 3 elements.
        /// </summary>
        private static int _capacity;
        /// <summary>
        /// Row-major rows of each instance's object-to-world matrix; matrix at slot s occupies
        /// elements s*3 to s*3+2.
        /// </summary>
        private static GraphicsBuffer _objectToWorld;
        /// <summary>
        /// Filled on the GPU by the Invert kernel from _objectToWorld, with the same indexing; the
        /// CPU never writes it.
        /// </summary>
        private static GraphicsBuffer _worldToObject;
        /// <summary>
        /// Sized in EndPass to the sum of all kinds' totals and bound globally as _GrassVisible.
        /// </summary>
        private static GraphicsBuffer _visible;   // one slot per drawn instance

        /// <summary>
        /// Each record is four uints, of which Store fills the first two: the slot and the row
        /// count of a staged run.
        /// </summary>
        private static GraphicsBuffer _invertRecords;   // the runs of new rows for the kernel that inverts them
        /// <summary>
        /// Capacities of the two buffers that Ensure grows, in elements.
        /// </summary>
        private static int _visibleCapacity;
        private static int _invertRecordCapacity;

        // ---- patches and kinds ---------------------------------------------------
        private const int MaxPatches = 16384;
        /// <summary>
        /// Sets the size of _args (five uints per kind) and _kindBase, and bounds KindFor.
        /// </summary>
        private const int MaxKinds = 256;
        private static GraphicsBuffer _patches;    // PatchGpu[MaxPatches]
        /// <summary>
        /// Stride 8: one Vector2 per patch id, holding the LOD count and the first-frame flag.
        /// </summary>
        private static GraphicsBuffer _state;      // per patch: LOD count, first-frame flag
        /// <summary>
        /// Stride 16: four uints per patch id, of which the audit reads slot, count and start in
        /// the visible list.
        /// </summary>
        private static GraphicsBuffer _draw;       // one draw record per patch
        /// <summary>
        /// Five uints per kind in the indirect-draw layout: index count, instance count, index
        /// start, base vertex and start instance.
        /// </summary>
        private static GraphicsBuffer _args;       // 5 * MaxKinds
        private static GraphicsBuffer _kindBase;   // offsets of the kinds' ranges
        /// <summary>
        /// Every id below it has been handed out once; freed ids sit in FreeIds, and the kernels
        /// run over all ids below it.
        /// </summary>
        private static int _idTop;                 // ids are handed out and returned
        /// <summary>
        /// Whether the previous pass was active; BeginPass uses it to spot the switch on and to
        /// allow lean passes.
        /// </summary>
        private static bool _activeLast;
        /// <summary>
        /// Set by BeginPass and read by AddToPass during the same pass.
        /// </summary>
        private static bool _lean;

        // ---- a leaner pass -------------------------------------------------------
        //
        // On a lean frame the pass gathers the renderers left to the game, the ones
        // that changed, and a slice of all registered renderers.
        private const int SliceOf = 64;
        /// <summary>
        /// A cursor into InstanceRenderer.Instances that each lean pass advances, wrapping to zero
        /// at the end of the list.
        /// </summary>
        private static int _sliceAt;

        // ---- the compute side ----------------------------------------------------
        private static int _cull, _expand, _invert, _copy;
        /// <summary>
        /// Reset to zero by EndPass after the Invert dispatch.
        /// </summary>
        private static int _inverts;   // rows staged this frame, inverted before the cull
        /// <summary>
        /// True only after Init succeeded; the hooks do nothing until then.
        /// </summary>
        private static bool _ready;
        /// <summary>
        /// Init is attempted once; only ResetState clears this so a later pass can try again.
        /// </summary>
        private static bool _tried;

        // ---- diagnostics ---------------------------------------------------------
        private static long _uploads, _uploadedInstances, _frames, _regrowths, _overflow;
        /// <summary>
        /// Set by the readback in EndPass; read only by the report in LateTick.
        /// </summary>
        private static uint _lastDrawn;
        /// <summary>
        /// Keeps at most one drawn-count readback in flight.
        /// </summary>
        private static bool _readbackPending;
        /// <summary>
        /// A realtimeSinceStartup value; LateTick moves it ten minutes ahead whenever it logs the
        /// report.
        /// </summary>
        private static float _nextReport;

        // ---- building the grass off the main thread ------------------------------
        private const float BuildBudgetMs = 0.25f;       // main thread spends on it per pass
        /// <summary>
        /// PumpBuild switches to this budget when more than BuildBacklog jobs are waiting, queued
        /// or finished in total.
        /// </summary>
        private const float BuildBacklogBudgetMs = 2f;   // ... while a backlog waits
        /// <summary>
        /// The total job count above which PumpBuild uses the larger budget.
        /// </summary>
        private const int BuildBacklog = 64;
        /// <summary>
        /// Build stops placing instances of one kind in one patch at this count, though it still
        /// draws the random numbers for the remaining candidates.
        /// </summary>
        private const int MostPerKind = 1023;
        /// <summary>
        /// A fresh array from RefreshKinds each frame, so a job keeps the array it was queued with
        /// even after the kinds change.
        /// </summary>
        private static BuildKind[] _buildKinds;
        /// <summary>
        /// Whether Patch_Build diverts the generator during this pass.
        /// </summary>
        private static bool _buildOn;
        /// <summary>
        /// The previous value of build in BuildPass, so the switch back to the game's generator
        /// resets the grass only once.
        /// </summary>
        private static bool _buildLast;
        /// <summary>
        /// Set by Patch_Build's prefix after it disables the kinds; the postfix queues a job only
        /// when it is set, and the finalizer turns the kinds back on.
        /// </summary>
        private static bool _holding;
        private static bool _buildBroken;        // something failed: the grass is the game's again
        private static bool _foreign;            // another mod also patches the generator
        /// <summary>
        /// The ClutterSystem the built patches belong to; when ClutterSystem.instance changes,
        /// BuildPass clears everything built.
        /// </summary>
        private static ClutterSystem _buildFor;
        /// <summary>
        /// ForeignBuild scans the Harmony patch owners only once per ClutterSystem and then returns
        /// the cached answer.
        /// </summary>
        private static ClutterSystem _foreignChecked;
        /// <summary>
        /// While true, BuildPass leaves generation to the game.
        /// </summary>
        internal static bool BuildPaused = false;
        /// <summary>
        /// Started on the first job and never stopped; it is a background thread, so it does not
        /// keep the process alive.
        /// </summary>
        private static Thread _worker;

        // every patch built here, by the owner the clutter system hands back
        private static readonly Dictionary<object, BuiltPatch> Built = new Dictionary<object, BuiltPatch>(4096, ByReference<object>.Instance);
        /// <summary>
        /// The newest BuiltPatch of each cell; Freed compares it with the freed one to tell whether
        /// a newer patch for the cell has taken over.
        /// </summary>
        private static readonly Dictionary<Vector2Int, BuiltPatch> BuiltCells = new Dictionary<Vector2Int, BuiltPatch>(4096);

        // copies of the heightmaps for the build, one per zone
        private static readonly Dictionary<Vector2s, TerrainCopy> Copies = new Dictionary<Vector2s, TerrainCopy>();

        // the build queues; the worker owns ToBuild and Finished while it runs
        private static readonly Queue<BuildJob> Waiting = new Queue<BuildJob>();
        /// <summary>
        /// Locked on itself; PumpBuild enqueues and pulses, and WorkerLoop waits and dequeues.
        /// </summary>
        private static readonly Queue<BuildJob> ToBuild = new Queue<BuildJob>();
        /// <summary>
        /// Locked on itself; the worker enqueues results and PumpBuild drains them.
        /// </summary>
        private static readonly Queue<BuildJob> Finished = new Queue<BuildJob>();

        // the kinds eligible this frame
        private static readonly List<BuildKind> KindsNow = new List<BuildKind>();
        /// <summary>
        /// The frame for which _buildKinds was last computed; -1 forces a refresh.
        /// </summary>
        private static int _buildKindsFrame = -1;

        // game fields the build reads
        private static readonly AccessTools.FieldRef<Heightmap, List<float>> HmHeights = AccessTools.FieldRefAccess<Heightmap, List<float>>("m_heights");
        /// <summary>
        /// Paint-mask texture; its pixels are copied so the worker can test cleared ground and
        /// vegetation.
        /// </summary>
        private static readonly AccessTools.FieldRef<Heightmap, Texture2D> HmMask = AccessTools.FieldRefAccess<Heightmap, Texture2D>("m_paintMask");
        /// <summary>
        /// Four corner ocean depths, interpolated bilinearly in Build.
        /// </summary>
        private static readonly AccessTools.FieldRef<Heightmap, float[]> HmOcean = AccessTools.FieldRefAccess<Heightmap, float[]>("m_oceanDepth");
        /// <summary>
        /// Four corner biomes, which BiomeOf weights by distance.
        /// </summary>
        private static readonly AccessTools.FieldRef<Heightmap, BiomeSector[]> HmCorners = AccessTools.FieldRefAccess<Heightmap, BiomeSector[]>("m_cornerBiomes");
        /// <summary>
        /// The clutter quality, which halves or quarters each kind's amount in RefreshKinds.
        /// </summary>
        private static readonly AccessTools.FieldRef<ClutterSystem, ClutterSystem.Quality> Quality = AccessTools.FieldRefAccess<ClutterSystem, ClutterSystem.Quality>("m_quality");
        /// <summary>
        /// Worker-only scratch for all kinds of one job, doubled when full; Build copies the used
        /// part into the job's own array.
        /// </summary>
        private static Vector4[] _buildRows = new Vector4[kBuildCapacity];
        /// <summary>
        /// Scratch for BiomeOf, which runs only on the worker thread.
        /// </summary>
        private static readonly float[] Weights = new float[10];
        /// <summary>
        /// The starting size of _buildRows in rows, which is 4096 matrices.
        /// </summary>
        private const int kBuildCapacity = 12288;

        // ---- the game renderer's fields ------------------------------------------

        private static readonly AccessTools.FieldRef<InstanceRenderer, int> InstanceCount =
            AccessTools.FieldRefAccess<InstanceRenderer, int>("m_instanceCount");
        /// <summary>
        /// The game's matrix array; only the first m_instanceCount entries count.
        /// </summary>
        private static readonly AccessTools.FieldRef<InstanceRenderer, Matrix4x4[]> Matrices =
            AccessTools.FieldRefAccess<InstanceRenderer, Matrix4x4[]>("m_instances");
        /// <summary>
        /// Sent with the first-frame flag to the state buffer whenever a patch's StateDirty is set.
        /// </summary>
        private static readonly AccessTools.FieldRef<InstanceRenderer, float> LodCount =
            AccessTools.FieldRefAccess<InstanceRenderer, float>("m_lodCount");
        private static readonly AccessTools.FieldRef<InstanceRenderer, bool> FirstFrame =
            AccessTools.FieldRefAccess<InstanceRenderer, bool>("m_firstFrame");

        /// <summary>
        /// A snapshot of the CPU side taken when the readbacks are requested, plus the buffer
        /// contents as they arrive.
        /// </summary>
        private sealed class Audit
        {
            public int IdTop, Kinds, Capacity, VisibleCapacity;
            /// <summary>
            /// One per Read call in AuditIfDue (seven); Arrived runs the check when it reaches
            /// zero.
            /// </summary>
            public int Pending = 7;
            /// <summary>
            /// Read calls that failed or had no buffer; any failure skips the check.
            /// </summary>
            public int Failed;
            public long Regrowths, Frame;
            public long[] Totals;
            public uint[] Bases;
            public string[] KindNames;
            public readonly List<AuditPatch> Patches = new List<AuditPatch>();
            public readonly HashSet<int> FreeIds = new HashSet<int>();
            /// <summary>
            /// Filled by the readback callbacks; each stays null if its read failed.
            /// </summary>
            public PatchGpu[] Table;
            public Vector4[] ObjectToWorld, WorldToObject;
            public uint[] Draw, Visible, Args;
        }

        /// <summary>
        /// One patch as the CPU believes it stands on the card.
        /// </summary>
        private sealed class AuditPatch
        {
            public string Name;
            public Vector3 Position;
            public int Id, Slot, Capacity, Count, Kind;
            public Vector4 Sphere;
            /// <summary>
            /// The game's current rows, filled only when the patch was not dirty and the count
            /// still matched; otherwise the row comparison is skipped.
            /// </summary>
            public Vector4[] Rows;
        }

        /// <summary>
        /// Every renderer Before has seen, grass or not, keyed by reference.
        /// </summary>
        private static readonly Dictionary<InstanceRenderer, Patch> Patches = new Dictionary<InstanceRenderer, Patch>(4096, ByReference<InstanceRenderer>.Instance);
        /// <summary>
        /// Finds a kind by its key; KindList is indexed by Kind.Index and keeps retired entries in
        /// place until their index is reused from FreeKinds.
        /// </summary>
        private static readonly Dictionary<KindKey, Kind> Kinds = new Dictionary<KindKey, Kind>();
        private static readonly List<Kind> KindList = new List<Kind>();
        private static readonly Stack<int> FreeKinds = new Stack<int>();
        /// <summary>
        /// IsGrass answers from here after its first look at a material.
        /// </summary>
        private static readonly Dictionary<Material, bool> GrassMaterials = new Dictionary<Material, bool>(ByReference<Material>.Instance);

        /// <summary>
        /// One stack of free run starts per size class; Deallocate pushes, and Allocate pops before
        /// growing _top.
        /// </summary>
        private static readonly Stack<int>[] Free = new Stack<int>[Classes];
        /// <summary>
        /// Ids returned by ForgetPatch; Join reuses them before raising _idTop.
        /// </summary>
        private static readonly Stack<int> FreeIds = new Stack<int>();

        // one-element scratch arrays, so staging a patch allocates nothing
        private static readonly PatchGpu[] OnePatch = new PatchGpu[1];
        /// <summary>
        /// Scratch for the state buffer writes in Before and Apply.
        /// </summary>
        private static readonly Vector2[] OneState = new Vector2[1];
        /// <summary>
        /// Rebuilt in EndPass each pass, then uploaded to _args.
        /// </summary>
        private static readonly uint[] ArgsData = new uint[MaxKinds * 5];
        /// <summary>
        /// The CPU copy of each kind's start in the visible list, uploaded to _kindBase and kept
        /// for the audit.
        /// </summary>
        private static readonly uint[] KindBases = new uint[MaxKinds];

        /// <summary>
        /// Set by Store and ForgetPatch whenever a kind's total may have changed; EndPass then
        /// recomputes the bases and the visible buffer size.
        /// </summary>
        private static bool _kindsDirty = true;
        /// <summary>
        /// Non-grass renderers, which keep their update on every pass, lean ones included.
        /// </summary>
        private static readonly HashSet<IMonoUpdater> LeftToGame = new HashSet<IMonoUpdater>(ByReference<IMonoUpdater>.Instance);
        /// <summary>
        /// The list a lean pass hands to the updater in place of all renderers.
        /// </summary>
        private static readonly List<IMonoUpdater> PassList = new List<IMonoUpdater>(4096);
        /// <summary>
        /// Keeps a renderer from being added twice to PassList.
        /// </summary>
        private static readonly HashSet<IMonoUpdater> InPass = new HashSet<IMonoUpdater>(ByReference<IMonoUpdater>.Instance);
        /// <summary>
        /// Grass renderers that became dirty or were enabled while the path was active; each lean
        /// pass drains it.
        /// </summary>
        private static readonly List<InstanceRenderer> Changed = new List<InstanceRenderer>(4096);
        /// <summary>
        /// Each camera plane as a float4 of normal and distance.
        /// </summary>
        private static readonly Vector4[] Planes = new Vector4[6];
        /// <summary>
        /// Scratch for Upload; 3072 rows hold 1024 matrices, the largest size class.
        /// </summary>
        private static readonly Vector4[] Rows = new Vector4[3072];
        /// <summary>
        /// Four uints per staged run (slot, count); Store doubles it when full.
        /// </summary>
        private static uint[] _invertData = new uint[4096];
        /// <summary>
        /// Set per kind to Kind.Base so the grass shader finds where its kind's range starts in the
        /// visible list.
        /// </summary>
        private static readonly int GrassFirst = Shader.PropertyToID("_GrassFirst");

        // compares by reference, not by Unity's object equality
        private sealed class ByReference<T> : IEqualityComparer<T> where T : class
        {
            /// <summary>
            /// RuntimeHelpers.GetHashCode gives the identity hash, so neither Unity's Equals nor
            /// its GetHashCode overrides are used for these keys.
            /// </summary>
            internal static readonly ByReference<T> Instance = new ByReference<T>();
            public bool Equals(T x, T y) => ReferenceEquals(x, y);
            public int GetHashCode(T obj) => RuntimeHelpers.GetHashCode(obj);
        }

        /// <summary>
        /// One combination of mesh, material, shadow mode and layer, drawn by one indirect call
        /// over all its patches.
        /// </summary>
        private sealed class Kind
        {
            /// <summary>
            /// The game's mesh; EndPass marks the kind Gone once it or Original becomes null.
            /// </summary>
            public Mesh Mesh;
            /// <summary>
            /// Original is the game's material; Copy uses the GPU grass shader and takes Original's
            /// properties each frame.
            /// </summary>
            public Material Original, Copy;
            public ShadowCastingMode Shadows;
            /// <summary>
            /// Index is the kind's place in KindList, _args (times five) and _kindBase.
            /// </summary>
            public int Layer, Index;
            /// <summary>
            /// Carries _GrassFirst for this kind.
            /// </summary>
            public MaterialPropertyBlock Block;
            /// <summary>
            /// The sum of its members' Uploaded counts, which is the length of its range in the
            /// visible list.
            /// </summary>
            public long Total;
            /// <summary>
            /// Each member's Member field holds its position here, so ForgetPatch can swap-remove
            /// it.
            /// </summary>
            public readonly List<Patch> Members = new List<Patch>();
            /// <summary>
            /// Recomputed only when _kindsDirty is set.
            /// </summary>
            public int Base;           // where this frame's range starts in the visible list
            /// <summary>
            /// Recomputed in EndPass only while BoundsDirty is set.
            /// </summary>
            public Bounds Bounds = new Bounds();  // the members' union
            public bool BoundsDirty = true;
            /// <summary>
            /// Kept so EndPass can remove the retired kind from Kinds.
            /// </summary>
            public KindKey Key;
            public string Name;
            /// <summary>
            /// The magnitude of the mesh's bounds extents, used to size the culling spheres of
            /// built patches.
            /// </summary>
            public float Extent;
            /// <summary>
            /// Gone: the mesh or material was destroyed and nothing is drawn; Retired: the kind has
            /// also left Kinds, and its index is free.
            /// </summary>
            public bool Gone, Retired;
        }

        /// <summary>
        /// Two keys match only for the same mesh and material objects, the same shadow mode and the
        /// same layer.
        /// </summary>
        private readonly struct KindKey : IEquatable<KindKey>
        {
            private readonly Mesh _mesh;
            private readonly Material _material;
            private readonly int _shadows, _layer;
            public KindKey(Mesh mesh, Material material, ShadowCastingMode shadows, int layer)
            { _mesh = mesh; _material = material; _shadows = (int)shadows; _layer = layer; }
            /// <summary>
            /// Reference comparison, so Unity's overloaded equality on the mesh and material is
            /// never called.
            /// </summary>
            public bool Equals(KindKey o) => ReferenceEquals(_mesh, o._mesh) && ReferenceEquals(_material, o._material) && _shadows == o._shadows && _layer == o._layer;
            public override bool Equals(object o) => o is KindKey k && Equals(k);
            /// <summary>
            /// Combines the identity hashes with the shadow mode and layer; equal keys always give
            /// equal hashes.
            /// </summary>
            public override int GetHashCode() => (RuntimeHelpers.GetHashCode(_mesh) * 397 ^ RuntimeHelpers.GetHashCode(_material)) * 31 + _shadows * 7 + _layer;
        }

        /// <summary>
        /// The CPU record of one patch on the card, from a game renderer or from a built job.
        /// </summary>
        private sealed class Patch
        {
            /// <summary>
            /// Id indexes _patches, _state and _draw; -1 until Join succeeds.
            /// </summary>
            public int Id = -1, Member = -1;     // member index within the kind
            /// <summary>
            /// False for renderers left to the game; only Join sets it.
            /// </summary>
            public bool Grass;
            public Kind Kind;
            /// <summary>
            /// Slot is the first matrix of the run, -1 when none; Capacity is the run's size class,
            /// at least Uploaded.
            /// </summary>
            public int Slot = -1, Capacity;      // the run in the matrix lists
            /// <summary>
            /// How many instances are on the card now; Store sets it, and Before compares it with
            /// the game's count.
            /// </summary>
            public int Uploaded;
            public bool Dirty = true;            // rows changed, upload them
            public bool StateDirty = true;       // LOD inputs or the first-frame flag changed
            public Vector3 Center;
            public float Radius;                 // the sphere used in culling
        }

        // What the cull kernel reads about a patch (64 bytes).
        // flags: 1 alive, 2 m_frustumCull, 4 m_useLod, 8 m_useXZLodDistance
        private struct PatchGpu
        {
            /// <summary>
            /// Center and radius of the culling sphere.
            /// </summary>
            public Vector4 Sphere;
            public Vector4 Position;  // plus the LOD minimum distance
            public float LodMax;
            /// <summary>
            /// Flags, count, slot and kind, then three pads that round the struct up to 64 bytes;
            /// the kernel's struct layout must match this one field for field.
            /// </summary>
            public uint Flags, Count, Slot, Kind, Pad0, Pad1, Pad2;
        }

        /// <summary>
        /// A plain-array copy of one heightmap, so the worker never touches Unity objects.
        /// </summary>
        private sealed class TerrainCopy
        {
            /// <summary>
            /// Width is the heightmap's cell count per side; heights are read as (Width + 1) per
            /// row. MaskWidth is the paint mask's width in pixels.
            /// </summary>
            public int Width, MaskWidth;
            /// <summary>
            /// Scale is the size of one cell; Half is half the heightmap's side in world units.
            /// </summary>
            public float Scale, Half;
            public Vector3 Position;
            public float[] Heights;
            public float[] Ocean;
            public Color32[] Mask;
            public Heightmap.Biome[] Corners;
        }

        /// <summary>
        /// One clutter kind's placement rules and draw settings, copied on the main thread for the
        /// worker.
        /// </summary>
        private sealed class BuildKind
        {
            public Kind Kind;
            /// <summary>
            /// Index is the position in the clutter list, used to disable the kind and to seed the
            /// random sequence; Amount is the number of candidates per patch.
            /// </summary>
            public int Index, Amount;
            public Vector3 Scale;
            /// <summary>
            /// LodMin, LodMax and Flags go straight into the PatchGpu record of each built patch.
            /// </summary>
            public float Extent, LodMin, LodMax;
            public uint Flags;
            public Heightmap.Biome Biome;
            public bool InForest, OnCleared, OnUncleared, SnapToWater, TerrainTilt;
            /// <summary>
            /// The forest range and fractal thresholds used to reject a candidate.
            /// </summary>
            public float ForestMin, ForestMax, FractalScale, FractalOffset, FractalMin, FractalMax;
            /// <summary>
            /// MinNormal and MaxNormal are bounds on the normal's y component (cosines of tilt),
            /// not angles.
            /// </summary>
            public float MinAlt, MaxAlt, MinNormal, MaxNormal, MinOcean, MaxOcean, MinVegetation, MaxVegetation;
            public float RandomOffset, ScaleMin, ScaleMax;
        }

        /// <summary>
        /// One patch to build, filled in three steps: Patch_Build fills the fields, Prepare adds
        /// the maps, and the worker adds the output.
        /// </summary>
        private sealed class BuildJob
        {
            public object Owner;
            public Vector2Int Cell;
            public float Size, Water;
            public BuildKind[] Kinds;
            public Vector4[] Rows;
            /// <summary>
            /// First and Count give, per kind, the first instance and the number of instances in
            /// Rows.
            /// </summary>
            public int[] First, Count;
            /// <summary>
            /// Per kind, the box around its instances' spheres, from which Apply takes the culling
            /// sphere.
            /// </summary>
            public Vector3[] Min, Max;
            public Exception Error;
            /// <summary>
            /// The heightmap copies at the patch's four corners; an entry may be null when no
            /// heightmap covers that corner.
            /// </summary>
            public readonly TerrainCopy[] Maps = new TerrainCopy[4];
            /// <summary>
            /// Patches of a freed older BuiltPatch for the same cell; they stay drawn until this
            /// job is applied.
            /// </summary>
            public readonly List<Patch> Replaces = new List<Patch>();
        }

        /// <summary>
        /// What the generator's patch object stands for here: its pending job, then the rows and
        /// patches that were built for it.
        /// </summary>
        private sealed class BuiltPatch
        {
            public Vector2Int Cell;
            public BuildJob Job;
            public BuildKind[] Kinds;
            /// <summary>
            /// Kept after Apply, together with Rows and Size, so BuiltAround can rebuild matrices
            /// without going to the card.
            /// </summary>
            public int[] First, Count;
            public Vector4[] Rows;
            public float Size;
            /// <summary>
            /// The Patch records on the card for this patch, one per kind that produced instances.
            /// </summary>
            public readonly List<Patch> Drawn = new List<Patch>();
        }

        // ---- checking the card's buffers -----------------------------------------

        private static void AuditIfDue()
        {
            // Runs only when the check is switched on and no audit is pending, either because the
            // time has come or because the snapshot asked for one.
            if (!SteadyFramePlugin.Cfg.VerifyGpuGrassBuffers.On || _audit != null || (Time.time < _nextAudit && !GrassSnapshot.TakeAudit())) return;
            _nextAudit = Time.time + AuditEvery;
            // The CPU snapshot is taken in the same pass as the readback requests, after this
            // pass's dispatches and draws, so both sides describe the same frame.
            var audit = new Audit
            {
                IdTop = _idTop,
                Kinds = KindList.Count,
                Capacity = _capacity,
                VisibleCapacity = _visibleCapacity,
                Regrowths = _regrowths,
                Frame = Time.frameCount,
                Totals = new long[KindList.Count],
                Bases = new uint[KindList.Count],
                KindNames = new string[KindList.Count],
            };
            for (int k = 0; k < KindList.Count; k++)
            {
                // Totals and Bases let Check rebuild each kind's range in the visible list.
                audit.Totals[k] = KindList[k].Total;
                audit.Bases[k] = KindBases[k];
                audit.KindNames[k] = KindList[k].Mesh != null ? KindList[k].Mesh.name : "?";
            }
            foreach (int id in FreeIds) audit.FreeIds.Add(id);
            foreach (KeyValuePair<InstanceRenderer, Patch> pair in Patches)
            {
                Patch p = pair.Value;
                // Renderers left to the game have no id and nothing on the card.
                if (!p.Grass) continue;
                InstanceRenderer r = pair.Key;
                var entry = new AuditPatch
                {
                    Name = r != null ? r.name : "(destroyed)",
                    Position = r != null ? r.transform.position : Vector3.zero,
                    Id = p.Id,
                    Slot = p.Slot,
                    Capacity = p.Capacity,
                    Count = p.Uploaded,
                    Kind = p.Kind.Index,
                    Sphere = new Vector4(p.Center.x, p.Center.y, p.Center.z, p.Radius),
                };
                // Rows are copied only while the game's matrices are known to match the last
                // upload: not dirty and with the same count.
                if (r != null && !p.Dirty && InstanceCount(r) == p.Uploaded)
                {
                    Matrix4x4[] m = Matrices(r);
                    entry.Rows = new Vector4[p.Uploaded * 3];
                    for (int i = 0; i < p.Uploaded; i++)
                    {
                        Matrix4x4 x = m[i];
                        entry.Rows[i * 3] = new Vector4(x.m00, x.m01, x.m02, x.m03);
                        entry.Rows[i * 3 + 1] = new Vector4(x.m10, x.m11, x.m12, x.m13);
                        entry.Rows[i * 3 + 2] = new Vector4(x.m20, x.m21, x.m22, x.m23);
                    }
                }
                audit.Patches.Add(entry);
            }
            // Both the patches drawn for a built patch and the older ones still waiting to be
            // replaced are on the card, so both are checked.
            foreach (BuiltPatch b in Built.Values)
            {
                foreach (Patch p in b.Drawn) AddBuilt(audit, p);
                if (b.Job != null) foreach (Patch p in b.Job.Replaces) AddBuilt(audit, p);
            }
            // Set before the requests so the callbacks, through Arrived, can clear it.
            _audit = audit;
            Read<PatchGpu>(_patches, audit, d => audit.Table = d);
            Read<Vector4>(_objectToWorld, audit, d => audit.ObjectToWorld = d);
            Read<Vector4>(_worldToObject, audit, d => audit.WorldToObject = d);
            Read<uint>(_draw, audit, d => audit.Draw = d);
            Read<uint>(_visible, audit, d => audit.Visible = d);
            Read<uint>(_args, audit, d => audit.Args = d);
            // Read only so that the seven arrivals match Pending; its contents are not checked.
            Read<uint>(_kindBase, audit, _ => { });
        }

        private static void AddBuilt(Audit audit, Patch p)
        {
            audit.Patches.Add(new AuditPatch
            {
                Name = "(built off the main thread)",
                Position = p.Center,
                Id = p.Id,
                Slot = p.Slot,
                Capacity = p.Capacity,
                Count = p.Uploaded,
                Kind = p.Kind.Index,
                Sphere = new Vector4(p.Center.x, p.Center.y, p.Center.z, p.Radius),
            });
        }

        /// <summary>
        /// A missing buffer counts as a failed arrival, so Pending still reaches zero.
        /// </summary>
        private static void Read<T>(GraphicsBuffer buffer, Audit audit, Action<T[]> store) where T : struct
        {
            if (buffer == null)
            {
                Arrived(audit, true);
                return;
            }
            // The callback runs on the main thread during a later frame, so the data may arrive
            // several frames after the snapshot.
            AsyncGPUReadback.Request(buffer, req =>
            {
                if (!req.hasError) store(req.GetData<T>().ToArray());
                Arrived(audit, req.hasError);
            });
        }

        private static void Arrived(Audit audit, bool failed)
        {
            // Every arrival lowers Pending, and the check runs on the last one only if none
            // failed.
            if (failed) audit.Failed++;
            if (--audit.Pending > 0) return;
            // Clears the slot only if it still holds this audit.
            if (ReferenceEquals(_audit, audit)) _audit = null;
            if (audit.Failed > 0)
            {
                SteadyFramePlugin.Log.LogInfo($"[grass] GPU buffers check at frame {audit.Frame}: {audit.Failed} reads failed, skipped");
                return;
            }
            // An exception inside Check is logged and the audit is dropped; nothing is retried.
            try { Check(audit); }
            catch (Exception e) { SteadyFramePlugin.Log.LogError($"[grass] GPU buffers check failed: {e}"); }
        }

        private static void Check(Audit audit)
        {
            // Per problem category: the total count and the first AuditLogged details.
            var problems = new Dictionary<string, (int Count, StringBuilder Text)>();
            // Appends a detail only while the category has fewer than AuditLogged entries, yet
            // always raises its count.
            void Problem(string kind, string detail)
            {
                if (!problems.TryGetValue(kind, out var entry)) entry = (0, new StringBuilder());
                if (entry.Count < AuditLogged) entry.Text.Append("\n    ").Append(detail);
                problems[kind] = (entry.Count + 1, entry.Text);
            }
            // The patch's line in the report, with its kind's mesh name.
            string Describe(AuditPatch ap) =>
                string.Format("patch id {0} '{1}' at {2:F1}, kind {3} ({4}), slot {5} cap {6}, count {7}",
                    ap.Id, ap.Name, ap.Position, ap.Kind, audit.KindNames[ap.Kind], ap.Slot, ap.Capacity, ap.Count);

            var byId = new Dictionary<int, AuditPatch>();
            long instances = 0, compared = 0;
            foreach (AuditPatch p in audit.Patches)
            {
                // Lets later loops find a patch by id; ids of patches with no live record are
                // missing from it.
                byId[p.Id] = p;
                instances += p.Count;
                PatchGpu g = audit.Table[p.Id];
                // Store writes slot 0 for a patch without a run, so the same substitution is made
                // before comparing.
                uint slot = (uint)Math.Max(p.Slot, 0);
                // The table entry must be alive (bit 1) and agree with the CPU on count, slot and
                // kind.
                if ((g.Flags & 1u) == 0 || g.Count != p.Count || g.Slot != slot || g.Kind != p.Kind)
                    Problem("table", $"{Describe(p)}: GPU has flags {g.Flags} count {g.Count} slot {g.Slot} kind {g.Kind}");
                // The run must exist, hold the count and end inside the buffer.
                if (p.Count > 0 && (p.Slot < 0 || p.Count > p.Capacity || p.Slot + p.Capacity > audit.Capacity))
                    Problem("table", $"{Describe(p)}: allocation out of bounds (buffer {audit.Capacity})");
                if (p.Count == 0 || p.Slot < 0) continue;
                for (int t = 0; t < p.Count; t++)
                {
                    // The first row of instance t; for slot 32 and t = 2 it is element (32 + 2) *
                    // 3 = 102.
                    int v = (p.Slot + t) * 3;
                    Vector4 r0 = audit.ObjectToWorld[v], r1 = audit.ObjectToWorld[v + 1], r2 = audit.ObjectToWorld[v + 2];
                    if (p.Rows != null)
                    {
                        compared++;
                        // An exact comparison: SetData copies the floats bit for bit, so any
                        // difference means different contents.
                        if (r0 != p.Rows[t * 3] || r1 != p.Rows[t * 3 + 1] || r2 != p.Rows[t * 3 + 2])
                            Problem("rows", string.Format("{0}, instance {1}: GPU position ({2:F2}, {3:F2}, {4:F2}), ", Describe(p), t, r0.w, r1.w, r2.w) +
                                            string.Format("game ({0:F2}, {1:F2}, {2:F2})", p.Rows[t * 3].w, p.Rows[t * 3 + 1].w, p.Rows[t * 3 + 2].w));
                    }
                    Vector4 w0 = audit.WorldToObject[v], w1 = audit.WorldToObject[v + 1], w2 = audit.WorldToObject[v + 2];
                    InverseError(r0, r1, r2, w0, w1, w2, out float linear, out float offset);
                    float distance = new Vector3(r0.w, r1.w, r2.w).magnitude;
                    // Written as negated less-than so that NaN also counts as a problem. The
                    // offset tolerance grows with distance: at 1000 m it is 1e-5 * 1001, about 1
                    // cm.
                    if (!(linear < 0.001f) || !(offset < 1e-05f * (1f + distance)))
                        Problem("inverse", string.Format("{0}, instance {1}: world-to-object x object-to-world off identity by {2:G3} (3x3), {3:G3} m (offset)", Describe(p), t, linear, offset));
                    var at = new Vector3(r0.w, r1.w, r2.w);
                    float scale = Mathf.Max(new Vector3(r0.x, r1.x, r2.x).magnitude,
                        Mathf.Max(new Vector3(r0.y, r1.y, r2.y).magnitude, new Vector3(r0.z, r1.z, r2.z).magnitude));
                    // The instance's origin must lie within the patch sphere plus 1 cm, and its
                    // largest axis scale must lie between 0.01 and 20.
                    if ((at - (Vector3)p.Sphere).magnitude > p.Sphere.w + 0.01f || !(scale < 20f) || !(scale > 0.01f))
                        Problem("sanity", string.Format("{0}, instance {1}: at {2:F2}, scale {3:G3}, sphere {4:F1}", Describe(p), t, at, scale, p.Sphere));
                }
            }

            // Sorted by slot, neighbouring runs must not overlap; a run ends at slot + capacity.
            List<AuditPatch> placed = audit.Patches.FindAll(x => x.Slot >= 0);
            placed.Sort((x, y) => x.Slot.CompareTo(y.Slot));
            for (int i = 1; i < placed.Count; i++)
                if (placed[i - 1].Slot + placed[i - 1].Capacity > placed[i].Slot)
                    Problem("slots", Describe(placed[i - 1]) + " overlaps " + Describe(placed[i]));

            // An id that no live patch uses must not be marked alive in the table.
            for (int id = 0; id < audit.IdTop; id++)
                if (!byId.ContainsKey(id) && (audit.Table[id].Flags & 1u) != 0)
                    Problem("table", string.Format("id {0} (free {1}) has no live patch but is active: count {2} slot {3} kind {4}",
                        id, audit.FreeIds.Contains(id), audit.Table[id].Count, audit.Table[id].Slot, audit.Table[id].Kind));

            var sums = new long[audit.Kinds];
            long visible = 0;
            // Each draw record is four uints per id: slot, count and start in the visible list.
            for (int id = 0; id < audit.IdTop; id++)
            {
                uint slot = audit.Draw[id * 4], count = audit.Draw[id * 4 + 1], start = audit.Draw[id * 4 + 2];
                if (count == 0) continue;
                PatchGpu g = audit.Table[id];
                string who = byId.TryGetValue(id, out AuditPatch found) ? Describe(found) : $"id {id} (no live patch)";
                // A kind index past the snapshot's kind count cannot be checked further.
                if (g.Kind >= audit.Kinds)
                {
                    Problem("draws", $"{who}: kind {g.Kind} of {audit.Kinds}");
                    continue;
                }
                sums[g.Kind] += count;
                if (slot != g.Slot || count > g.Count)
                    Problem("draws", $"{who}: record slot {slot} count {count}, table slot {g.Slot} count {g.Count}");
                // A kind's range in the visible list runs from its base for Total entries; for
                // base 100 and total 250, starts from 100 to 349 are valid.
                long from = audit.Bases[g.Kind], to = from + audit.Totals[g.Kind];
                // Records that reach outside the kind's range or the visible buffer are reported,
                // and their entries are not checked.
                if (start < from || start + count > to || start + count > audit.Visible.Length)
                    Problem("draws", string.Format("{0}: places {1}..{2} outside its kind's {3}..{4} (visible list {5})", who, start, start + count, from, to, audit.Visible.Length));
                else
                    for (uint j = 0; j < count; j++)
                    {
                        visible++;
                        // The expand step must write slot + j at start + j; only the first
                        // mismatch of each record is reported.
                        if (audit.Visible[start + j] != slot + j)
                        {
                            Problem("visible", $"{who}: visible[{start + j}] = {audit.Visible[start + j]}, expected {slot + j}");
                            break;
                        }
                    }
            }

            for (int k = 0; k < audit.Kinds; k++)
            {
                uint drawn = audit.Args[k * 5 + 1];
                // The per-kind instance count in the args must equal the sum of its records and
                // cannot exceed the kind's total.
                if (drawn != sums[k] || drawn > audit.Totals[k])
                    Problem("args", string.Format("kind {0} ({1}): draws {2} instances, records sum {3}, total {4}", k, audit.KindNames[k], drawn, sums[k], audit.Totals[k]));
            }

            string summary = string.Format("frame {0}: {1} patches, {2} instances ({3} rows compared), ", audit.Frame, audit.Patches.Count, instances, compared) +
                             string.Format("{0} kinds, slots {1} (grown {2}), {3} visible entries", audit.Kinds, audit.Capacity, audit.Regrowths, visible);
            if (problems.Count == 0)
            {
                // Both outcomes go to the check setting's Agreed or Diverged, with the report on
                // divergence.
                SteadyFramePlugin.Cfg.VerifyGpuGrassBuffers.Agreed();
                SteadyFramePlugin.Log.LogInfo("[grass] GPU buffers check " + summary + ": consistent");
                return;
            }
            var report = new StringBuilder(summary);
            foreach (var pair in problems) report.Append($"\n  {pair.Key}: {pair.Value.Count}").Append(pair.Value.Text);
            SteadyFramePlugin.Cfg.VerifyGpuGrassBuffers.Diverged(report.ToString());
        }

        // how far world-to-object times object-to-world is from the identity
        private static void InverseError(Vector4 r0, Vector4 r1, Vector4 r2, Vector4 w0, Vector4 w1, Vector4 w2, out float linear, out float offset)
        {
            // Both matrices get the affine fourth row (0, 0, 0, 1), so their product is identity
            // when the inverse is right.
            var toWorld = new Matrix4x4();
            var toObject = new Matrix4x4();
            toWorld.SetRow(0, r0);
            toWorld.SetRow(1, r1);
            toWorld.SetRow(2, r2);
            toWorld.SetRow(3, new Vector4(0, 0, 0, 1));
            toObject.SetRow(0, w0);
            toObject.SetRow(1, w1);
            toObject.SetRow(2, w2);
            toObject.SetRow(3, new Vector4(0, 0, 0, 1));
            // World-to-object times object-to-world; linear is the largest error in the 3x3 part,
            // offset the largest translation.
            Matrix4x4 product = toObject * toWorld;
            linear = offset = 0f;
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                    linear = Mathf.Max(linear, Mathf.Abs(product[i, j] - (i == j ? 1f : 0f)));
                offset = Mathf.Max(offset, Mathf.Abs(product[i, 3]));
            }
        }

        // ---- election between the copies ------------------------------------------

        private static List<object[]> Offers => SharedElection.Offers(Slot);

        /// <summary>
        /// Offer array layout: version, guid, install action, wanted callback, the with-checks flag
        /// (always true here) and the runs callback, which defaults to always true.
        /// </summary>
        internal static void Offer(string guid, Func<bool?> wanted, Func<bool> runs = null)
        {
            Offers.Add(new object[] { Version, guid, (Action)Install, wanted, true, runs ?? (() => true) });
        }

        internal static void Elect()
        {
            List<object[]> offers = Offers;
            // The elected marker lives in AppDomain data, which all assemblies share, so only the
            // first Elect in the process acts.
            if (offers.Count == 0 || AppDomain.CurrentDomain.GetData(Slot + ".elected") != null) return;
            // When the plugin with that guid is loaded but has made no offer, it draws the grass
            // itself; the slot is marked with "none" and no copy installs.
            if (Chainloader.PluginInfos.ContainsKey(SteadyFrameGuid) && !offers.Exists(o => (string)o[1] == SteadyFrameGuid))
            {
                AppDomain.CurrentDomain.SetData(Slot + ".elected", "none");
                BepInEx.Logging.Logger.CreateLogSource("GPU grass").LogInfo("An older SteadyFrame draws the grass on the GPU itself; left to it.");
                return;
            }
            // The election decides which offer's Install runs.
            SharedElection.Elect(Slot, RunsAt, WithChecks);
        }

        /// <summary>
        /// An offer made with checks beats a best one without; between two offers that are alike it
        /// gives no preference.
        /// </summary>
        private static bool WithChecks(object[] offer, object[] best) => (bool)offer[4] && !(bool)best[4];

        private static void Install()
        {
            // When HandedOn returns true, this copy installs nothing.
            if (SharedElection.HandedOn(Slot, typeof(GpuGrass), RunsAt, WithChecks)) return;
            _log = BepInEx.Logging.Logger.CreateLogSource("GPU grass");
            // Every copy's wanted callback, collected when Install runs, is consulted by Opinion.
            _opinions = Offers.ConvertAll(o => (Func<bool?>)o[3]).ToArray();
            var harmony = new Harmony(HarmonyId);
            try
            {
                // Any patch that fails, including a transpiler that throws, goes to the catch,
                // which undoes every patch already made.
                foreach (Type t in new[]
                {
                    typeof(Patch_CustomUpdate), typeof(Patch_Pass), typeof(Patch_OnEnable), typeof(Patch_OnDisable),
                    typeof(Patch_Clear), typeof(Patch_SetInstance), typeof(Patch_SetInstances), typeof(Patch_SetBillboard),
                    typeof(Patch_Build), typeof(Patch_FreePatch), typeof(Patch_Regenerate), typeof(Patch_PaintCleared),
                    typeof(Patch_HeightmapOff),
                })
                    harmony.CreateClassProcessor(t).Patch();
            }
            catch (Exception e)
            {
                harmony.UnpatchSelf();
                _log.LogWarning("The grass is left to the game: " + e.Message);
                return;
            }
            // Published through AppDomain data so other copies can read it through AnyActive.
            AppDomain.CurrentDomain.SetData(Slot + ".active", new Func<bool>(() => Active));
            // Published as a Func taking a point and a radius, so other assemblies can query the
            // built grass.
            AppDomain.CurrentDomain.SetData(Slot + ".around", (Func<Vector3, float, object[]>)BuiltAround);
            _log.LogInfo($"The grass can be drawn on the GPU (version {Version}; this copy: {typeof(GpuGrass).Assembly.GetName().Name}).");
        }

        /// <summary>
        /// False when no copy has installed, or when the installed one is inactive.
        /// </summary>
        internal static bool AnyActive => AppDomain.CurrentDomain.GetData(Slot + ".active") is Func<bool> active && active();

        // any copy saying no wins; otherwise one yes is enough
        private static bool Opinion()
        {
            // For example, opinions [null, true] give true, [true, false] give false, and all null
            // give false. A callback that throws counts as null.
            bool any = false;
            foreach (Func<bool?> opinion in _opinions)
            {
                bool? said = null;
                try { said = opinion(); }
                catch { }
                if (said == false) return false;
                any |= said.GetValueOrDefault();
            }
            return any;
        }

        /// <summary>
        /// The value Opinion returned at the last BeginPass.
        /// </summary>
        private static bool Wanted => _wanted;

        /// <summary>
        /// Requires both Init's success and the current opinion.
        /// </summary>
        private static bool Active => _ready && Wanted;

        /// <summary>
        /// When true, Before lets the game's own update run too, and lean passes and off-thread
        /// building stay off.
        /// </summary>
        private static bool GameLogicToo => GrassCheck.GameLogicToo;

        /// <summary>
        /// Null for renderers that are unseen or left to the game.
        /// </summary>
        internal static Material CopyOf(InstanceRenderer r)
        {
            if (!Patches.TryGetValue(r, out Patch p) || !p.Grass) return null;
            return p.Kind.Copy;
        }

        // ---- hooks called by the game --------------------------------------------

        // InstanceRenderer.CustomUpdate's prefix: registers the renderer, uploads its
        // rows when they changed, and skips the game's update for grass on the card.
        private static bool Before(InstanceRenderer r)
        {
            // Until Init succeeds, every renderer takes the game's path.
            if (!_ready) return true;
            if (!Patches.TryGetValue(r, out Patch p))
            {
                // The first sight of a renderer decides once whether it is grass on the card;
                // non-grass renderers join LeftToGame so lean passes keep them.
                p = Register(r);
                Patches.Add(r, p);
                if (!p.Grass) LeftToGame.Add(r);
            }
            if (!p.Grass) return true;
            // A destroyed mesh or material stops the update altogether, so the patch is neither
            // drawn nor updated.
            if (p.Kind.Gone) return false;
            int count = InstanceCount(r);
            // A change in count also triggers an upload, even when no Touch hook marked the patch
            // dirty.
            if (p.Dirty || count != p.Uploaded)
            {
                // With no mesh there is no extent to size the sphere, so the update is skipped and
                // the old rows stay.
                if (r.m_mesh == null) return false;
                Upload(p, r, count);
            }
            if (!Active) return true;
            if (p.StateDirty)
            {
                // LOD count and first-frame flag go to the state slot of this id; the kernel reads
                // them there.
                OneState[0] = new Vector2(LodCount(r), FirstFrame(r) ? 1f : 0f);
                _state.SetData(OneState, 0, p.Id, 1);
                p.StateDirty = false;
            }
            // False skips the game's CustomUpdate for this grass; true keeps it, and then its
            // draws go through Draw.
            return GameLogicToo;
        }

        private static Patch Register(InstanceRenderer r)
        {
            var p = new Patch();
            // Renderers without a mesh or material, or not using the grass shader, come back with
            // Grass false.
            if (r.m_mesh == null || r.m_material == null || !IsGrass(r.m_material)) return p;
            Kind k = KindFor(r.m_mesh, r.m_material, r.m_shadowCasting);
            // Join fails when ids run out; the patch keeps Grass false and is left to the game.
            if (k != null) Join(p, k);
            return p;
        }

        // InstanceRenderer.CustomUpdate's draw calls: same parameters as
        // Graphics.DrawMeshInstanced plus the renderer. A renderer on the card draws nothing here.
        public static void Draw(Mesh mesh, int submesh, Material material, Matrix4x4[] matrices,
            int count, MaterialPropertyBlock props, ShadowCastingMode shadows, bool receive, int layer,
            InstanceRenderer self)
        {
            // Anything not on the card draws the game's way; grass on the card draws only when the
            // check frame wants the game's rendition for comparison.
            if (!(Active && Patches.TryGetValue(self, out Patch p) && p.Grass))
                Graphics.DrawMeshInstanced(mesh, submesh, material, matrices, count, props, shadows, receive, layer);
            else if (GrassCheck.Frame)
                GrassCheck.DrawGame(mesh, material, p.Kind.Copy, matrices, count, shadows, receive, layer);
        }

        // ---- per pass --------------------------------------------------------------

        private static void BeginPass()
        {
            // Lean is decided again below each pass; until then every renderer gets its turn.
            _lean = false;
            _wanted = Opinion();
            if (!_wanted)
            {
                // The path was switched off: buffers, kinds and built patches are released, and
                // the grass regenerates the game's way.
                if (_tried) ResetState();
                _activeLast = false;
                _buildOn = false;
                return;
            }
            // Init runs once, on the first wanted pass, and its result fixes _ready.
            if (!_tried) { _tried = true; _ready = Init(); }
            bool active = Active;

            // entering the path: every patch resends its state once
            if (active && !_activeLast) foreach (Patch p in Patches.Values) p.StateDirty = true;
            // Runs before the lean decision, so a switch back to the game's generator takes effect
            // on this pass.
            BuildPass(active);

            // A pass is lean only on the second active pass in a row, and never while the game's
            // logic runs too.
            _lean = active && _activeLast && !GameLogicToo;
            _activeLast = active;
            // When not lean, Changed is emptied, since every renderer takes its turn anyway.
            if (_lean) GatherPass(); else Changed.Clear();
            if (active) GrassCheck.BeginPass();
        }

        // The lean pass: the renderers left to the game, the renderers that changed,
        // and a slice of all registered renderers, so a newcomer is still found.
        private static void GatherPass()
        {
            // Non-grass renderers come first, and they are always updated.
            PassList.Clear();
            InPass.Clear();
            foreach (IMonoUpdater u in LeftToGame)
            {
                PassList.Add(u);
                InPass.Add(u);
            }
            foreach (InstanceRenderer r in Changed)
                if (r != null && r.isActiveAndEnabled && InPass.Add(r)) PassList.Add(r);
            Changed.Clear();

            List<IMonoUpdater> all = InstanceRenderer.Instances;
            // A slice of Count / 64 + 1 renderers; with 1000 renderers that is 16 per pass, so the
            // whole list is visited in about 63 passes.
            int n = all.Count == 0 ? 0 : all.Count / SliceOf + 1;
            for (; n > 0; n--)
            {
                // Wraps around, so a shrinking list cannot push the cursor out of range.
                if (_sliceAt >= all.Count) _sliceAt = 0;
                var r = (InstanceRenderer)all[_sliceAt++];
                // A renderer in the slice joins when it was never seen, or when it is grass with
                // rows still to upload.
                if ((!Patches.TryGetValue(r, out Patch p) || (p.Grass && (p.Dirty || InstanceCount(r) != p.Uploaded)))
                    && InPass.Add(r)) PassList.Add(r);
            }
        }

        // Replaces MonoUpdatersExtra.CustomUpdate's AddRange of the updater list: on a
        // lean frame the renderer list contributes the gathered pass instead.
        public static void AddToPass(List<IMonoUpdater> container, IEnumerable<IMonoUpdater> source)
        {
            // Any other updater list keeps its full contents.
            container.AddRange(_lean && ReferenceEquals(source, InstanceRenderer.Instances) ? PassList : source);
        }

        /// <summary>
        /// For example, a capacity of 1024 and a need of 1500 give max(1500, 2048) = 2048. The new
        /// buffer starts empty; nothing is copied over.
        /// </summary>
        private static void Ensure(ref GraphicsBuffer buffer, ref int capacity, int needed, int stride, string global)
        {
            if (buffer != null && capacity >= needed) return;
            buffer?.Release();
            capacity = Math.Max(needed, Math.Max(capacity * 2, 1024));
            buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, capacity, stride);
            if (global != null) Shader.SetGlobalBuffer(global, buffer);
        }

        private static void EndPass(float deltaTime)
        {
            // Rows staged before Init cannot exist, so nothing is done until then.
            if (!_ready) return;
            ComputeShader cs = GrassBundle.Kernels;

            // 0. the rows staged this frame get their world-to-object inverse before the cull reads them
            if (_inverts > 0)
            {
                // Records are 16 bytes: slot, count and two unused words.
                Ensure(ref _invertRecords, ref _invertRecordCapacity, _inverts, 16, null);
                // Uploads exactly the staged records, four uints each.
                _invertRecords.SetData(_invertData, 0, 0, _inverts * 4);
                cs.SetBuffer(_invert, "_Records", _invertRecords);
                cs.SetBuffer(_invert, "_ObjectToWorld", _objectToWorld);
                cs.SetBuffer(_invert, "_WorldToObject", _worldToObject);
                cs.SetInt("_RecordCount", _inverts);
                // One thread group per staged run; the inverses must exist before the cull and the
                // draws read _WorldToObject.
                cs.Dispatch(_invert, _inverts, 1, 1);
                _inverts = 0;
            }

            // 1. cull, expand, per-kind arguments, and one indirect call per kind
            if (!Active || _idTop == 0) return;
            Camera cam = Utils.GetMainCamera();
            Plane[] planes = Utils.GetMainCameraFrustumPlanes();
            // Without a camera or its planes there is nothing to cull against, and nothing is
            // drawn this pass.
            if (cam == null || planes == null) return;
            _frames++;

            int kinds = KindList.Count;
            // Prefix sums of the kinds' totals; totals 100, 0 and 250 give bases 0, 100 and 100,
            // and a visible list of 350.
            if (_kindsDirty)
            {
                long offset = 0;
                for (int k = 0; k < kinds; k++)
                {
                    KindList[k].Base = (int)offset;
                    KindBases[k] = (uint)offset;
                    offset += KindList[k].Total;
                }
                _kindBase.SetData(KindBases, 0, 0, kinds);
                // At least one element, so the buffer is valid even when every kind is empty.
                Ensure(ref _visible, ref _visibleCapacity, (int)Math.Max(offset, 1), 4, "_GrassVisible");
                _kindsDirty = false;
            }

            for (int k = 0; k < kinds; k++)
            {
                Kind kind = KindList[k];
                if (!kind.Gone)
                {
                    // Unity's null check is true for destroyed objects, which is how a destroyed
                    // mesh or material is noticed.
                    if (kind.Mesh == null || kind.Original == null)
                    {
                        kind.Gone = true;
                        _log.LogInfo("[grass] the mesh or material of grass '" + kind.Name + "' was destroyed (another mod's grass?); " +
                                     "its " + kind.Members.Count + " patches are no longer drawn");
                    }
                }

                if (kind.Gone)
                {
                    // A gone kind is retired only after all its patches have left, so no live
                    // patch keeps its index.
                    if (!kind.Retired && kind.Members.Count == 0)
                    {
                        Kinds.Remove(kind.Key);
                        if (kind.Copy != null) UnityEngine.Object.Destroy(kind.Copy);
                        kind.Retired = true;
                        FreeKinds.Push(kind.Index);
                    }
                    // Zeroed arguments make the indirect draw of this index draw nothing.
                    Array.Clear(ArgsData, k * 5, 5);
                    continue;
                }

                Mesh m = kind.Mesh;
                // Submesh 0's index count, index start and base vertex; the instance count starts
                // at zero for the cull to fill, and the start instance is zero.
                ArgsData[k * 5] = m.GetIndexCount(0);
                ArgsData[k * 5 + 1] = 0;
                ArgsData[k * 5 + 2] = m.GetIndexStart(0);
                ArgsData[k * 5 + 3] = m.GetBaseVertex(0);
                ArgsData[k * 5 + 4] = 0;
            }
            // Only the used kinds' arguments are uploaded.
            _args.SetData(ArgsData, 0, 0, kinds * 5);

            // Each camera plane as normal and distance, the form the cull kernel takes.
            for (int i = 0; i < 6; i++)
                Planes[i] = new Vector4(planes[i].normal.x, planes[i].normal.y, planes[i].normal.z, planes[i].distance);
            Vector3 camPos = cam.transform.position;
            cs.SetVectorArray("_Planes", Planes);
            // The frame's delta time rides in w.
            cs.SetVector("_Camera", new Vector4(camPos.x, camPos.y, camPos.z, deltaTime));
            cs.SetInt("_PatchCount", _idTop);

            cs.SetBuffer(_cull, "_Patches", _patches);
            cs.SetBuffer(_cull, "_State", _state);
            cs.SetBuffer(_cull, "_Draw", _draw);
            cs.SetBuffer(_cull, "_Args", _args);
            cs.SetBuffer(_cull, "_KindBase", _kindBase);
            // 64 ids per thread group, rounded up; 100 ids give two groups.
            cs.Dispatch(_cull, (_idTop + 63) / 64, 1, 1);

            cs.SetBuffer(_expand, "_Draw", _draw);
            cs.SetBuffer(_expand, "_Visible", _visible);
            // One thread group per patch id.
            cs.Dispatch(_expand, _idTop, 1, 1);

            foreach (Kind kind in KindList)
            {
                if (kind.Total == 0 || kind.Gone) continue;
                // The box around every member's sphere that has instances; it is the world bounds
                // Unity culls the whole indirect draw by.
                if (kind.BoundsDirty)
                {
                    // the union of the members' spheres
                    Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
                    foreach (Patch p in kind.Members)
                        if (p.Uploaded != 0)
                        {
                            lo = Vector3.Min(lo, p.Center - Vector3.one * p.Radius);
                            hi = Vector3.Max(hi, p.Center + Vector3.one * p.Radius);
                        }
                    kind.Bounds = new Bounds((lo + hi) * .5f, hi - lo);
                    kind.BoundsDirty = false;
                }
                // Copied every pass, so changes to the game's material reach the GPU copy.
                kind.Copy.CopyPropertiesFromMaterial(kind.Original);
                kind.Block.SetInteger(GrassFirst, kind.Base);
                var rp = new RenderParams(kind.Copy)
                {
                    worldBounds = kind.Bounds,
                    matProps = kind.Block,
                    shadowCastingMode = kind.Shadows,
                    receiveShadows = true,
                    layer = kind.Layer,
                    // while the check runs, drawn into its camera alone
                    camera = GrassCheck.Frame ? GrassCheck.Gpu : null,
                    lightProbeUsage = LightProbeUsage.BlendProbes,
                    reflectionProbeUsage = ReflectionProbeUsage.BlendProbes,
                    motionVectorMode = MotionVectorGenerationMode.Camera,
                };
                // The command index selects this kind's five arguments at Index * 5 in _args.
                Graphics.RenderMeshIndirect(ref rp, kind.Mesh, _args, 1, kind.Index);
            }

            // Runs after this pass's dispatches and draws, so its readbacks include them.
            AuditIfDue();

            // 2. how many instances were drawn, for the report
            if (!_readbackPending && Time.realtimeSinceStartup >= _nextReport)
            {
                _readbackPending = true;
                AsyncGPUReadback.Request(_args, kinds * 5 * sizeof(uint), 0, req =>
                {
                    _readbackPending = false;
                    if (req.hasError) return;
                    var data = req.GetData<uint>();
                    uint total = 0;
                    // Sums the instance counts the cull wrote for every kind.
                    for (int k = 0; k < data.Length / 5; k++) total += data[k * 5 + 1];
                    _lastDrawn = total;
                });
            }
        }

        // Once a frame: the check's and the snapshot's closing halves, and the
        // standing report every ten minutes while the check runs.
        internal static void LateTick()
        {
            if (!_ready) return;
            // Captured before GrassCheck.LateUpdate, which may change it.
            bool frame = GrassCheck.Frame;
            GrassCheck.LateUpdate();
            GrassSnapshot.LateUpdate(Active, frame);
            // The report is logged only when due, and only while the game's logic also runs or the
            // buffers check is on.
            if (Time.realtimeSinceStartup < _nextReport || (!GameLogicToo && !GrassCheck.BuffersCheck)) return;
            _nextReport = Time.realtimeSinceStartup + 600f;
            // Live counts leave out freed ids and free kind indexes.
            _log.LogInfo(string.Format("[grass] GPU drawing {0}: patches {1} in {2} kinds, ", Active ? "on" : "off", _idTop - FreeIds.Count, KindList.Count - FreeKinds.Count) +
                         string.Format("slots {0}/{1} (grown {2}), uploads {3} ({4} instances), ", _top, _capacity, _regrowths, _uploads, _uploadedInstances) +
                         string.Format("{0} instances drawn in the last sampled frame, {1} frames, over limits {2}", _lastDrawn, _frames, _overflow));
        }

        // ---- building off the main thread ------------------------------------------

        private static void BuildPass(bool on)
        {
            ClutterSystem cs = ClutterSystem.instance;

            // a new ClutterSystem is a new world; everything built belongs to the one before it
            if (cs != _buildFor) { ClearBuilt(onCard: true); _buildFor = cs; _buildLast = false; }

            // Building here needs the path active, the game's logic off, no pause, no earlier
            // failure, a world that is not the menu's, and no other mod on the generator.
            bool build = on && !GameLogicToo && !BuildPaused && !_buildBroken && cs != null && !cs.m_menuHack && !ForeignBuild(cs);
            if (build != _buildLast)
            {
                _buildLast = build;
                // back to the game: the grass is regenerated the game's way
                if (!build && Built.Count > 0 && cs != null) cs.ResetGrass(Vector3.zero, float.MaxValue);
            }
            _buildOn = build;

            if (!on) return;
            // The pump also runs while only built patches remain, so finished jobs still arrive
            // after building switches off.
            if (Waiting.Count > 0 || Built.Count > 0) PumpBuild();
        }

        // With another mod's patch on the generator the patches are left to the game, and said so once.
        private static bool ForeignBuild(ClutterSystem cs)
        {
            // The owners are scanned once per ClutterSystem; the cached answer is returned after
            // that.
            if (ReferenceEquals(_foreignChecked, cs)) return _foreign;
            _foreignChecked = cs;
            var owners = new HashSet<string>();
            // The generator and both AddInstance overloads; a patch on any of them means another
            // mod shapes the grass.
            foreach (MethodBase method in new MethodBase[]
            {
                AccessTools.Method(typeof(ClutterSystem), "GenerateVegPatch"),
                AccessTools.Method(typeof(InstanceRenderer), "AddInstance", new[] { typeof(Vector3), typeof(Quaternion), typeof(float) }),
                AccessTools.Method(typeof(InstanceRenderer), "AddInstance", new[] { typeof(Matrix4x4) }),
            })
            {
                HarmonyLib.Patches info = method == null ? null : Harmony.GetPatchInfo(method);
                if (info != null)
                    foreach (string owner in info.Owners)
                        if (owner != HarmonyId && !owner.StartsWith("farlands.stand")) owners.Add(owner);
            }
            _foreign = owners.Count > 0;
            if (_foreign) _log.LogWarning("[grass] patches are left to the game's build: " + string.Join(", ", owners) +
                                          " patch it");
            return _foreign;
        }

        // The main thread's end of building: hands waiting jobs to the worker and the
        // finished ones to the card, within a time budget.
        private static void PumpBuild()
        {
            // For example, 70 jobs in all give the 2 ms budget, and 10 give 0.25 ms.
            float budget = Waiting.Count + ToBuild.Count + Finished.Count > BuildBacklog ? BuildBacklogBudgetMs : BuildBudgetMs;
            long started = Stopwatch.GetTimestamp();
            double SpentMs() => (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
            // The budget is checked before each job, so the pump always hands over at least one
            // waiting job.
            while (Waiting.Count > 0 && SpentMs() < budget)
            {
                BuildJob job = Waiting.Dequeue();
                // A job whose owner was freed, or whose cell got a newer job, is dropped here.
                if (!Current(job)) continue;
                // The heightmaps are Unity objects, so they are copied on the main thread before
                // the worker runs.
                Prepare(job);
                if (_worker == null) { _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "GPU grass build", Priority = System.Threading.ThreadPriority.BelowNormal }; _worker.Start(); }
                // Pulse wakes the worker if it is waiting on an empty queue.
                lock (ToBuild) { ToBuild.Enqueue(job); Monitor.Pulse(ToBuild); }
            }
            while (true)
            {
                BuildJob job;
                lock (Finished)
                {
                    if (Finished.Count == 0) break;
                    job = Finished.Dequeue();
                }
                // The first error only sets the flag; on the next pass BuildPass switches back and
                // resets the grass.
                if (job.Error != null && !_buildBroken)
                {
                    _buildBroken = true;
                    _log.LogWarning($"[grass] building a patch failed, patches are the game's again: {job.Error}");
                }
                // Results of stale jobs are discarded; their patches were never on the card.
                if (Current(job)) Apply(job);
                // The budget is checked after each job, so at least one finished job is applied
                // per pump.
                if (SpentMs() >= budget) break;
            }
        }

        /// <summary>
        /// A job counts only while its owner is still built and still points to this very job.
        /// </summary>
        private static bool Current(BuildJob job) => Built.TryGetValue(job.Owner, out BuiltPatch b) && ReferenceEquals(b.Job, job);

        // Hands a finished patch to the card and takes what it replaces off.
        private static void Apply(BuildJob job)
        {
            BuiltPatch built = Built[job.Owner];
            // Clearing Job makes Current false for this job from now on.
            built.Job = null;
            if (job.Error == null)
                for (int i = 0; i < job.Kinds.Length; i++)
                {
                    int count = job.Count[i];
                    BuildKind bk = job.Kinds[i];
                    // Kinds with no instances, or whose mesh or material is gone, get no patch.
                    if (count == 0 || bk.Kind.Gone) continue;
                    var p = new Patch();
                    // When ids run out, this kind's instances are not drawn.
                    if (!Join(p, bk.Kind)) continue;
                    // The sphere is the box's center and half diagonal; the PatchGpu position is
                    // the cell's center on the ground plane.
                    Vector3 c = (job.Min[i] + job.Max[i]) * .5f;
                    Store(p, job.Rows, job.First[i] * 3, count, c, (job.Max[i] - c).magnitude,
                          new Vector3(job.Cell.x * job.Size, 0, job.Cell.y * job.Size), bk.LodMin, bk.LodMax, bk.Flags);
                    // A built patch starts with LOD count 0 and the first-frame flag set.
                    OneState[0] = new Vector2(0, 1);
                    _state.SetData(OneState, 0, p.Id, 1);
                    p.StateDirty = false;
                    built.Drawn.Add(p);
                }
            if (job.Error == null)
            {
                // Kept for BuiltAround; a failed job leaves the previous arrays in place.
                built.Kinds = job.Kinds;
                built.First = job.First;
                built.Count = job.Count;
                built.Rows = job.Rows;
                built.Size = job.Size;
            }
            // The older patches leave only now, after the new ones are stored, so the cell is
            // never left without grass in between.
            foreach (Patch p in job.Replaces) ForgetPatch(p);

            // The rows stay reachable through built.Rows; the job no longer holds them.
            job.Rows = null;
        }

        // The built grass within reach of a point, as mesh, material, shadows and matrices per kind.
        private static object[] BuiltAround(Vector3 point, float radius)
        {
            var kinds = new List<object>();
            foreach (BuiltPatch b in Built.Values)
            {
                // Skipped until its first job has been applied.
                if (b.Rows == null) continue;
                // The cell's center must lie within radius plus one patch size on the ground
                // plane; with size 64 and radius 20, cells up to 84 m away count.
                float reach = radius + b.Size;
                float dx = b.Cell.x * b.Size - point.x, dz = b.Cell.y * b.Size - point.z;
                if (dx * dx + dz * dz > reach * reach) continue;
                for (int k = 0; k < b.Kinds.Length; k++)
                {
                    int count = b.Count[k];
                    Kind kind = b.Kinds[k].Kind;
                    if (count == 0 || kind.Gone) continue;
                    var matrices = new Matrix4x4[count];
                    // Each instance takes three rows, starting at First * 3.
                    for (int j = 0, s = b.First[k] * 3; j < count; j++, s += 3)
                    {
                        Vector4 r0 = b.Rows[s], r1 = b.Rows[s + 1], r2 = b.Rows[s + 2];
                        matrices[j] = new Matrix4x4
                        {
                            m00 = r0.x, m01 = r0.y, m02 = r0.z, m03 = r0.w,
                            m10 = r1.x, m11 = r1.y, m12 = r1.z, m13 = r1.w,
                            m20 = r2.x, m21 = r2.y, m22 = r2.z, m23 = r2.w, m33 = 1,
                        };
                    }
                    // Mesh, the game's material, shadow mode and matrices, in that order.
                    kinds.Add(new object[] { kind.Mesh, kind.Original, kind.Shadows, matrices });
                }
            }
            return kinds.ToArray();
        }

        // ClutterSystem.FreePatch: the patch's grass leaves the card, unless a newer
        // patch for the same cell is still building; then it goes when that one arrives.
        private static void Freed(object owner)
        {
            // Patches that were not built here are ignored.
            if (!Built.TryGetValue(owner, out BuiltPatch b)) return;
            Built.Remove(owner);
            // A different BuiltPatch under this cell means a newer one took over; the cell entry
            // then stays.
            bool moved = BuiltCells.TryGetValue(b.Cell, out BuiltPatch c) && !ReferenceEquals(c, b);
            if (!moved) BuiltCells.Remove(b.Cell);
            // With the newer patch's job still pending, the freed patches stay on the card until
            // Apply removes them.
            if (moved && c.Job != null)
            {
                c.Job.Replaces.AddRange(b.Drawn);
                if (b.Job != null) c.Job.Replaces.AddRange(b.Job.Replaces);
            }
            else
            {
                foreach (Patch p in b.Drawn) ForgetPatch(p);
                if (b.Job != null) foreach (Patch p in b.Job.Replaces) ForgetPatch(p);
            }
            // Any pending job of the freed patch becomes stale, since its owner is gone.
            b.Job = null;
        }

        private static void ClearBuilt(bool onCard)
        {
            // False when the buffers are already released, so nothing is written to the card.
            if (onCard && _ready) foreach (BuiltPatch b in Built.Values)
            {
                foreach (Patch p in b.Drawn) ForgetPatch(p);
                if (b.Job != null) foreach (Patch p in b.Job.Replaces) ForgetPatch(p);
            }
            Built.Clear();
            BuiltCells.Clear();
            Copies.Clear();
            Waiting.Clear();
            // Jobs already taken by the worker still come back, but fail Current and are dropped.
            lock (ToBuild) ToBuild.Clear();
            lock (Finished) Finished.Clear();
            // Forces RefreshKinds on the next generator call.
            _buildKindsFrame = -1;
        }

        // Which clutter kinds this path builds, once per frame.
        private static void RefreshKinds(ClutterSystem cs)
        {
            // Runs at most once per frame, however many patches the game generates in it.
            if (_buildKindsFrame == Time.frameCount) return;
            _buildKindsFrame = Time.frameCount;
            KindsNow.Clear();
            ClutterSystem.Quality quality = Quality(cs);
            // LodMax is capped at the clutter distance less half a patch.
            float spread = cs.m_distance - cs.m_grassPatchSize / 2f;
            for (int i = 0; i < cs.m_clutter.Count; i++)
            {
                ClutterSystem.Clutter c = cs.m_clutter[i];
                // Only enabled, instanced kinds with a prefab are considered.
                if (!c.m_enabled || !c.m_instanced || c.m_prefab == null) continue;
                var r = c.m_prefab.GetComponent<InstanceRenderer>();
                // Only prefabs whose renderer uses the grass shader are built here; the rest stay
                // the game's.
                if (r == null || r.m_mesh == null || r.m_material == null || !IsGrass(r.m_material)) continue;
                Kind kind = KindFor(r.m_mesh, r.m_material, r.m_shadowCasting);
                if (kind == null || kind.Gone) continue;
                // For example, m_amount 80 gives 40 at medium quality and 20 at low.
                int amount = quality switch
                {
                    ClutterSystem.Quality.Med => c.m_amount / 2,
                    ClutterSystem.Quality.Low => c.m_amount / 4,
                    _ => c.m_amount,
                };
                KindsNow.Add(new BuildKind
                {
                    Kind = kind,
                    Index = i,
                    Amount = (int)(amount * cs.m_amountScale),
                    Scale = r.m_scale,
                    Extent = kind.Extent,
                    Biome = c.m_biome,
                    LodMin = r.m_lodMinDistance,
                    LodMax = Mathf.Min(r.m_lodMaxDistance, spread),
                    Flags = FlagsOf(r),
                    InForest = c.m_inForest,
                    ForestMin = c.m_forestTresholdMin,
                    ForestMax = c.m_forestTresholdMax,
                    FractalScale = c.m_fractalScale,
                    FractalOffset = c.m_fractalOffset,
                    FractalMin = c.m_fractalTresholdMin,
                    FractalMax = c.m_fractalTresholdMax,
                    MinAlt = c.m_minAlt,
                    MaxAlt = c.m_maxAlt,
                    MinNormal = Mathf.Cos(Mathf.Deg2Rad * c.m_maxTilt),  // tilt limits the normal's y: the larger tilt, the smaller y
                    MaxNormal = Mathf.Cos(Mathf.Deg2Rad * c.m_minTilt),
                    MinOcean = c.m_minOceanDepth,
                    MaxOcean = c.m_maxOceanDepth,
                    MinVegetation = c.m_minVegetation,
                    MaxVegetation = c.m_maxVegetation,
                    OnCleared = c.m_onCleared,
                    OnUncleared = c.m_onUncleared,
                    SnapToWater = c.m_snapToWater,
                    TerrainTilt = c.m_terrainTilt,
                    RandomOffset = c.m_randomOffset,
                    ScaleMin = c.m_scaleMin,
                    ScaleMax = c.m_scaleMax,
                });
            }
            // A new array each time, so queued jobs keep the kinds they were made with.
            _buildKinds = KindsNow.ToArray();
        }

        // The terrain maps at the job's four corners, copied on the main thread.
        private static void Prepare(BuildJob job)
        {
            // Cell (3, -2) with size 64 has its center at (192, -128), and corners 32 m away along
            // both axes.
            float size = job.Size, half = size / 2f;
            float x = job.Cell.x * size, z = job.Cell.y * size;
            job.Maps[0] = CopyAt(new Vector3(x - half, 0, z - half));
            job.Maps[1] = CopyAt(new Vector3(x + half, 0, z - half));
            job.Maps[2] = CopyAt(new Vector3(x - half, 0, z + half));
            job.Maps[3] = CopyAt(new Vector3(x + half, 0, z + half));
        }

        // A copy of the heightmap containing the point, cached by zone; null when none is found.
        private static TerrainCopy CopyAt(Vector3 point)
        {
            // Copies are cached by zone, so the corners of neighbouring patches share one copy.
            Vector2s zone = ZoneSystem.GetZone(point);
            if (Copies.TryGetValue(zone, out TerrainCopy m)) return m;
            foreach (Heightmap h in Heightmap.GetAllHeightmaps())
            {
                // Distant LOD heightmaps are skipped; the first full heightmap containing the
                // point is used.
                if (h.IsDistantLod || !h.IsPointInside(point, 0f)) continue;
                Texture2D mask = HmMask(h);
                List<float> heights = HmHeights(h);
                // An incomplete heightmap gives null and is not cached, so a later call looks
                // again.
                if (mask == null || heights.Count == 0) return null;
                BiomeSector[] corners = HmCorners(h);
                return Copies[zone] = new TerrainCopy
                {
                    Width = h.m_width,
                    Scale = h.m_scale,
                    Half = h.m_width * h.m_scale * .5f,
                    Position = h.transform.position,
                    Heights = heights.ToArray(),
                    Mask = mask.GetPixels32(),
                    MaskWidth = mask.width,
                    Ocean = (float[])HmOcean(h).Clone(),
                    Corners = new[] { corners[0].Biome, corners[1].Biome, corners[2].Biome, corners[3].Biome },
                };
            }
            return null;
        }

        // a heightmap regenerated, repainted or disabled: its copy is stale
        private static void Forget(Heightmap h)
        {
            // Removes the cached copy for the heightmap's zone; the next Prepare copies it again.
            if (!h.IsDistantLod && Copies.Count > 0) Copies.Remove(ZoneSystem.GetZone(h.transform.position));
        }

        // ---- worker side -------------------------------------------------------------

        private static void WorkerLoop()
        {
            // The loop never ends; the worker lives as long as the process.
            while (true)
            {
                BuildJob job;
                lock (ToBuild)
                {
                    while (ToBuild.Count == 0) Monitor.Wait(ToBuild);
                    job = ToBuild.Dequeue();
                }
                // An exception ends only this job; it is handed back with Error set.
                try { Build(job); }
                catch (Exception e) { job.Error = e; }
                lock (Finished) Finished.Enqueue(job);
            }
        }

        private static TerrainCopy MapAt(BuildJob job, float x, float z)
        {
            // The first map containing the point wins, so points on a shared edge go to the
            // earlier corner.
            foreach (TerrainCopy m in job.Maps)
                if (m != null && x >= m.Position.x - m.Half && x <= m.Position.x + m.Half
                             && z >= m.Position.z - m.Half && z <= m.Position.z + m.Half) return m;
            return null;
        }

        // a corner's weight: the cube of 1.414 less the distance to it
        private static float CornerPull(float x, float y, float rx, float ry)
        {
            // At the corner the weight is 1.414 cubed, about 2.83; at the opposite corner it is
            // near zero, and farther away it turns negative.
            float dx = x - rx, dy = y - ry;
            float d = 1.414f - (float)Math.Sqrt(dx * dx + dy * dy);
            return d * d * d;
        }

        // the biome at a point, weighted over the copy's corners
        private static Heightmap.Biome BiomeOf(TerrainCopy m, float px, float pz)
        {
            Heightmap.Biome[] c = m.Corners;
            // When all four corners agree, no weighting is needed.
            if (c[0] == c[1] && c[0] == c[2] && c[0] == c[3]) return c[0];
            float span = m.Width * m.Scale;
            // The point's position across the heightmap, from 0 to 1 on each axis.
            float x = (px - m.Position.x) / span + .5f;
            float y = (pz - m.Position.z) / span + .5f;
            var weight = Weights;
            Array.Clear(weight, 0, weight.Length);
            weight[BiomeHelpers.ToIndex(c[0])] += CornerPull(x, y, 0, 0);
            weight[BiomeHelpers.ToIndex(c[1])] += CornerPull(x, y, 1, 0);
            weight[BiomeHelpers.ToIndex(c[2])] += CornerPull(x, y, 0, 1);
            weight[BiomeHelpers.ToIndex(c[3])] += CornerPull(x, y, 1, 1);
            // largest weight, ties to the lower index
            int pick = 0;
            // A start far below zero lets even a negative weight be picked.
            float best = -99999f;
            for (int i = 1; i < weight.Length; i++) if (weight[i] > best) { pick = i; best = weight[i]; }
            return BiomeHelpers.ToBiome((Heightmap.BiomeIndex)pick);
        }

        // the height of the copy's surface at a point and its unit normal (two triangles per quad)
        private static void GroundOf(TerrainCopy m, float px, float pz, out float y, out Vector3 normal)
        {
            // Grid coordinates with the heightmap's center at Width / 2; with scale 1, width 64
            // and position x 0, a point at x 10 gives gx 42.
            float gx = (px - m.Position.x) / m.Scale + m.Width * .5f;
            float gz = (pz - m.Position.z) / m.Scale + m.Width * .5f;
            // The cell is clamped to the grid, so points slightly outside still read a valid cell.
            int x = Mathf.Clamp((int)Math.Floor(gx), 0, m.Width - 1), z = Mathf.Clamp((int)Math.Floor(gz), 0, m.Width - 1);
            float fx = gx - x, fy = gz - z;
            int w = m.Width + 1;
            float h00 = m.Heights[z * w + x], h10 = m.Heights[z * w + x + 1], h01 = m.Heights[(z + 1) * w + x], h11 = m.Heights[(z + 1) * w + x + 1];
            float ex, ez;
            // The lower-left triangle interpolates from h00, the upper-right from h11; ex and ez
            // are the height change across one cell in x and z.
            if (fx + fy <= 1) { ex = h10 - h00; ez = h01 - h00; y = h00 + ex * fx + ez * fy; }
            else { ex = h11 - h01; ez = h11 - h10; y = h11 + ex * (fx - 1) + ez * (fy - 1); }
            y += m.Position.y;
            // The normal of a plane rising ex per cell in x and ez in z, with the cell size as its
            // vertical component.
            normal = new Vector3(-ex, m.Scale, -ez).normalized;
        }

        // a paint mask pixel of the copy
        private static Color32 PixelOf(TerrainCopy m, float px, float pz)
        {
            // The mask is indexed around its middle pixel, with the coordinates rounded and
            // clamped to the texture.
            int half = (m.Width + 1) / 2;
            int x = Mathf.Clamp((int)Math.Floor((px - m.Position.x) / m.Scale + .5f + half), 0, m.MaskWidth - 1);
            int z = Mathf.Clamp((int)Math.Floor((pz - m.Position.z) / m.Scale + .5f + half), 0, m.MaskWidth - 1);
            return m.Mask[z * m.MaskWidth + x];
        }

        // One whole patch: the clutter rules applied to the terrain copies.
        private static void Build(BuildJob job)
        {
            // Per-kind arrays are created even when nothing is built, so Apply can index them.
            BuildKind[] kinds = job.Kinds;
            job.First = new int[kinds.Length];
            job.Count = new int[kinds.Length];
            job.Min = new Vector3[kinds.Length];
            job.Max = new Vector3[kinds.Length];

            float size = job.Size, half = size / 2f;
            float cx = job.Cell.x * size, cz = job.Cell.y * size;
            float water = job.Water;

            // the biomes at the corners; a corner without a map builds nothing
            Heightmap.Biome all = 0;
            // Every corner must have a map and a biome; otherwise the patch gets no rows.
            for (int c = 0; c < 4; c++)
            {
                float px = cx + (c % 2 == 0 ? -half : half), pz = cz + (c < 2 ? -half : half);
                TerrainCopy m = MapAt(job, px, pz);
                Heightmap.Biome b = m == null ? 0 : BiomeOf(m, px, pz);
                if (b == 0) { job.Rows = new Vector4[0]; return; }
                // The union of the corner biomes; a kind that matches none of them is skipped
                // whole.
                all |= b;
            }

            int total = 0;   // instances written
            for (int k = 0; k < kinds.Length; k++)
            {
                BuildKind c = kinds[k];
                // First is set even for skipped kinds, so an empty kind's range is empty.
                job.First[k] = total;
                if ((all & c.Biome) == 0) continue;
                // The seed depends only on the cell and the clutter index, so rebuilding a patch
                // places the same grass.
                var r = new BuildRandom(job.Cell.x * (job.Cell.y * 1374) + c.Index * 9321);
                var fracOffset = new Vector3(c.FractalOffset, 0, 0);
                var lo = new Vector3(9999999f, 9999999f, 9999999f);
                var hi = new Vector3(-9999999f, -9999999f, -9999999f);
                int count = 0;
                for (int i = 0; i < c.Amount; i++)
                {
                    var point = new Vector3(r.Range(cx - half, cx + half), 0, r.Range(cz - half, cz + half));
                    // Drawn before any test, so every candidate consumes its random numbers in the
                    // same order.
                    float yRot = r.Range(0, 360);
                    if (c.InForest)
                    {
                        float f = WorldGenerator.GetForestFactor(point);
                        if (f < c.ForestMin || f > c.ForestMax) continue;
                    }
                    if (c.FractalScale > 0)
                    {
                        float f = Utils.Fbm(point * 0.01f * c.FractalScale + fracOffset, 3, 1.6f, .7f);
                        if (f < c.FractalMin || f > c.FractalMax) continue;
                    }
                    TerrainCopy m = MapAt(job, point.x, point.z);
                    if (m == null) continue;
                    GroundOf(m, point.x, point.z, out float surface, out Vector3 normal);
                    // The biome is tested again at the point itself, not just at the corners.
                    if ((c.Biome & BiomeOf(m, point.x, point.z)) == 0) continue;
                    float alt = surface - water;
                    if (alt < c.MinAlt || alt > c.MaxAlt) continue;
                    // The normal's y must lie between the cosines of the tilt limits.
                    if (normal.y < c.MinNormal || normal.y > c.MaxNormal) continue;
                    if (c.MinOcean != c.MaxOcean)
                    {
                        // bilinear over the four corner depths
                        int halfWidth = m.Width / 2;
                        // The grid column and row of the point, used as fractions of the width to
                        // blend the four corner depths.
                        int gx = (int)Math.Floor((point.x - m.Position.x) / m.Scale + .5f) + halfWidth;
                        int gz = (int)Math.Floor((point.z - m.Position.z) / m.Scale + .5f) + halfWidth;
                        float fx = (float)gx / m.Width, fz = (float)gz / m.Width;
                        float a = m.Ocean[3] + (m.Ocean[2] - m.Ocean[3]) * fx;
                        float b = m.Ocean[0] + (m.Ocean[1] - m.Ocean[0]) * fx;
                        float depth = a + (b - a) * fz;
                        if (depth < c.MinOcean || depth > c.MaxOcean) continue;
                    }
                    if (c.MinVegetation != c.MaxVegetation)
                    {
                        // Vegetation is read from the mask's alpha, as a value from 0 to 1.
                        float veg = PixelOf(m, point.x - .5f, point.z - .5f).a / 255f;
                        if (veg > c.MaxVegetation || veg < c.MinVegetation) continue;
                    }
                    if (!c.OnCleared || !c.OnUncleared)
                    {
                        Color32 paint = PixelOf(m, point.x - .5f, point.z - .5f);
                        // Ground counts as cleared when any of the colour channels is above half.
                        bool cleared = paint.r > 127 || paint.g > 127 || paint.b > 127;
                        if ((c.OnCleared && !cleared) || (c.OnUncleared && cleared)) continue;
                    }
                    point.y = c.SnapToWater ? water : surface;
                    if (c.RandomOffset != 0) point.y += r.Range(-c.RandomOffset, c.RandomOffset);
                    float scale = r.Range(c.ScaleMin, c.ScaleMax);
                    // Past the cap the candidate is dropped, after its scale and offset were
                    // already drawn.
                    if (count >= MostPerKind) continue;

                    // rotation about the y axis, tilted onto the terrain normal when asked
                    float angle = yRot * .5f * Mathf.PI / 180f;
                    // A rotation quaternion with half the yaw angle; its axis is the terrain
                    // normal when tilting, otherwise the y axis.
                    float sin = (float)Math.Sin(angle), cos = (float)Math.Cos(angle);
                    float qx = c.TerrainTilt ? normal.x * sin : 0, qy = c.TerrainTilt ? normal.y * sin : sin, qz = c.TerrainTilt ? normal.z * sin : 0;
                    float sx = c.Scale.x * scale, sy = c.Scale.y * scale, sz = c.Scale.z * scale;
                    // Doubles the scratch before a row would run past it.
                    if ((total + 1) * 3 > _buildRows.Length) Array.Resize(ref _buildRows, _buildRows.Length * 2);
                    // The rows of the quaternion's rotation matrix with each column scaled by the
                    // axis scale, with the position in w.
                    _buildRows[total * 3] = new Vector4((1 - 2 * (qy * qy + qz * qz)) * sx, 2 * (qx * qy - qz * cos) * sy, 2 * (qx * qz + qy * cos) * sz, point.x);
                    _buildRows[total * 3 + 1] = new Vector4(2 * (qx * qy + qz * cos) * sx, (1 - 2 * (qx * qx + qz * qz)) * sy, 2 * (qy * qz - qx * cos) * sz, point.y);
                    _buildRows[total * 3 + 2] = new Vector4(2 * (qx * qz - qy * cos) * sx, 2 * (qy * qz + qx * cos) * sy, (1 - 2 * (qx * qx + qy * qy)) * sz, point.z);
                    total++; count++;
                    // The instance's largest axis scale times the mesh extent, which bounds the
                    // kind's box.
                    float reach = Mathf.Max(Mathf.Max(sx, sy), sz) * c.Extent;
                    lo = Vector3.Min(lo, point - new Vector3(reach, reach, reach));
                    hi = Vector3.Max(hi, point + new Vector3(reach, reach, reach));
                }
                job.Count[k] = count;
                job.Min[k] = lo;
                job.Max[k] = hi;
            }
            // Copies only the written rows, so the job does not share the worker's scratch.
            job.Rows = new Vector4[total * 3];
            Array.Copy(_buildRows, job.Rows, total * 3);
        }

        // A xorshift generator seeded like the game's: Range(float, float) and Range(int, int).
        private struct BuildRandom
        {
            private uint _x, _y, _z, _w;
            /// <summary>
            /// The other three words come from the seed by repeated multiply and add.
            /// </summary>
            public BuildRandom(int seed)
            { _x = (uint)seed; _y = _x * 1812433253u + 1; _z = _y * 1812433253u + 1; _w = _z * 1812433253u + 1; }
            private uint Next()
            {
                // One xorshift step over the four words.
                uint t = _x ^ (_x << 11);
                _x = _y; _y = _z; _z = _w;
                return _w = _w ^ (_w >> 19) ^ t ^ (t >> 8);
            }
            public float Range(float min, float max)
            { float f = (Next() & 0x7fffff) * 1.1920929E-07f; return min * f + (1 - f) * max; }
            /// <summary>
            /// Returns min when the range is empty or reversed.
            /// </summary>
            public int Range(int min, int max) => max > min ? min + (int)(Next() % (uint)(max - min)) : min;
        }

        // ---- patches on the card ------------------------------------------------------

        private static Kind KindFor(Mesh mesh, Material material, ShadowCastingMode shadows)
        {
            // The layer comes from Init, so every kind uses the same layer.
            var key = new KindKey(mesh, material, shadows, _layer);
            if (Kinds.TryGetValue(key, out Kind k)) return k;
            // At the kind ceiling, with no free index, the renderer stays the game's.
            if (FreeKinds.Count == 0 && KindList.Count == MaxKinds) { _overflow++; return null; }
            k = new Kind { Mesh = mesh, Original = material, Shadows = shadows, Layer = _layer };
            // Retired indexes are reused before KindList grows.
            k.Index = FreeKinds.Count > 0 ? FreeKinds.Pop() : KindList.Count;
            k.Key = key;
            k.Name = mesh.name;
            k.Extent = mesh.bounds.extents.magnitude;
            // The copy keeps the game's material and gets the GPU grass shader.
            var copy = new Material(material) { shader = GrassBundle.Shader };
            copy.name = material.name + " (GPU grass)";
            k.Copy = copy;
            k.Block = new MaterialPropertyBlock();
            copy.CopyPropertiesFromMaterial(material);
            Kinds.Add(key, k);
            // A reused index replaces the retired kind in its KindList slot.
            if (k.Index == KindList.Count) KindList.Add(k); else KindList[k.Index] = k;
            return k;
        }

        // Claims a patch id for a new grass patch; false at the ceiling (the patch stays the game's).
        private static bool Join(Patch p, Kind k)
        {
            // Freed ids come back first; new ids stop at MaxPatches.
            if (FreeIds.Count > 0) p.Id = FreeIds.Pop();
            else if (_idTop < MaxPatches) p.Id = _idTop++;
            else { _overflow++; return false; }
            p.Grass = true;
            p.Kind = k;
            // Member is the position in Members that ForgetPatch later uses.
            p.Member = k.Members.Count;
            k.Members.Add(p);
            return true;
        }

        // reads the renderer's matrices and sends them to the card
        private static void Upload(Patch p, InstanceRenderer r, int total)
        {
            // Only the first total matrices are used.
            Matrix4x4[] matrices = Matrices(r);
            float extent = r.m_mesh.bounds.extents.magnitude;
            var lo = new Vector3(9999999f, 9999999f, 9999999f);
            var hi = new Vector3(-9999999f, -9999999f, -9999999f);
            for (int i = 0; i < total; i++)
            {
                Matrix4x4 m = matrices[i];
                var at = new Vector3(m.m03, m.m13, m.m23);
                Vector3 s = m.lossyScale;
                // The largest axis scale times the mesh extent gives each instance's reach.
                float reach = Mathf.Max(Mathf.Max(s.x, s.y), s.z) * extent;
                lo = Vector3.Min(lo, at - Vector3.one * reach);
                hi = Vector3.Max(hi, at + Vector3.one * reach);
                Rows[i * 3] = new Vector4(m.m00, m.m01, m.m02, m.m03);
                Rows[i * 3 + 1] = new Vector4(m.m10, m.m11, m.m12, m.m13);
                Rows[i * 3 + 2] = new Vector4(m.m20, m.m21, m.m22, m.m23);
            }
            Vector3 center = (lo + hi) * .5f;
            // The PatchGpu position is the renderer's own transform position.
            Store(p, Rows, 0, total, center, (hi - center).magnitude, r.transform.position, r.m_lodMinDistance, r.m_lodMaxDistance, FlagsOf(r));
        }

        /// <summary>
        /// Bit 1 is always set, marking the record alive for the cull and the audit.
        /// </summary>
        private static uint FlagsOf(InstanceRenderer r) =>
            (uint)(1 | (r.m_frustumCull ? 2 : 0) | (r.m_useLod ? 4 : 0) | (r.m_useXZLodDistance ? 8 : 0));

        // writes a patch's rows and its table record, and stages its rows for inversion
        private static void Store(Patch p, Vector4[] rows, int firstRow, int total, Vector3 center, float radius, Vector3 at, float lodMin, float lodMax, uint flags)
        {
            // The run is replaced when there is none or it is too small; a run of 32 that must
            // hold 40 becomes a run of 64.
            if (total > 0 && (p.Slot < 0 || total > p.Capacity))
            {
                Deallocate(p);
                Allocate(p, total);
            }
            if (total > 0)
            {
                // Rows start at slot * 3 in the buffer and at firstRow in the source.
                _objectToWorld.SetData(rows, firstRow, p.Slot * 3, total * 3);
                // Each staged run adds one record for the Invert kernel in EndPass.
                if (_inverts * 4 + 4 > _invertData.Length) Array.Resize(ref _invertData, _invertData.Length * 2);
                _invertData[_inverts * 4] = (uint)p.Slot;
                _invertData[_inverts * 4 + 1] = (uint)total;
                _inverts++;
            }
            p.Center = center;
            p.Radius = radius;
            // The kind's total changes by the difference from the last upload.
            p.Kind.Total += total - p.Uploaded;
            p.Kind.BoundsDirty = true;
            _kindsDirty = true;
            p.Uploaded = total;
            p.Dirty = false;
            _uploads++;
            _uploadedInstances += total;
            OnePatch[0] = new PatchGpu
            {
                Sphere = new Vector4(p.Center.x, p.Center.y, p.Center.z, p.Radius),
                Position = new Vector4(at.x, at.y, at.z, lodMin),
                LodMax = lodMax,
                Flags = flags,
                Count = (uint)total,
                Slot = (uint)Math.Max(p.Slot, 0),
                Kind = (uint)p.Kind.Index,
            };
            // One record at the patch's id.
            _patches.SetData(OnePatch, 0, p.Id, 1);
        }

        // a renderer disabled: its record leaves the card
        private static void Forget(InstanceRenderer r)
        {
            // Renderers seen before Init, or already forgotten, are ignored.
            if (!_ready || !Patches.TryGetValue(r, out Patch p)) return;
            Patches.Remove(r);
            // Non-grass renderers have no record on the card.
            if (!p.Grass) { LeftToGame.Remove(r); return; }
            ForgetPatch(p);
        }

        private static void ForgetPatch(Patch p)
        {
            // A zeroed record clears the alive bit, so the cull skips this id.
            OnePatch[0] = default;
            _patches.SetData(OnePatch, 0, p.Id, 1);
            FreeIds.Push(p.Id);
            // Uploaded is kept until the total is adjusted below.
            Deallocate(p);
            Kind k = p.Kind;
            k.Total -= p.Uploaded;
            // Swap-remove: the last member takes the freed position and its Member index is
            // updated; if it is the same patch, the list just loses its last entry.
            Patch last = k.Members[k.Members.Count - 1];
            k.Members[p.Member] = last;
            last.Member = p.Member;
            k.Members.RemoveAt(k.Members.Count - 1);
            k.BoundsDirty = true;
            _kindsDirty = true;
        }

        // The renderer's data changed: its rows are sent again on its next update.
        private static void Touch(InstanceRenderer r)
        {
            if (!Patches.TryGetValue(r, out Patch p) || !p.Grass) return;
            // Only the first change while active is listed; later ones only keep it dirty.
            if (!p.Dirty && _activeLast) Changed.Add(r);
            p.Dirty = true;
        }

        // a renderer switched on while the path is active: gathered on the next lean pass
        private static void Born(InstanceRenderer r)
        {
            // Renderers enabled before the path is active are found through the slice.
            if (_activeLast) Changed.Add(r);
        }

        // ---- compute resources ------------------------------------------------------

        private static int _layer = -1;
        private static bool Init()
        {
            // Any load error leaves the grass to the game for good, until ResetState.
            string error = GrassBundle.Load();
            if (error != null)
            {
                GrassBundle.Unload();
                _log.LogWarning($"[grass] GPU drawing unavailable ({error}); grass drawn the game's way.");
                return false;
            }

            // The free lists exist only once Init has run.
            for (int i = 0; i < Classes; i++) Free[i] = new Stack<int>();
            ComputeShader cs = GrassBundle.Kernels;
            _cull = cs.FindKernel("Cull");
            _expand = cs.FindKernel("Expand");
            _invert = cs.FindKernel("Invert");
            _copy = cs.FindKernel("Copy");

            // Every record starts zeroed, that is, not alive.
            _patches = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxPatches, Marshal.SizeOf<PatchGpu>());
            _patches.SetData(new PatchGpu[MaxPatches]);
            _state = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxPatches, 8);
            _draw = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxPatches, 16);
            // The only buffer used as indirect draw arguments.
            _args = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, MaxKinds * 5, sizeof(uint));
            _kindBase = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxKinds, 4);
            _layer = LayerMask.NameToLayer("InstanceRenderer");

            // The first matrix buffers are created here.
            Grow(StartSlots);
            _log.LogInfo("[grass] GPU drawing ready (" + SystemInfo.graphicsDeviceType + ")");
            return true;
        }

        internal static void ResetState()
        {
            _ready = false;
            _tried = false;
            // Every GPU buffer is released, and all references are cleared below.
            foreach (GraphicsBuffer buffer in new[] { _objectToWorld, _worldToObject, _visible, _invertRecords, _patches, _state, _draw, _args, _kindBase })
                buffer?.Release();
            _kindBase = _args = _draw = _state = _patches = _invertRecords = _visible = _worldToObject = _objectToWorld = null;

            // the kinds own copies of the materials
            foreach (Kind k in KindList) if (k.Copy != null) UnityEngine.Object.Destroy(k.Copy);
            Patches.Clear();
            Kinds.Clear();
            KindList.Clear();
            FreeKinds.Clear();
            GrassMaterials.Clear();
            FreeIds.Clear();
            _sliceAt = _inverts = _invertRecordCapacity = _visibleCapacity = _capacity = _top = _idTop = 0;
            _kindsDirty = true;
            // Built patches need the game to regenerate its grass now that their records are gone.
            if (Built.Count > 0 && ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(Vector3.zero, float.MaxValue);
            _buildOn = _buildLast = _lean = _activeLast = false;
            LeftToGame.Clear();
            Changed.Clear();
            PassList.Clear();
            InPass.Clear();
            // The buffers are already gone, so nothing is written to the card.
            ClearBuilt(onCard: false);
            GrassBundle.Unload();
            GrassCheck.ResetState();
            GrassSnapshot.ResetState();
        }

        // new matrix buffers of the given capacity; the old contents are copied on the card
        private static void Grow(int capacity)
        {
            // The old buffers must stay alive until the copy is dispatched.
            GraphicsBuffer oldObjectToWorld = _objectToWorld, oldWorldToObject = _worldToObject;
            int oldCapacity = _capacity;
            _capacity = capacity;
            _objectToWorld = new GraphicsBuffer(GraphicsBuffer.Target.Structured, capacity * 3, 16);
            _worldToObject = new GraphicsBuffer(GraphicsBuffer.Target.Structured, capacity * 3, 16);

            if (oldObjectToWorld != null)
            {
                ComputeShader cs = GrassBundle.Kernels;
                cs.SetInt("_CopyCount", oldCapacity * 3);
                cs.SetBuffer(_copy, "_CopySource", oldObjectToWorld);
                cs.SetBuffer(_copy, "_CopyDest", _objectToWorld);
                // One group per 256 elements, capped at 4096 groups; 524288 slots give 1572864
                // elements, so 6144 groups, capped to 4096.
                cs.Dispatch(_copy, Math.Min(4096, (oldCapacity * 3 + 255) / 256), 1, 1);
                cs.SetBuffer(_copy, "_CopySource", oldWorldToObject);
                cs.SetBuffer(_copy, "_CopyDest", _worldToObject);
                cs.Dispatch(_copy, Math.Min(4096, (oldCapacity * 3 + 255) / 256), 1, 1);
                oldObjectToWorld.Release();
                oldWorldToObject.Release();
            }

            // The globals must point to the new buffers, since the old ones are released above.
            Shader.SetGlobalBuffer("_GrassObjectToWorld", _objectToWorld);
            Shader.SetGlobalBuffer("_GrassWorldToObject", _worldToObject);
        }

        private static int ClassOf(int count)
        {
            // For a count of 40: 16 and 32 are below it, 64 is not, so class 2. A count of 0 or 1
            // gives class 0.
            int k = 0;
            while (1 << (MinClass + k) < count) k++;
            return k;
        }

        private static void Allocate(Patch p, int count)
        {
            int k = ClassOf(count);
            int capacity = 1 << (MinClass + k);
            // A freed run of the same class is reused before any new space.
            if (Free[k].Count > 0) { p.Slot = Free[k].Pop(); p.Capacity = capacity; return; }
            // Growth copies the old contents on the card, so runs keep their slots.
            if (_top + capacity > _capacity)
            {
                // twice the capacity; the buffers are replaced
                _regrowths++;
                Grow(_capacity * 2);
            }
            p.Slot = _top;
            p.Capacity = capacity;
            _top += capacity;
        }

        private static void Deallocate(Patch p)
        {
            // The run returns to its class's free list, and the patch is left without a run.
            if (p.Slot >= 0) Free[ClassOf(p.Capacity)].Push(p.Slot);
            p.Slot = -1;
            p.Capacity = 0;
        }

        // grass is what uses the game's grass shader; the answer is cached per material
        private static bool IsGrass(Material m)
        {
            // Each material's answer is cached on its first check.
            if (!GrassMaterials.TryGetValue(m, out bool grass))
            {
                grass = m.shader != null && m.shader.name == "Custom/Grass";
                GrassMaterials[m] = grass;
            }
            return grass;
        }

        // ---- the hooks ----------------------------------------------------------------

        [HarmonyPatch(typeof(InstanceRenderer), "CustomUpdate")]
        private static class Patch_CustomUpdate
        {
            /// <summary>
            /// Its return value decides whether the game's update runs.
            /// </summary>
            private static bool Prefix(InstanceRenderer __instance) => GpuGrass.Before(__instance);

            // both DrawMeshInstanced calls go through GpuGrass.Draw, which is handed the renderer too
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo target = AccessTools.Method(typeof(Graphics), "DrawMeshInstanced",
                    new[] { typeof(Mesh), typeof(int), typeof(Material), typeof(Matrix4x4[]), typeof(int),
                            typeof(MaterialPropertyBlock), typeof(ShadowCastingMode), typeof(bool), typeof(int) });
                var list = new List<CodeInstruction>(instructions);
                int found = 0;
                foreach (CodeInstruction instr in list) if (instr.Calls(target)) found++;
                // Any other count throws, and Install unpatches everything.
                if (found != 2) throw new InvalidOperationException($"InstanceRenderer.CustomUpdate has {found} DrawMeshInstanced calls (expected 2)");
                var output = new List<CodeInstruction>(list.Count + 2);
                foreach (CodeInstruction instr in list)
                {
                    if (instr.Calls(target))
                    {
                        // the labels move to the load of the renderer
                        var self = new CodeInstruction(OpCodes.Ldarg_0);
                        // Labels that pointed to the call now point to the inserted load, so
                        // branches still load the renderer first.
                        instr.MoveLabelsTo(self);
                        output.Add(self);
                        // Ldarg_0 is the renderer, since CustomUpdate is an instance method; Draw
                        // takes the same arguments plus it.
                        instr.opcode = OpCodes.Call;
                        instr.operand = AccessTools.Method(typeof(GpuGrass), nameof(GpuGrass.Draw));
                    }
                    output.Add(instr);
                }
                return output;
            }
        }

        // Brackets the pass over the instance renderers.
        [HarmonyPatch(typeof(MonoUpdatersExtra), "CustomUpdate")]
        private static class Patch_Pass
        {
            /// <summary>
            /// Only the instance renderer list starts a pass.
            /// </summary>
            private static void Prefix(List<IMonoUpdater> source)
            {
                if (ReferenceEquals(source, InstanceRenderer.Instances)) GpuGrass.BeginPass();
            }
            /// <summary>
            /// The pass's delta time goes to EndPass, which hands it to the cull.
            /// </summary>
            private static void Postfix(List<IMonoUpdater> source, float deltaTime)
            {
                if (ReferenceEquals(source, InstanceRenderer.Instances)) GpuGrass.EndPass(deltaTime);
            }

            // the pass's AddRange goes through GpuGrass.AddToPass
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // The only call that copies the updater list into the container.
                MethodInfo addRange = AccessTools.Method(typeof(List<IMonoUpdater>), nameof(List<IMonoUpdater>.AddRange));
                var list = new List<CodeInstruction>(instructions);
                List<CodeInstruction> calls = list.FindAll(ins => ins.Calls(addRange));
                if (calls.Count != 1)
                {
                    // Without exactly one call, the method is left unchanged, and lean passes
                    // change nothing.
                    GpuGrass._log.LogWarning($"MonoUpdatersExtra.CustomUpdate has {calls.Count} AddRange calls (expected 1): every renderer keeps its turn");
                    return list;
                }
                // The static AddToPass takes the list and the source from the same stack as the
                // instance call.
                calls[0].opcode = OpCodes.Call;
                calls[0].operand = AccessTools.Method(typeof(GpuGrass), nameof(GpuGrass.AddToPass));
                return list;
            }
        }

        /// <summary>
        /// Enabled renderers are queued for the next lean pass.
        /// </summary>
        [HarmonyPatch(typeof(InstanceRenderer), "OnEnable")]
        private static class Patch_OnEnable { private static void Postfix(InstanceRenderer __instance) => GpuGrass.Born(__instance); }

        /// <summary>
        /// Disabled renderers leave the card and free their id and run.
        /// </summary>
        [HarmonyPatch(typeof(InstanceRenderer), "OnDisable")]
        private static class Patch_OnDisable { private static void Postfix(InstanceRenderer __instance) => GpuGrass.Forget(__instance); }

        /// <summary>
        /// The four setters on the renderer mark it dirty so its rows are uploaded again.
        /// </summary>
        [HarmonyPatch(typeof(InstanceRenderer), "Clear")]
        private static class Patch_Clear { private static void Postfix(InstanceRenderer __instance) => GpuGrass.Touch(__instance); }

        [HarmonyPatch(typeof(InstanceRenderer), "SetInstance")]
        private static class Patch_SetInstance { private static void Postfix(InstanceRenderer __instance) => GpuGrass.Touch(__instance); }

        [HarmonyPatch(typeof(InstanceRenderer), "SetInstances")]
        private static class Patch_SetInstances { private static void Postfix(InstanceRenderer __instance) => GpuGrass.Touch(__instance); }

        [HarmonyPatch(typeof(InstanceRenderer), "SetInstancesBillboard")]
        private static class Patch_SetBillboard { private static void Postfix(InstanceRenderer __instance) => GpuGrass.Touch(__instance); }

        // While building here, the built kinds are switched off around the game's
        // generator and the patch is queued for the worker instead.
        [HarmonyPatch(typeof(ClutterSystem), "GenerateVegPatch")]
        private static class Patch_Build
        {
            /// <summary>
            /// Diverts only the current world's generator while building is on.
            /// </summary>
            private static void Prefix(ClutterSystem __instance)
            {
                if (!GpuGrass._buildOn || !ReferenceEquals(__instance, GpuGrass._buildFor) ||
                    __instance.m_menuHack) return;
                GpuGrass.RefreshKinds(__instance);
                // The grass kinds are off while the game's generator runs, so it creates no
                // instances for them.
                foreach (GpuGrass.BuildKind k in GpuGrass._buildKinds) __instance.m_clutter[k.Index].m_enabled = false;
                // Tells the postfix and the finalizer that kinds were disabled.
                GpuGrass._holding = true;
            }

            private static void Postfix(ClutterSystem __instance, object __result, Vector2Int patchID, float size)
            {
                // No job without a patch object.
                if (!GpuGrass._holding || __result == null) return;
                // The job captures the kinds array and water level of this call.
                var job = new GpuGrass.BuildJob { Owner = __result, Cell = patchID, Size = size, Water = __instance.m_waterLevel, Kinds = GpuGrass._buildKinds };
                var built = new GpuGrass.BuiltPatch { Cell = patchID, Job = job };
                // The owner maps to the new record, and the cell's newest record becomes this one.
                GpuGrass.Built[__result] = built;
                GpuGrass.BuiltCells[patchID] = built;
                GpuGrass.Waiting.Enqueue(job);
            }

            /// <summary>
            /// A finalizer runs even if the generator throws, so the kinds are always switched back
            /// on.
            /// </summary>
            private static void Finalizer(ClutterSystem __instance)
            {
                if (!GpuGrass._holding) return;
                GpuGrass._holding = false;
                foreach (GpuGrass.BuildKind k in GpuGrass._buildKinds) __instance.m_clutter[k.Index].m_enabled = true;
            }
        }

        /// <summary>
        /// Runs before the game frees the patch, while the patch object is still known.
        /// </summary>
        [HarmonyPatch(typeof(ClutterSystem), "FreePatch")]
        private static class Patch_FreePatch { private static void Prefix(object patch) => GpuGrass.Freed(patch); }

        /// <summary>
        /// A regenerated, repainted or disabled heightmap drops its cached copy.
        /// </summary>
        [HarmonyPatch(typeof(Heightmap), "Regenerate")]
        private static class Patch_Regenerate { private static void Postfix(Heightmap __instance) => GpuGrass.Forget(__instance); }

        [HarmonyPatch(typeof(Heightmap), "PaintCleared")]
        private static class Patch_PaintCleared { private static void Postfix(Heightmap __instance) => GpuGrass.Forget(__instance); }

        [HarmonyPatch(typeof(Heightmap), "OnDisable")]
        private static class Patch_HeightmapOff { private static void Postfix(Heightmap __instance) => GpuGrass.Forget(__instance); }
    }
}
