/*
 * Moves the drawing of grass renderers onto the GPU: each patch's matrices sit in shared
 * slot-allocated buffers, a Cull kernel writes per-kind indirect arguments each pass, and one
 * indirect draw per mesh-and-material kind replaces the game's instanced draws. Harmony patches
 * drive it: BeginPass and EndPass bracket the game's renderer update, renderer postfixes mark
 * patches dirty or gone, and the vegetation build hands grass to a worker thread whose jobs
 * PumpBuild applies within a time budget. Copies in several assemblies share offers, settings and
 * the installed copy's delegates through AppDomain data. State is static and main-thread only,
 * except the locked build queues.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;
using SteadyFrame.Core;
using UnityEngine;
using UnityEngine.Rendering;
using Logger = BepInEx.Logging.Logger;

namespace BrateRix.Shared
{
  // Draws the game's grass (instances of InstanceRenderer) on the GPU: the matrices of every patch are uploaded into one big instance
  // buffer, a compute shader culls them and writes indirect-draw records, and one Graphics.RenderMeshIndirect per kind draws them.
  // Patches can also be built here on a worker thread instead of by the game.
  internal static class GpuGrass
  {
    /// <summary>
    /// Game time before the first buffer audit may start; AuditIfDue moves it AuditEvery seconds
    /// past each audit it starts, so audits begin at 40 s and then come at least 20 s apart.
    /// </summary>
    private static float _nextAudit = 40f;

    private const float AuditEvery = 20f;
    private const int AuditLogged = 8; // examples of a problem kind, beyond that only the count
    /// <summary>
    /// The audit whose seven readbacks are still outstanding; while it is set AuditIfDue starts no
    /// other, and Arrived clears it when the last readback lands.
    /// </summary>
    private static Audit _audit;

    /// <summary>
    /// A CPU-side snapshot of one drawn patch, taken in the same frame as the readbacks it is
    /// checked against. Rows holds the game's matrices as three rows per instance and stays null
    /// when they cannot be compared: the patch is dirty, its renderer's count changed, or it was
    /// built here and has no renderer.
    /// </summary>
    private sealed class AuditPatch
    {
      public string Name;
      public Vector3 Position;
      public int Id, Slot, Capacity, Count, Kind;
      public Vector4 Sphere;
      public Vector4[] Rows;
    }

    /// <summary>
    /// Everything one audit needs: copies of the CPU bookkeeping taken at request time plus the
    /// arrays the GPU readbacks fill in. Pending starts at 7, one for each Read call in AuditIfDue,
    /// and Failed counts reads that came back with an error or had no buffer.
    /// </summary>
    private sealed class Audit
    {
      public int IdTop, Kinds, Capacity, VisibleCapacity, Failed;
      public int Pending = 7;
      public long Regrowths, Frame;
      public long[] Totals;
      public uint[] Bases;
      public string[] KindNames;
      public PatchGpu[] Table;
      public Vector4[] ObjectToWorld, WorldToObject;
      public uint[] Draw, Visible, Args;
      public readonly List<AuditPatch> Patches = new();
      public readonly HashSet<int> FreeIds = new();
    }

    private const int Version = 20; // bump whenever the data an offeror hands over changes shape or meaning
    /// <summary>
    /// Prefix of every AppDomain data key; all copies of this class use the same string, which is
    /// how copies in different assemblies find the shared offers, the settings and the installed
    /// copy's delegates.
    /// </summary>
    private const string Slot = "BrateRix.Shared.GpuGrass";
    private const string HarmonyId = "BrateRix.Shared.GpuGrass";
    private const string SteadyFrameGuid = "ru.renvitia.steadyframe";
    private const int RunsAt = 5;
    private const int MinClass = 4, Classes = 7; // 16 up to 1,024
    /// <summary>
    /// Instance slots made at Init. Each slot takes three float4 rows in both matrix buffers and
    /// one float4 in the ground buffer, so 524,288 slots make 24 MiB per matrix buffer and 8 MiB of
    /// ground.
    /// </summary>
    private const int StartSlots = 524288;

    private static ManualLogSource _log;
    /// <summary>
    /// The wanted callbacks of every offer present at install, asked by Opinion once per pass.
    /// </summary>
    private static Func<bool?>[] _opinions;
    private static bool _wanted;

    // every region's 3 x 4 rows
    private static int _top, _capacity;
    /// <summary>
    /// _ground holds one float4 per slot (the ground normal), _visible the per-frame visible-index
    /// map the draws read from _GrassFirst on, and _invertRecords the (slot, count) records the
    /// Invert kernel turns into world-to-object rows.
    /// </summary>
    private static GraphicsBuffer _objectToWorld, _worldToObject, _ground, _visible, _invertRecords;
    private static int _visibleCapacity, _invertRecordCapacity;

    /// <summary>
    /// Fixed sizes of the patch table and of the kind list; a patch or kind beyond them is counted
    /// in _overflow and left to the game.
    /// </summary>
    private const int MaxPatches = 16384, MaxKinds = 256;
    /// <summary>
    /// _patches holds one PatchGpu per patch id, _state one float2 per id (LOD count and
    /// first-frame flag), _draw 16 bytes per id written by the Cull kernel (slot, count, place in
    /// the visible map), _args 2 x MaxKinds blocks of five indirect-draw uints (camera draws first,
    /// shadow draws from MaxKinds on) and _kindBase each kind's start in the visible map.
    /// </summary>
    private static GraphicsBuffer _patches, _state, _draw, _args, _kindBase;
    /// <summary>
    /// Ids below _idTop have been issued; each is either held by a live patch or waiting in
    /// FreeIds, so _idTop == FreeIds.Count means nothing is drawn.
    /// </summary>
    private static int _idTop;
    /// <summary>
    /// Whether the previous pass was active. Touch and Born only record into Changed while it is
    /// set, because only a lean pass, which needs two active passes in a row, consumes Changed.
    /// </summary>
    private static bool _activeLast;
    /// <summary>
    /// Set by BeginPass when the game's update only needs to visit PassList instead of every
    /// renderer; AddToPass reads it.
    /// </summary>
    private static bool _lean;
    /// <summary>
    /// Each lean pass also walks renderer count / 64 + 1 of the rest in rotation: with 3,000
    /// renderers that is 47 a pass, so every renderer is looked at within 64 passes.
    /// </summary>
    private const int SliceOf = 64;
    /// <summary>
    /// Where the rotating slice resumes next pass; it wraps to 0 past the end of the list.
    /// </summary>
    private static int _sliceAt;
    private static int _cull, _expand, _invert, _copy;
    /// <summary>
    /// Invert records queued in _invertData since the last EndPass; EndPass dispatches one Invert
    /// group per record and sets it back to zero.
    /// </summary>
    private static int _inverts;
    /// <summary>
    /// _tried keeps Init from running again after a failure until ResetState clears it; _ready
    /// records whether Init succeeded.
    /// </summary>
    private static bool _ready, _tried;
    private static long _uploads, _uploadedInstances, _frames, _regrowths, _overflow;
    private static uint _lastDrawn;
    /// <summary>
    /// An args readback in flight; _readbackGeneration is bumped by ResetState so a callback from
    /// before the reset sees a different generation and leaves the flag alone.
    /// </summary>
    private static bool _readbackPending;
    private static int _readbackGeneration;
    private static float _nextReport, _nextSample;

    /// <summary>
    /// Milliseconds PumpBuild may spend per pass: 0.25 normally, 2 when more than 64 jobs sit
    /// across Waiting, ToBuild and Finished together.
    /// </summary>
    private const float BuildBudgetMs = 0.25f;
    private const float BuildBacklogBudgetMs = 2f;
    private const int BuildBacklog = 64;
    /// <summary>
    /// Most instances one kind may place in one built patch; 1,023 stays within the largest size
    /// class of 1,024 slots.
    /// </summary>
    private const int MostPerKind = 1023;
    /// <summary>
    /// Makes the warning about a failed job that is no longer wanted appear once.
    /// </summary>
    private static bool _staleErrorLogged;
    /// <summary>
    /// The grass kinds taken over from the game's build, refreshed by RefreshKinds at most once a
    /// frame; the build prefix disables these clutter entries and the finalizer turns the same ones
    /// back on.
    /// </summary>
    private static BuildKind[] _buildKinds;
    private static bool _buildKindsOk;
    /// <summary>
    /// _buildOn: this pass builds grass here; _buildLast: the same for the previous pass, to catch
    /// the switch; _holding: the build prefix disabled entries the finalizer must restore;
    /// _buildBroken: a current job failed, and no code clears it, so building here stays off once
    /// it is set.
    /// </summary>
    private static bool _buildOn, _buildLast, _holding, _buildBroken;
    /// <summary>
    /// Cached ForeignBuild answer, valid for the ClutterSystem in _foreignChecked and the
    /// SeasonsApi.GrassLost value it was computed with.
    /// </summary>
    private static bool _foreign, _foreignSeasonsLost;
    /// <summary>
    /// _buildFor is the ClutterSystem whose patches Built tracks; a different instance makes
    /// BuildPass drop all built patches.
    /// </summary>
    private static ClutterSystem _buildFor, _foreignChecked;
    /// <summary>
    /// The single build thread, started on the first job and left waiting on ToBuild afterwards; as
    /// a background thread it does not keep the process alive.
    /// </summary>
    private static Thread _worker;

    /// <summary>
    /// Alpha histogram bins per mip level; the CPU side reads bin b as alpha between b/1024 and
    /// (b+1)/1024 (see Passing and AlphaAt).
    /// </summary>
    private const int CoverageBins = 1024;
    /// <summary>
    /// The counting grid is at most 1,024 x 1,024 whatever the texture size, and every level is
    /// counted over that same grid, so each level's passing count is divided by the same pixel
    /// total.
    /// </summary>
    private const int CoverageGrid = 1024;
    private static int _coverageBuild, _coverageCount;
    /// <summary>
    /// False when the compute shader lacks the coverage kernels or random writes to ARGBHalf
    /// textures are unsupported; EndPass then never switches coverage on.
    /// </summary>
    private static bool _coverageReady;

    private const string SsaoApplyPrefix = "AmplifyOcclusion_Apply_";
    private static CommandBuffer _beforeSsao, _afterSsao;
    /// <summary>
    /// Full-resolution copy of the frame taken just before the SSAO is applied; rebuilt on a size
    /// or HDR change.
    /// </summary>
    private static RenderTexture _beforeSsaoCopy;
    private static RenderTextureFormat _beforeSsaoFormat;
    private static Material _ownShadeMaterial;
    /// <summary>
    /// The camera whose command buffer list holds _beforeSsao and _afterSsao; null when they are
    /// attached nowhere.
    /// </summary>
    private static Camera _ownShadeCamera;
    private static bool _ownShadeLogged, _ownShadeElsewhereLogged;
    /// <summary>
    /// Consecutive frames the SSAO component was enabled without its apply buffer being found; a
    /// warning is logged once past 60.
    /// </summary>
    private static int _ssaoElsewhereFrames;
    /// <summary>
    /// What ReadBuffers saw last time, compared each frame so the camera's command buffers are only
    /// listed again when something changed; _read is true on frames where they were listed.
    /// </summary>
    private static Camera _readCamera;
    private static AmplifyOcclusionEffect _ssao;
    private static CommandBuffer _readApply;
    private static bool _readSsaoOn, _readApplied, _read;
    private static bool _applyOfTried;
    /// <summary>
    /// Reads the SSAO component's apply command buffer out of a non-public field; null when that
    /// field could not be reached, which makes ReadBuffers list the buffers every frame.
    /// </summary>
    private static Func<AmplifyOcclusionEffect, CommandBuffer> _applyOf;
    private static int _readCount = -1;

    /// <summary>
    /// Passed to the cull kernel as _Shadow.y, next to the reach in _Shadow.x.
    /// </summary>
    private const float ShadowSweep = 8f;
    /// <summary>
    /// Shadow casters get the fade range FadeFrom x reach to reach: with a reach of 40 m, 24 m to
    /// 40 m.
    /// </summary>
    private const float FadeFrom = 0.6f;
    private const ShadowMapPass NearCascades = ShadowMapPass.DirectionalCascade0 | ShadowMapPass.DirectionalCascade1;
    private static GraphicsBuffer _shadowDraw;
    /// <summary>
    /// Start of the shadow half of _visible: the camera half takes the first total entries and the
    /// shadow half the next total, which is why _visible is sized at least twice the instance
    /// total.
    /// </summary>
    private static uint _shadowBase;
    /// <summary>
    /// Recorded each frame by DrawSunShadows and attached to the sun after its shadow map pass for
    /// the two near cascades.
    /// </summary>
    private static CommandBuffer _sunShadow;
    private static Light _shadowSun;
    private static Camera _shadowCamera;
    /// <summary>
    /// _shadowWanted: this frame casts; _shadowAttached: the buffer sits on _shadowSun;
    /// _shadowHooked: the camera callbacks are registered.
    /// </summary>
    private static bool _shadowWanted, _shadowAttached, _shadowHooked, _shadowLogged;

    /// <summary>
    /// Identity of a kind: the same mesh and material objects, shadow mode and layer. Equality and
    /// hashing use object identity rather than Unity's own Equals and GetHashCode, so a key stays
    /// findable and removable after its mesh or material is destroyed.
    /// </summary>
    private readonly struct KindKey : IEquatable<KindKey>
    {
      private readonly Mesh _mesh;
      private readonly Material _material;
      private readonly int _shadows, _layer;

      public KindKey(Mesh mesh, Material material, ShadowCastingMode shadows, int layer)
      {
        _mesh = mesh;
        _material = material;
        _shadows = (int) shadows;
        _layer = layer;
      }

      public bool Equals(KindKey o) => ReferenceEquals(_mesh, o._mesh) && ReferenceEquals(_material, o._material) && _shadows == o._shadows && _layer == o._layer;
      public override bool Equals(object o) => o is KindKey k && Equals(k);
      public override int GetHashCode() => (RuntimeHelpers.GetHashCode(_mesh) * 397 ^ RuntimeHelpers.GetHashCode(_material)) * 31 + _shadows * 7 + _layer;
    }

    /// <summary>
    /// One drawn unit: a game renderer's instances or one kind's instances in a patch built here.
    /// Grass false means the renderer is left to the game. Id indexes _patches, _state and _draw;
    /// Member is the patch's index in Kind.Members for swap removal; Slot and Capacity give its
    /// instance range (-1 and 0 when it holds none); Uploaded is the count last written to the
    /// card.
    /// </summary>
    private sealed class Patch
    {
      public bool Grass;
      public Kind Kind;
      public int Id = -1, Member = -1, Slot = -1, Capacity;
      public int Uploaded;
      /// <summary>
      /// Dirty asks Before to upload the matrices again, StateDirty to write the LOD state; both
      /// start true so a new patch is written on its first update.
      /// </summary>
      public bool Dirty = true, StateDirty = true;
      public Vector3 Center;
      public float Radius;
    }

    /// <summary>
    /// All patches drawn by one indirect call: the game's mesh, its original material and a copy
    /// using the bundle's grass shader, with property blocks for the camera draw and the shadow
    /// draw.
    /// </summary>
    private sealed class Kind
    {
      public Mesh Mesh;
      public Material Original, Copy;
      public ShadowCastingMode Shadows;
      /// <summary>
      /// Index is the kind's place in KindList, in the args blocks and in _kindBase; it is handed
      /// out again after retirement.
      /// </summary>
      public int Layer, Index;
      public MaterialPropertyBlock Block, ShadowBlock;
      public long Total; // instances among live patches
      public int Base; // this frame: where this kind's instances start in the visible-index map
      public Bounds Bounds;
      public KindKey Key;
      public string Name; // the mesh's, for the log
      public float Extent; // the mesh's bounds' half-diagonal, for the instances' extent
      /// <summary>
      /// Set once any of its patches uses LOD (flag 4); nothing clears it. It turns on _GrassThinOn
      /// for the kind.
      /// </summary>
      public bool Fades;

      /// <summary>
      /// The coverage-kept mip copy for the texture and threshold in CoverageTexture and
      /// CoverageThreshold; UseCoverage looks it up again when either changes.
      /// </summary>
      public CoverageMips Coverage;
      public Texture CoverageTexture;
      public float CoverageThreshold;

      // a mesh or material another mod destroyed: its patches are left out for good
      public bool Gone;
      /// <summary>
      /// Retired: a gone kind with no members left, removed from Kinds with its index pushed to
      /// FreeKinds; BoundsDirty asks EndPass to recompute Bounds from the members' spheres.
      /// </summary>
      public bool Retired, BoundsDirty = true;
      public readonly List<Patch> Members = new();
    }

    /// <summary>
    /// Compares and hashes by object identity, bypassing Unity's overridden equality, so destroyed
    /// objects can still be looked up and removed.
    /// </summary>
    private sealed class ByReference<T> : IEqualityComparer<T> where T : class
    {
      internal static readonly ByReference<T> Instance = new();
      public bool Equals(T x, T y) => ReferenceEquals(x, y);
      public int GetHashCode(T obj) => RuntimeHelpers.GetHashCode(obj);
    }

    /// <summary>
    /// One patch-table entry, 64 bytes with the padding (Marshal.SizeOf gives the stride). Sphere
    /// is the bounding sphere, Position the renderer's position with the LOD start in w, Flags the
    /// bits from FlagsOf (value 1 marks an active entry, so a zeroed entry is inactive), Slot the
    /// first instance and Kind the kind index.
    /// </summary>
    private struct PatchGpu
    {
      public Vector4 Sphere;
      public Vector4 Position;
      public float LodMax;
      public uint Flags;
      public uint Count;
      public uint Slot;
      public uint Kind;
      public uint Pad0;
      public uint Pad1;
      public uint Pad2;
    }

    /// <summary>
    /// Every renderer seen by Before, grass or not, keyed by reference; its entry goes when the
    /// renderer is disabled.
    /// </summary>
    private static readonly Dictionary<InstanceRenderer, Patch> Patches = new(4096, ByReference<InstanceRenderer>.Instance);
    private static readonly Dictionary<KindKey, Kind> Kinds = new();
    private static readonly List<Kind> KindList = new(); // a retired kind keeps its index
    /// <summary>
    /// Indices of retired kinds, handed out again by KindFor before KindList grows.
    /// </summary>
    private static readonly Stack<int> FreeKinds = new();
    private static readonly Dictionary<Material, bool> GrassMaterials = new(ByReference<Material>.Instance); // one check per material

    /// <summary>
    /// Per size class, the starting slots of freed ranges; Allocate pops from here before bumping
    /// _top, and ranges are never merged or split.
    /// </summary>
    private static readonly Stack<int>[] Free = new Stack<int>[Classes];

    /// <summary>
    /// An up normal for every instance of a game renderer, uploaded as its ground; 1,024 entries,
    /// matching Rows.
    /// </summary>
    private static readonly Vector4[] Sky = new Vector4[1024];

    private static readonly Stack<int> FreeIds = new();

    /// <summary>
    /// One-element scratch arrays for single-entry SetData calls.
    /// </summary>
    private static readonly PatchGpu[] OnePatch = new PatchGpu[1];
    private static readonly Vector2[] OneState = new Vector2[1];
    /// <summary>
    /// Ten uints per kind: MaxKinds x 5 for the camera draws, then MaxKinds x 5 for the shadow
    /// draws.
    /// </summary>
    private static readonly uint[] ArgsData = new uint[MaxKinds * 10];
    /// <summary>
    /// CPU copy of _kindBase, kept for the audit.
    /// </summary>
    private static readonly uint[] KindBases = new uint[MaxKinds];
    private static bool _kindsDirty = true;

    /// <summary>
    /// Renderers that are not drawn here; a lean pass always gives them the game's update.
    /// </summary>
    private static readonly HashSet<IMonoUpdater> LeftToGame = new(ByReference<IMonoUpdater>.Instance);
    private static readonly List<IMonoUpdater> PassList = new(4096);
    private static readonly HashSet<IMonoUpdater> InPass = new(ByReference<IMonoUpdater>.Instance);
    /// <summary>
    /// Grass renderers changed or enabled since the last pass; GatherPass adds them to the pass
    /// once, and a pass that is not lean drops them.
    /// </summary>
    private static readonly List<InstanceRenderer> Changed = new(4096);

    private static readonly Vector4[] Planes = new Vector4[6];
    /// <summary>
    /// Rows of one game renderer being uploaded: 3,072 rows hold 1,024 instances.
    /// </summary>
    private static readonly Vector4[] Rows = new Vector4[3072];
    /// <summary>
    /// Four uints per Invert record: slot and count, the other two left unwritten; the array
    /// doubles when full.
    /// </summary>
    private static uint[] _invertData = new uint[4096];
    /// <summary>
    /// The InstanceRenderer layer, looked up in Init; part of every KindKey.
    /// </summary>
    private static int _layer = -1;
    /// <summary>
    /// Per-kind first entry in the visible map, read by the grass shader.
    /// </summary>
    private static readonly int GrassFirst = Shader.PropertyToID("_GrassFirst");

    /// <summary>
    /// Set from outside; while true BuildPass stops building here.
    /// </summary>
    internal static bool BuildPaused = false;
    /// <summary>
    /// Patches built here, keyed by the object GenerateVegPatch returned; FreePatch on that object
    /// removes the entry.
    /// </summary>
    private static readonly Dictionary<object, BuiltPatch> Built = new(4096, ByReference<object>.Instance);
    /// <summary>
    /// The newest BuiltPatch per cell; when the game frees an older patch of the same cell, Freed
    /// sees it was replaced.
    /// </summary>
    private static readonly Dictionary<Vector2Int, BuiltPatch> BuiltCells = new(4096);
    /// <summary>
    /// Terrain copies the worker reads, made once per zone on the main thread and dropped when the
    /// heightmap changes.
    /// </summary>
    private static readonly Dictionary<Vector2s, TerrainCopy> Copies = new(); // by zone id

    /// <summary>
    /// Waiting is used only on the main thread; ToBuild and Finished are shared with the worker and
    /// only touched under a lock on themselves.
    /// </summary>
    private static readonly Queue<BuildJob> Waiting = new(), ToBuild = new(), Finished = new();

    private static readonly List<BuildKind> KindsNow = new();
    private static readonly List<BuildJob> Starved = new(); // built, but not yet drawn (no patch ids free)
    /// <summary>
    /// Frame in which RefreshKinds last ran; -1 forces a refresh.
    /// </summary>
    private static int _buildKindsFrame = -1;

    private static readonly Vector4[] NoSpheres = new Vector4[0];
    private static readonly List<Vector4> OuterNow = new(), InnerNow = new();
    /// <summary>
    /// Per clutter entry, SeasonsApi's answer to whether it is a shield copy, asked once.
    /// </summary>
    private static readonly Dictionary<ClutterSystem.Clutter, bool> ShieldCopies = new(ByReference<ClutterSystem.Clutter>.Instance);
    /// <summary>
    /// Accessors to private game fields, read when copying the terrain and the build quality.
    /// </summary>
    private static readonly AccessTools.FieldRef<Heightmap, List<float>> HmHeights = AccessTools.FieldRefAccess<Heightmap, List<float>>("m_heights");
    private static readonly AccessTools.FieldRef<Heightmap, Texture2D> HmMask = AccessTools.FieldRefAccess<Heightmap, Texture2D>("m_paintMask");
    private static readonly AccessTools.FieldRef<Heightmap, float[]> HmOcean = AccessTools.FieldRefAccess<Heightmap, float[]>("m_oceanDepth");
    private static readonly AccessTools.FieldRef<Heightmap, BiomeSector[]> HmCorners = AccessTools.FieldRefAccess<Heightmap, BiomeSector[]>("m_cornerBiomes");
    private static readonly AccessTools.FieldRef<ClutterSystem, ClutterSystem.Quality> Quality = AccessTools.FieldRefAccess<ClutterSystem, ClutterSystem.Quality>("m_quality");
    /// <summary>
    /// Worker scratch: rows and ground normals of the patch being built, doubled as needed; only
    /// Build, which runs on the worker, writes them.
    /// </summary>
    private static Vector4[] _buildRows = new Vector4[12288];
    private static Vector4[] _buildGround = new Vector4[4096];
    private static readonly float[] Weights = new float[10]; // None, Meadows, Swamp, Mountain, BlackForest, Plains, Ashlands, DeepNorth, Ocean, Mistlands

    private static readonly int GrassCoverageId = Shader.PropertyToID("_GrassCoverage");
    private static readonly int GrassCoverageTexId = Shader.PropertyToID("_GrassCoverageTex");
    private static readonly int GrassCoverageOnId = Shader.PropertyToID("_GrassCoverageOn");
    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int CutoffId = Shader.PropertyToID("_Cutoff");

    /// <summary>
    /// One coverage copy per texture and alpha threshold, shared by every kind with both.
    /// </summary>
    private static readonly Dictionary<(Texture, float), CoverageMips> CoverageCache = new();

    /// <summary>
    /// Far-shade range; x and y are logged as the metres it runs from and to.
    /// </summary>
    internal static readonly Vector4 OwnShadeRange = new Vector4(20f, 40f, 0.5f, 1f);
    private static readonly int GrassOwnShadeId = Shader.PropertyToID("_GrassOwnShade");
    private static readonly int BeforeSsaoId = Shader.PropertyToID("_GrassBeforeSsao");
    private static readonly int AoSmoothId = Shader.PropertyToID("_GrassAoSmooth");
    private static readonly int AoBlurId = Shader.PropertyToID("_GrassAoBlur");
    private static readonly int AoTexelId = Shader.PropertyToID("_GrassAoTexel");
    private static readonly int GrassFootId = Shader.PropertyToID("_GrassFoot");
    private static readonly int GrassShadowId = Shader.PropertyToID("_GrassShadow");

    /// <summary>
    /// The grass shader copy a renderer is drawn with, or null when it is not drawn here.
    /// </summary>
    internal static Material CopyOf(InstanceRenderer renderer) => Patches.TryGetValue(renderer, out var p) && p.Grass ? p.Kind.Copy : null;

    /// <summary>
    /// Grass means a material using the Custom/Grass shader; the answer is cached per material
    /// object, so a material whose shader changes later keeps its first answer.
    /// </summary>
    private static bool IsGrass(Material m){ if(!GrassMaterials.TryGetValue(m, out var g)){ g = m.shader != null && m.shader.name == "Custom/Grass"; GrassMaterials[m] = g; } return g; }
    /// <summary>
    /// Loads the shader bundle; on failure it unloads it and returns false, which leaves _ready
    /// false so Before returns true and the game keeps drawing. The free lists are made before
    /// Grow, and this first Grow copies nothing because no old buffers exist yet.
    /// </summary>
    private static bool Init(){ var problem = GrassBundle.Load(); if(problem!=null){ GrassBundle.Unload(); _log.LogWarning($"[grass] GPU drawing unavailable ({problem}); grass drawn the game's way."); return false; } _log.LogInfo(GrassBundle.SwayMotion ? "[grass] motion vectors with the blades' sway (the shader's own pass)" : "[grass] motion vectors of the camera only (the shader has no motion vector pass)");
      for(var i = 0; i < Classes; i++) Free[i] = new Stack<int>();
      // Kernel indices, needed by CopyOnCard and by every pass.
      var kernels = GrassBundle.Kernels; _cull = kernels.FindKernel("Cull"); _expand = kernels.FindKernel("Expand"); _invert = kernels.FindKernel("Invert"); _copy = kernels.FindKernel("Copy");
      InitCoverage(kernels);
      InitSunShadows();
      // Zero-filled so every id not yet issued reads as inactive, as Check expects.
      _patches = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxPatches, Marshal.SizeOf<PatchGpu>()); _patches.SetData(new PatchGpu[MaxPatches]);
      _state = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxPatches, 8);
      _draw = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxPatches, 16);
      // Two halves of MaxKinds x 5 uints: camera draws at kind x 5, shadow draws at (MaxKinds +
      // kind) x 5.
      _args = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, MaxKinds * 10, sizeof(uint));
      _kindBase = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxKinds, sizeof(uint));
      _layer = LayerMask.NameToLayer("InstanceRenderer");
      // Default ground normal for game renderers, which carry none of their own.
      for(var i = 0; i < Sky.Length; i++) Sky[i] = new Vector4(0, 1, 0, 0);
      Grow(StartSlots);
      _log.LogInfo($"[grass] GPU drawing ready ({SystemInfo.graphicsDeviceType})");
      return true;
    }

    internal static readonly Vector4 FarGrass = new Vector4(25, 60, 1, 0);
    internal static readonly int FarGrassId = Shader.PropertyToID("_GrassFar");

    private static readonly int GrassThinId = Shader.PropertyToID("_GrassThin");
    private static readonly int GrassThinOnId = Shader.PropertyToID("_GrassThinOn");
    private static readonly int PlayerPositionId = Shader.PropertyToID("_PlayerPosition");
    private static readonly int PlayerOldPositionId = Shader.PropertyToID("_PlayerOldPosition");
    private static readonly int PlayerBeforeId = Shader.PropertyToID("_GrassPlayerBefore");
    private static readonly int PlayerOldBeforeId = Shader.PropertyToID("_GrassPlayerOldBefore");

    // Valheim CommunityPatch's grass fixes, turned off while the grass is built and drawn here
    private static readonly string[] VcpGrassFixes = { "GrassBuildThreadPatch", "GrassInstanceMemoryPatch" };

    private static readonly AccessTools.FieldRef<InstanceRenderer, int> InstanceCount = AccessTools.FieldRefAccess<InstanceRenderer, int>("m_instanceCount");
    private static readonly AccessTools.FieldRef<InstanceRenderer, Matrix4x4[]> Matrices = AccessTools.FieldRefAccess<InstanceRenderer, Matrix4x4[]>("m_instances");
    private static readonly AccessTools.FieldRef<InstanceRenderer, float> LodCount = AccessTools.FieldRefAccess<InstanceRenderer, float>("m_lodCount");
    private static readonly AccessTools.FieldRef<InstanceRenderer, bool> FirstFrame = AccessTools.FieldRefAccess<InstanceRenderer, bool>("m_firstFrame");

    private static readonly int GrassShadowEyeId = Shader.PropertyToID("_GrassShadowEye");

    #region buffer audit

    /// <summary>
    /// Starts a buffer audit when the verify setting is on, none is in flight, and either its time
    /// has come or GrassSnapshot.TakeAudit asks for one. It runs at the end of EndPass, after this
    /// frame's cull, expand and draws are issued, and copies the CPU bookkeeping in the same frame
    /// as it requests the seven readbacks, so both describe the same state.
    /// </summary>
    private static void AuditIfDue()
    {
      // && binds tighter than ||: the last part returns when the audit is not yet due and no
      // snapshot asked for one.
      if (!SteadyFrame.SteadyFramePlugin.Cfg.VerifyGpuGrassBuffers.On || _audit != null || Time.time < _nextAudit && !GrassSnapshot.TakeAudit())
        return;
      _nextAudit = Time.time + AuditEvery;
      var audit = new Audit
      {
        IdTop = _idTop, Kinds = KindList.Count, Capacity = _capacity, VisibleCapacity = _visibleCapacity, Regrowths = _regrowths,
        Frame = Time.frameCount, Totals = new long[KindList.Count], Bases = new uint[KindList.Count], KindNames = new string[KindList.Count]
      };
      for (var i = 0; i < KindList.Count; i++)
      {
        audit.Totals[i] = KindList[i].Total;
        audit.Bases[i] = KindBases[i];
        audit.KindNames[i] = KindList[i].Mesh != null ? KindList[i].Mesh.name : "?";
      }
      foreach (var id in FreeIds)
        audit.FreeIds.Add(id);
      // Only grass patches; their renderer may already be destroyed, which Unity's null comparison
      // reports.
      foreach (var pair in Patches)
      {
        var patch = pair.Value;
        if (!patch.Grass)
          continue;
        var renderer = pair.Key;
        var entry = new AuditPatch
        {
          Name = renderer != null ? renderer.name : "(destroyed)",
          Position = renderer != null ? renderer.transform.position : Vector3.zero,
          Id = patch.Id, Slot = patch.Slot, Capacity = patch.Capacity, Count = patch.Uploaded, Kind = patch.Kind.Index,
          Sphere = new Vector4(patch.Center.x, patch.Center.y, patch.Center.z, patch.Radius)
        };
        // The game's matrices are copied only when what the card holds came from them: not dirty,
        // and the same count as uploaded.
        if (renderer != null && !patch.Dirty && InstanceCount(renderer) == patch.Uploaded)
        {
          var matrices = Matrices(renderer);
          entry.Rows = new Vector4[patch.Uploaded * 3];
          for (var i = 0; i < patch.Uploaded; i++)
          {
            var m = matrices[i];
            entry.Rows[i * 3] = new Vector4(m.m00, m.m01, m.m02, m.m03);
            entry.Rows[i * 3 + 1] = new Vector4(m.m10, m.m11, m.m12, m.m13);
            entry.Rows[i * 3 + 2] = new Vector4(m.m20, m.m21, m.m22, m.m23);
          }
        }
        audit.Patches.Add(entry);
      }
      // Patches built here, both drawn ones and those a pending job will replace, are still live
      // on the card and take part in the id and slot checks.
      foreach (var built in Built.Values)
      {
        foreach (var patch in built.Drawn)
          AddBuilt(audit, patch);
        if (built.Job != null)
          foreach (var patch in built.Job.Replaces)
            AddBuilt(audit, patch);
      }
      // Set before the reads: a null buffer makes Read call Arrived at once, and the last Arrived
      // compares against _audit to clear it.
      _audit = audit;
      Read<PatchGpu>(_patches, audit, d => audit.Table = d);
      Read<Vector4>(_objectToWorld, audit, d => audit.ObjectToWorld = d);
      Read<Vector4>(_worldToObject, audit, d => audit.WorldToObject = d);
      Read<uint>(_draw, audit, d => audit.Draw = d);
      Read<uint>(_visible, audit, d => audit.Visible = d);
      Read<uint>(_args, audit, d => audit.Args = d);
      // Its data is not kept (the bases come from KindBases), but it still counts toward the
      // seven.
      Read<uint>(_kindBase, audit, _ => { });
    }

    private static void AddBuilt(Audit audit, Patch p)
    {
      audit.Patches.Add(new AuditPatch
      {
        Name = "(built off the main thread)", Position = p.Center, Id = p.Id, Slot = p.Slot, Capacity = p.Capacity, Count = p.Uploaded,
        Kind = p.Kind.Index, Sphere = new Vector4(p.Center.x, p.Center.y, p.Center.z, p.Radius)
      });
    }

    /// <summary>
    /// Reads a whole GPU buffer asynchronously into store; a missing buffer counts as a failed
    /// read.
    /// </summary>
    private static void Read<T>(GraphicsBuffer buffer, Audit audit, Action<T[]> store) where T : struct
    {
      if (buffer == null)
      {
        Arrived(audit, true);
        return;
      }
      AsyncGPUReadback.Request(buffer, req =>
      {
        if (!req.hasError)
          store(req.GetData<T>().ToArray());
        Arrived(audit, req.hasError);
      });
    }

    /// <summary>
    /// Called once per read. The seventh call clears _audit, only if it still points at this audit,
    /// and runs Check unless any read failed; a throwing Check is logged and not rethrown.
    /// </summary>
    private static void Arrived(Audit audit, bool failed)
    {
      if (failed)
        audit.Failed++;
      if (--audit.Pending > 0)
        return;
      if (ReferenceEquals(_audit, audit))
        _audit = null;
      if (audit.Failed > 0)
      {
        SteadyFrame.SteadyFramePlugin.Log.LogInfo($"[grass] GPU buffers check at frame {audit.Frame}: {audit.Failed} reads failed, skipped");
        return;
      }
      try
      {
        Check(audit);
      }
      catch (Exception e)
      {
        SteadyFrame.SteadyFramePlugin.Log.LogError($"[grass] GPU buffers check failed: {e}");
      }
    }

    /// <summary>
    /// Compares the snapshot with the read-back buffers. Problems are grouped by kind; every one is
    /// counted but only the first eight of each kind keep a detail line. It checks each patch's
    /// table entry and rows, inverse accuracy and plausibility per instance, overlaps between slot
    /// ranges, stray active ids, the draw records against the visible map and each kind's drawn
    /// count against its args.
    /// </summary>
    private static void Check(Audit audit)
    {
      var problems = new Dictionary<string, (int Count, StringBuilder Details)>();

      void Problem(string kind, string detail)
      {
        if (!problems.TryGetValue(kind, out var entry))
          entry = (0, new StringBuilder());
        if (entry.Count < AuditLogged)
          entry.Details.Append("\n    ").Append(detail);
        // The tuple is a value, so it is written back with the count raised.
        problems[kind] = (entry.Count + 1, entry.Details);
      }

      string Describe(AuditPatch p) =>
        $"patch id {p.Id} '{p.Name}' at {p.Position:F1}, kind {p.Kind} ({audit.KindNames[p.Kind]}), slot {p.Slot} cap {p.Capacity}, count {p.Count}";

      var byId = new Dictionary<int, AuditPatch>();
      long instances = 0, compared = 0;
      foreach (var patch in audit.Patches)
      {
        byId[patch.Id] = patch;
        instances += patch.Count;
        var gpu = audit.Table[patch.Id];
        // Store writes a negative slot as 0, so the comparison does the same.
        var slot = (uint) Math.Max(patch.Slot, 0);
        // Value 1 in Flags marks an active entry; FlagsOf always sets it.
        if ((gpu.Flags & 1u) == 0u || gpu.Count != patch.Count || gpu.Slot != slot || gpu.Kind != patch.Kind)
          Problem("table", $"{Describe(patch)}: GPU has flags {gpu.Flags} count {gpu.Count} slot {gpu.Slot} kind {gpu.Kind}");
        // A patch with instances must lie wholly inside the buffer: slot 1,000 with capacity 64
        // needs at least 1,064 slots.
        if (patch.Count > 0 && (patch.Slot < 0 || patch.Count > patch.Capacity || patch.Slot + patch.Capacity > audit.Capacity))
          Problem("table", $"{Describe(patch)}: allocation out of bounds (buffer {audit.Capacity})");
        if (patch.Count == 0 || patch.Slot < 0)
          continue;
        for (var i = 0; i < patch.Count; i++)
        {
          // Three rows per slot: instance 2 of a patch at slot 32 reads rows 102 to 104.
          var row = (patch.Slot + i) * 3;
          var r0 = audit.ObjectToWorld[row];
          var r1 = audit.ObjectToWorld[row + 1];
          var r2 = audit.ObjectToWorld[row + 2];
          if (patch.Rows != null)
          {
            compared++;
            if (r0 != patch.Rows[i * 3] || r1 != patch.Rows[i * 3 + 1] || r2 != patch.Rows[i * 3 + 2])
              Problem("rows", $"{Describe(patch)}, instance {i}: GPU position ({r0.w:F2}, {r1.w:F2}, {r2.w:F2}), " +
                              $"game ({patch.Rows[i * 3].w:F2}, {patch.Rows[i * 3 + 1].w:F2}, {patch.Rows[i * 3 + 2].w:F2})");
          }
          var w0 = audit.WorldToObject[row];
          var w1 = audit.WorldToObject[row + 1];
          var w2 = audit.WorldToObject[row + 2];
          InverseError(r0, r1, r2, w0, w1, w2, out var linear, out var offset);
          var distance = new Vector3(r0.w, r1.w, r2.w).magnitude;
          // Written as !(x < limit) so a NaN counts as a problem. The offset tolerance grows with
          // distance from the origin: 1e-5 m near it, about 0.01 m at 1,000 m.
          if (!(linear < 0.001f) || !(offset < 1e-05f * (1f + distance)))
            Problem("inverse", $"{Describe(patch)}, instance {i}: world-to-object x object-to-world off identity by {linear:G3} (3x3), {offset:G3} m (offset)");
          var position = new Vector3(r0.w, r1.w, r2.w);
          // The longest of the three column lengths, taken as the instance's scale; it must lie
          // between 0.01 and 20.
          var scale = Mathf.Max(new Vector3(r0.x, r1.x, r2.x).magnitude, Mathf.Max(new Vector3(r0.y, r1.y, r2.y).magnitude, new Vector3(r0.z, r1.z, r2.z).magnitude));
          if ((position - (Vector3) patch.Sphere).magnitude > patch.Sphere.w + 0.01f || !(scale < 20f) || !(scale > 0.01f))
            Problem("sanity", $"{Describe(patch)}, instance {i}: at {position:F2}, scale {scale:G3}, sphere {patch.Sphere:F1}");
        }
      }

      // Sorted by slot, any range reaching past the next one's start overlaps it: 64 slots at 0
      // and anything starting at 32.
      var placed = new List<AuditPatch>();
      foreach (var patch in audit.Patches)
        if (patch.Slot >= 0)
          placed.Add(patch);
      placed.Sort((x, y) => x.Slot.CompareTo(y.Slot));
      for (var i = 1; i < placed.Count; i++)
        if (placed[i - 1].Slot + placed[i - 1].Capacity > placed[i].Slot)
          Problem("slots", Describe(placed[i - 1]) + " overlaps " + Describe(placed[i]));

      // An issued id with no live patch must read inactive, since ForgetPatch zeroes a freed id's
      // entry.
      for (var id = 0; id < audit.IdTop; id++)
        if (!byId.ContainsKey(id) && (audit.Table[id].Flags & 1u) != 0u)
          Problem("table", $"id {id} (free {audit.FreeIds.Contains(id)}) has no live patch but is active: count {audit.Table[id].Count} slot {audit.Table[id].Slot} kind {audit.Table[id].Kind}");

      var drawn = new long[audit.Kinds];
      long visibleEntries = 0;
      // _draw holds four uints per id: slot, visible count and place in the visible map; a count
      // of 0 means nothing of it is drawn.
      for (var id = 0; id < audit.IdTop; id++)
      {
        var slot = audit.Draw[id * 4];
        var count = audit.Draw[id * 4 + 1];
        var place = audit.Draw[id * 4 + 2];
        if (count == 0u)
          continue;
        var gpu = audit.Table[id];
        var name = byId.TryGetValue(id, out var patch) ? Describe(patch) : $"id {id} (no live patch)";
        if (gpu.Kind >= audit.Kinds)
        {
          Problem("draws", $"{name}: kind {gpu.Kind} of {audit.Kinds}");
          continue;
        }
        drawn[gpu.Kind] += count;
        // The record must point at the table's slot and draw no more than the table's count.
        if (slot != gpu.Slot || count > gpu.Count)
          Problem("draws", $"{name}: record slot {slot} count {count}, table slot {gpu.Slot} count {gpu.Count}");
        long first = audit.Bases[gpu.Kind];
        var end = first + audit.Totals[gpu.Kind];
        // A kind's entries lie between its base and base + total: with bases 0 and 300 and totals
        // 300 and 1,200, kind 1 owns 300 to 1,499.
        if (place < first || place + count > end || place + count > audit.Visible.Length)
        {
          Problem("draws", $"{name}: places {place}..{place + count} outside its kind's {first}..{end} (visible list {audit.Visible.Length})");
          continue;
        }
        for (var k = 0u; k < count; k++)
        {
          visibleEntries++;
          // The visible entries of one record are its consecutive slots; the first mismatch ends
          // that record's check.
          if (audit.Visible[place + k] != slot + k)
          {
            Problem("visible", $"{name}: visible[{place + k}] = {audit.Visible[place + k]}, expected {slot + k}");
            break;
          }
        }
      }

      for (var kind = 0; kind < audit.Kinds; kind++)
      {
        // The second uint of each five is the camera draw's instance count; it must equal what the
        // records add up to and not exceed the kind's total.
        var args = audit.Args[kind * 5 + 1];
        if (args != drawn[kind] || args > audit.Totals[kind])
          Problem("args", $"kind {kind} ({audit.KindNames[kind]}): draws {args} instances, records sum {drawn[kind]}, total {audit.Totals[kind]}");
      }

      var summary = $"frame {audit.Frame}: {audit.Patches.Count} patches, {instances} instances ({compared} rows compared), " +
                    $"{audit.Kinds} kinds, slots {audit.Capacity} (grown {audit.Regrowths}), {visibleEntries} visible entries";
      // The verify setting is told whether the buffers agreed, and gets the report when they did
      // not.
      if (problems.Count == 0)
      {
        SteadyFrame.SteadyFramePlugin.Cfg.VerifyGpuGrassBuffers.Agreed();
        SteadyFrame.SteadyFramePlugin.Log.LogInfo("[grass] GPU buffers check " + summary + ": consistent");
        return;
      }
      var report = new StringBuilder(summary);
      foreach (var problem in problems)
        report.Append($"\n  {problem.Key}: {problem.Value.Count}").Append(problem.Value.Details);
      SteadyFrame.SteadyFramePlugin.Cfg.VerifyGpuGrassBuffers.Diverged(report.ToString());
    }

    /// <summary>
    /// Builds both 3 x 4 matrices with a 0 0 0 1 bottom row and multiplies them; for a true inverse
    /// the product is identity. linear is the largest error in its 3 x 3 part, offset the largest
    /// translation left over.
    /// </summary>
    private static void InverseError(Vector4 r0, Vector4 r1, Vector4 r2, Vector4 w0, Vector4 w1, Vector4 w2, out float linear, out float offset)
    {
      var toWorld = default(Matrix4x4);
      var toObject = default(Matrix4x4);
      toWorld.SetRow(0, r0);
      toWorld.SetRow(1, r1);
      toWorld.SetRow(2, r2);
      toWorld.SetRow(3, new Vector4(0f, 0f, 0f, 1f));
      toObject.SetRow(0, w0);
      toObject.SetRow(1, w1);
      toObject.SetRow(2, w2);
      toObject.SetRow(3, new Vector4(0f, 0f, 0f, 1f));
      var product = toObject * toWorld;
      linear = offset = 0f;
      for (var row = 0; row < 3; row++)
      {
        for (var column = 0; column < 3; column++)
          linear = Mathf.Max(linear, Mathf.Abs(product[row, column] - (row == column ? 1f : 0f)));
        offset = Mathf.Max(offset, Mathf.Abs(product[row, 3]));
      }
    }

    #endregion

    #region settings shared between the offering mods

    /// <summary>
    /// Settings live in AppDomain data so every copy, whichever mod set them, reads the same value.
    /// This one defaults to true when unset; the others default to zero or false.
    /// </summary>
    internal static bool FarGroundLight
    {
      get => !(AppDomain.CurrentDomain.GetData(Slot + ".farlight") is bool on) || on;
      set => AppDomain.CurrentDomain.SetData(Slot + ".farlight", value);
    }

    /// <summary>
    /// Passed to the cull kernel as _Thin and to the shaders as _GrassThin; forced to zero while
    /// the game logic runs too.
    /// </summary>
    internal static Vector4 Thin
    {
      get => AppDomain.CurrentDomain.GetData(Slot + ".thin") is Vector4 thin ? thin : Vector4.zero;
      set => AppDomain.CurrentDomain.SetData(Slot + ".thin", value);
    }

    /// <summary>
    /// Coverage-kept mips, in effect only while _coverageReady holds and the game logic is not
    /// running too.
    /// </summary>
    internal static bool Coverage
    {
      get => AppDomain.CurrentDomain.GetData(Slot + ".coverage") is bool on && on;
      set => AppDomain.CurrentDomain.SetData(Slot + ".coverage", value);
    }

    internal static bool OwnShade
    {
      get => AppDomain.CurrentDomain.GetData(Slot + ".ownshade") is bool on && on;
      set => AppDomain.CurrentDomain.SetData(Slot + ".ownshade", value);
    }

    /// <summary>
    /// x is the wanted shadow reach in metres, capped by PrepareSunShadows at the second cascade's
    /// end.
    /// </summary>
    internal static Vector4 SunShadows
    {
      get => AppDomain.CurrentDomain.GetData(Slot + ".sunshadows") is Vector4 shadows ? shadows : Vector4.zero;
      set => AppDomain.CurrentDomain.SetData(Slot + ".sunshadows", value);
    }

    #endregion

    #region election

    /// <summary>
    /// The list of offers every copy adds to, kept by SharedElection under Slot.
    /// </summary>
    private static List<object[]> Offers => SharedElection.Offers(Slot);

    // every mod carrying this file offers it; one copy is elected and installed
    internal static void Offer(string guid, Func<bool?> wanted, Func<bool> runs = null)
    {
      Offers.Add(new object[] { Version, guid, (Action) Install, wanted, true, runs ?? (() => true) });
    }

    /// <summary>
    /// Runs once per process, since the .elected key stops later calls. If the plugin with
    /// SteadyFrameGuid is loaded but made no offer, the key is set to none and no copy installs;
    /// otherwise SharedElection picks one.
    /// </summary>
    internal static void Elect()
    {
      var offers = Offers;
      if (offers.Count == 0 || AppDomain.CurrentDomain.GetData(Slot + ".elected") != null)
        return;
      if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(SteadyFrameGuid) && !offers.Exists(o => (string) o[1] == SteadyFrameGuid))
      {
        AppDomain.CurrentDomain.SetData(Slot + ".elected", "none");
        Logger.CreateLogSource("GPU grass").LogInfo("An older SteadyFrame draws the grass on the GPU itself; left to it.");
        return;
      }
      SharedElection.Elect(Slot, RunsAt, WithChecks);
    }

    /// <summary>
    /// The rule handed to SharedElection: an offer whose flag [4] is set beats a best whose flag is
    /// not.
    /// </summary>
    private static bool WithChecks(object[] offer, object[] best) => (bool) offer[4] && !(bool) best[4];

    /// <summary>
    /// Installs the elected copy unless SharedElection.HandedOn returns true. The patch classes go
    /// in all or nothing: any failure, such as the CustomUpdate transpiler not finding its two draw
    /// calls, unpatches every patch of this Harmony id and the game keeps its grass. On success it
    /// publishes the .active and .around delegates for other copies and mods.
    /// </summary>
    private static void Install()
    {
      if (SharedElection.HandedOn(Slot, typeof(GpuGrass), RunsAt, WithChecks))
        return;
      _log = Logger.CreateLogSource("GPU grass");
      // Only offers present at install are asked later; the array is not refreshed.
      _opinions = Offers.ConvertAll(o => (Func<bool?>) o[3]).ToArray();
      var harmony = new Harmony(HarmonyId);
      try
      {
        foreach (var type in new[]
                 {
                   typeof(Patch_CustomUpdate), typeof(Patch_Pass), typeof(Patch_OnEnable), typeof(Patch_OnDisable), typeof(Patch_Clear),
                   typeof(Patch_SetInstance), typeof(Patch_SetInstances), typeof(Patch_SetBillboard), typeof(Patch_Build), typeof(Patch_FreePatch),
                   typeof(Patch_Regenerate), typeof(Patch_PaintCleared), typeof(Patch_HeightmapOff)
                 })
          harmony.CreateClassProcessor(type).Patch();
      }
      catch (Exception e)
      {
        harmony.UnpatchSelf();
        _log.LogWarning("The grass is left to the game: " + e.Message);
        return;
      }
      AppDomain.CurrentDomain.SetData(Slot + ".active", (Func<bool>) (() => Active));
      AppDomain.CurrentDomain.SetData(Slot + ".around", (Func<Vector3, float, object[]>) BuiltAround);
      _log.LogInfo($"The grass can be drawn on the GPU (version {Version}; this copy: {typeof(GpuGrass).Assembly.GetName().Name}).");
      TurnOffVcpGrass();
    }

    /// <summary>
    /// Turns off the fixes in VcpGrassFixes only when VcpApi is available, compute shaders are
    /// supported and the offers want GPU grass at this moment; a fix is touched only when its state
    /// reads 1.
    /// </summary>
    private static void TurnOffVcpGrass()
    {
      if (!VcpApi.Available || !SystemInfo.supportsComputeShaders || !Opinion())
        return;
      var off = new List<string>();
      foreach (var fix in VcpGrassFixes)
      {
        if (VcpApi.FixState(fix) != VcpApi.StateActive)
          continue;
        if (VcpApi.Disable(fix, "the grass is built and drawn on the GPU (shared GPU grass)"))
          off.Add(fix);
        else
          _log.LogInfo("[grass] VCP's " + fix + " stays on: VCP would not turn it off; patches are left to the game's build.");
      }
      if (off.Count > 0)
        _log.LogInfo("[grass] VCP's " + string.Join(", ", off) + " turned off for the session: the GPU grass does their job.");
    }

    /// <summary>
    /// True when the installed copy, in whichever assembly, is drawing; false before install or
    /// when nothing was installed.
    /// </summary>
    internal static bool AnyActive => AppDomain.CurrentDomain.GetData(Slot + ".active") is Func<bool> active && active();

    /// <summary>
    /// Combines the offers' wishes: any false vetoes, otherwise at least one true is needed; null
    /// or a throwing callback abstains. {null, true} gives true, {true, false} false, {null, null}
    /// false.
    /// </summary>
    private static bool Opinion()
    {
      var any = false;
      foreach (var opinion in _opinions)
      {
        bool? says = null;
        try
        {
          says = opinion();
        }
        catch
        {
        }
        if (says == false)
          return false;
        any |= says.GetValueOrDefault();
      }
      return any;
    }

    private static bool Wanted => _wanted;
    /// <summary>
    /// Drawing here needs both a successful Init and a wanting offer in this pass.
    /// </summary>
    private static bool Active => _ready && Wanted;
    /// <summary>
    /// While set, the game's renderer logic runs alongside: Before lets CustomUpdate run, and
    /// thinning, coverage, own shade, sun shadows and the build here are off.
    /// </summary>
    private static bool GameLogicToo => GrassCheck.GameLogicToo;

    #endregion

    #region instance buffers

    /// <summary>
    /// Tears everything down when no offer wants GPU grass any more: releases every GPU buffer,
    /// destroys the material copies, forgets all patches and kinds, asks the ClutterSystem to
    /// regenerate its grass everywhere when patches were built here, clears the build state and
    /// resets the shader globals. Clearing _tried lets the next wanted pass run Init again.
    /// </summary>
    internal static void ResetState()
    {
      _ready = false;
      _tried = false;
      foreach (var buffer in new[] { _objectToWorld, _worldToObject, _ground, _visible, _invertRecords, _patches, _state, _draw, _args, _kindBase })
        buffer?.Release();
      _kindBase = _args = _draw = _state = _patches = _invertRecords = _visible = _ground = _worldToObject = _objectToWorld = null;
      foreach (var kind in KindList)
        if (kind.Copy != null)
          UnityEngine.Object.Destroy(kind.Copy);
      Patches.Clear();
      Kinds.Clear();
      KindList.Clear();
      FreeKinds.Clear();
      GrassMaterials.Clear();
      FreeIds.Clear();
      _sliceAt = _inverts = _invertRecordCapacity = _visibleCapacity = _capacity = _top = _idTop = 0;
      _kindsDirty = true;
      if (Built.Count > 0 && ClutterSystem.instance != null)
        ClutterSystem.instance.ResetGrass(Vector3.zero, float.MaxValue);
      _buildOn = _buildLast = _lean = _activeLast = false;
      // Callbacks of args readbacks requested before this point are ignored.
      _readbackGeneration++;
      _readbackPending = false;
      _lastDrawn = 0u;
      _nextSample = 0f;
      LeftToGame.Clear();
      Changed.Clear();
      PassList.Clear();
      InPass.Clear();
      ClearBuilt(false);
      GrassBundle.Unload();
      Shader.SetGlobalVector(FarGrassId, Vector4.zero);
      Shader.SetGlobalVector(GrassThinId, Vector4.zero);
      Shader.SetGlobalVector(PlayerBeforeId, Vector4.zero);
      Shader.SetGlobalVector(PlayerOldBeforeId, Vector4.zero);
      ResetCoverage();
      ResetSunShadows();
      ResetOwnShade();
      GrassCheck.ResetState();
      GrassSnapshot.ResetState();
    }

    /// <summary>
    /// Replaces the instance buffers with ones of the new capacity, copying the old contents on the
    /// card before releasing them, then rebinds the shader globals to the new buffers. Allocate
    /// calls it with double the capacity: 524,288 slots become 1,048,576.
    /// </summary>
    private static void Grow(int capacity)
    {
      var oldObjectToWorld = _objectToWorld;
      var oldWorldToObject = _worldToObject;
      var oldGround = _ground;
      var oldCapacity = _capacity;
      _capacity = capacity;
      _objectToWorld = new GraphicsBuffer(GraphicsBuffer.Target.Structured, capacity * 3, 16);
      _worldToObject = new GraphicsBuffer(GraphicsBuffer.Target.Structured, capacity * 3, 16);
      _ground = new GraphicsBuffer(GraphicsBuffer.Target.Structured, capacity, 16);
      if (oldObjectToWorld != null)
      {
        CopyOnCard(oldObjectToWorld, _objectToWorld, oldCapacity * 3);
        CopyOnCard(oldWorldToObject, _worldToObject, oldCapacity * 3);
        CopyOnCard(oldGround, _ground, oldCapacity);
        oldObjectToWorld.Release();
        oldWorldToObject.Release();
        oldGround.Release();
      }
      Shader.SetGlobalBuffer("_GrassObjectToWorld", _objectToWorld);
      Shader.SetGlobalBuffer("_GrassWorldToObject", _worldToObject);
      Shader.SetGlobalBuffer("_GrassGround", _ground);
    }

    /// <summary>
    /// Runs the Copy kernel over count elements at 256 per group, with the group count capped at
    /// 4,096; count is passed as _CopyCount.
    /// </summary>
    private static void CopyOnCard(GraphicsBuffer from, GraphicsBuffer to, int count)
    {
      var kernels = GrassBundle.Kernels;
      kernels.SetInt("_CopyCount", count);
      kernels.SetBuffer(_copy, "_CopySource", from);
      kernels.SetBuffer(_copy, "_CopyDest", to);
      kernels.Dispatch(_copy, Math.Min(4096, (count + 255) / 256), 1, 1);
    }

    /// <summary>
    /// The smallest class whose size 1 &lt;&lt; (class + 4) holds count: 100 instances skip 16, 32
    /// and 64 and land in class 3 (128 slots); 0 or 1 land in class 0 (16). Counts up to 1,024 fall
    /// in the seven classes.
    /// </summary>
    private static int ClassOf(int count)
    {
      var sizeClass = 0;
      while ((1 << (sizeClass + MinClass)) < count)
        sizeClass++;
      return sizeClass;
    }

    /// <summary>
    /// Gives the patch a range of its class size: a freed range of that class if any, else fresh
    /// slots at _top, doubling the buffers first when they would overflow. One doubling suffices
    /// because a class of at most 1,024 slots is far smaller than the buffer.
    /// </summary>
    private static void Allocate(Patch p, int count)
    {
      var sizeClass = ClassOf(count);
      var size = 1 << (sizeClass + MinClass);
      if (Free[sizeClass].Count > 0)
      {
        p.Slot = Free[sizeClass].Pop();
        p.Capacity = size;
        return;
      }
      if (_top + size > _capacity)
      {
        _regrowths++;
        Grow(_capacity * 2);
      }
      p.Slot = _top;
      p.Capacity = size;
      _top += size;
    }

    /// <summary>
    /// Returns the range to the free list of its class; the patch then holds no slot.
    /// </summary>
    private static void Deallocate(Patch p)
    {
      if (p.Slot >= 0)
        Free[ClassOf(p.Capacity)].Push(p.Slot);
      p.Slot = -1;
      p.Capacity = 0;
    }

    #endregion

    #region the game's renderers

    /// <summary>
    /// Harmony prefix of InstanceRenderer.CustomUpdate; its result decides whether the game's
    /// update runs. Renderers are registered on their first update. Non-grass ones always run the
    /// game's way, grass of a gone kind is neither updated nor drawn, and changed grass is uploaded
    /// even while drawing here is off, so the card is current when it comes on. While active, the
    /// LOD state is written once per change and the game's update runs only with GameLogicToo.
    /// </summary>
    private static bool Before(InstanceRenderer r)
    {
      if (!_ready)
        return true;
      if (!Patches.TryGetValue(r, out var patch))
      {
        patch = Register(r);
        Patches.Add(r, patch);
        if (!patch.Grass)
          LeftToGame.Add(r);
      }
      if (!patch.Grass)
        return true;
      // A destroyed mesh or material: skipping the game's update keeps it from drawing with it.
      if (patch.Kind.Gone)
        return false;
      var count = InstanceCount(r);
      // Uploads when Touch marked the patch or the count no longer matches what the card holds.
      if (patch.Dirty || count != patch.Uploaded)
      {
        // Without a mesh the bounds cannot be computed, so the game's update is skipped as well.
        if (r.m_mesh == null)
          return false;
        Upload(patch, r, count);
      }
      if (!Active)
        return true;
      if (patch.StateDirty)
      {
        // x: the renderer's LOD count; y: 1 on its first frame.
        OneState[0] = new Vector2(LodCount(r), FirstFrame(r) ? 1f : 0f);
        _state.SetData(OneState, 0, patch.Id, 1);
        patch.StateDirty = false;
      }
      return GameLogicToo;
    }

    /// <summary>
    /// A renderer counts as grass only with a mesh and a grass-shader material, and only if a kind
    /// and an id are free; otherwise the patch stays non-grass and the renderer is left to the
    /// game.
    /// </summary>
    private static Patch Register(InstanceRenderer r)
    {
      var patch = new Patch();
      if (r.m_mesh == null || r.m_material == null || !IsGrass(r.m_material))
        return patch;
      var kind = KindFor(r.m_mesh, r.m_material, r.m_shadowCasting);
      if (kind != null)
        Join(patch, kind);
      return patch;
    }

    /// <summary>
    /// Finds or makes the kind for this mesh, material and shadow mode; null when all 256 kinds are
    /// taken. A new kind reuses a retired index first, and its material copy swaps in the bundle's
    /// grass shader.
    /// </summary>
    private static Kind KindFor(Mesh mesh, Material material, ShadowCastingMode shadows)
    {
      var key = new KindKey(mesh, material, shadows, _layer);
      if (Kinds.TryGetValue(key, out var kind))
        return kind;
      if (FreeKinds.Count == 0 && KindList.Count == MaxKinds)
      {
        _overflow++;
        return null;
      }
      kind = new Kind
      {
        Mesh = mesh, Original = material, Shadows = shadows, Layer = _layer, Index = FreeKinds.Count > 0 ? FreeKinds.Pop() : KindList.Count,
        Key = key, Name = mesh.name, Extent = mesh.bounds.extents.magnitude,
        Copy = new Material(material) { shader = GrassBundle.Shader, name = material.name + " (GPU grass)" },
        Block = new MaterialPropertyBlock(), ShadowBlock = new MaterialPropertyBlock()
      };
      // Run after the shader is set, so the copy ends up with the original's property values under
      // the new shader.
      kind.Copy.CopyPropertiesFromMaterial(material);
      // Tells the shader whether the texture runs bottom to top on this mesh (see HasFoot).
      kind.Block.SetFloat(GrassFootId, HasFoot(mesh) ? 1f : 0f);
      Kinds.Add(key, kind);
      // A fresh index appends; a reused one overwrites the retired kind in KindList.
      if (kind.Index == KindList.Count)
        KindList.Add(kind);
      else
        KindList[kind.Index] = kind;
      return kind;
    }

    /// <summary>
    /// Gives the patch an id, a freed one first, then the next unissued one, and appends it to the
    /// kind's members; with all 16,384 ids in use it counts an overflow and returns false, leaving
    /// the patch non-grass.
    /// </summary>
    private static bool Join(Patch p, Kind k)
    {
      if (FreeIds.Count > 0)
        p.Id = FreeIds.Pop();
      else if (_idTop < MaxPatches)
        p.Id = _idTop++;
      else
      {
        _overflow++;
        return false;
      }
      p.Grass = true;
      p.Kind = k;
      p.Member = k.Members.Count;
      k.Members.Add(p);
      return true;
    }

    /// <summary>
    /// Uploads a game renderer's instances. The box grows each position by its largest scale times
    /// the mesh's half-diagonal: at (10, 0, 5) with scale 1.2 and half-diagonal 0.5 the reach is
    /// 0.6, giving (9.4, -0.6, 4.4) to (10.6, 0.6, 5.6). The sphere's radius is half the box's
    /// diagonal. With no instances the box keeps its ±9,999,999 start, but Store writes no rows.
    /// </summary>
    private static void Upload(Patch p, InstanceRenderer r, int total)
    {
      var matrices = Matrices(r);
      var extent = r.m_mesh.bounds.extents.magnitude;
      var min = new Vector3(9999999f, 9999999f, 9999999f);
      var max = new Vector3(-9999999f, -9999999f, -9999999f);
      for (var i = 0; i < total; i++)
      {
        var m = matrices[i];
        var position = new Vector3(m.m03, m.m13, m.m23);
        var scale = m.lossyScale;
        var reach = Mathf.Max(Mathf.Max(scale.x, scale.y), scale.z) * extent;
        min = Vector3.Min(min, position - Vector3.one * reach);
        max = Vector3.Max(max, position + Vector3.one * reach);
        // Only the top three rows go up; InverseError and BuiltAround put 0 0 0 1 back as the
        // bottom row.
        Rows[i * 3] = new Vector4(m.m00, m.m01, m.m02, m.m03);
        Rows[i * 3 + 1] = new Vector4(m.m10, m.m11, m.m12, m.m13);
        Rows[i * 3 + 2] = new Vector4(m.m20, m.m21, m.m22, m.m23);
      }
      var center = (min + max) * 0.5f;
      Store(p, Rows, Sky, 0, total, center, (max - center).magnitude, r.transform.position, r.m_lodMinDistance, r.m_lodMaxDistance, FlagsOf(r));
    }

    /// <summary>
    /// Values 1 and 2 are always set (value 1 marks the entry active); 4 when the renderer uses
    /// LOD; 8 when m_useXZLodDistance is set.
    /// </summary>
    private static uint FlagsOf(InstanceRenderer r) => (uint) (3 | (r.m_useLod ? 4 : 0) | (r.m_useXZLodDistance ? 8 : 0));

    /// <summary>
    /// Writes one patch's instances and table entry. A patch without a slot, or growing past its
    /// capacity, moves to a new range; shrinking keeps the range. The rows go up now and an Invert
    /// record is queued, so the world-to-object rows follow in EndPass. The kind's total moves by
    /// the difference: 40 before and 55 now adds 15. The entry is written last; with no instances
    /// it still marks the patch active with count 0.
    /// </summary>
    private static void Store(Patch p, Vector4[] rows, Vector4[] ground, int first, int total, Vector3 center, float radius, Vector3 at, float lodMin, float lodMax, uint flags)
    {
      if (total > 0 && (p.Slot < 0 || total > p.Capacity))
      {
        Deallocate(p);
        Allocate(p, total);
      }
      if (total > 0)
      {
        _objectToWorld.SetData(rows, first * 3, p.Slot * 3, total * 3);
        _ground.SetData(ground, first, p.Slot, total);
        // Each record takes four uints; the array doubles when the next one would not fit.
        if (_inverts * 4 + 4 > _invertData.Length)
          Array.Resize(ref _invertData, _invertData.Length * 2);
        _invertData[_inverts * 4] = (uint) p.Slot;
        _invertData[_inverts * 4 + 1] = (uint) total;
        _inverts++;
      }
      p.Center = center;
      p.Radius = radius;
      if ((flags & 4u) != 0u)
        p.Kind.Fades = true;
      p.Kind.Total += total - p.Uploaded;
      p.Kind.BoundsDirty = true;
      _kindsDirty = true;
      p.Uploaded = total;
      p.Dirty = false;
      _uploads++;
      _uploadedInstances += total;
      OnePatch[0] = new PatchGpu
      {
        Sphere = new Vector4(p.Center.x, p.Center.y, p.Center.z, p.Radius), Position = new Vector4(at.x, at.y, at.z, lodMin), LodMax = lodMax,
        Flags = flags, Count = (uint) total, Slot = (uint) Math.Max(p.Slot, 0), Kind = (uint) p.Kind.Index
      };
      _patches.SetData(OnePatch, 0, p.Id, 1);
    }

    /// <summary>
    /// OnDisable postfix: forgets the renderer; a grass patch also frees its id, slot and kind
    /// membership.
    /// </summary>
    private static void Forget(InstanceRenderer r)
    {
      if (!_ready || !Patches.TryGetValue(r, out var patch))
        return;
      Patches.Remove(r);
      if (!patch.Grass)
      {
        LeftToGame.Remove(r);
        return;
      }
      ForgetPatch(patch);
    }

    /// <summary>
    /// Zeroes the table entry so the id reads inactive, frees the id and slot, takes the instances
    /// out of the kind's total, and removes the patch by swapping the last member into its place:
    /// members [A, B, C] without A become [C, B] with C's Member set to 0. Removing the last member
    /// swaps it with itself.
    /// </summary>
    private static void ForgetPatch(Patch p)
    {
      OnePatch[0] = default;
      _patches.SetData(OnePatch, 0, p.Id, 1);
      FreeIds.Push(p.Id);
      Deallocate(p);
      var kind = p.Kind;
      kind.Total -= p.Uploaded;
      var last = kind.Members[kind.Members.Count - 1];
      kind.Members[p.Member] = last;
      last.Member = p.Member;
      kind.Members.RemoveAt(kind.Members.Count - 1);
      kind.BoundsDirty = true;
      _kindsDirty = true;
    }

    /// <summary>
    /// Postfix of the calls that change a renderer's instances: marks the patch dirty, and lists it
    /// for the next lean pass only on the first change since its upload, so it is listed once.
    /// </summary>
    private static void Touch(InstanceRenderer r)
    {
      if (!Patches.TryGetValue(r, out var patch) || !patch.Grass)
        return;
      if (!patch.Dirty && _activeLast)
        Changed.Add(r);
      patch.Dirty = true;
    }

    /// <summary>
    /// OnEnable postfix: a newly enabled renderer gets the game's update in the next lean pass,
    /// where Before registers it.
    /// </summary>
    private static void Born(InstanceRenderer r)
    {
      if (_activeLast)
        Changed.Add(r);
    }

    // replaces Graphics.DrawMeshInstanced in InstanceRenderer.CustomUpdate
    public static void Draw(Mesh mesh, int submesh, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock props, ShadowCastingMode shadows, bool receive, int layer, InstanceRenderer self)
    {
      Patch patch = null;
      if (!Active || !Patches.TryGetValue(self, out patch) || !patch.Grass)
      {
        Graphics.DrawMeshInstanced(mesh, submesh, material, matrices, count, props, shadows, receive, layer);
        return;
      }
      if (GrassCheck.Frame)
        GrassCheck.DrawGame(mesh, material, patch.Kind.Copy, matrices, count, shadows, receive, layer);
    }

    /// <summary>
    /// Prefix of the game's update pass over InstanceRenderer.Instances. It asks the offers, tears
    /// everything down when they no longer want GPU grass, and runs Init on the first wanted pass.
    /// On the pass that turns drawing on, every patch's LOD state is marked for writing, since none
    /// was written while off. The pass is lean only when this and the previous pass are active,
    /// because Changed is only filled while _activeLast holds.
    /// </summary>
    private static void BeginPass()
    {
      _lean = false;
      _wanted = Opinion();
      if (!Wanted)
      {
        if (_tried)
          ResetState();
        _activeLast = false;
        _buildOn = false;
        return;
      }
      if (!_tried)
      {
        _tried = true;
        _ready = Init();
      }
      var active = Active;
      if (active && !_activeLast)
        foreach (var patch in Patches.Values)
          patch.StateDirty = true;
      BuildPass(active);
      _lean = active && _activeLast && !GameLogicToo;
      _activeLast = active;
      if (_lean)
        GatherPass();
      else
        Changed.Clear();
      if (active)
        GrassCheck.BeginPass();
    }

    // the renderers that still need the game's update this frame: the non-grass ones, the changed ones and a slice of the rest
    private static void GatherPass()
    {
      // Non-grass renderers first, then the changed ones, then the rotating slice; InPass keeps
      // each renderer in the list once.
      PassList.Clear();
      InPass.Clear();
      foreach (var renderer in LeftToGame)
      {
        PassList.Add(renderer);
        InPass.Add(renderer);
      }
      foreach (var renderer in Changed)
        if (renderer != null && renderer.isActiveAndEnabled && InPass.Add(renderer))
          PassList.Add(renderer);
      Changed.Clear();
      var all = InstanceRenderer.Instances;
      // Takes count / 64 + 1 renderers from the rotation, none when there are none: 3,000
      // renderers give 47. A renderer goes in when it was never registered, or its grass patch is
      // dirty or its count differs from the upload.
      for (var left = all.Count == 0 ? 0 : all.Count / SliceOf + 1; left > 0; left--)
      {
        if (_sliceAt >= all.Count)
          _sliceAt = 0;
        var renderer = (InstanceRenderer) all[_sliceAt++];
        if (!Patches.TryGetValue(renderer, out var patch) || patch.Grass && (patch.Dirty || InstanceCount(renderer) != patch.Uploaded))
          if (InPass.Add(renderer))
            PassList.Add(renderer);
      }
    }

    // replaces List.AddRange in MonoUpdatersExtra.CustomUpdate
    public static void AddToPass(List<IMonoUpdater> container, IEnumerable<IMonoUpdater> source)
    {
      container.AddRange(_lean && ReferenceEquals(source, InstanceRenderer.Instances) ? PassList : source);
    }

    /// <summary>
    /// Grows a buffer to the largest of needed, twice the old capacity and 1,024, rebinding the
    /// named global. The old contents are dropped, so callers fill the buffer after the call.
    /// </summary>
    private static void Ensure(ref GraphicsBuffer buffer, ref int capacity, int needed, int stride, string global)
    {
      if (buffer != null && capacity >= needed)
        return;
      buffer?.Release();
      capacity = Math.Max(needed, Math.Max(capacity * 2, 1024));
      buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, capacity, stride);
      if (global != null)
        Shader.SetGlobalBuffer(global, buffer);
    }

    /// <summary>
    /// Postfix of the update pass, doing the frame's GPU work. Queued Invert records run even while
    /// drawing is off, because Before uploads then too. With no live patch, no camera or no
    /// frustum, the own-shade buffers and the shadow caster come off and nothing is drawn.
    /// Otherwise the order is: kind bases and args, PrepareSunShadows (which binds the shadow
    /// records to Cull), Cull, the camera Expand, the shadow Expand in DrawSunShadows, then the
    /// draws.
    /// </summary>
    private static void EndPass(float deltaTime)
    {
      if (!_ready)
        return;
      // The player position globals as they stand now, stored with w = 1 as the Before copies;
      // ResetState sets those copies to zero.
      var player = Shader.GetGlobalVector(PlayerPositionId);
      var playerOld = Shader.GetGlobalVector(PlayerOldPositionId);
      player.w = playerOld.w = 1f;
      Shader.SetGlobalVector(PlayerBeforeId, player);
      Shader.SetGlobalVector(PlayerOldBeforeId, playerOld);
      var kernels = GrassBundle.Kernels;
      if (_inverts > 0)
      {
        Ensure(ref _invertRecords, ref _invertRecordCapacity, _inverts, 16, null);
        _invertRecords.SetData(_invertData, 0, 0, _inverts * 4);
        kernels.SetBuffer(_invert, "_Records", _invertRecords);
        kernels.SetBuffer(_invert, "_ObjectToWorld", _objectToWorld);
        kernels.SetBuffer(_invert, "_WorldToObject", _worldToObject);
        kernels.SetInt("_RecordCount", _inverts);
        // One thread group per record.
        kernels.Dispatch(_invert, _inverts, 1, 1);
        _inverts = 0;
      }
      if (!Active || _idTop == FreeIds.Count)
      {
        RemoveOwnShadeBuffers();
        ShadowOn(null, null);
        return;
      }
      var camera = Utils.GetMainCamera();
      var frustum = Utils.GetMainCameraFrustumPlanes();
      if (camera == null || frustum == null)
      {
        RemoveOwnShadeBuffers();
        ShadowOn(null, null);
        return;
      }
      _frames++;
      var kinds = KindList.Count;
      // Kind bases are prefix sums of the totals: totals 300, 0 and 1,200 give bases 0, 300 and
      // 300 and a total of 1,500; _visible then holds at least 3,000 entries and the shadow half
      // starts at 1,500.
      if (_kindsDirty)
      {
        long total = 0;
        for (var i = 0; i < kinds; i++)
        {
          KindList[i].Base = (int) total;
          KindBases[i] = (uint) total;
          total += KindList[i].Total;
        }
        _kindBase.SetData(KindBases, 0, 0, kinds);
        Ensure(ref _visible, ref _visibleCapacity, (int) Math.Max(total * 2L, 1L), 4, "_GrassVisible");
        _shadowBase = (uint) total;
        _kindsDirty = false;
      }
      for (var i = 0; i < kinds; i++)
      {
        var kind = KindList[i];
        // Unity's null check catches a destroyed mesh or material; the kind stays Gone from then
        // on.
        if (!kind.Gone && (kind.Mesh == null || kind.Original == null))
        {
          kind.Gone = true;
          _log.LogInfo($"[grass] the mesh or material of grass '{kind.Name}' was destroyed (another mod's grass?); its {kind.Members.Count} patches are no longer drawn");
        }
        if (kind.Gone)
        {
          // A gone kind is retired once its last patch is forgotten; its args are zeroed every
          // pass, so it draws nothing.
          if (!kind.Retired && kind.Members.Count == 0)
          {
            Kinds.Remove(kind.Key);
            if (kind.Copy != null)
              UnityEngine.Object.Destroy(kind.Copy);
            kind.Retired = true;
            FreeKinds.Push(kind.Index);
          }
          Array.Clear(ArgsData, i * 5, 5);
          Array.Clear(ArgsData, (MaxKinds + i) * 5, 5);
          continue;
        }
        var mesh = kind.Mesh;
        // Indexed-draw arguments of the mesh's first submesh; the instance count starts at 0 for
        // the cull kernel to fill, and Check reads it back as the number drawn.
        ArgsData[i * 5] = mesh.GetIndexCount(0);
        ArgsData[i * 5 + 1] = 0u;
        ArgsData[i * 5 + 2] = mesh.GetIndexStart(0);
        ArgsData[i * 5 + 3] = mesh.GetBaseVertex(0);
        ArgsData[i * 5 + 4] = 0u;
        // The shadow draw starts from the same arguments in the second half.
        Array.Copy(ArgsData, i * 5, ArgsData, (MaxKinds + i) * 5, 5);
      }
      // Both halves go up, each only as far as the kinds in use.
      _args.SetData(ArgsData, 0, 0, kinds * 5);
      _args.SetData(ArgsData, MaxKinds * 5, MaxKinds * 5, kinds * 5);
      for (var i = 0; i < 6; i++)
        Planes[i] = new Vector4(frustum[i].normal.x, frustum[i].normal.y, frustum[i].normal.z, frustum[i].distance);
      var eye = camera.transform.position;
      kernels.SetVectorArray("_Planes", Planes);
      // w carries the pass's delta time.
      kernels.SetVector("_Camera", new Vector4(eye.x, eye.y, eye.z, deltaTime));
      var thin = GameLogicToo ? Vector4.zero : Thin;
      kernels.SetVector("_Thin", thin);
      Shader.SetGlobalVector(GrassThinId, thin);
      // Coverage is off while the game logic runs too or the coverage kernels are missing.
      var coverage = Coverage && !GameLogicToo && _coverageReady;
      Shader.SetGlobalFloat(GrassCoverageId, coverage ? 1f : 0f);
      Shader.SetGlobalVector(FarGrassId, FarGroundLight ? FarGrass : Vector4.zero);
      UpdateOwnShade(camera);
      var shadowReach = PrepareSunShadows(kernels, camera);
      kernels.SetInt("_PatchCount", _idTop);
      kernels.SetBuffer(_cull, "_Patches", _patches);
      kernels.SetBuffer(_cull, "_State", _state);
      kernels.SetBuffer(_cull, "_Draw", _draw);
      kernels.SetBuffer(_cull, "_Args", _args);
      kernels.SetBuffer(_cull, "_KindBase", _kindBase);
      // 64 patches per thread group: 1,000 ids take 16 groups.
      kernels.Dispatch(_cull, (_idTop + 63) / 64, 1, 1);
      kernels.SetBuffer(_expand, "_Draw", _draw);
      kernels.SetBuffer(_expand, "_Visible", _visible);
      // One group per id, filling the visible map from the draw records.
      kernels.Dispatch(_expand, _idTop, 1, 1);
      DrawSunShadows(kernels, camera, shadowReach);
      foreach (var kind in KindList)
      {
        if (kind.Total == 0L || kind.Gone)
          continue;
        // A kind's draw bounds are the box around all its non-empty members' spheres, recomputed
        // only after an upload or a removal.
        if (kind.BoundsDirty)
        {
          var min = Vector3.one * float.MaxValue;
          var max = Vector3.one * float.MinValue;
          foreach (var patch in kind.Members)
          {
            if (patch.Uploaded == 0)
              continue;
            min = Vector3.Min(min, patch.Center - Vector3.one * patch.Radius);
            max = Vector3.Max(max, patch.Center + Vector3.one * patch.Radius);
          }
          kind.Bounds = new Bounds((min + max) * 0.5f, max - min);
          kind.BoundsDirty = false;
        }
        // Copied every frame so later changes to the game's material reach the drawn copy.
        kind.Copy.CopyPropertiesFromMaterial(kind.Original);
        kind.Block.SetInteger(GrassFirst, kind.Base);
        kind.Block.SetFloat(GrassThinOnId, kind.Fades ? 1f : 0f);
        if (coverage)
          UseCoverage(kind);
        var renderParams = new RenderParams(kind.Copy)
        {
          worldBounds = kind.Bounds, matProps = kind.Block, shadowCastingMode = kind.Shadows, receiveShadows = true, layer = kind.Layer,
          camera = GrassCheck.Frame ? GrassCheck.Gpu : null, lightProbeUsage = LightProbeUsage.BlendProbes, reflectionProbeUsage = ReflectionProbeUsage.BlendProbes,
          motionVectorMode = GrassBundle.SwayMotion ? MotionVectorGenerationMode.Object : MotionVectorGenerationMode.Camera
        };
        // One draw command, using argument block kind.Index.
        Graphics.RenderMeshIndirect(renderParams, kind.Mesh, _args, 1, kind.Index);
      }
      AuditIfDue();
      // Once a second, in diagnostic modes, the instance counts of all camera args are read back
      // and summed for the log.
      if ((GameLogicToo || GrassCheck.BuffersCheck) && !_readbackPending && Time.realtimeSinceStartup >= _nextSample && SystemInfo.supportsAsyncGPUReadback)
      {
        _readbackPending = true;
        _nextSample = Time.realtimeSinceStartup + 1f;
        var generation = _readbackGeneration;
        AsyncGPUReadback.Request(_args, kinds * 5 * sizeof(uint), 0, req =>
        {
          // A reset happened since the request; the pending flag now belongs to the state after
          // it.
          if (generation != _readbackGeneration)
            return;
          _readbackPending = false;
          if (req.hasError)
            return;
          var args = req.GetData<uint>();
          var drawn = 0u;
          for (var i = 0; i < args.Length / 5; i++)
            drawn += args[i * 5 + 1];
          _lastDrawn = drawn;
        });
      }
    }

    /// <summary>
    /// Late-update hook: runs GrassCheck and GrassSnapshot and, at most every ten minutes and only
    /// in diagnostic modes, logs the counters.
    /// </summary>
    internal static void LateTick()
    {
      if (!_ready)
        return;
      var frame = GrassCheck.Frame;
      GrassCheck.LateUpdate();
      GrassSnapshot.LateUpdate(Active, frame);
      if (Time.realtimeSinceStartup < _nextReport || !GameLogicToo && !GrassCheck.BuffersCheck)
        return;
      _nextReport = Time.realtimeSinceStartup + 600f;
      // Live counts are issued minus free: ids _idTop - FreeIds.Count, kinds KindList.Count -
      // FreeKinds.Count.
      _log.LogInfo($"[grass] GPU drawing {(Active ? "on" : "off")}: patches {_idTop - FreeIds.Count} in {KindList.Count - FreeKinds.Count} kinds, " +
                   $"slots {_top}/{_capacity} (grown {_regrowths}), uploads {_uploads} ({_uploadedInstances} instances), " +
                   $"{_lastDrawn} instances drawn in the last sampled frame, {_frames} frames, over limits {_overflow}");
    }

    #endregion

    #region building patches

    /// <summary>
    /// Decides per pass whether patches are built here: only while active, without GameLogicToo,
    /// not paused or broken, with grass not lost to SeasonsApi, outside the menu and with no other
    /// mod patching the game's build. A new ClutterSystem drops all built patches. When building
    /// turns off with patches built, the game regenerates all grass, including the kinds it
    /// skipped. Jobs are pumped only while active.
    /// </summary>
    private static void BuildPass(bool on)
    {
      var clutter = ClutterSystem.instance;
      if (!ReferenceEquals(clutter, _buildFor))
      {
        ClearBuilt(true);
        _buildFor = clutter;
        _buildLast = false;
      }
      var build = on && !GameLogicToo && !BuildPaused && !_buildBroken && !SeasonsApi.GrassLost && clutter != null && !clutter.m_menuHack && !ForeignBuild(clutter);
      if (build != _buildLast)
      {
        _buildLast = build;
        if (!build && Built.Count > 0 && clutter != null)
          clutter.ResetGrass(Vector3.zero, float.MaxValue);
      }
      _buildOn = build;
      if (on && (Waiting.Count > 0 || Built.Count > 0))
        PumpBuild();
    }

    // another mod patching the game's build keeps the patches to the game's build
    private static bool ForeignBuild(ClutterSystem cs)
    {
      if (ReferenceEquals(_foreignChecked, cs) && _foreignSeasonsLost == SeasonsApi.GrassLost)
        return _foreign;
      _foreignChecked = cs;
      _foreignSeasonsLost = SeasonsApi.GrassLost;
      var seasons = false;
      var owners = new HashSet<string>();
      foreach (var method in new MethodBase[]
               {
                 AccessTools.Method(typeof(ClutterSystem), "GenerateVegPatch"),
                 AccessTools.Method(typeof(InstanceRenderer), "AddInstance", new[] { typeof(Vector3), typeof(Quaternion), typeof(float) }),
                 AccessTools.Method(typeof(InstanceRenderer), "AddInstance", new[] { typeof(Matrix4x4) })
               })
      {
        var info = method == null ? null : Harmony.GetPatchInfo(method);
        if (info == null)
          continue;
        foreach (var owner in info.Owners)
        {
          if (owner == HarmonyId || owner.StartsWith("farlands.stand"))
            continue;
          if (owner == "MidnightsFX.ValheimCommunityPatch" && VcpIdle(info))
            continue;
          if (owner == "shudnal.Seasons" && SeasonsReplaced(info))
            seasons = true;
          else
            owners.Add(owner);
        }
      }
      _foreign = owners.Count > 0;
      if (_foreign)
        _log.LogWarning("[grass] patches are left to the game's build: " + string.Join(", ", owners) + " patch it");
      else if (seasons)
        _log.LogInfo("[grass] Seasons' shield placement is done in the build here (Seasons' grass API)");
      return _foreign;
    }

    /// <summary>
    /// True only when SeasonsApi.Grass is on and every patch of that owner on the method is one
    /// SeasonsApi.ReplacesPlacementPatch reports as replaced.
    /// </summary>
    private static bool SeasonsReplaced(HarmonyLib.Patches info)
    {
      if (!SeasonsApi.Grass)
        return false;
      foreach (var patches in new IEnumerable<HarmonyLib.Patch>[] { info.Prefixes, info.Postfixes, info.Transpilers, info.Finalizers })
        foreach (var patch in patches)
          if (patch.owner == "shudnal.Seasons" && !SeasonsApi.ReplacesPlacementPatch(patch.PatchMethod))
            return false;
      return SeasonsApi.Grass;
    }

    /// <summary>
    /// True when every patch of that owner on the method is one VcpApi.KnownIdle accepts.
    /// </summary>
    private static bool VcpIdle(HarmonyLib.Patches info)
    {
      foreach (var patches in new IEnumerable<HarmonyLib.Patch>[] { info.Prefixes, info.Postfixes, info.Transpilers, info.Finalizers })
        foreach (var patch in patches)
          if (patch.owner == "MidnightsFX.ValheimCommunityPatch" && !VcpApi.KnownIdle(patch))
            return false;
      return true;
    }

    /// <summary>
    /// Moves the build along within a time budget in three steps: waiting jobs are prepared on this
    /// thread and handed to the worker, finished jobs are applied if still current, and starved
    /// jobs are retried when enough ids are free. The finished step runs at least one round even
    /// with the budget spent.
    /// </summary>
    private static void PumpBuild()
    {
      var budget = Waiting.Count + ToBuild.Count + Finished.Count > BuildBacklog ? BuildBacklogBudgetMs : BuildBudgetMs;
      var started = Stopwatch.GetTimestamp();
      double Spent() => (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency;

      while (Waiting.Count > 0 && Spent() < budget)
      {
        var job = Waiting.Dequeue();
        // A newer job for the same owner, or a freed owner, makes this one stale.
        if (!Current(job))
          continue;
        // Prepare fails when SeasonsApi reports the grass lost or gives no protection spheres; the
        // whole Waiting queue is then emptied.
        if (!Prepare(job))
        {
          Waiting.Clear();
          break;
        }
        if (_worker == null)
        {
          _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "GPU grass build", Priority = ThreadPriority.BelowNormal };
          _worker.Start();
        }
        lock (ToBuild)
        {
          ToBuild.Enqueue(job);
          // Wakes the worker if it waits on an empty queue.
          Monitor.Pulse(ToBuild);
        }
      }
      do
      {
        BuildJob job;
        lock (Finished)
        {
          if (Finished.Count == 0)
            break;
          job = Finished.Dequeue();
        }
        var current = Current(job);
        // The first failure of a current job stops building here, and BuildPass then lets the game
        // rebuild; a failure of a stale job is only logged, once.
        if (job.Error != null && current && !_buildBroken)
        {
          _buildBroken = true;
          _log.LogWarning($"[grass] building a patch failed, patches are the game's again: {job.Error}");
        }
        else if (job.Error != null && !current && !_staleErrorLogged)
        {
          _staleErrorLogged = true;
          _log.LogWarning($"[grass] building a patch no longer wanted failed (the build goes on): {job.Error}");
        }
        // A current job is applied even after a failure: Apply then forgets the patches it
        // replaces and draws nothing new.
        if (current)
          Apply(job);
      } while (Spent() < budget);
      // Walked backwards so RemoveAt keeps the remaining indices valid.
      for (var i = Starved.Count - 1; i >= 0 && Spent() < budget; i--)
      {
        var job = Starved[i];
        if (!Current(job))
          Starved.RemoveAt(i);
        else if (IdsNeeded(job) <= IdsFree(job))
        {
          Starved.RemoveAt(i);
          Apply(job);
        }
      }
    }

    /// <summary>
    /// One id per kind that placed instances and is not gone; none for a failed job.
    /// </summary>
    private static int IdsNeeded(BuildJob job)
    {
      if (job.Error != null)
        return 0;
      var needed = 0;
      for (var i = 0; i < job.Kinds.Length; i++)
        if (job.Count[i] > 0 && !job.Kinds[i].Kind.Gone)
          needed++;
      return needed;
    }

    /// <summary>
    /// Free ids, ids never issued, and the ids the replaced patches give back when forgotten.
    /// </summary>
    private static int IdsFree(BuildJob job) => FreeIds.Count + (MaxPatches - _idTop) + job.Replaces.Count;

    /// <summary>
    /// Current means the owner is still built and this job is its latest.
    /// </summary>
    private static bool Current(BuildJob job) => Built.TryGetValue(job.Owner, out var built) && ReferenceEquals(built.Job, job);

    /// <summary>
    /// Swaps a finished job's patches in. Replaced patches are forgotten first so their ids are
    /// free for the new ones; each kind with instances gets its own patch, placed at the cell's
    /// centre at height 0. Without enough ids the job waits in Starved and counts one overflow. The
    /// rows stay on the BuiltPatch for BuiltAround, and the job lets go of its arrays.
    /// </summary>
    private static void Apply(BuildJob job)
    {
      var built = Built[job.Owner];
      if (IdsNeeded(job) > IdsFree(job))
      {
        if (!Starved.Contains(job))
        {
          Starved.Add(job);
          _overflow++;
        }
        return;
      }
      built.Job = null;
      foreach (var old in job.Replaces)
        ForgetPatch(old);
      job.Replaces.Clear();
      if (job.Error == null)
      {
        for (var i = 0; i < job.Kinds.Length; i++)
        {
          var count = job.Count[i];
          var kind = job.Kinds[i];
          if (count == 0 || kind.Kind.Gone)
            continue;
          var patch = new Patch();
          if (!Join(patch, kind.Kind))
            continue;
          var center = (job.Min[i] + job.Max[i]) * 0.5f;
          var radius = (job.Max[i] - center).magnitude;
          Store(patch, job.Rows, job.Ground, job.First[i], count, center, radius, new Vector3(job.Cell.x * job.Size, 0f, job.Cell.y * job.Size), kind.LodMin, kind.LodMax, kind.Flags);
          // A built patch has no renderer, so its state is fixed at LOD count 0 and first frame 1.
          OneState[0] = new Vector2(0f, 1f);
          _state.SetData(OneState, 0, patch.Id, 1);
          patch.StateDirty = false;
          built.Drawn.Add(patch);
        }
        built.Kinds = job.Kinds;
        built.First = job.First;
        built.Count = job.Count;
        built.Rows = job.Rows;
        built.Size = job.Size;
      }
      job.Rows = job.Ground = null;
    }

    // the built instances near a point, for other mods: { mesh, material, shadows, matrices } each
    private static object[] BuiltAround(Vector3 point, float radius)
    {
      var found = new List<object>();
      foreach (var built in Built.Values)
      {
        if (built.Rows == null)
          continue;
        // A patch counts as near when its cell centre lies within radius + cell size of the point
        // in XZ: a 64 m cell and a radius of 10 take centres up to 74 m away.
        var reach = radius + built.Size;
        var dx = built.Cell.x * built.Size - point.x;
        var dz = built.Cell.y * built.Size - point.z;
        if (dx * dx + dz * dz > reach * reach)
          continue;
        for (var i = 0; i < built.Kinds.Length; i++)
        {
          var count = built.Count[i];
          var kind = built.Kinds[i].Kind;
          if (count == 0 || kind.Gone)
            continue;
          // Rebuilt as full matrices from the three stored rows, with 0 0 0 1 as the bottom row.
          var matrices = new Matrix4x4[count];
          for (int k = 0, row = built.First[i] * 3; k < count; k++, row += 3)
          {
            var r0 = built.Rows[row];
            var r1 = built.Rows[row + 1];
            var r2 = built.Rows[row + 2];
            matrices[k] = new Matrix4x4
            {
              m00 = r0.x, m01 = r0.y, m02 = r0.z, m03 = r0.w,
              m10 = r1.x, m11 = r1.y, m12 = r1.z, m13 = r1.w,
              m20 = r2.x, m21 = r2.y, m22 = r2.z, m23 = r2.w,
              m33 = 1f
            };
          }
          found.Add(new object[] { kind.Mesh, kind.Original, kind.Shadows, matrices });
        }
      }
      return found.ToArray();
    }

    /// <summary>
    /// FreePatch prefix: the game is dropping one of its patches. If a newer BuiltPatch of the same
    /// cell has a job pending, the old patches are handed to that job so the cell keeps its grass
    /// until the new one is applied; otherwise they are forgotten at once.
    /// </summary>
    private static void Freed(object owner)
    {
      if (!Built.TryGetValue(owner, out var built))
        return;
      Built.Remove(owner);
      var replaced = BuiltCells.TryGetValue(built.Cell, out var successor) && !ReferenceEquals(successor, built);
      if (!replaced)
        BuiltCells.Remove(built.Cell);
      if (replaced && successor.Job != null)
      {
        successor.Job.Replaces.AddRange(built.Drawn);
        if (built.Job != null)
          successor.Job.Replaces.AddRange(built.Job.Replaces);
      }
      else
      {
        foreach (var patch in built.Drawn)
          ForgetPatch(patch);
        if (built.Job != null)
          foreach (var patch in built.Job.Replaces)
            ForgetPatch(patch);
      }
      built.Job = null;
    }

    /// <summary>
    /// Drops all build state. onCard also forgets the built patches' GPU entries; ResetState passes
    /// false because it has already released the buffers and cleared the patch tables.
    /// </summary>
    private static void ClearBuilt(bool onCard)
    {
      if (onCard && _ready)
      {
        foreach (var built in Built.Values)
        {
          foreach (var patch in built.Drawn)
            ForgetPatch(patch);
          if (built.Job != null)
            foreach (var patch in built.Job.Replaces)
              ForgetPatch(patch);
        }
      }
      Built.Clear();
      BuiltCells.Clear();
      Copies.Clear();
      Waiting.Clear();
      lock (ToBuild)
        ToBuild.Clear();
      lock (Finished)
        Finished.Clear();
      Starved.Clear();
      _buildKindsFrame = -1;
      ShieldCopies.Clear();
    }

    /// <summary>
    /// Collects, at most once a frame, the clutter entries built here: enabled, instanced, with a
    /// grass InstanceRenderer whose kind exists and is not gone. Returns false, so the game builds
    /// everything, when SeasonsApi reports grass lost or cannot say whether an entry is a shield
    /// copy.
    /// </summary>
    private static bool RefreshKinds(ClutterSystem cs)
    {
      if (_buildKindsFrame == Time.frameCount)
        return _buildKindsOk;
      _buildKindsFrame = Time.frameCount;
      _buildKindsOk = false;
      KindsNow.Clear();
      if (SeasonsApi.GrassLost)
        return false;
      var seasons = SeasonsApi.Grass;
      var quality = Quality(cs);
      // No instance is drawn beyond the clutter distance minus half a patch: LodMax is capped at
      // this.
      var farthest = cs.m_distance - cs.m_grassPatchSize / 2f;
      for (var i = 0; i < cs.m_clutter.Count; i++)
      {
        var clutter = cs.m_clutter[i];
        if (!clutter.m_enabled || !clutter.m_instanced || clutter.m_prefab == null)
          continue;
        var renderer = clutter.m_prefab.GetComponent<InstanceRenderer>();
        if (renderer == null || renderer.m_mesh == null || renderer.m_material == null || !IsGrass(renderer.m_material))
          continue;
        var kind = KindFor(renderer.m_mesh, renderer.m_material, renderer.m_shadowCasting);
        if (kind == null || kind.Gone)
          continue;
        var shieldCopy = false;
        if (seasons && !ShieldCopies.TryGetValue(clutter, out shieldCopy))
        {
          if (!SeasonsApi.TryShieldedClutter(clutter, out shieldCopy))
            return false;
          ShieldCopies[clutter] = shieldCopy;
        }
        int amount;
        // The game's quality setting thins the amount: Med halves it and Low quarters it, then
        // m_amountScale applies; 80 at Med with a scale of 1.5 gives 60.
        switch (quality)
        {
          case ClutterSystem.Quality.Med:
            amount = clutter.m_amount / 2;
            break;
          case ClutterSystem.Quality.Low:
            amount = clutter.m_amount / 4;
            break;
          default:
            amount = clutter.m_amount;
            break;
        }
        // MinNormal and MaxNormal are the tilt limits as cosines, compared with the normal's y, so
        // the larger tilt gives the smaller bound.
        KindsNow.Add(new BuildKind
        {
          Kind = kind, Index = i, Scale = renderer.m_scale, Extent = kind.Extent, Biome = clutter.m_biome,
          Amount = (int) (amount * cs.m_amountScale),
          LodMin = renderer.m_lodMinDistance, LodMax = Mathf.Min(renderer.m_lodMaxDistance, farthest), Flags = FlagsOf(renderer),
          InForest = clutter.m_inForest, ForestMin = clutter.m_forestTresholdMin, ForestMax = clutter.m_forestTresholdMax,
          FractalScale = clutter.m_fractalScale, FractalOffset = clutter.m_fractalOffset, FractalMin = clutter.m_fractalTresholdMin, FractalMax = clutter.m_fractalTresholdMax,
          MinAlt = clutter.m_minAlt, MaxAlt = clutter.m_maxAlt,
          MinNormal = Mathf.Cos(Mathf.Deg2Rad * clutter.m_maxTilt), MaxNormal = Mathf.Cos(Mathf.Deg2Rad * clutter.m_minTilt),
          MinOcean = clutter.m_minOceanDepth, MaxOcean = clutter.m_maxOceanDepth,
          MinVegetation = clutter.m_minVegetation, MaxVegetation = clutter.m_maxVegetation,
          OnCleared = clutter.m_onCleared, OnUncleared = clutter.m_onUncleared, SnapToWater = clutter.m_snapToWater, TerrainTilt = clutter.m_terrainTilt,
          RandomOffset = clutter.m_randomOffset, ScaleMin = clutter.m_scaleMin, ScaleMax = clutter.m_scaleMax, ShieldCopy = shieldCopy
        });
      }
      _buildKinds = KindsNow.ToArray();
      _buildKindsOk = true;
      return true;
    }

    // on the main thread: copies of what the worker reads
    private static bool Prepare(BuildJob job)
    {
      // The four corners of the cell are each copied from the heightmap under them; a missing one
      // stays null and MapAt skips it.
      var half = job.Size / 2f;
      var x = job.Cell.x * job.Size;
      var z = job.Cell.y * job.Size;
      if (SeasonsApi.GrassLost)
        return false;
      // The cell's shield spheres are fetched from SeasonsApi here, on the main thread, and stored
      // on the job for the worker.
      if (SeasonsApi.Grass)
      {
        if (!SeasonsApi.TryGrassProtection(new Vector3(x, 0f, z), half, OuterNow, InnerNow, out var shielded))
          return false;
        job.Shielded = shielded;
        job.Outer = OuterNow.Count > 0 ? OuterNow.ToArray() : NoSpheres;
        job.Inner = InnerNow.Count > 0 ? InnerNow.ToArray() : NoSpheres;
      }
      job.Maps[0] = CopyAt(new Vector3(x - half, 0f, z - half));
      job.Maps[1] = CopyAt(new Vector3(x + half, 0f, z - half));
      job.Maps[2] = CopyAt(new Vector3(x - half, 0f, z + half));
      job.Maps[3] = CopyAt(new Vector3(x + half, 0f, z + half));
      return true;
    }

    /// <summary>
    /// One copy per zone, reused by every job. It is searched among loaded heightmaps, skipping
    /// distant LOD ones; a heightmap without a paint mask or heights gives null at once, without
    /// looking further.
    /// </summary>
    private static TerrainCopy CopyAt(Vector3 point)
    {
      var zone = ZoneSystem.GetZone(point);
      if (Copies.TryGetValue(zone, out var copy))
        return copy;
      foreach (var heightmap in Heightmap.GetAllHeightmaps())
      {
        if (heightmap.IsDistantLod || !heightmap.IsPointInside(point, 0f))
          continue;
        var mask = HmMask(heightmap);
        var heights = HmHeights(heightmap);
        if (mask == null || heights.Count == 0)
          return null;
        var corners = HmCorners(heightmap);
        // Heights, mask pixels, ocean depths and corner biomes are copied, so the worker reads
        // none of the game's objects.
        copy = new TerrainCopy
        {
          Width = heightmap.m_width, Scale = heightmap.m_scale, Half = heightmap.m_width * heightmap.m_scale * 0.5f,
          Position = heightmap.transform.position, Heights = heights.ToArray(), Mask = mask.GetPixels32(), MaskWidth = mask.width,
          Ocean = (float[]) HmOcean(heightmap).Clone(),
          Corners = new[] { corners[0].Biome, corners[1].Biome, corners[2].Biome, corners[3].Biome }
        };
        Copies[zone] = copy;
        return copy;
      }
      return null;
    }

    /// <summary>
    /// After a heightmap regenerates, is painted or is disabled, its zone's copy goes; jobs already
    /// prepared keep the copy they hold.
    /// </summary>
    private static void Forget(Heightmap h)
    {
      if (!h.IsDistantLod && Copies.Count > 0)
        Copies.Remove(ZoneSystem.GetZone(h.transform.position));
    }

    /// <summary>
    /// Takes jobs one at a time, records a build exception on the job, and always hands the job
    /// back through Finished.
    /// </summary>
    private static void WorkerLoop()
    {
      while (true)
      {
        BuildJob job;
        lock (ToBuild)
        {
          while (ToBuild.Count == 0)
            Monitor.Wait(ToBuild);
          job = ToBuild.Dequeue();
        }
        try
        {
          Build(job);
        }
        catch (Exception e)
        {
          job.Error = e;
        }
        lock (Finished)
          Finished.Enqueue(job);
      }
    }

    /// <summary>
    /// The first of the job's four copies whose square contains the point, edges included.
    /// </summary>
    private static TerrainCopy MapAt(BuildJob job, float x, float z)
    {
      foreach (var map in job.Maps)
        if (map != null && x >= map.Position.x - map.Half && x <= map.Position.x + map.Half && z >= map.Position.z - map.Half && z <= map.Position.z + map.Half)
          return map;
      return null;
    }

    /// <summary>
    /// A corner's weight: (1.414 - distance)^3 with distance in units of the heightmap's side, so
    /// about 2.83 at the corner and about 0 at the opposite one; each step is rounded to float.
    /// </summary>
    private static float CornerPull(float x, float y, float rx, float ry)
    {
      var dx = (float) ((double) x - rx);
      var dy = (float) ((double) y - ry);
      var pull = (float) (1.414f - (double) (float) Math.Sqrt((float) ((double) dx * dx + (double) dy * dy)));
      return (float) ((double) pull * pull * pull);
    }

    /// <summary>
    /// The biome at a point: the corners' biome when all four agree, else the biome whose corners
    /// pull hardest. At (0.25, 0.25) with corners Meadows, Meadows, BlackForest, BlackForest the
    /// pulls are 1.19 and 0.24 for Meadows and 0.24 and 0.04 for BlackForest, so Meadows wins. The
    /// search starts at index 1, so index 0 is never picked.
    /// </summary>
    private static Heightmap.Biome BiomeOf(TerrainCopy m, float px, float pz)
    {
      var corners = m.Corners;
      if (corners[0] == corners[1] && corners[0] == corners[2] && corners[0] == corners[3])
        return corners[0];
      var size = m.Width * m.Scale;
      var x = (px - m.Position.x) / size + 0.5f;
      var y = (pz - m.Position.z) / size + 0.5f;
      Array.Clear(Weights, 0, Weights.Length);
      Weights[BiomeHelpers.ToIndex(corners[0])] += CornerPull(x, y, 0f, 0f);
      Weights[BiomeHelpers.ToIndex(corners[1])] += CornerPull(x, y, 1f, 0f);
      Weights[BiomeHelpers.ToIndex(corners[2])] += CornerPull(x, y, 0f, 1f);
      Weights[BiomeHelpers.ToIndex(corners[3])] += CornerPull(x, y, 1f, 1f);
      var best = 0;
      var bestWeight = -99999f;
      for (var i = 1; i < Weights.Length; i++)
      {
        if (Weights[i] > bestWeight)
        {
          best = i;
          bestWeight = Weights[i];
        }
      }
      return BiomeHelpers.ToBiome((Heightmap.BiomeIndex) best);
    }

    /// <summary>
    /// Height and normal from the copied grid of (Width + 1)^2 heights, two triangles per cell.
    /// With Width 64, Scale 1 and the map at x = 0, px = 10.3 gives fx = 42.3, column 42 and tx =
    /// 0.3. tx + tz &lt;= 1 uses the triangle through h00, h10 and h01, else the one through h11.
    /// The normal uses the slopes over one cell.
    /// </summary>
    private static void GroundOf(TerrainCopy m, float px, float pz, out float y, out Vector3 normal)
    {
      var fx = (px - m.Position.x) / m.Scale + m.Width * 0.5f;
      var fz = (pz - m.Position.z) / m.Scale + m.Width * 0.5f;
      var x = Mathf.Clamp((int) Math.Floor(fx), 0, m.Width - 1);
      var z = Mathf.Clamp((int) Math.Floor(fz), 0, m.Width - 1);
      var tx = fx - x;
      var tz = fz - z;
      var stride = m.Width + 1;
      var h00 = m.Heights[z * stride + x];
      var h10 = m.Heights[z * stride + x + 1];
      var h01 = m.Heights[(z + 1) * stride + x];
      var h11 = m.Heights[(z + 1) * stride + x + 1];
      float slopeX, slopeZ;
      if (tx + tz <= 1f)
      {
        slopeX = h10 - h00;
        slopeZ = h01 - h00;
        y = h00 + slopeX * tx + slopeZ * tz;
      }
      else
      {
        slopeX = h11 - h01;
        slopeZ = h11 - h10;
        y = h11 + slopeX * (tx - 1f) + slopeZ * (tz - 1f);
      }
      y = y + m.Position.y;
      normal = new Vector3(-slopeX, m.Scale, -slopeZ).normalized;
    }

    /// <summary>
    /// The paint-mask pixel at a point, clamped to the mask; callers pass the point moved by -0.5
    /// on both axes.
    /// </summary>
    private static Color32 PixelOf(TerrainCopy m, float px, float pz)
    {
      var half = (m.Width + 1) / 2;
      var x = Mathf.Clamp((int) Math.Floor((px - m.Position.x) / m.Scale + 0.5f + half), 0, m.MaskWidth - 1);
      var z = Mathf.Clamp((int) Math.Floor((pz - m.Position.z) / m.Scale + 0.5f + half), 0, m.MaskWidth - 1);
      return m.Mask[z * m.MaskWidth + x];
    }

    // on the worker thread: the game's placement rules, in the game's order of random draws
    private static void Build(BuildJob job)
    {
      var kinds = job.Kinds;
      job.First = new int[kinds.Length];
      job.Count = new int[kinds.Length];
      job.Min = new Vector3[kinds.Length];
      job.Max = new Vector3[kinds.Length];
      var size = job.Size;
      var half = size / 2f;
      var cx = job.Cell.x * size;
      var cz = job.Cell.y * size;
      // Every corner must lie on a copied map with a biome, or the patch gets no grass at all. The
      // corner biomes are joined, and a kind sharing none of them is skipped.
      var biomes = Heightmap.Biome.None;
      for (var corner = 0; corner < 4; corner++)
      {
        var x = cx + (corner % 2 == 0 ? -half : half);
        var z = cz + (corner < 2 ? -half : half);
        var map = MapAt(job, x, z);
        var biome = map != null ? BiomeOf(map, x, z) : Heightmap.Biome.None;
        if (biome == Heightmap.Biome.None)
        {
          job.Rows = job.Ground = new Vector4[0];
          return;
        }
        biomes |= biome;
      }
      var instances = 0;
      for (var k = 0; k < kinds.Length; k++)
      {
        var kind = kinds[k];
        job.First[k] = instances;
        if ((biomes & kind.Biome) == 0)
          continue;
        if (job.Shielded && kind.ShieldCopy && job.Outer.Length == 0)
          continue;
        // The seed depends only on the cell and the clutter entry's index, so a cell is rebuilt
        // the same way every time.
        var random = new BuildRandom(job.Cell.x * (job.Cell.y * 1374) + kind.Index * 9321);
        var fractalOffset = new Vector3(kind.FractalOffset, 0f, 0f);
        var min = new Vector3(9999999f, 9999999f, 9999999f);
        var max = new Vector3(-9999999f, -9999999f, -9999999f);
        var count = 0;
        // Every candidate draws x, z and the angle before any test, and offset and scale only
        // after the terrain tests, so rejecting in the same order keeps the later draws in step.
        for (var i = 0; i < kind.Amount; i++)
        {
          var p = new Vector3(random.Range(cx - half, cx + half), 0f, random.Range(cz - half, cz + half));
          float angle = random.Range(0, 360);
          if (kind.InForest)
          {
            var forest = WorldGenerator.GetForestFactor(p);
            if (forest < kind.ForestMin || forest > kind.ForestMax)
              continue;
          }
          if (kind.FractalScale > 0f)
          {
            var fractal = Utils.Fbm(p * 0.01f * kind.FractalScale + fractalOffset, 3, 1.6f, 0.7f);
            if (fractal < kind.FractalMin || fractal > kind.FractalMax)
              continue;
          }
          var map = MapAt(job, p.x, p.z);
          if (map == null)
            continue;
          GroundOf(map, p.x, p.z, out var height, out var normal);
          if ((kind.Biome & BiomeOf(map, p.x, p.z)) == 0)
            continue;
          var altitude = height - job.Water;
          if (altitude < kind.MinAlt || altitude > kind.MaxAlt || normal.y < kind.MinNormal || normal.y > kind.MaxNormal)
            continue;
          // The ocean depth is interpolated from the four corner values by the grid cell the point
          // falls in.
          if (kind.MinOcean != kind.MaxOcean)
          {
            var halfWidth = map.Width / 2;
            var ix = (int) Math.Floor((p.x - map.Position.x) / map.Scale + 0.5f) + halfWidth;
            var iz = (int) Math.Floor((p.z - map.Position.z) / map.Scale + 0.5f) + halfWidth;
            var tx = (float) ix / map.Width;
            var tz = (float) iz / map.Width;
            var near = map.Ocean[3] + (map.Ocean[2] - map.Ocean[3]) * tx;
            var far = map.Ocean[0] + (map.Ocean[1] - map.Ocean[0]) * tx;
            var depth = near + (far - near) * tz;
            if (depth < kind.MinOcean || depth > kind.MaxOcean)
              continue;
          }
          if (kind.MinVegetation != kind.MaxVegetation)
          {
            var vegetation = PixelOf(map, p.x - 0.5f, p.z - 0.5f).a / 255f;
            if (vegetation > kind.MaxVegetation || vegetation < kind.MinVegetation)
              continue;
          }
          // Any of red, green or blue above 127 counts as cleared.
          if (!kind.OnCleared || !kind.OnUncleared)
          {
            var paint = PixelOf(map, p.x - 0.5f, p.z - 0.5f);
            var cleared = paint.r > 127 || paint.g > 127 || paint.b > 127;
            if (kind.OnCleared && !cleared || kind.OnUncleared && cleared)
              continue;
          }
          p.y = kind.SnapToWater ? job.Water : height;
          if (kind.RandomOffset != 0f)
            p.y += random.Range(-kind.RandomOffset, kind.RandomOffset);
          var scale = random.Range(kind.ScaleMin, kind.ScaleMax);
          // The shield test and the per-kind cap come after the scale draw, so neither changes a
          // later draw.
          if (job.Shielded && !ShieldAllows(job, kind.ShieldCopy, p))
            continue;
          if (count >= MostPerKind)
            continue;
          // A quaternion for the angle about the up axis, or about the ground normal with
          // TerrainTilt; the rows are its rotation matrix with each column scaled and the position
          // in w.
          var sin = (float) Math.Sin(angle * 0.5f * Mathf.PI / 180f);
          var cos = (float) Math.Cos(angle * 0.5f * Mathf.PI / 180f);
          var qx = kind.TerrainTilt ? normal.x * sin : 0f;
          var qy = kind.TerrainTilt ? normal.y * sin : sin;
          var qz = kind.TerrainTilt ? normal.z * sin : 0f;
          var sx = kind.Scale.x * scale;
          var sy = kind.Scale.y * scale;
          var sz = kind.Scale.z * scale;
          if ((instances + 1) * 3 > _buildRows.Length)
            Array.Resize(ref _buildRows, _buildRows.Length * 2);
          if (instances + 1 > _buildGround.Length)
            Array.Resize(ref _buildGround, _buildGround.Length * 2);
          // Water-snapped instances get an up normal as their ground.
          _buildGround[instances] = kind.SnapToWater ? new Vector4(0f, 1f, 0f, 0f) : new Vector4(normal.x, normal.y, normal.z, 0f);
          _buildRows[instances * 3] = new Vector4((1f - 2f * (qy * qy + qz * qz)) * sx, 2f * (qx * qy - qz * cos) * sy, 2f * (qx * qz + qy * cos) * sz, p.x);
          _buildRows[instances * 3 + 1] = new Vector4(2f * (qx * qy + qz * cos) * sx, (1f - 2f * (qx * qx + qz * qz)) * sy, 2f * (qy * qz - qx * cos) * sz, p.y);
          _buildRows[instances * 3 + 2] = new Vector4(2f * (qx * qz - qy * cos) * sx, 2f * (qy * qz + qx * cos) * sy, (1f - 2f * (qx * qx + qy * qy)) * sz, p.z);
          instances++;
          count++;
          // The same bound as Upload: largest scale times the mesh's half-diagonal around each
          // position.
          var reach = Mathf.Max(Mathf.Max(sx, sy), sz) * kind.Extent;
          var extent = new Vector3(reach, reach, reach);
          min = Vector3.Min(min, p - extent);
          max = Vector3.Max(max, p + extent);
        }
        job.Count[k] = count;
        job.Min[k] = min;
        job.Max[k] = max;
      }
      // Exact-size copies, since the scratch arrays are reused by the next job.
      job.Rows = new Vector4[instances * 3];
      Array.Copy(_buildRows, job.Rows, instances * 3);
      job.Ground = new Vector4[instances];
      Array.Copy(_buildGround, job.Ground, instances);
    }

    /// <summary>
    /// Outside every outer sphere only non-copies grow; inside one, only shield copies that also
    /// lie inside an inner sphere. A sphere's w is compared with the squared distance, so it holds
    /// the squared radius.
    /// </summary>
    internal static bool ShieldAllows(Vector4[] outer, Vector4[] inner, bool shieldCopy, Vector3 p)
    {
      if (!Inside(outer, p))
        return !shieldCopy;
      return shieldCopy && Inside(inner, p);
    }

    private static bool ShieldAllows(BuildJob job, bool shieldCopy, Vector3 p) => ShieldAllows(job.Outer, job.Inner, shieldCopy, p);

    private static bool Inside(Vector4[] spheres, Vector3 p)
    {
      for (var i = 0; i < spheres.Length; i++)
      {
        var sphere = spheres[i];
        var dx = p.x - sphere.x;
        var dy = p.y - sphere.y;
        var dz = p.z - sphere.z;
        if (dx * dx + dy * dy + dz * dz < sphere.w)
          return true;
      }
      return false;
    }

    #endregion

    #region coverage kept across mip levels

    /// <summary>
    /// Coverage needs both kernels and random writes to ARGBHalf textures; otherwise _coverageReady
    /// stays false.
    /// </summary>
    private static void InitCoverage(ComputeShader cs)
    {
      _coverageReady = cs.HasKernel("CoverageBuild") && cs.HasKernel("CoverageCount") && SystemInfo.SupportsRandomWriteOnRenderTextureFormat(RenderTextureFormat.ARGBHalf);
      if (!_coverageReady)
        return;
      _coverageBuild = cs.FindKernel("CoverageBuild");
      _coverageCount = cs.FindKernel("CoverageCount");
    }

    /// <summary>
    /// Releases every coverage copy and marks it Dropped, so a readback still on its way does
    /// nothing with it.
    /// </summary>
    private static void ResetCoverage()
    {
      foreach (var coverage in CoverageCache.Values)
      {
        coverage.Dropped = true;
        if (coverage.Copy != null)
        {
          coverage.Copy.Release();
          UnityEngine.Object.Destroy(coverage.Copy);
        }
      }
      CoverageCache.Clear();
      _coverageReady = false;
      Shader.SetGlobalFloat(GrassCoverageId, 0f);
    }

    /// <summary>
    /// Points a kind's blocks at the coverage copy for its main texture and alpha test. The
    /// threshold is the cutoff over the colour's alpha: cutoff 0.5 with alpha 0.8 gives 0.625. Only
    /// a texture with a threshold strictly between 0 and 1 gets a copy, and until that copy is
    /// ready coverage stays off for the kind.
    /// </summary>
    private static void UseCoverage(Kind k)
    {
      var material = k.Original;
      var texture = material.HasProperty(MainTexId) ? material.GetTexture(MainTexId) : null;
      var alpha = material.HasProperty(ColorId) ? material.GetColor(ColorId).a : 1f;
      var threshold = alpha > 0f ? Mathf.Clamp01((material.HasProperty(CutoffId) ? material.GetFloat(CutoffId) : 0.5f) / alpha) : 0f;
      if (texture != k.CoverageTexture || threshold != k.CoverageThreshold)
      {
        k.CoverageTexture = texture;
        k.CoverageThreshold = threshold;
        k.Coverage = null;
        if (texture != null && threshold > 0f && threshold < 1f && !CoverageCache.TryGetValue((texture, threshold), out k.Coverage))
          CoverageCache[(texture, threshold)] = k.Coverage = MakeCoverage(texture, threshold, k.Name);
      }
      var ready = k.Coverage != null && k.Coverage.Ready;
      SetCoverage(k.Block, ready ? k.Coverage.Copy : null);
      SetCoverage(k.ShadowBlock, ready ? k.Coverage.Copy : null);
    }

    private static void SetCoverage(MaterialPropertyBlock block, Texture copy)
    {
      if (copy != null)
        block.SetTexture(GrassCoverageTexId, copy);
      block.SetFloat(GrassCoverageOnId, copy != null ? 1f : 0f);
    }

    /// <summary>
    /// Makes a mip chain where every level lets through the alpha test as many texels as the
    /// full-size level. The levels are first built unscaled, then an alpha histogram per level is
    /// counted on the card. When the counts arrive, each level's alpha is scaled by threshold over
    /// the alpha at which it passes level 0's count, clamped to 0.25..16, and the levels are built
    /// again. A non-2D texture gets an entry that never becomes ready.
    /// </summary>
    private static CoverageMips MakeCoverage(Texture tex, float threshold, string kind)
    {
      var made = new CoverageMips();
      if (tex.dimension != TextureDimension.Tex2D)
        return made;
      var cs = GrassBundle.Kernels;
      var w = tex.width;
      var h = tex.height;
      // A full chain: 512 x 256 gives 1 + 9 = 10 levels.
      var levels = 1 + (int) Math.Floor(Math.Log(Math.Max(w, h), 2d));
      var gw = Math.Min(w, CoverageGrid);
      var gh = Math.Min(h, CoverageGrid);
      var descriptor = new RenderTextureDescriptor(w, h, RenderTextureFormat.ARGBHalf, 0, levels) { useMipMap = true, autoGenerateMips = false, enableRandomWrite = true, sRGB = false };
      made.Copy = new RenderTexture(descriptor) { name = tex.name + " (coverage kept)", filterMode = FilterMode.Trilinear, wrapMode = tex.wrapMode, anisoLevel = tex.anisoLevel };
      made.Copy.Create();
      Build(cs, tex, made.Copy, w, h, levels, null);
      var counts = new GraphicsBuffer(GraphicsBuffer.Target.Structured, levels * CoverageBins, sizeof(uint));
      counts.SetData(new uint[levels * CoverageBins]);
      cs.SetTexture(_coverageCount, "_CovMade", made.Copy);
      cs.SetBuffer(_coverageCount, "_CovCount", counts);
      cs.SetInts("_CovSize", gw, gh);
      for (var level = 0; level < levels; level++)
      {
        // Each level's histogram takes its own 1,024 bins in the counts buffer.
        cs.SetInt("_CovBase", level * CoverageBins);
        cs.SetFloat("_CovLevel", level);
        cs.Dispatch(_coverageCount, (gw + 7) / 8, (gh + 7) / 8, 1);
      }

      void Counted(uint[] bins)
      {
        counts.Release();
        // Nothing is done when the cache was reset, the texture is destroyed or the read failed;
        // the copy then never becomes ready.
        if (made.Dropped || tex == null || made.Copy == null || bins == null)
          return;
        var pixels = (long) gw * gh;
        double passingFull = Passing(bins, 0, threshold);
        var passing = new float[levels];
        var scales = new float[levels];
        for (var level = 0; level < levels; level++)
        {
          passing[level] = (float) ((double) Passing(bins, level, threshold) / pixels);
          var alpha = level == 0 ? threshold : AlphaAt(bins, level, passingFull);
          // A level that passes the full level's count at alpha 0.4 under a 0.5 threshold gets
          // scale 1.25; a level with no such alpha gets 16.
          scales[level] = alpha > 0f ? Mathf.Clamp(threshold / alpha, 0.25f, 16f) : 16f;
        }
        Build(cs, tex, made.Copy, w, h, levels, scales);
        made.Ready = true;
        _log.LogInfo($"[grass] coverage kept: {kind}'s {tex.name} ({w}x{h}, {tex.mipmapCount} level(s) of its own, {levels} made, alpha test at {threshold:F2}): " +
                     "passing per level as averaged " + string.Join(" ", passing.Select(s => (s * 100f).ToString("F0") + "%")) +
                     ", alpha scaled " + string.Join(" ", scales.Select(s => s.ToString("F2"))));
      }

      // Without async readback the counts are read back at once, which waits for the card.
      if (SystemInfo.supportsAsyncGPUReadback)
        AsyncGPUReadback.Request(counts, r => Counted(r.hasError ? null : r.GetData<uint>().ToArray()));
      else
      {
        var bins = new uint[levels * CoverageBins];
        counts.GetData(bins);
        Counted(bins);
      }
      return made;
    }

    /// <summary>
    /// Fills every level of copy from the source at that level's size, 8 x 8 texels per group, with
    /// the level's alpha scale, or 1 when none are given.
    /// </summary>
    private static void Build(ComputeShader cs, Texture source, RenderTexture copy, int w, int h, int levels, float[] scales)
    {
      cs.SetTexture(_coverageBuild, "_CovSource", source);
      cs.SetInts("_CovFull", w, h);
      for (var level = 0; level < levels; level++)
      {
        var lw = Math.Max(1, w >> level);
        var lh = Math.Max(1, h >> level);
        cs.SetTexture(_coverageBuild, "_CovDest", copy, level);
        cs.SetInts("_CovSize", lw, lh);
        cs.SetFloat("_CovScale", scales != null ? scales[level] : 1f);
        cs.Dispatch(_coverageBuild, (lw + 7) / 8, (lh + 7) / 8, 1);
      }
    }

    /// <summary>
    /// Texels at or above the threshold's bin: with 0.5, bins 512 to 1,023.
    /// </summary>
    private static long Passing(uint[] bins, int level, float threshold)
    {
      long passing = 0;
      for (var bin = Math.Min(CoverageBins - 1, (int) Math.Ceiling(threshold * CoverageBins)); bin < CoverageBins; bin++)
        passing += bins[level * CoverageBins + bin];
      return passing;
    }

    /// <summary>
    /// Walks down from the top bin until wanted texels lie above, interpolating inside that bin:
    /// wanted 1,000 with 900 above and 400 in bin 600 gives (601 - 100 / 400) / 1,024, about 0.587.
    /// Returns 0 when the level has fewer texels than wanted.
    /// </summary>
    private static float AlphaAt(uint[] bins, int level, double wanted)
    {
      double above = 0;
      for (var bin = CoverageBins - 1; bin >= 0; bin--)
      {
        var count = bins[level * CoverageBins + bin];
        if (count > 0u && above + count >= wanted)
          return (float) ((bin + 1 - (wanted - above) / count) / CoverageBins);
        above += count;
      }
      return 0f;
    }

    /// <summary>
    /// Ready turns true once the scaled levels are built; Dropped marks a copy released by
    /// ResetCoverage.
    /// </summary>
    internal sealed class CoverageMips
    {
      public RenderTexture Copy;
      public bool Ready;
      public bool Dropped;
    }

    #endregion

    #region far grass shaded by itself

    /// <summary>
    /// Keeps two command buffers around the SSAO's apply buffer on the camera: _beforeSsao copies
    /// the frame just before the SSAO, _afterSsao blends far grass back from that copy. Runs only
    /// with the setting on, the game logic not running too, a supported shader, the SSAO applied
    /// after lighting and the camera outdoors. Buffers can only be appended, so the apply buffer
    /// and all after it are taken off and added back with ours around the apply.
    /// </summary>
    private static void UpdateOwnShade(Camera camera)
    {
      var on = OwnShade && !GameLogicToo && GrassBundle.OwnShade != null && GrassBundle.OwnShade.isSupported;
      Shader.SetGlobalVector(GrassOwnShadeId, on ? OwnShadeRange : Vector4.zero);
      if (!on || !SsaoApplies(camera) || Character.InInterior(camera.transform.position))
      {
        RemoveOwnShadeBuffers();
        return;
      }
      if (_ownShadeCamera != camera)
        RemoveOwnShadeBuffers();
      var format = camera.allowHDR ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default;
      // A new size or HDR mode needs a new copy, and buffers already filled refer to the old one.
      if (_beforeSsaoCopy == null || _beforeSsaoCopy.width != camera.pixelWidth || _beforeSsaoCopy.height != camera.pixelHeight || _beforeSsaoFormat != format)
      {
        if (_beforeSsaoCopy != null)
        {
          _beforeSsaoCopy.Release();
          UnityEngine.Object.Destroy(_beforeSsaoCopy);
        }
        _beforeSsaoFormat = format;
        _beforeSsaoCopy = new RenderTexture(camera.pixelWidth, camera.pixelHeight, 0, format, RenderTextureReadWrite.Linear)
        {
          name = "GpuGrass own shade: the frame before the SSAO", filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave
        };
        if (_beforeSsao != null)
          FillOwnShadeBuffers();
      }
      if (_beforeSsao == null)
      {
        _ownShadeMaterial = new Material(GrassBundle.OwnShade) { name = "GpuGrass own shade", hideFlags = HideFlags.HideAndDontSave };
        _beforeSsao = new CommandBuffer { name = "GpuGrass own shade: the frame before the SSAO" };
        _afterSsao = new CommandBuffer { name = "GpuGrass own shade: far grass without the SSAO" };
        FillOwnShadeBuffers();
      }
      // Nothing changed since the buffers were placed on this camera.
      if (_ownShadeCamera == camera && !_read)
        return;
      var buffers = camera.GetCommandBuffers(CameraEvent.BeforeImageEffectsOpaque);
      var apply = Array.FindIndex(buffers, b => b.name.StartsWith(SsaoApplyPrefix, StringComparison.Ordinal));
      if (apply < 0)
      {
        _readCount = -1;
        return;
      }
      // Already in place around the apply buffer.
      if (_ownShadeCamera == camera && apply > 0 && buffers[apply - 1].name == _beforeSsao.name && apply + 1 < buffers.Length && buffers[apply + 1].name == _afterSsao.name)
        return;
      camera.RemoveCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, _beforeSsao);
      camera.RemoveCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, _afterSsao);
      var moved = new List<CommandBuffer>();
      for (var i = apply; i < buffers.Length; i++)
        if (buffers[i].name != _beforeSsao.name && buffers[i].name != _afterSsao.name)
          moved.Add(buffers[i]);
      foreach (var buffer in moved)
        camera.RemoveCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, buffer);
      camera.AddCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, _beforeSsao);
      // moved[0] is the apply buffer, since the list starts at its index.
      camera.AddCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, moved[0]);
      camera.AddCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, _afterSsao);
      for (var i = 1; i < moved.Count; i++)
        camera.AddCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, moved[i]);
      _ownShadeCamera = camera;
      if (!_ownShadeLogged)
      {
        _ownShadeLogged = true;
        var names = new StringBuilder();
        foreach (var buffer in camera.GetCommandBuffers(CameraEvent.BeforeImageEffectsOpaque))
          names.Append(buffer.name).Append("; ");
        _log.LogInfo($"[grass] far grass shaded by itself, {OwnShadeRange.x:F0}-{OwnShadeRange.y:F0} m; before the image effects: {names}");
      }
    }

    /// <summary>
    /// _beforeSsao copies the screen. _afterSsao runs passes 1, 2 and 3 of the shade material at
    /// quarter resolution (1,920 x 1,080 gives 480 x 270) through two temporaries, then pass 0
    /// draws from the pre-SSAO copy onto the screen with the smoothed result bound.
    /// </summary>
    private static void FillOwnShadeBuffers()
    {
      var w = Mathf.Max(1, _beforeSsaoCopy.width / 4);
      var h = Mathf.Max(1, _beforeSsaoCopy.height / 4);
      RenderTargetIdentifier screen = BuiltinRenderTextureType.CameraTarget;
      _beforeSsao.Clear();
      _beforeSsao.Blit(screen, new RenderTargetIdentifier(_beforeSsaoCopy));
      _afterSsao.Clear();
      _afterSsao.SetGlobalTexture(BeforeSsaoId, new RenderTargetIdentifier(_beforeSsaoCopy));
      _afterSsao.SetGlobalVector(AoTexelId, new Vector4(1f / w, 1f / h, w, h));
      _afterSsao.GetTemporaryRT(AoSmoothId, w, h, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
      _afterSsao.GetTemporaryRT(AoBlurId, w, h, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
      _afterSsao.Blit(screen, new RenderTargetIdentifier(AoSmoothId), _ownShadeMaterial, 1);
      _afterSsao.Blit(new RenderTargetIdentifier(AoSmoothId), new RenderTargetIdentifier(AoBlurId), _ownShadeMaterial, 2);
      _afterSsao.Blit(new RenderTargetIdentifier(AoBlurId), new RenderTargetIdentifier(AoSmoothId), _ownShadeMaterial, 3);
      _afterSsao.SetGlobalTexture(AoSmoothId, new RenderTargetIdentifier(AoSmoothId));
      _afterSsao.Blit(_beforeSsaoCopy, screen, _ownShadeMaterial, 0);
      _afterSsao.ReleaseTemporaryRT(AoBlurId);
      _afterSsao.ReleaseTemporaryRT(AoSmoothId);
    }

    // whether the blades' texture runs from the mesh's bottom to its top
    private static bool HasFoot(Mesh mesh)
    {
      // Compares the average V of the lowest and highest tenth of the vertices by height: true
      // when the top band's V exceeds the bottom's by more than 0.3. Unreadable meshes and meshes
      // without one UV per vertex give false.
      if (mesh == null || !mesh.isReadable)
        return false;
      var vertices = mesh.vertices;
      var uvs = new List<Vector2>();
      mesh.GetUVs(0, uvs);
      if (vertices.Length == 0 || uvs.Count != vertices.Length)
        return false;
      var low = float.MaxValue;
      var high = float.MinValue;
      foreach (var vertex in vertices)
      {
        low = Mathf.Min(low, vertex.y);
        high = Mathf.Max(high, vertex.y);
      }
      var band = (high - low) * 0.1f;
      var bottomV = 0f;
      var topV = 0f;
      var bottoms = 0;
      var tops = 0;
      for (var i = 0; i < vertices.Length; i++)
      {
        if (vertices[i].y <= low + band)
        {
          bottomV += uvs[i].y;
          bottoms++;
        }
        if (vertices[i].y >= high - band)
        {
          topV += uvs[i].y;
          tops++;
        }
      }
      return bottoms > 0 && tops > 0 && topV / tops - bottomV / bottoms > 0.3f;
    }

    /// <summary>
    /// True when the SSAO is on and its apply buffer sits before the image effects. With the SSAO
    /// on but no such buffer, the frame count rises, and past 60 frames a warning is logged once.
    /// </summary>
    private static bool SsaoApplies(Camera camera)
    {
      ReadBuffers(camera);
      if (!_readSsaoOn || _readApplied)
      {
        _ssaoElsewhereFrames = 0;
        return _readApplied;
      }
      if (++_ssaoElsewhereFrames > 60 && !_ownShadeElsewhereLogged)
      {
        _ownShadeElsewhereLogged = true;
        _log.LogWarning("[grass] far grass shaded by itself: the game's SSAO is applied another way than after the lighting; the grass keeps it.");
      }
      return false;
    }

    /// <summary>
    /// Lists the camera's command buffers again only when the camera, the SSAO's enabled state, its
    /// apply buffer or the buffer count changed, or when the apply getter is missing. An apply
    /// buffer whose name lacks the prefix switches the getter off for good.
    /// </summary>
    private static void ReadBuffers(Camera camera)
    {
      if (!_applyOfTried)
      {
        _applyOfTried = true;
        _applyOf = ApplyGetter();
      }
      var ssaoOn = _ssao != null && _ssao.isActiveAndEnabled;
      var apply = ssaoOn && _applyOf != null ? _applyOf(_ssao) : null;
      var count = camera.commandBufferCount;
      _read = _applyOf == null || camera != _readCamera || ssaoOn != _readSsaoOn || !ReferenceEquals(apply, _readApply) || count != _readCount;
      if (!_read)
        return;
      _ssao = camera.GetComponent<AmplifyOcclusionEffect>();
      ssaoOn = _ssao != null && _ssao.isActiveAndEnabled;
      apply = ssaoOn && _applyOf != null ? _applyOf(_ssao) : null;
      _readApplied = false;
      if (ssaoOn)
      {
        foreach (var buffer in camera.GetCommandBuffers(CameraEvent.BeforeImageEffectsOpaque))
        {
          if (buffer.name.StartsWith(SsaoApplyPrefix, StringComparison.Ordinal))
          {
            _readApplied = true;
            break;
          }
        }
      }
      if (apply != null && !apply.name.StartsWith(SsaoApplyPrefix, StringComparison.Ordinal))
      {
        _log.LogWarning("[grass] far grass shaded by itself: the SSAO's buffer read as its apply is \"" + apply.name + "\"; the camera's buffers are read every frame.");
        _applyOf = null;
      }
      _readCamera = camera;
      _readSsaoOn = ssaoOn;
      _readApply = apply;
      _readCount = count;
    }

    /// <summary>
    /// Builds a delegate reading cmdBuffer out of the non-public m_commandBuffer_Apply field,
    /// through a dynamic method that skips visibility checks. Returns null, with a warning, when
    /// the fields are not found or the method cannot be built.
    /// </summary>
    private static Func<AmplifyOcclusionEffect, CommandBuffer> ApplyGetter()
    {
      try
      {
        var applyField = typeof(AmplifyOcclusionEffect).GetField("m_commandBuffer_Apply", BindingFlags.Instance | BindingFlags.NonPublic);
        var bufferField = applyField != null ? applyField.FieldType.GetField("cmdBuffer", BindingFlags.Instance | BindingFlags.Public) : null;
        if (bufferField != null && bufferField.FieldType == typeof(CommandBuffer))
        {
          var method = new DynamicMethod("GpuGrass.SsaoApply", typeof(CommandBuffer), new[] { typeof(AmplifyOcclusionEffect) }, typeof(AmplifyOcclusionEffect), true);
          var il = method.GetILGenerator();
          il.Emit(OpCodes.Ldarg_0);
          il.Emit(OpCodes.Ldflda, applyField);
          il.Emit(OpCodes.Ldfld, bufferField);
          il.Emit(OpCodes.Ret);
          return (Func<AmplifyOcclusionEffect, CommandBuffer>) method.CreateDelegate(typeof(Func<AmplifyOcclusionEffect, CommandBuffer>));
        }
        _log.LogWarning("[grass] far grass shaded by itself: the SSAO's apply buffer is not where it was; the camera's buffers are read every frame.");
      }
      catch (Exception e)
      {
        _log.LogWarning("[grass] far grass shaded by itself: the SSAO's apply buffer cannot be read (" + e.Message + "); the camera's buffers are read every frame.");
      }
      return null;
    }

    /// <summary>
    /// Takes both buffers off the camera they were placed on.
    /// </summary>
    private static void RemoveOwnShadeBuffers()
    {
      if (_ownShadeCamera != null && _beforeSsao != null)
      {
        _ownShadeCamera.RemoveCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, _beforeSsao);
        _ownShadeCamera.RemoveCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, _afterSsao);
      }
      _ownShadeCamera = null;
    }

    /// <summary>
    /// Releases the own-shade buffers, material and copy, and forgets what ReadBuffers saw.
    /// </summary>
    private static void ResetOwnShade()
    {
      RemoveOwnShadeBuffers();
      _beforeSsao?.Release();
      _afterSsao?.Release();
      _afterSsao = null;
      _beforeSsao = null;
      if (_ownShadeMaterial != null)
        UnityEngine.Object.Destroy(_ownShadeMaterial);
      _ownShadeMaterial = null;
      if (_beforeSsaoCopy != null)
      {
        _beforeSsaoCopy.Release();
        UnityEngine.Object.Destroy(_beforeSsaoCopy);
      }
      _beforeSsaoCopy = null;
      _readCamera = null;
      _ssao = null;
      _readApply = null;
      _readCount = -1;
      Shader.SetGlobalVector(GrassOwnShadeId, Vector4.zero);
    }

    #endregion

    #region near grass in the sun's shadow map

    /// <summary>
    /// Made in Init: one shadow draw record per patch id, and the command buffer.
    /// </summary>
    private static void InitSunShadows()
    {
      _shadowDraw = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxPatches, 16);
      _sunShadow = new CommandBuffer { name = "GpuGrass: near grass into the sun's shadow map" };
    }

    private static void ResetSunShadows()
    {
      ShadowOn(null, null);
      _shadowDraw?.Release();
      _shadowDraw = null;
      _sunShadow?.Release();
      _sunShadow = null;
      _shadowBase = 0u;
      _shadowLogged = false;
    }

    /// <summary>
    /// The shadow reach: 0 while the game logic runs too, without an active sun casting shadows, or
    /// with shadows off; else the setting's reach capped at the second cascade's end. Binds the
    /// reach, sun direction, shadow args offset, shadow base and shadow records for the Cull
    /// kernel, then attaches or detaches the caster.
    /// </summary>
    private static float PrepareSunShadows(ComputeShader cs, Camera camera)
    {
      var sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
      var reach = GameLogicToo || sun == null || !sun.isActiveAndEnabled || sun.shadows == LightShadows.None || QualitySettings.shadows == ShadowQuality.Disable
        ? 0f
        : Mathf.Min(SunShadows.x, SecondCascadeEnd());
      // A negative setting counts as no shadows.
      if (reach <= 0f)
        reach = 0f;
      cs.SetVector("_Shadow", new Vector4(reach, ShadowSweep, 0f, 0f));
      cs.SetVector("_SunDir", sun != null ? (Vector4) sun.transform.forward : Vector4.zero);
      cs.SetInt("_ShadowArgs", MaxKinds);
      cs.SetInt("_ShadowBase", (int) _shadowBase);
      cs.SetBuffer(_cull, "_ShadowDraw", _shadowDraw);
      ShadowOn(reach > 0f ? sun : null, camera);
      return reach;
    }

    /// <summary>
    /// With three or four cascades the second ends at shadow distance times the y split: 150 m and
    /// 0.2 give 30 m; with fewer cascades the whole distance counts.
    /// </summary>
    private static float SecondCascadeEnd() =>
      QualitySettings.shadowDistance * (QualitySettings.shadowCascades >= 3 ? QualitySettings.shadowCascade4Split.y : 1f);

    /// <summary>
    /// Expands the shadow records into the second half of _visible and records one indirect
    /// shadow-caster draw per kind whose camera draw casts no shadows, reading its args from the
    /// shadow half. The shader gets the fade range and the eye position.
    /// </summary>
    private static void DrawSunShadows(ComputeShader cs, Camera camera, float reach)
    {
      if (reach <= 0f)
        return;
      cs.SetBuffer(_expand, "_Draw", _shadowDraw);
      cs.SetBuffer(_expand, "_Visible", _visible);
      cs.Dispatch(_expand, _idTop, 1, 1);
      _sunShadow.Clear();
      var fade = new Vector4(reach * FadeFrom, reach, 0f, 1f);
      var eye = camera.transform.position;
      var drawn = 0;
      foreach (var kind in KindList)
      {
        if (kind.Total == 0L || kind.Gone || kind.Shadows != ShadowCastingMode.Off)
          continue;
        var pass = kind.Copy.FindPass("ShadowCaster");
        if (pass < 0)
          continue;
        kind.ShadowBlock.SetInteger(GrassFirst, (int) _shadowBase + kind.Base);
        kind.ShadowBlock.SetFloat(GrassThinOnId, kind.Fades ? 1f : 0f);
        kind.ShadowBlock.SetVector(GrassShadowId, fade);
        kind.ShadowBlock.SetVector(GrassShadowEyeId, eye);
        _sunShadow.DrawMeshInstancedIndirect(kind.Mesh, 0, kind.Copy, pass, _args, (MaxKinds + kind.Index) * 5 * sizeof(uint), kind.ShadowBlock);
        drawn++;
      }
      if (!_shadowLogged && drawn > 0)
      {
        _shadowLogged = true;
        _log.LogInfo($"[grass] near grass casts the sun's shadows to {reach:F0} m (cascades 0 and 1, {drawn} kinds)");
      }
    }

    /// <summary>
    /// Hooks the camera callbacks while the sun should cast, and detaches from a sun that changed
    /// or went away.
    /// </summary>
    private static void ShadowOn(Light sun, Camera camera)
    {
      if (sun != _shadowSun || sun == null)
        Attach(false);
      _shadowSun = sun;
      _shadowCamera = camera;
      _shadowWanted = sun != null;
      if (_shadowWanted != _shadowHooked)
      {
        if (_shadowWanted)
        {
          Camera.onPreCull += ShadowPreCull;
          Camera.onPostRender += ShadowPostRender;
        }
        else
        {
          Camera.onPreCull -= ShadowPreCull;
          Camera.onPostRender -= ShadowPostRender;
        }
        _shadowHooked = _shadowWanted;
      }
      if (_shadowWanted)
        Attach(true);
    }

    // only the main camera's frame draws the grass into the sun's shadow map
    private static void ShadowPreCull(Camera cam) => Attach(_shadowWanted && cam == _shadowCamera);

    /// <summary>
    /// After any other camera renders, the caster goes back on the sun for the main camera.
    /// </summary>
    private static void ShadowPostRender(Camera cam)
    {
      if (cam != _shadowCamera)
        Attach(_shadowWanted);
    }

    /// <summary>
    /// Adds or removes the command buffer only on a change; with no sun it only records that
    /// nothing is attached.
    /// </summary>
    private static void Attach(bool on)
    {
      if (on == _shadowAttached || _shadowSun == null || _sunShadow == null)
      {
        if (_shadowSun == null)
          _shadowAttached = false;
        return;
      }
      if (on)
        _shadowSun.AddCommandBuffer(LightEvent.AfterShadowMapPass, _sunShadow, NearCascades);
      else
        _shadowSun.RemoveCommandBuffer(LightEvent.AfterShadowMapPass, _sunShadow);
      _shadowAttached = on;
    }

    #endregion

    #region build data

    /// <summary>
    /// Terrain of one zone as copied for the worker: Width cells per side with (Width + 1)^2
    /// heights, Scale per cell, Half the half side in world units, the paint mask's pixels and
    /// width, the four ocean depths and the four corner biomes.
    /// </summary>
    private sealed class TerrainCopy
    {
      public int Width, MaskWidth;
      public float Scale, Half;
      public Vector3 Position;
      public float[] Heights;
      public float[] Ocean;
      public Color32[] Mask;
      public Heightmap.Biome[] Corners;
    }

    /// <summary>
    /// One taken-over clutter entry with its placement limits, as read in RefreshKinds.
    /// </summary>
    private sealed class BuildKind
    {
      public Kind Kind;
      public int Index, Amount;
      public Vector3 Scale;
      public float Extent, LodMin, LodMax;
      public uint Flags;
      public Heightmap.Biome Biome;
      public bool InForest, OnCleared, OnUncleared, SnapToWater, TerrainTilt, ShieldCopy;
      public float ForestMin, ForestMax, FractalScale, FractalOffset, FractalMin, FractalMax;
      public float MinAlt, MaxAlt, MinNormal, MaxNormal, MinOcean, MaxOcean, MinVegetation, MaxVegetation;
      public float RandomOffset, ScaleMin, ScaleMax;
    }

    /// <summary>
    /// One patch's build. The main thread fills the inputs before queuing it; the worker writes
    /// Rows, Ground, First, Count, Min and Max or Error; the main thread reads them after taking it
    /// from Finished, with the queue locks handing it over. Replaces holds older patches of the
    /// cell to forget when it is applied.
    /// </summary>
    private sealed class BuildJob
    {
      public object Owner;
      public Vector2Int Cell;
      public float Size, Water;
      public BuildKind[] Kinds;
      public bool Shielded;
      public Vector4[] Rows, Ground;
      public int[] First, Count;
      public Vector3[] Min, Max;
      public Exception Error;
      public readonly TerrainCopy[] Maps = new TerrainCopy[4];
      public Vector4[] Outer = NoSpheres;
      public Vector4[] Inner = NoSpheres;
      public readonly List<Patch> Replaces = new();
    }

    /// <summary>
    /// What a game patch object maps to: the cell, the pending job and, once applied, the drawn
    /// patches and the rows kept for BuiltAround.
    /// </summary>
    private sealed class BuiltPatch
    {
      public Vector2Int Cell;
      public BuildJob Job;
      public BuildKind[] Kinds;
      public int[] First, Count;
      public Vector4[] Rows;
      public float Size;
      public readonly List<Patch> Drawn = new();
    }

    // xorshift, seeded like UnityEngine.Random.InitState
    private struct BuildRandom
    {
      private uint _x, _y, _z, _w;

      /// <summary>
      /// Each state word follows from the one before by x * 1812433253 + 1 with uint wraparound.
      /// </summary>
      public BuildRandom(int seed)
      {
        _x = (uint) seed;
        _y = _x * 1812433253u + 1u;
        _z = _y * 1812433253u + 1u;
        _w = _z * 1812433253u + 1u;
      }

      /// <summary>
      /// One xorshift step over the four state words.
      /// </summary>
      private uint Next()
      {
        var t = _x ^ (_x << 11);
        _x = _y;
        _y = _z;
        _z = _w;
        return _w = _w ^ (_w >> 19) ^ t ^ (t >> 8);
      }

      /// <summary>
      /// t takes the low 23 bits as a fraction below 1; the result runs from max at t = 0 towards
      /// min: min 2, max 4 and t 0.25 give 3.5.
      /// </summary>
      public float Range(float min, float max)
      {
        var t = (Next() & 8388607u) * 1.192093e-07f;
        return min * t + (1f - t) * max;
      }

      /// <summary>
      /// max is exclusive: Range(0, 360) gives 0 to 359; an empty range gives min.
      /// </summary>
      public int Range(int min, int max) => max > min ? min + (int) (Next() % (uint) (max - min)) : min;
    }

    #endregion

    #region Harmony patches

    /// <summary>
    /// Before decides whether the game's update runs; the transpiler sends both instanced draw
    /// calls through Draw.
    /// </summary>
    [HarmonyPatch(typeof(InstanceRenderer), "CustomUpdate")]
    private static class Patch_CustomUpdate
    {
      private static bool Prefix(InstanceRenderer __instance) => Before(__instance);

      private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
      {
        var drawMeshInstanced = AccessTools.Method(typeof(Graphics), "DrawMeshInstanced", new[]
        {
          typeof(Mesh), typeof(int), typeof(Material), typeof(Matrix4x4[]), typeof(int), typeof(MaterialPropertyBlock), typeof(ShadowCastingMode), typeof(bool), typeof(int)
        });
        var codes = new List<CodeInstruction>(instructions);
        var calls = 0;
        foreach (var code in codes)
          if (code.Calls(drawMeshInstanced))
            calls++;
        // Any other count throws, which makes Install remove every patch.
        if (calls != 2)
          throw new InvalidOperationException($"InstanceRenderer.CustomUpdate has {calls} DrawMeshInstanced calls (expected 2)");
        var result = new List<CodeInstruction>(codes.Count + 2);
        foreach (var code in codes)
        {
          if (code.Calls(drawMeshInstanced))
          {
            // The renderer goes on the stack as Draw's last argument; the call's labels move to it
            // so jumps still land before the whole call.
            var self = new CodeInstruction(OpCodes.Ldarg_0);
            code.MoveLabelsTo(self);
            result.Add(self);
            code.opcode = OpCodes.Call;
            code.operand = AccessTools.Method(typeof(GpuGrass), "Draw");
          }
          result.Add(code);
        }
        return result;
      }
    }

    /// <summary>
    /// Brackets the game's update pass over the renderers with BeginPass and EndPass, and lets a
    /// lean pass substitute its list.
    /// </summary>
    [HarmonyPatch(typeof(MonoUpdatersExtra), "CustomUpdate")]
    private static class Patch_Pass
    {
      private static void Prefix(List<IMonoUpdater> source)
      {
        if (ReferenceEquals(source, InstanceRenderer.Instances))
          BeginPass();
      }

      private static void Postfix(List<IMonoUpdater> source, float deltaTime)
      {
        if (ReferenceEquals(source, InstanceRenderer.Instances))
          EndPass(deltaTime);
      }

      private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
      {
        var addRange = AccessTools.Method(typeof(List<IMonoUpdater>), "AddRange");
        var codes = new List<CodeInstruction>(instructions);
        var calls = codes.FindAll(ins => ins.Calls(addRange));
        // Without exactly one AddRange the method is left as it is: drawing still works, but every
        // renderer is updated each pass.
        if (calls.Count != 1)
        {
          _log.LogWarning($"MonoUpdatersExtra.CustomUpdate has {calls.Count} AddRange calls (expected 1): every renderer keeps its turn");
          return codes;
        }
        calls[0].opcode = OpCodes.Call;
        calls[0].operand = AccessTools.Method(typeof(GpuGrass), "AddToPass");
        return codes;
      }
    }

    [HarmonyPatch(typeof(InstanceRenderer), "OnEnable")]
    private static class Patch_OnEnable
    {
      private static void Postfix(InstanceRenderer __instance) => Born(__instance);
    }

    [HarmonyPatch(typeof(InstanceRenderer), "OnDisable")]
    private static class Patch_OnDisable
    {
      private static void Postfix(InstanceRenderer __instance) => Forget(__instance);
    }

    [HarmonyPatch(typeof(InstanceRenderer), "Clear")]
    private static class Patch_Clear
    {
      private static void Postfix(InstanceRenderer __instance) => Touch(__instance);
    }

    [HarmonyPatch(typeof(InstanceRenderer), "SetInstance")]
    private static class Patch_SetInstance
    {
      private static void Postfix(InstanceRenderer __instance) => Touch(__instance);
    }

    [HarmonyPatch(typeof(InstanceRenderer), "SetInstances")]
    private static class Patch_SetInstances
    {
      private static void Postfix(InstanceRenderer __instance) => Touch(__instance);
    }

    [HarmonyPatch(typeof(InstanceRenderer), "SetInstancesBillboard")]
    private static class Patch_SetBillboard
    {
      private static void Postfix(InstanceRenderer __instance) => Touch(__instance);
    }

    // while a patch is built here, the game's build skips the grass kinds taken over
    [HarmonyPatch(typeof(ClutterSystem), "GenerateVegPatch")]
    private static class Patch_Build
    {
      /// <summary>
      /// Turns off the taken-over clutter entries before the game builds a patch; nothing changes
      /// when building here is off or RefreshKinds fails.
      /// </summary>
      private static void Prefix(ClutterSystem __instance)
      {
        if (!_buildOn || !ReferenceEquals(__instance, _buildFor) || __instance.m_menuHack)
          return;
        if (!RefreshKinds(__instance))
          return;
        foreach (var kind in _buildKinds)
          __instance.m_clutter[kind.Index].m_enabled = false;
        _holding = true;
      }

      /// <summary>
      /// Records a job for the patch the game returned; its grass is built on the worker.
      /// </summary>
      private static void Postfix(ClutterSystem __instance, object __result, Vector2Int patchID, float size)
      {
        if (!_holding || __result == null)
          return;
        var job = new BuildJob { Owner = __result, Cell = patchID, Size = size, Water = __instance.m_waterLevel, Kinds = _buildKinds };
        var built = new BuiltPatch { Cell = patchID, Job = job };
        Built[__result] = built;
        BuiltCells[patchID] = built;
        Waiting.Enqueue(job);
      }

      /// <summary>
      /// Runs even when the build threw, so the entries are always enabled again.
      /// </summary>
      private static void Finalizer(ClutterSystem __instance)
      {
        if (!_holding)
          return;
        _holding = false;
        foreach (var kind in _buildKinds)
          __instance.m_clutter[kind.Index].m_enabled = true;
      }
    }

    [HarmonyPatch(typeof(ClutterSystem), "FreePatch")]
    private static class Patch_FreePatch
    {
      /// <summary>
      /// A prefix, so the patch's entries are handled before the game frees it.
      /// </summary>
      private static void Prefix(object patch) => Freed(patch);
    }

    /// <summary>
    /// Regenerate, PaintCleared and OnDisable of a heightmap all drop its zone's terrain copy.
    /// </summary>
    [HarmonyPatch(typeof(Heightmap), "Regenerate")]
    private static class Patch_Regenerate
    {
      private static void Postfix(Heightmap __instance) => Forget(__instance);
    }

    [HarmonyPatch(typeof(Heightmap), "PaintCleared")]
    private static class Patch_PaintCleared
    {
      private static void Postfix(Heightmap __instance) => Forget(__instance);
    }

    [HarmonyPatch(typeof(Heightmap), "OnDisable")]
    private static class Patch_HeightmapOff
    {
      private static void Postfix(Heightmap __instance) => Forget(__instance);
    }

    #endregion
  }
}
