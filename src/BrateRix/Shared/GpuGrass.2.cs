/*
 * Replaces the game's per-renderer instanced grass drawing with a GPU path. Grass
 * InstanceRenderers are registered into a shared slot book of matrix buffers. Each frame a compute
 * cull fills per-kind indirect arguments and a visible-index list, and one indirect draw per grass
 * kind renders the survivors. Harmony patches drive it: BeginPass and EndPass run around the
 * game's renderer pass, each renderer's CustomUpdate prefix uploads changed matrices, and its
 * DrawMeshInstanced calls go through Draw. Grass for newly generated clutter patches can instead
 * be planted on a background thread from copied terrain and stored through the same Store path,
 * while optional parts keep alpha coverage across mips, shade far grass apart from the SSAO, add
 * near grass to the sun's shadows and read the buffers back to check them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using SteadyFrame;

namespace BrateRix.Shared {

// The whole grass pass, drawn on the GPU.
internal static class GpuGrass {

    /// <summary>
    /// Game-time seconds between automatic buffer audits; AuditIfDue adds it to Time.time after
    /// each audit it starts, and the first one waits until _nextAudit, which starts at 40.
    /// </summary>
    const float AuditEvery = 20f;
    const int AuditLogged = 8;                 // instances named per division
    /// <summary>
    /// The audit whose GPU readbacks are still outstanding; while it is non-null AuditIfDue starts
    /// no other, and Arrived clears it when the last readback lands.
    /// </summary>
    static Audit _audit;

    /// <summary>
    /// Placed first in every offer this class makes and shown in the installed log line.
    /// </summary>
    const int _version = 16;
    /// <summary>
    /// Key under which SharedElection keeps the offers of every copy of this class in the domain;
    /// the AppDomain slot names below share this prefix.
    /// </summary>
    const string _slot = "BrateRix.Shared.GpuGrass";
    /// <summary>
    /// Harmony id for every patch applied here; ForeignBuild ignores owners equal to it, and a
    /// failed Install removes everything patched under it.
    /// </summary>
    const string _harmonyId = "BrateRix.Shared.GpuGrass";
    /// <summary>
    /// GUID of a plugin that, when loaded without an offer of its own, keeps the grass to itself;
    /// Elect then records "none" and nothing installs.
    /// </summary>
    const string _steadyFrameGuid = "ru.renvitia.steadyframe";

    const int RunsAt = 5;

    /// <summary>
    /// Set by other code; EndPass hands it to shaders as the x of _GrassProbe, or zero while
    /// GameLogicToo holds.
    /// </summary>
    internal static float ProbeCull = 0f;

    /// <summary>
    /// Created in Install just before the patches are applied, so code reached through those
    /// patches can log.
    /// </summary>
    static ManualLogSource _log;

    // ---------------------------------------------------------------------
    // Decisions
    // ---------------------------------------------------------------------

    static Func<bool?>[] _opinions;     // true, false or ask me later
    /// <summary>
    /// Refreshed by BeginPass from Opinion at the start of each renderer pass; Active also needs
    /// _ready.
    /// </summary>
    static bool _wanted;                // leading this frame, else off
    static bool Wanted => _wanted;
    /// <summary>
    /// True only after Init succeeded and while the mods still want GPU grass; the drawing paths
    /// check it before leaving the game's own draw.
    /// </summary>
    static bool Active => _ready && Wanted;

    /// <summary>
    /// While true, the game's per-renderer update keeps running, and the lean pass, patch building,
    /// thinning, probe culling, coverage, own shading and sun shadows all stay off.
    /// </summary>
    static bool GameLogicToo => GrassCheck.GameLogicToo;

    // ---------------------------------------------------------------------
    // The patch book
    // ---------------------------------------------------------------------

    // Classes of 16, 32, ... patches.
    const int MinClass = 4;
    /// <summary>
    /// With MinClass 4, class c holds 1 &lt;&lt; (c + 4) slots, so the seven classes give 16, 32,
    /// 64, 128, 256, 512 and 1024 slots.
    /// </summary>
    const int Classes = 7;
    /// <summary>
    /// Initial slot count (524288); each slot takes three 16-byte rows in each matrix buffer, so
    /// each matrix buffer starts at 24 MiB, plus one 16-byte ground row.
    /// </summary>
    const int StartSlots = 512 * 1024;

    /// <summary>
    /// Bump pointer of the slot book: slots below it were handed out once; freed blocks go to the
    /// per-class Free stacks and never lower it.
    /// </summary>
    static int _top;
    static int _capacity;
    /// <summary>
    /// Three float4 rows per slot, the top three rows of each instance's object-to-world matrix
    /// with the translation in w, bound globally as _GrassObjectToWorld.
    /// </summary>
    static GraphicsBuffer _objectToWorld;
    /// <summary>
    /// Written only on the card: by the Invert kernel for the records queued in Store, and by
    /// CopyOnCard when the book grows.
    /// </summary>
    static GraphicsBuffer _worldToObject;
    /// <summary>
    /// One float4 per slot holding the ground normal under each instance; game-uploaded patches get
    /// the straight-up Sky rows.
    /// </summary>
    static GraphicsBuffer _ground;
    static GraphicsBuffer _visible;       // expanded survivors: 4-byte indices
    static GraphicsBuffer _invertRecords; // slots awaiting their worldToObject
    static int _visibleCapacity;
    static int _invertRecordCapacity;

    /// <summary>
    /// Upper bound on patch ids; it sizes the patch table, the state, the draw records and the
    /// shadow records, and Join refuses a patch past it.
    /// </summary>
    const int MaxPatches = 16384;
    /// <summary>
    /// Upper bound on simultaneous grass kinds; the indirect argument buffer reserves this many
    /// 5-uint blocks for the camera draw and as many again for the shadow draw.
    /// </summary>
    const int MaxKinds   = 256;
    static GraphicsBuffer _patches;
    static GraphicsBuffer _state;        // two floats per patch
    static GraphicsBuffer _draw;         // four uints per patch
    static GraphicsBuffer _args;         // five uints per kind, twice
    static GraphicsBuffer _kindBase;
    /// <summary>
    /// High-water mark of patch ids; the cull dispatch covers every id below it, and freed ids
    /// below it are reused through FreeIds.
    /// </summary>
    static int _idTop;

    /// <summary>
    /// Whether the previous pass was active; Touch and Born only queue renderers while it is set,
    /// and a pass can only be lean if it was.
    /// </summary>
    static bool _activeLast;
    /// <summary>
    /// Set in BeginPass when this pass may hand the game only PassList instead of every renderer.
    /// </summary>
    static bool _lean;
    /// <summary>
    /// Each lean pass rechecks all.Count / SliceOf + 1 renderers of the rolling slice, so with 1000
    /// renderers 16 are visited per pass and a full sweep takes about 63 passes.
    /// </summary>
    const int SliceOf = 64;
    /// <summary>
    /// Index into InstanceRenderer.Instances where the next rolling slice starts; it wraps to 0 at
    /// the end of the list.
    /// </summary>
    static int _sliceAt;
    /// <summary>
    /// Kernel indices looked up by name in Init.
    /// </summary>
    static int _cull;
    static int _expand;
    static int _invert;
    static int _copy;
    /// <summary>
    /// Number of invert records queued in _invertData since the last EndPass, which dispatches and
    /// clears them.
    /// </summary>
    static int _inverts;

    static bool _ready;
    static bool _tried;
    /// <summary>
    /// Counters reported by LateTick: uploads, uploaded instances, drawn frames, book regrowths,
    /// and requests refused at MaxKinds or MaxPatches.
    /// </summary>
    static long _uploads;
    static long _uploadedInstances;
    static long _frames;
    static long _regrowths;
    static long _overflow;
    /// <summary>
    /// Sum of per-kind instance counts from the most recent args readback.
    /// </summary>
    static uint _lastDrawn;
    /// <summary>
    /// Keeps at most one args readback in flight.
    /// </summary>
    static bool _readbackPending;
    /// <summary>
    /// Realtime at which LateTick next logs; args readbacks are only requested once it has passed.
    /// </summary>
    static float _nextReport;

    // ---------------------------------------------------------------------
    // The world, for the freshly built patches (built on a worker)
    // ---------------------------------------------------------------------

    const float BuildBudgetMs = 0.25f;
    /// <summary>
    /// Milliseconds PumpBuild may spend per pass: 0.25 normally, 2 once more than BuildBacklog jobs
    /// sit across the three queues.
    /// </summary>
    const float BuildBacklogBudgetMs = 2f;
    const int BuildBacklog = 64;         // patches before the backlog spends more
    /// <summary>
    /// Per-kind instance cap in a built patch; candidates past it still consume their random draws
    /// and are then skipped.
    /// </summary>
    const int MostPerKind = 1023;

    /// <summary>
    /// Grass clutter kinds planted here, captured by RefreshKinds and shared by reference with
    /// every job queued in the same frame.
    /// </summary>
    static BuildKind[] _buildKinds;
    /// <summary>
    /// Set in BuildPass when GenerateVegPatch may strip the GPU-built kinds; read by Patch_Build's
    /// prefix.
    /// </summary>
    static bool _buildOn;
    /// <summary>
    /// Build decision of the previous pass; a change from on to off makes the game regenerate its
    /// grass.
    /// </summary>
    static bool _buildLast;
    static bool _holding;                // GenerateVegPatch is paying for grass
    /// <summary>
    /// Set when a worker job throws; BuildPass then keeps building off and the game plants every
    /// kind itself. Nothing here clears it.
    /// </summary>
    static bool _buildBroken;
    /// <summary>
    /// Cached ForeignBuild answer for the ClutterSystem held in _foreignChecked.
    /// </summary>
    static bool _foreign;
    /// <summary>
    /// The ClutterSystem the built patches belong to; a different instance clears everything built
    /// for the old one.
    /// </summary>
    static ClutterSystem _buildFor;
    static ClutterSystem _foreignChecked;
    /// <summary>
    /// The single background worker, started with the first job; it loops for as long as the
    /// process runs.
    /// </summary>
    static System.Threading.Thread _worker;

    /// <summary>
    /// Game time of the next scheduled audit.
    /// </summary>
    static float _nextAudit = 40f;

    // ---------------------------------------------------------------------
    // Coverage measurement
    // ---------------------------------------------------------------------

    const int CoverageBins = 1024;   // alpha resolution
    const int CoverageGrid = 1024;   // counted texels per axis
    /// <summary>
    /// Kernel indices for the coverage pass, valid only when _coverageReady.
    /// </summary>
    static int _coverageBuild;
    static int _coverageCount;
    /// <summary>
    /// True when both coverage kernels exist and ARGBHalf render textures accept random writes.
    /// </summary>
    static bool _coverageReady;

    // ---------------------------------------------------------------------
    // Own shade of the far grass
    // ---------------------------------------------------------------------

    const string _ssaoApplyPrefix = "AmplifyOcclusion_Apply_";
    /// <summary>
    /// Command buffers placed right before and right after the SSAO's apply buffer on the camera:
    /// the first copies the frame into _beforeSsaoCopy, the second composites far grass back from
    /// that copy.
    /// </summary>
    static CommandBuffer _beforeSsao;
    static CommandBuffer _afterSsao;
    static RenderTexture _beforeSsaoCopy;
    static RenderTextureFormat _beforeSsaoFormat;
    static Material _ownShadeMaterial;
    /// <summary>
    /// Camera currently carrying the two own-shade buffers, or null.
    /// </summary>
    static Camera _ownShadeCamera;
    static bool _ownShadeLogged;
    static bool _ownShadeElsewhereLogged;
    /// <summary>
    /// Consecutive frames the SSAO was on without its apply buffer among the camera's buffers; past
    /// 60 a warning is logged once.
    /// </summary>
    static int _ssaoElsewhereFrames;
    /// <summary>
    /// Camera state last read by ReadBuffers, compared each frame to skip a rescan.
    /// </summary>
    static Camera _readCamera;
    static AmplifyOcclusionEffect _ssao;
    static CommandBuffer _readApply;
    static bool _readSsaoOn;
    static bool _readApplied;
    /// <summary>
    /// Whether ReadBuffers rescanned this frame; UpdateOwnShade reorders buffers only then or on a
    /// new camera.
    /// </summary>
    static bool _read;
    static bool _applyOfTried;
    /// <summary>
    /// Compiled getter for the SSAO's apply buffer; null when it could not be built or was
    /// distrusted, which makes ReadBuffers rescan every frame.
    /// </summary>
    static Func<AmplifyOcclusionEffect, CommandBuffer> _applyOf;

    // ---------------------------------------------------------------------
    // Near grass in the sun's shadow map
    // ---------------------------------------------------------------------

    const float ShadowSweep = 8f;
    /// <summary>
    /// The shadow fade starts at this fraction of the shadow reach, e.g. at 18 m for a 30 m reach.
    /// </summary>
    const float FadeFrom = 0.6f;
    /// <summary>
    /// The near-grass command buffer runs only after the sun's first two cascades.
    /// </summary>
    const ShadowMapPass NearCascades =
        ShadowMapPass.DirectionalCascade1 | ShadowMapPass.DirectionalCascade0;

    /// <summary>
    /// Per-patch draw records of the shadow cull, laid out like _draw.
    /// </summary>
    static GraphicsBuffer _shadowDraw;
    /// <summary>
    /// Offset of the shadow half of _visible, equal to the total instance count at the last rebase
    /// of kinds.
    /// </summary>
    static uint _shadowBase;
    static CommandBuffer _sunShadow;
    static Light _shadowSun;
    static Camera _shadowCamera;
    /// <summary>
    /// _shadowWanted: ShadowOn was given a sun; _shadowAttached: the buffer is on that light;
    /// _shadowHooked: the camera callbacks are subscribed.
    /// </summary>
    static bool _shadowWanted;
    static bool _shadowAttached;
    static bool _shadowHooked;
    static bool _shadowLogged;

    /// <summary>
    /// Set as the global _GrassFar while FarGroundLight is on, zero otherwise.
    /// </summary>
    internal static readonly Vector4 FarGrass = new Vector4(25f, 60f, 1f, 0f);
    internal static readonly int FarGrassId = Shader.PropertyToID("_GrassFar");
    static readonly int GrassThinId = Shader.PropertyToID("_GrassThin");
    static readonly int GrassThinOnId = Shader.PropertyToID("_GrassThinOn");
    static readonly int GrassProbeId = Shader.PropertyToID("_GrassProbe");
    /// <summary>
    /// Names of VcpApi entries that TurnOffVcpGrass switches off when the GPU grass is wanted.
    /// </summary>
    static readonly string[] VcpGrassFixes =
        { "GrassBuildThreadPatch", "GrassInstanceMemoryPatch" };

    // ---------------------------------------------------------------------
    // Patch lifetime
    // ---------------------------------------------------------------------

    static readonly AccessTools.FieldRef<InstanceRenderer, int> InstanceCount =
        AccessTools.FieldRefAccess<InstanceRenderer, int>("m_instanceCount");
    /// <summary>
    /// Field refs into the renderer's private state: instance count, matrix array, lod counter and
    /// first-frame flag.
    /// </summary>
    static readonly AccessTools.FieldRef<InstanceRenderer, Matrix4x4[]> Matrices =
        AccessTools.FieldRefAccess<InstanceRenderer, Matrix4x4[]>("m_instances");
    static readonly AccessTools.FieldRef<InstanceRenderer, float> LodCount =
        AccessTools.FieldRefAccess<InstanceRenderer, float>("m_lodCount");
    static readonly AccessTools.FieldRef<InstanceRenderer, bool> FirstFrame =
        AccessTools.FieldRefAccess<InstanceRenderer, bool>("m_firstFrame");

    /// <summary>
    /// Every renderer seen since Init, grass or not, keyed by identity; non-grass entries stay so
    /// Before registers each renderer only once.
    /// </summary>
    static readonly Dictionary<InstanceRenderer, Patch> Patches =
        new Dictionary<InstanceRenderer, Patch>(4096,
            ByReference<InstanceRenderer>.Instance);
    /// <summary>
    /// Kind lookup by mesh, material, shadow mode and layer; a retired kind leaves it while its
    /// index goes back to FreeKinds.
    /// </summary>
    static readonly Dictionary<KindKey, Kind> Kinds = new Dictionary<KindKey, Kind>();
    /// <summary>
    /// Kinds by index; the index is the kind's block in both args halves and its entry in the
    /// kind-base table.
    /// </summary>
    static readonly List<Kind> KindList = new List<Kind>();
    /// <summary>
    /// Indices of retired kinds, reused by KindFor before KindList grows.
    /// </summary>
    static readonly Stack<int> FreeKinds = new Stack<int>();
    /// <summary>
    /// Cached answer per material, false included, of whether its shader is named Custom/Grass.
    /// </summary>
    static readonly Dictionary<Material, bool> GrassMaterials =
        new Dictionary<Material, bool>(ByReference<Material>.Instance);
    /// <summary>
    /// Free slot blocks per size class; a freed block goes back only to the stack of its own size.
    /// </summary>
    static readonly Stack<int>[] Free = new Stack<int>[Classes];
    /// <summary>
    /// Ground rows for game-uploaded patches, every one pointing straight up; its length also
    /// bounds such an upload at 1024 instances.
    /// </summary>
    static readonly Vector4[] Sky = new Vector4[1024];
    static readonly Stack<int> FreeIds = new Stack<int>();
    /// <summary>
    /// One-element scratch arrays for writing a single patch-table or state entry at a patch id.
    /// </summary>
    static readonly PatchGpu[] OnePatch = new PatchGpu[1];
    static readonly Vector2[] OneState = new Vector2[1];
    /// <summary>
    /// CPU image of the indirect args: kind k's camera block at k * 5 and its shadow block at
    /// (MaxKinds + k) * 5.
    /// </summary>
    static readonly uint[] ArgsData = new uint[5 * 2 * MaxKinds];
    /// <summary>
    /// Start of each kind's range in the visible list, mirrored into _kindBase.
    /// </summary>
    static readonly uint[] KindBases = new uint[MaxKinds];
    /// <summary>
    /// Set when a kind's total changes; EndPass then recomputes bases and resizes _visible.
    /// </summary>
    static bool _kindsDirty = true;

    // Renderers that keep their own tick.
    static readonly HashSet<IMonoUpdater> LeftToGame =
        new HashSet<IMonoUpdater>(ByReference<IMonoUpdater>.Instance);

    // What a lean pass is about to run.
    static readonly List<IMonoUpdater> PassList = new List<IMonoUpdater>(4096);
    /// <summary>
    /// Membership set for PassList so a renderer is queued once per pass.
    /// </summary>
    static readonly HashSet<IMonoUpdater> InPass =
        new HashSet<IMonoUpdater>(ByReference<IMonoUpdater>.Instance);
    /// <summary>
    /// Grass renderers touched or enabled since the last pass; only collected while the previous
    /// pass was active.
    /// </summary>
    static readonly List<InstanceRenderer> Changed =
        new List<InstanceRenderer>(4096);
    /// <summary>
    /// Scratch for the main camera's six frustum planes as float4 (normal, distance).
    /// </summary>
    static readonly Vector4[] Planes = new Vector4[6];
    /// <summary>
    /// Row scratch for Upload, three rows per instance, so it holds 1024 instances.
    /// </summary>
    static readonly Vector4[] Rows = new Vector4[1024 * 3];
    /// <summary>
    /// Invert records of four uints each: slot, count and two unused; Store doubles it when full.
    /// </summary>
    static uint[] _invertData = new uint[1024 * 4];
    /// <summary>
    /// Layer named InstanceRenderer, looked up in Init and part of every kind key.
    /// </summary>
    static int _layer = -1;
    static readonly int GrassFirst = Shader.PropertyToID("_GrassFirst");

    /// <summary>
    /// Set by other code to stop new patches going to the worker; BuildPass then hands building
    /// back to the game.
    /// </summary>
    internal static bool BuildPaused = false;

    /// <summary>
    /// Built entries keyed by the patch object GenerateVegPatch returned.
    /// </summary>
    static readonly Dictionary<object, BuiltPatch> Built =
        new Dictionary<object, BuiltPatch>(4096, ByReference<object>.Instance);
    /// <summary>
    /// Newest built entry per cell; an older entry of the same cell passes its geometry to it when
    /// freed.
    /// </summary>
    static readonly Dictionary<Vector2Int, BuiltPatch> BuiltCells =
        new Dictionary<Vector2Int, BuiltPatch>(4096);
    /// <summary>
    /// Terrain copies per zone, shared by every job touching the zone until its heightmap changes.
    /// </summary>
    static readonly Dictionary<Vector2s, TerrainCopy> Copies =
        new Dictionary<Vector2s, TerrainCopy>();
    /// <summary>
    /// Waiting is only touched on the main thread; ToBuild and Finished are shared with the worker
    /// and only touched under a lock on themselves.
    /// </summary>
    static readonly Queue<BuildJob> Waiting = new Queue<BuildJob>();
    static readonly Queue<BuildJob> ToBuild = new Queue<BuildJob>();
    static readonly Queue<BuildJob> Finished = new Queue<BuildJob>();

    /// <summary>
    /// Scratch RefreshKinds fills before copying into a fresh _buildKinds array, so jobs already
    /// queued keep their own array.
    /// </summary>
    static readonly List<BuildKind> KindsNow = new List<BuildKind>();
    /// <summary>
    /// Frame of the last RefreshKinds, so it runs at most once per frame.
    /// </summary>
    static int _buildKindsFrame = -1;

    /// <summary>
    /// Field refs to a heightmap's heights, paint mask, ocean depths and corner biomes, read on the
    /// main thread by CopyAt.
    /// </summary>
    static readonly AccessTools.FieldRef<Heightmap, List<float>> HmHeights =
        AccessTools.FieldRefAccess<Heightmap, List<float>>("m_heights");
    static readonly AccessTools.FieldRef<Heightmap, Texture2D> HmMask =
        AccessTools.FieldRefAccess<Heightmap, Texture2D>("m_paintMask");
    static readonly AccessTools.FieldRef<Heightmap, float[]> HmOcean =
        AccessTools.FieldRefAccess<Heightmap, float[]>("m_oceanDepth");
    static readonly AccessTools.FieldRef<Heightmap, BiomeSector[]> HmCorners =
        AccessTools.FieldRefAccess<Heightmap, BiomeSector[]>("m_cornerBiomes");
    /// <summary>
    /// Grass quality of the clutter system, which scales each kind's amount in RefreshKinds.
    /// </summary>
    static readonly AccessTools.FieldRef<ClutterSystem, ClutterSystem.Quality>
        Quality = AccessTools.FieldRefAccess<ClutterSystem, ClutterSystem.Quality>
            ("m_quality");

    /// <summary>
    /// Worker-only scratch for Build, grown by doubling; each job's result is copied out before the
    /// next job reuses it.
    /// </summary>
    static Vector4[] _buildRows = new Vector4[1024 * 3 * 4];
    static Vector4[] _buildGround = new Vector4[1024 * 4];

    // ---------------------------------------------------------------------
    // Coverage pyramids
    // ---------------------------------------------------------------------

    static readonly float[] Weights = new float[10];
    /// <summary>
    /// Property ids for the coverage switch and texture, and for the material's main texture,
    /// colour and cutoff read in UseCoverage.
    /// </summary>
    static readonly int GrassCoverageId =
        Shader.PropertyToID("_GrassCoverage");
    static readonly int GrassCoverageTexId =
        Shader.PropertyToID("_GrassCoverageTex");
    static readonly int GrassCoverageOnId =
        Shader.PropertyToID("_GrassCoverageOn");
    static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    static readonly int ColorId = Shader.PropertyToID("_Color");
    static readonly int CutoffId = Shader.PropertyToID("_Cutoff");
    /// <summary>
    /// Coverage mips per texture and threshold, shared by every kind using the same pair.
    /// </summary>
    static readonly Dictionary<(Texture, float), CoverageMips> CoverageCache =
        new Dictionary<(Texture, float), CoverageMips>();

    /// <summary>
    /// Own-shade range, logged as its x to y metres and set as _GrassOwnShade while own shading is
    /// on.
    /// </summary>
    internal static readonly Vector4 OwnShadeRange = new Vector4(20f, 40f, 0.5f, 1f);
    static readonly int GrassOwnShadeId = Shader.PropertyToID("_GrassOwnShade");
    static readonly int BeforeSsaoId = Shader.PropertyToID("_GrassBeforeSsao");
    static readonly int AoSmoothId = Shader.PropertyToID("_GrassAoSmooth");
    static readonly int AoBlurId = Shader.PropertyToID("_GrassAoBlur");
    static readonly int AoTexelId = Shader.PropertyToID("_GrassAoTexel");
    static readonly int GrassFootId = Shader.PropertyToID("_GrassFoot");
    /// <summary>
    /// Camera buffer count at the last read; -1 forces the next ReadBuffers to rescan.
    /// </summary>
    static int _readCount = -1;

    static readonly int GrassShadowId = Shader.PropertyToID("_GrassShadow");
    static readonly int GrassShadowEyeId =
        Shader.PropertyToID("_GrassShadowEye");

    // ---------------------------------------------------------------------
    // Shared switches, kept in the domain's data slots
    // ---------------------------------------------------------------------

    internal static bool FarGroundLight {
        // Defaults to on: only a stored false turns it off.
        get => !(AppDomain.CurrentDomain.GetData(
                   "BrateRix.Shared.GpuGrass.farlight") is bool on) || on;
        set => AppDomain.CurrentDomain.SetData(
                   "BrateRix.Shared.GpuGrass.farlight", value);
    }

    internal static Vector4 Thin {
        // Handed to the cull kernel as _Thin and to shaders as _GrassThin; zero when unset.
        get => AppDomain.CurrentDomain.GetData(
                   "BrateRix.Shared.GpuGrass.thin") is Vector4 thin
               ? thin : Vector4.zero;
        set => AppDomain.CurrentDomain.SetData(
                   "BrateRix.Shared.GpuGrass.thin", value);
    }

    // ---------------------------------------------------------------------
    // Election between the mods that carry this code
    // ---------------------------------------------------------------------

    static List<object[]> Offers => SharedElection.Offers(_slot);

    /// <summary>
    /// Each offer is { version, guid, Install, wanted, true, runs }; the fifth element marks an
    /// offer from a copy carrying the buffer checks, and runs defaults to a function returning
    /// true.
    /// </summary>
    internal static void Offer(string guid, Func<bool?> wanted,
            Func<bool> runs = null) {
        Offers.Add(new object[] {
            _version, guid, (Action)Install, wanted, true, runs ?? (() => true)
        });
    }

    /// <summary>
    /// Returns at once if nothing was offered or the domain's elected slot is already set.
    /// </summary>
    internal static void Elect() {
        var offers = Offers;
        if (offers.Count == 0 || AppDomain.CurrentDomain.GetData(
                "BrateRix.Shared.GpuGrass.elected") != null) {
            return;
        }
        // A plugin with _steadyFrameGuid loaded but absent from the offers keeps the grass: the
        // slot is set to "none" so no copy installs.
        if (Chainloader.PluginInfos.ContainsKey(_steadyFrameGuid) &&
                !offers.Exists(o => (string)o[1] == _steadyFrameGuid)) {
            AppDomain.CurrentDomain.SetData(
                "BrateRix.Shared.GpuGrass.elected", "none");
            BepInEx.Logging.Logger.CreateLogSource("GPU grass").LogInfo(
                "An older SteadyFrame draws the grass on the GPU itself; left to it.");
            return;
        }
        SharedElection.Elect(_slot, RunsAt, WithChecks);
    }

    /// <summary>
    /// Prefers an offer carrying the checks over a current best that lacks them; no other
    /// preference is expressed here.
    /// </summary>
    static bool WithChecks(object[] offer, object[] best) =>
        (bool)offer[4] && !(bool)best[4];

    /// <summary>
    /// Runs in the elected copy; when SharedElection.HandedOn reports true, nothing is patched
    /// here.
    /// </summary>
    static void Install() {
        if (SharedElection.HandedOn(_slot, typeof(GpuGrass), RunsAt,
                WithChecks)) {
            return;
        }
        _log = BepInEx.Logging.Logger.CreateLogSource("GPU grass");
        // Gathers every offering mod's opinion so Opinion can combine them.
        _opinions = Offers.ConvertAll(o => (Func<bool?>)o[3]).ToArray();
        var harmony = new Harmony(_harmonyId);
        // Patching is all or nothing: if any class fails, such as the CustomUpdate transpiler
        // finding an unexpected number of draw calls, every patch already applied under this id is
        // removed.
        try {
            foreach (var type in new[] {
                    typeof(Patch_CustomUpdate), typeof(Patch_Pass),
                    typeof(Patch_OnEnable), typeof(Patch_OnDisable),
                    typeof(Patch_Clear), typeof(Patch_SetInstance),
                    typeof(Patch_SetInstances), typeof(Patch_SetBillboard),
                    typeof(Patch_Build), typeof(Patch_FreePatch),
                    typeof(Patch_Regenerate), typeof(Patch_PaintCleared),
                    typeof(Patch_HeightmapOff) }) {
                harmony.CreateClassProcessor(type).Patch();
            }
        } catch (Exception e) {
            harmony.UnpatchSelf();
            _log.LogWarning("The grass is left to the game: " + e.Message);
            return;
        }
        // Publishes the Active check and BuiltAround in domain slots so other copies and mods
        // reach them without referencing this assembly.
        AppDomain.CurrentDomain.SetData("BrateRix.Shared.GpuGrass.active",
            new Func<bool>(() => Active));
        AppDomain.CurrentDomain.SetData("BrateRix.Shared.GpuGrass.around",
            (Func<Vector3, float, object[]>)BuiltAround);
        _log.LogInfo("The grass can be drawn on the GPU (version " + _version +
            "; this copy: " + typeof(GpuGrass).Assembly.GetName().Name + ").");
        TurnOffVcpGrass();
    }

    static void TurnOffVcpGrass() {
        // Runs only when compute shaders exist and the grass is wanted; an entry that is already
        // off, or that VcpApi will not disable, stays as it is.
        if (!VcpApi.Available || !SystemInfo.supportsComputeShaders ||
                !Opinion()) {
            return;
        }
        var off = new List<string>();
        foreach (var fix in VcpGrassFixes) {
            if (VcpApi.FixState(fix) != VcpApi.StateActive) { continue; }
            if (VcpApi.Disable(fix,
                    "the grass is built and drawn on the GPU (shared GPU grass)")) {
                off.Add(fix);
            } else {
                _log.LogInfo("[grass] VCP's " + fix + " stays on: VCP would " +
                    "not turn it off; patches are left to the game's build.");
            }
        }
        if (off.Count > 0) {
            _log.LogInfo("[grass] VCP's " + string.Join(", ", off) +
                " turned off for the session: the GPU grass does their job.");
        }
    }

    /// <summary>
    /// True when the installed copy, in whichever assembly, reports Active; false when nothing
    /// installed.
    /// </summary>
    internal static bool AnyActive {
        get {
            var active = AppDomain.CurrentDomain.GetData(
                "BrateRix.Shared.GpuGrass.active") as Func<bool>;
            return active != null && active();
        }
    }

    // Any no wins; otherwise any yes.
    static bool Opinion() {
        // Any false wins at once, otherwise the result is true if at least one opinion said true;
        // null and throwing opinions abstain, so an empty list gives false.
        bool any = false;
        foreach (var opinion in _opinions) {
            bool? said = null;
            try {
                said = opinion();
            } catch {
            }
            if (said == false) { return false; }
            any |= said.GetValueOrDefault();
        }
        return any;
    }

    /// <summary>
    /// Returns the GPU material copy for a registered grass renderer, or null for unknown or
    /// non-grass renderers.
    /// </summary>
    internal static Material CopyOf(InstanceRenderer r) {
        if (!Patches.TryGetValue(r, out var p) || !p.Grass) { return null; }
        return p.Kind.Copy;
    }

    // ---------------------------------------------------------------------
    // Setup and teardown
    // ---------------------------------------------------------------------

    static bool Init() {
        // A load error leaves everything else uncreated and returns false, so _ready stays false
        // and the grass stays the game's.
        string error = GrassBundle.Load();
        if (error != null) {
            GrassBundle.Unload();
            _log.LogWarning("[grass] GPU drawing unavailable (" + error +
                "); grass drawn the game's way.");
            return false;
        }
        // The Free stacks are created here, so Allocate must not run before Init.
        for (int c = 0; c < Classes; c++) { Free[c] = new Stack<int>(); }
        var cs = GrassBundle.Kernels;
        _cull = cs.FindKernel("Cull");
        _expand = cs.FindKernel("Expand");
        _invert = cs.FindKernel("Invert");
        _copy = cs.FindKernel("Copy");
        InitCoverage(cs);
        InitSunShadows();
        _patches = new GraphicsBuffer(GraphicsBuffer.Target.Structured,
            MaxPatches, Marshal.SizeOf<PatchGpu>());
        // Zeroes the whole table so ids never written read as inactive, flag bit 1 clear.
        _patches.SetData(new PatchGpu[MaxPatches]);
        // Per patch two floats of state (lod count, first-frame flag), four uints of draw record,
        // and the two halves of indirect args.
        _state = new GraphicsBuffer(GraphicsBuffer.Target.Structured,
            MaxPatches, 8);
        _draw = new GraphicsBuffer(GraphicsBuffer.Target.Structured,
            MaxPatches, 16);
        _args = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments,
            5 * 2 * MaxKinds, 4);
        _kindBase = new GraphicsBuffer(GraphicsBuffer.Target.Structured,
            MaxKinds, 4);
        _layer = LayerMask.NameToLayer("InstanceRenderer");
        // Every game-uploaded instance gets a straight-up ground normal from these rows.
        for (int i = 0; i < Sky.Length; i++) {
            Sky[i] = new Vector4(0f, 1f, 0f, 0f);
        }
        // Grow needs the Copy kernel, so it comes after the kernel lookups.
        Grow(StartSlots);
        _log.LogInfo("[grass] GPU drawing ready (" +
            SystemInfo.graphicsDeviceType + ")");
        return true;
    }

    /// <summary>
    /// Tears everything down so the next wanted pass runs Init again; kind material copies are
    /// destroyed and the game is asked to regenerate grass it had left to the worker.
    /// </summary>
    internal static void ResetState() {
        _ready = false;
        _tried = false;
        foreach (var buffer in new[] { _objectToWorld, _worldToObject, _ground,
                _visible, _invertRecords, _patches, _state, _draw, _args,
                _kindBase }) {
            buffer?.Release();
        }
        _kindBase = null;
        _args = null;
        _draw = null;
        _state = null;
        _patches = null;
        _invertRecords = null;
        _visible = null;
        _ground = null;
        _worldToObject = null;
        _objectToWorld = null;
        foreach (var kind in KindList) {
            if (kind.Copy != null) { UnityEngine.Object.Destroy(kind.Copy); }
        }
        Patches.Clear();
        Kinds.Clear();
        KindList.Clear();
        FreeKinds.Clear();
        GrassMaterials.Clear();
        FreeIds.Clear();
        _sliceAt = _inverts = _invertRecordCapacity = _visibleCapacity =
            _capacity = _top = _idTop = 0;
        _kindsDirty = true;
        // Built patches had their grass kinds stripped from the game's build, so the game must
        // regenerate them now that the GPU copy goes away.
        if (Built.Count > 0 && ClutterSystem.instance != null) {
            ClutterSystem.instance.ResetGrass(Vector3.zero, float.MaxValue);
        }
        _buildOn = _buildLast = _lean = _activeLast = false;
        LeftToGame.Clear();
        Changed.Clear();
        PassList.Clear();
        InPass.Clear();
        // false: the buffers are already released, so the built entries are dropped without
        // writing to the card.
        ClearBuilt(false);
        GrassBundle.Unload();
        // Zeroed globals switch the shader features off again.
        Shader.SetGlobalVector(FarGrassId, Vector4.zero);
        Shader.SetGlobalVector(GrassThinId, Vector4.zero);
        Shader.SetGlobalVector(GrassProbeId, Vector4.zero);
        ResetCoverage();
        ResetSunShadows();
        ResetOwnShade();
        GrassCheck.ResetState();
        GrassSnapshot.ResetState();
    }

    /// <summary>
    /// Allocates larger matrix and ground buffers, copies the old contents on the card, releases
    /// the old ones, then rebinds the globals because the buffer objects changed.
    /// </summary>
    static void Grow(int capacity) {
        var oldObjectToWorld = _objectToWorld;
        var oldWorldToObject = _worldToObject;
        var oldGround = _ground;
        int oldCapacity = _capacity;
        _capacity = capacity;
        _objectToWorld = new GraphicsBuffer(GraphicsBuffer.Target.Structured,
            capacity * 3, 16);
        _worldToObject = new GraphicsBuffer(GraphicsBuffer.Target.Structured,
            capacity * 3, 16);
        _ground = new GraphicsBuffer(GraphicsBuffer.Target.Structured,
            capacity, 16);
        // On the first call from Init there is nothing to copy.
        if (oldObjectToWorld != null) {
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
    /// Copies count float4 elements between two structured buffers with the Copy kernel, in groups
    /// of 256 capped at 4096 groups.
    /// </summary>
    static void CopyOnCard(GraphicsBuffer from, GraphicsBuffer to, int count) {
        var cs = GrassBundle.Kernels;
        cs.SetInt("_CopyCount", count);
        cs.SetBuffer(_copy, "_CopySource", from);
        cs.SetBuffer(_copy, "_CopyDest", to);
        // e.g. 1000 elements give (1000 + 255) / 256 = 4 groups.
        cs.Dispatch(_copy, Math.Min(4096, (count + 255) / 256), 1, 1);
    }

    /// <summary>
    /// Smallest class whose size 1 &lt;&lt; (c + 4) holds count: 16 gives 0 (16 slots), 17 gives 1
    /// (32), 100 gives 3 (128); zero or negative counts give 0.
    /// </summary>
    static int ClassOf(int count) {
        int c = 0;
        while (1 << (c + MinClass) < count) { c++; }
        return c;
    }

    /// <summary>
    /// Takes a freed block of the right class, else cuts one at _top, doubling the book first when
    /// the block would not fit.
    /// </summary>
    static void Allocate(Patch p, int count) {
        int c = ClassOf(count);
        int size = 1 << (c + MinClass);
        // A reused block keeps whatever rows it held; Store overwrites the part it uses.
        if (Free[c].Count > 0) {
            p.Slot = Free[c].Pop();
            p.Capacity = size;
            return;
        }
        // e.g. _top 524280 with a 64-slot block passes 524288, so the book grows to 1048576 before
        // the block is cut.
        if (_top + size > _capacity) {
            _regrowths++;
            Grow(_capacity * 2);
        }
        p.Slot = _top;
        p.Capacity = size;
        _top += size;
    }

    /// <summary>
    /// Capacity is always a class size, so ClassOf maps it back to the same stack it came from.
    /// </summary>
    static void Deallocate(Patch p) {
        if (p.Slot >= 0) { Free[ClassOf(p.Capacity)].Push(p.Slot); }
        p.Slot = -1;
        p.Capacity = 0;
    }

    /// <summary>
    /// Looks the shader name up once per material and caches the answer.
    /// </summary>
    static bool IsGrass(Material m) {
        if (!GrassMaterials.TryGetValue(m, out bool grass)) {
            grass = m.shader != null && m.shader.name == "Custom/Grass";
            GrassMaterials[m] = grass;
        }
        return grass;
    }

    // ---------------------------------------------------------------------
    // The renderers' own tick
    // ---------------------------------------------------------------------

    static bool Before(InstanceRenderer r) {
        // Prefix of the renderer's own update: true lets the game's CustomUpdate run. Before Init
        // nothing is intercepted.
        if (!_ready) { return true; }
        // First sight of a renderer: register it, and keep non-grass ones as left to the game so
        // lean passes still visit them.
        if (!Patches.TryGetValue(r, out var p)) {
            p = Register(r);
            Patches.Add(r, p);
            if (!p.Grass) { LeftToGame.Add(r); }
        }
        if (!p.Grass) { return true; }
        // A kind whose mesh or material was destroyed is no longer drawn, and its renderers skip
        // the game's update as well.
        if (p.Kind.Gone) { return false; }
        int count = InstanceCount(r);
        // Uploads when something marked the patch dirty or the instance count drifted; a renderer
        // without a mesh skips its update instead.
        if (p.Dirty || count != p.Uploaded) {
            if (r.m_mesh == null) { return false; }
            Upload(p, r, count);
        }
        // While inactive the upload keeps the book current, but the game still draws as usual.
        if (!Active) { return true; }
        // State is pushed only when marked, which happens at registration and when the pass turns
        // active.
        if (p.StateDirty) {
            OneState[0] = new Vector2(LodCount(r), FirstFrame(r) ? 1f : 0f);
            _state.SetData(OneState, 0, p.Id, 1);
            p.StateDirty = false;
        }
        // When active, the game's update runs only if GameLogicToo; its draws still come through
        // Draw and are skipped there.
        return GameLogicToo;
    }

    /// <summary>
    /// Incomplete or non-grass renderers get a patch with Grass false; so does a grass renderer
    /// whose kind or id could not be had because a limit was reached.
    /// </summary>
    static Patch Register(InstanceRenderer r) {
        var p = new Patch();
        if (r.m_mesh == null || r.m_material == null || !IsGrass(r.m_material)) {
            return p;
        }
        var kind = KindFor(r.m_mesh, r.m_material, r.m_shadowCasting);
        if (kind != null) { Join(p, kind); }
        return p;
    }

    /// <summary>
    /// Finds or creates the kind for a mesh, material, shadow mode and layer, with its own material
    /// copy on the bundle shader; null once MaxKinds kinds exist and none is free.
    /// </summary>
    static Kind KindFor(Mesh mesh, Material material, ShadowCastingMode shadows) {
        var key = new KindKey(mesh, material, shadows, _layer);
        if (Kinds.TryGetValue(key, out var kind)) { return kind; }
        if (FreeKinds.Count == 0 && KindList.Count == MaxKinds) {
            _overflow++;
            return null;
        }
        // The index reuses a retired kind's slot when there is one, else appends.
        kind = new Kind {
            Mesh = mesh, Original = material, Shadows = shadows, Layer = _layer,
            Index = FreeKinds.Count > 0 ? FreeKinds.Pop() : KindList.Count,
            Key = key, Name = mesh.name,
            Extent = mesh.bounds.extents.magnitude,
            Copy = new Material(material) {
                shader = GrassBundle.Shader,
                name = material.name + " (GPU grass)"
            },
            Block = new MaterialPropertyBlock(),
            ShadowBlock = new MaterialPropertyBlock()
        };
        // Copies the original's property values onto the copy now that it runs the bundle shader.
        kind.Copy.CopyPropertiesFromMaterial(material);
        // _GrassFoot tells the shader whether uv v rises from the mesh's base to its top.
        kind.Block.SetFloat(GrassFootId, HasFoot(mesh) ? 1f : 0f);
        Kinds.Add(key, kind);
        // A fresh index appends; a reused one overwrites the retired kind in place.
        if (kind.Index == KindList.Count) {
            KindList.Add(kind);
        } else {
            KindList[kind.Index] = kind;
        }
        return kind;
    }

    /// <summary>
    /// Gives the patch an id, reusing freed ids first, and adds it to the kind; false, counted as
    /// overflow, once all MaxPatches ids are in use.
    /// </summary>
    static bool Join(Patch p, Kind k) {
        if (FreeIds.Count > 0) {
            p.Id = FreeIds.Pop();
        } else if (_idTop < MaxPatches) {
            p.Id = _idTop++;
        } else {
            _overflow++;
            return false;
        }
        p.Grass = true;
        p.Kind = k;
        // Member is the patch's index in Members, which ForgetPatch uses to remove it in constant
        // time.
        p.Member = k.Members.Count;
        k.Members.Add(p);
        return true;
    }

    /// <summary>
    /// Copies the renderer's matrices into Rows and derives a bounding sphere for the cull from a
    /// box around the instances.
    /// </summary>
    static void Upload(Patch p, InstanceRenderer r, int total) {
        var matrices = Matrices(r);
        float extent = r.m_mesh.bounds.extents.magnitude;
        var min = new Vector3(9999999f, 9999999f, 9999999f);
        var max = new Vector3(-9999999f, -9999999f, -9999999f);
        for (int i = 0; i < total; i++) {
            var m = matrices[i];
            var position = new Vector3(m.m03, m.m13, m.m23);
            var scale = m.lossyScale;
            // Reach is the largest axis scale times the mesh extent: scale (1, 2, 1) and extent
            // 0.5 give 1, so an instance at x = 10 widens the box to 9..11.
            float reach = Mathf.Max(Mathf.Max(scale.x, scale.y), scale.z) * extent;
            min = Vector3.Min(min, position - Vector3.one * reach);
            max = Vector3.Max(max, position + Vector3.one * reach);
            Rows[i * 3] = new Vector4(m.m00, m.m01, m.m02, m.m03);
            Rows[i * 3 + 1] = new Vector4(m.m10, m.m11, m.m12, m.m13);
            Rows[i * 3 + 2] = new Vector4(m.m20, m.m21, m.m22, m.m23);
        }
        // Sphere around the box: instances at x 0 and 10 with reach 1 give a box from -1 to 11,
        // centre 5, radius the half-diagonal.
        var center = (min + max) * 0.5f;
        Store(p, Rows, Sky, 0, total, center, (max - center).magnitude,
            r.transform.position, r.m_lodMinDistance, r.m_lodMaxDistance,
            FlagsOf(r));
    }

    /// <summary>
    /// Bits 1 and 2 are always set, 4 when the renderer uses lod and 8 for XZ-only lod distance;
    /// the audit reads bit 1 as a live table entry.
    /// </summary>
    static uint FlagsOf(InstanceRenderer r) =>
        (uint)(3 | (r.m_useLod ? 4 : 0) | (r.m_useXZLodDistance ? 8 : 0));

    /// <summary>
    /// Writes a patch's rows and ground rows to its slot, queues their inverse and rewrites its
    /// table entry; the rows are read from index first on, total instances long.
    /// </summary>
    static void Store(Patch p, Vector4[] rows, Vector4[] ground, int first,
            int total, Vector3 center, float radius, Vector3 at, float lodMin,
            float lodMax, uint flags) {
        // Reallocates only without a slot or when the block is too small: capacity 64 with 70
        // instances moves to a 128 block, while shrinking keeps the block.
        if (total > 0 && (p.Slot < 0 || total > p.Capacity)) {
            Deallocate(p);
            Allocate(p, total);
        }
        if (total > 0) {
            _objectToWorld.SetData(rows, first * 3, p.Slot * 3, total * 3);
            _ground.SetData(ground, first, p.Slot, total);
            // Makes room for one more four-uint record by doubling the array.
            if (_inverts * 4 + 4 > _invertData.Length) {
                Array.Resize(ref _invertData, _invertData.Length * 2);
            }
            // The Invert kernel fills _worldToObject for these slots in EndPass, before the cull
            // runs.
            _invertData[_inverts * 4] = (uint)p.Slot;
            _invertData[_inverts * 4 + 1] = (uint)total;
            _inverts++;
        }
        p.Center = center;
        p.Radius = radius;
        // One lod-using patch marks its whole kind as fading; nothing here clears it.
        if ((flags & 4u) != 0u) { p.Kind.Fades = true; }
        // Applied as a delta: 200 uploaded before and 150 now lower the kind total by 50.
        p.Kind.Total += total - p.Uploaded;
        p.Kind.BoundsDirty = true;
        _kindsDirty = true;
        p.Uploaded = total;
        p.Dirty = false;
        _uploads++;
        _uploadedInstances += total;
        // A slot of -1, which only happens with total 0, is written as 0 because the field is
        // unsigned.
        OnePatch[0] = new PatchGpu {
            Sphere = new Vector4(p.Center.x, p.Center.y, p.Center.z, p.Radius),
            Position = new Vector4(at.x, at.y, at.z, lodMin),
            LodMax = lodMax, Flags = flags, Count = (uint)total,
            Slot = (uint)Math.Max(p.Slot, 0), Kind = (uint)p.Kind.Index
        };
        _patches.SetData(OnePatch, 0, p.Id, 1);
    }

    /// <summary>
    /// Called when a renderer is disabled; its patch frees its id and slot, and a later enable
    /// registers it again through Before.
    /// </summary>
    static void Forget(InstanceRenderer r) {
        if (!_ready || !Patches.TryGetValue(r, out var p)) { return; }
        Patches.Remove(r);
        if (!p.Grass) {
            LeftToGame.Remove(r);
            return;
        }
        ForgetPatch(p);
    }

    /// <summary>
    /// Zeroes the table entry so the id reads as inactive, recycles id and slot, and swap-removes
    /// the patch from its kind by moving the last member into its place.
    /// </summary>
    static void ForgetPatch(Patch p) {
        OnePatch[0] = default(PatchGpu);
        _patches.SetData(OnePatch, 0, p.Id, 1);
        FreeIds.Push(p.Id);
        Deallocate(p);
        var kind = p.Kind;
        kind.Total -= p.Uploaded;
        // When p is itself the last member it is written onto itself and then dropped by the
        // RemoveAt.
        var last = kind.Members[kind.Members.Count - 1];
        kind.Members[p.Member] = last;
        last.Member = p.Member;
        kind.Members.RemoveAt(kind.Members.Count - 1);
        kind.BoundsDirty = true;
        _kindsDirty = true;
    }

    /// <summary>
    /// Marks a registered grass renderer for re-upload; it joins Changed only on the first mark, so
    /// a renderer touched many times is queued once.
    /// </summary>
    static void Touch(InstanceRenderer r) {
        if (!Patches.TryGetValue(r, out var p) || !p.Grass) { return; }
        if (!p.Dirty && _activeLast) { Changed.Add(r); }
        p.Dirty = true;
    }

    /// <summary>
    /// A newly enabled renderer is queued so a lean pass visits it and Before registers it.
    /// </summary>
    static void Born(InstanceRenderer r) {
        if (_activeLast) { Changed.Add(r); }
    }

    // Stands in for the renderer's DrawMeshInstanced calls.
    public static void Draw(Mesh mesh, int submesh, Material material,
            Matrix4x4[] matrices, int count, MaterialPropertyBlock props,
            ShadowCastingMode shadows, bool receive, int layer,
            InstanceRenderer self) {
        // Inactive, unknown or non-grass renderers draw the game's way; grass drawn on the GPU is
        // skipped here except on frames GrassCheck compares.
        Patch p = null;
        if (!Active || !Patches.TryGetValue(self, out p) || !p.Grass) {
            Graphics.DrawMeshInstanced(mesh, submesh, material, matrices, count,
                props, shadows, receive, layer);
            return;
        }
        if (GrassCheck.Frame) {
            GrassCheck.DrawGame(mesh, material, p.Kind.Copy, matrices, count,
                shadows, receive, layer);
        }
    }

    // ---------------------------------------------------------------------
    // The pass
    // ---------------------------------------------------------------------

    static void BeginPass() {
        // Starts each renderer pass: polls the opinions, runs Init once, manages the built grass
        // and picks the lean or the full renderer list.
        _lean = false;
        _wanted = Opinion();
        // Losing the vote tears down everything Init built; a later yes runs Init again.
        if (!Wanted) {
            if (_tried) { ResetState(); }
            _activeLast = false;
            _buildOn = false;
            return;
        }
        // Init runs once until ResetState clears _tried; a failed Init leaves the grass inactive
        // until such a reset.
        if (!_tried) {
            _tried = true;
            _ready = Init();
        }
        bool active = Active;
        // On turning active every patch pushes its state again, as it may have changed while the
        // game ran alone.
        if (active && !_activeLast) {
            foreach (var p in Patches.Values) { p.StateDirty = true; }
        }
        BuildPass(active);
        // Lean only from the second active pass on, since Changed is collected only after an
        // active pass.
        _lean = active && _activeLast && !GameLogicToo;
        _activeLast = active;
        if (_lean) {
            GatherPass();
        } else {
            // Changed is consumed only by a lean pass; clearing it otherwise keeps it from
            // growing.
            Changed.Clear();
        }
        if (active) { GrassCheck.BeginPass(); }
    }

    // The renderers left to the game, the ones touched since the last pass,
    // and a rolling slice of all the others.
    static void GatherPass() {
        // Builds the lean list: renderers left to the game, renderers touched since the last pass,
        // and a rolling slice from which only unregistered or out-of-date grass renderers are
        // taken.
        PassList.Clear();
        InPass.Clear();
        foreach (var updater in LeftToGame) {
            PassList.Add(updater);
            InPass.Add(updater);
        }
        foreach (var r in Changed) {
            if (r != null && r.isActiveAndEnabled && InPass.Add(r)) {
                PassList.Add(r);
            }
        }
        Changed.Clear();
        var all = InstanceRenderer.Instances;
        // all.Count / SliceOf + 1 steps, so at least one renderer per pass even with fewer than
        // 64.
        for (int n = all.Count == 0 ? 0 : all.Count / SliceOf + 1; n > 0; n--) {
            if (_sliceAt >= all.Count) { _sliceAt = 0; }
            var r = (InstanceRenderer)all[_sliceAt++];
            // Unregistered renderers need Before to register them; registered grass needs it only
            // when dirty or its count changed.
            if (!Patches.TryGetValue(r, out var p) ||
                    p.Grass && (p.Dirty || InstanceCount(r) != p.Uploaded)) {
                if (InPass.Add(r)) { PassList.Add(r); }
            }
        }
    }

    /// <summary>
    /// Stands in for the AddRange of the game's pass: during a lean pass the renderer list is
    /// replaced by PassList, any other source is added unchanged.
    /// </summary>
    public static void AddToPass(List<IMonoUpdater> container,
            IEnumerable<IMonoUpdater> source) {
        container.AddRange(
            _lean && ReferenceEquals(source, InstanceRenderer.Instances)
                ? PassList : source);
    }

    /// <summary>
    /// Keeps a structured buffer at least needed elements long; a new one is allocated with the old
    /// contents lost and rebound as a global when a name is given.
    /// </summary>
    static void Ensure(ref GraphicsBuffer buffer, ref int capacity, int needed,
            int stride, string global) {
        if (buffer != null && capacity >= needed) { return; }
        buffer?.Release();
        // e.g. capacity 0, need 10: 1024; capacity 1024, need 1500: 2048; capacity 2048, need
        // 5000: 5000.
        capacity = Math.Max(needed, Math.Max(capacity * 2, 1024));
        buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, capacity,
            stride);
        if (global != null) { Shader.SetGlobalBuffer(global, buffer); }
    }

    /// <summary>
    /// Runs after the renderer pass: finishes queued inverses, then with a main camera culls every
    /// patch, expands survivors into _visible and issues one indirect draw per kind.
    /// </summary>
    static void EndPass(float deltaTime) {
        if (!_ready) { return; }
        var cs = GrassBundle.Kernels;
        // Inverts run even when inactive, so the book stays consistent for the next active frame.
        if (_inverts > 0) {
            Ensure(ref _invertRecords, ref _invertRecordCapacity, _inverts, 16,
                null);
            _invertRecords.SetData(_invertData, 0, 0, _inverts * 4);
            cs.SetBuffer(_invert, "_Records", _invertRecords);
            cs.SetBuffer(_invert, "_ObjectToWorld", _objectToWorld);
            cs.SetBuffer(_invert, "_WorldToObject", _worldToObject);
            cs.SetInt("_RecordCount", _inverts);
            // One thread group per record.
            cs.Dispatch(_invert, _inverts, 1, 1);
            _inverts = 0;
        }
        // Nothing to draw: the own-shade and shadow buffers come off the camera and the sun.
        if (!Active || _idTop == 0) {
            RemoveOwnShadeBuffers();
            ShadowOn(null, null);
            return;
        }
        var camera = Utils.GetMainCamera();
        var planes = Utils.GetMainCameraFrustumPlanes();
        if (camera == null || planes == null) {
            RemoveOwnShadeBuffers();
            ShadowOn(null, null);
            return;
        }
        _frames++;
        int kinds = KindList.Count;
        // Bases are prefix sums of kind totals: totals 100, 50 and 200 give bases 0, 100 and 150
        // and a total of 350.
        if (_kindsDirty) {
            long total = 0;
            for (int k = 0; k < kinds; k++) {
                KindList[k].Base = (int)total;
                KindBases[k] = (uint)total;
                total += KindList[k].Total;
            }
            _kindBase.SetData(KindBases, 0, 0, kinds);
            // The visible list holds a camera half and a shadow half, so 350 instances need 700
            // entries; at least 1 so an empty book still allocates.
            Ensure(ref _visible, ref _visibleCapacity,
                (int)Math.Max(total * 2, 1), 4, "_GrassVisible");
            // Shadow survivors start right after the camera half.
            _shadowBase = (uint)total;
            _kindsDirty = false;
        }
        for (int k = 0; k < kinds; k++) {
            var kind = KindList[k];
            // Each frame a kind is checked for a destroyed mesh or material; once Gone, it stays
            // so.
            if (!kind.Gone && (kind.Mesh == null || kind.Original == null)) {
                kind.Gone = true;
                _log.LogInfo("[grass] the mesh or material of grass '" +
                    kind.Name + "' was destroyed (another mod's grass?); its " +
                    kind.Members.Count + " patches are no longer drawn");
            }
            if (kind.Gone) {
                // Retired once its last patch is gone: it leaves Kinds, its copy is destroyed and
                // its index is offered to KindFor. Its args stay zero meanwhile.
                if (!kind.Retired && kind.Members.Count == 0) {
                    Kinds.Remove(kind.Key);
                    if (kind.Copy != null) { UnityEngine.Object.Destroy(kind.Copy); }
                    kind.Retired = true;
                    FreeKinds.Push(kind.Index);
                }
                // Zero args in both halves draw nothing for this kind.
                Array.Clear(ArgsData, k * 5, 5);
                Array.Clear(ArgsData, (MaxKinds + k) * 5, 5);
            } else {
                var mesh = kind.Mesh;
                // Index count, instance count zeroed for the cull kernel to fill, first index,
                // base vertex and start instance, for submesh 0.
                ArgsData[k * 5] = mesh.GetIndexCount(0);
                ArgsData[k * 5 + 1] = 0u;
                ArgsData[k * 5 + 2] = mesh.GetIndexStart(0);
                ArgsData[k * 5 + 3] = mesh.GetBaseVertex(0);
                ArgsData[k * 5 + 4] = 0u;
                // The shadow half starts as a copy of the camera half.
                Array.Copy(ArgsData, k * 5, ArgsData, (MaxKinds + k) * 5, 5);
            }
        }
        // Only the first kinds blocks of each half are uploaded.
        _args.SetData(ArgsData, 0, 0, kinds * 5);
        _args.SetData(ArgsData, MaxKinds * 5, MaxKinds * 5, kinds * 5);
        for (int i = 0; i < 6; i++) {
            Planes[i] = new Vector4(planes[i].normal.x, planes[i].normal.y,
                planes[i].normal.z, planes[i].distance);
        }
        var eye = camera.transform.position;
        cs.SetVectorArray("_Planes", Planes);
        cs.SetVector("_Camera", new Vector4(eye.x, eye.y, eye.z, deltaTime));
        // Thinning and probe culling are off while GameLogicToo.
        var thin = GameLogicToo ? Vector4.zero : Thin;
        cs.SetVector("_Thin", thin);
        Shader.SetGlobalVector(GrassThinId, thin);
        Shader.SetGlobalVector(GrassProbeId, GameLogicToo
            ? Vector4.zero : new Vector4(ProbeCull, 0f, 0f, 0f));
        // Coverage mips only when switched on, outside GameLogicToo and when supported.
        bool coverage = Coverage && !GameLogicToo && _coverageReady;
        Shader.SetGlobalFloat(GrassCoverageId, coverage ? 1f : 0f);
        Shader.SetGlobalVector(FarGrassId,
            FarGroundLight ? FarGrass : Vector4.zero);
        UpdateOwnShade(camera);
        // Sets the shadow cull inputs before the cull runs; a reach of 0 turns the near-grass
        // shadows off.
        float reach = PrepareSunShadows(cs, camera);
        cs.SetInt("_PatchCount", _idTop);
        cs.SetBuffer(_cull, "_Patches", _patches);
        cs.SetBuffer(_cull, "_State", _state);
        cs.SetBuffer(_cull, "_Draw", _draw);
        cs.SetBuffer(_cull, "_Args", _args);
        cs.SetBuffer(_cull, "_KindBase", _kindBase);
        // 64 patches per group: 100 ids give 2 groups.
        cs.Dispatch(_cull, (_idTop + 63) / 64, 1, 1);
        cs.SetBuffer(_expand, "_Draw", _draw);
        cs.SetBuffer(_expand, "_Visible", _visible);
        // One group per patch id for the camera records.
        cs.Dispatch(_expand, _idTop, 1, 1);
        // Second expand, from the shadow records, before the camera draws below.
        DrawSunShadows(cs, camera, reach);
        foreach (var kind in KindList) {
            if (kind.Total == 0 || kind.Gone) { continue; }
            // Kind bounds are the union of its uploaded patches' boxes, recomputed only after a
            // patch changed.
            if (kind.BoundsDirty) {
                var min = Vector3.one * float.MaxValue;
                var max = Vector3.one * float.MinValue;
                foreach (var p in kind.Members) {
                    if (p.Uploaded == 0) { continue; }
                    min = Vector3.Min(min, p.Center - Vector3.one * p.Radius);
                    max = Vector3.Max(max, p.Center + Vector3.one * p.Radius);
                }
                kind.Bounds = new Bounds((min + max) * 0.5f, max - min);
                kind.BoundsDirty = false;
            }
            // Refreshes the copy from the original each frame so changes to the game's material
            // carry over.
            kind.Copy.CopyPropertiesFromMaterial(kind.Original);
            // Where this kind's instances start in _visible.
            kind.Block.SetInteger(GrassFirst, kind.Base);
            kind.Block.SetFloat(GrassThinOnId, kind.Fades ? 1f : 0f);
            if (coverage) { UseCoverage(kind); }
            var rp = new RenderParams(kind.Copy) {
                worldBounds = kind.Bounds,
                matProps = kind.Block,
                shadowCastingMode = kind.Shadows,
                receiveShadows = true,
                layer = kind.Layer,
                camera = GrassCheck.Frame ? GrassCheck.Gpu : null,
                lightProbeUsage = LightProbeUsage.BlendProbes,
                reflectionProbeUsage = ReflectionProbeUsage.BlendProbes,
                motionVectorMode = MotionVectorGenerationMode.Camera
            };
            // One command taken from the kind's own block of _args.
            Graphics.RenderMeshIndirect(in rp, kind.Mesh, _args, 1, kind.Index);
        }
        AuditIfDue();
        // Reads the args back, 20 bytes per kind, when a report is due and none is pending; the
        // second uint of each block is the instance count the cull wrote.
        if (!_readbackPending && Time.realtimeSinceStartup >= _nextReport) {
            _readbackPending = true;
            AsyncGPUReadback.Request(_args, kinds * 20, 0, request => {
                _readbackPending = false;
                if (request.hasError) { return; }
                var data = request.GetData<uint>(0);
                uint drawn = 0;
                for (int k = 0; k < data.Length / 5; k++) {
                    drawn += data[k * 5 + 1];
                }
                _lastDrawn = drawn;
            });
        }
    }

    /// <summary>
    /// Ticks the checks and snapshots; every 600 s of real time, while GameLogicToo holds or
    /// GrassCheck asks for buffer checks, logs the book's counters.
    /// </summary>
    internal static void LateTick() {
        if (!_ready) { return; }
        bool frame = GrassCheck.Frame;
        GrassCheck.LateUpdate();
        GrassSnapshot.LateUpdate(Active, frame);
        if (Time.realtimeSinceStartup < _nextReport ||
                !GameLogicToo && !GrassCheck.BuffersCheck) {
            return;
        }
        _nextReport = Time.realtimeSinceStartup + 600f;
        _log.LogInfo("[grass] GPU drawing " + (Active ? "on" : "off") +
            ": patches " + (_idTop - FreeIds.Count) + " in " +
            (KindList.Count - FreeKinds.Count) + " kinds, slots " + _top + "/" +
            _capacity + " (grown " + _regrowths + "), uploads " + _uploads +
            " (" + _uploadedInstances + " instances), " + _lastDrawn +
            " instances drawn in the last sampled frame, " + _frames +
            " frames, over limits " + _overflow);
    }

    // ---------------------------------------------------------------------
    // Patches built here instead of by the game
    // ---------------------------------------------------------------------

    static void BuildPass(bool on) {
        // Decides each pass whether newly generated clutter patches get their grass from the
        // worker, and pumps jobs while the pass is on.
        var cs = ClutterSystem.instance;
        // A different ClutterSystem invalidates every built patch and terrain copy.
        if (!ReferenceEquals(cs, _buildFor)) {
            ClearBuilt(true);
            _buildFor = cs;
            _buildLast = false;
        }
        // Building needs an active pass and nothing holding it back: GameLogicToo, BuildPaused, a
        // failed build, the clutter system's menu mode or another mod patching the build.
        bool build = on && !GameLogicToo && !BuildPaused && !_buildBroken &&
            cs != null && !cs.m_menuHack && !ForeignBuild(cs);
        if (build != _buildLast) {
            _buildLast = build;
            // Turning off with built patches makes the game regenerate all grass, so no cell stays
            // without its stripped kinds.
            if (!build && Built.Count > 0 && cs != null) {
                cs.ResetGrass(Vector3.zero, float.MaxValue);
            }
        }
        _buildOn = build;
        // Pumps while the pass is on even if building is off, so queued and finished jobs still
        // drain.
        if (on && (Waiting.Count > 0 || Built.Count > 0)) { PumpBuild(); }
    }

    // Another mod that patches the game's grass build keeps it.
    static bool ForeignBuild(ClutterSystem cs) {
        // Checks once per ClutterSystem which Harmony owners patch the build or AddInstance; any
        // foreign owner keeps the build with the game.
        if (ReferenceEquals(_foreignChecked, cs)) { return _foreign; }
        _foreignChecked = cs;
        var owners = new HashSet<string>();
        foreach (var method in new MethodBase[] {
                AccessTools.Method(typeof(ClutterSystem), "GenerateVegPatch"),
                AccessTools.Method(typeof(InstanceRenderer), "AddInstance",
                    new[] { typeof(Vector3), typeof(Quaternion), typeof(float) }),
                AccessTools.Method(typeof(InstanceRenderer), "AddInstance",
                    new[] { typeof(Matrix4x4) }) }) {
            var info = method == null ? null : Harmony.GetPatchInfo(method);
            if (info == null) { continue; }
            foreach (var owner in info.Owners) {
                // This class's own patches and owners with that prefix are ignored.
                if (owner == _harmonyId || owner.StartsWith("farlands.stand")) {
                    continue;
                }
                // That owner counts only when at least one of its patches is one VcpApi does not
                // know as idle.
                if (owner == "MidnightsFX.ValheimCommunityPatch" &&
                        VcpIdle(info)) {
                    continue;
                }
                owners.Add(owner);
            }
        }
        _foreign = owners.Count > 0;
        if (_foreign) {
            _log.LogWarning("[grass] patches are left to the game's build: " +
                string.Join(", ", owners) + " patch it");
        }
        return _foreign;
    }

    /// <summary>
    /// True when every patch of that owner on the method is one VcpApi reports as idle.
    /// </summary>
    static bool VcpIdle(HarmonyLib.Patches info) {
        foreach (var list in new[] { info.Prefixes, info.Postfixes,
                info.Transpilers, info.Finalizers }) {
            foreach (var patch in list) {
                if (patch.owner == "MidnightsFX.ValheimCommunityPatch" &&
                        !VcpApi.KnownIdle(patch)) {
                    return false;
                }
            }
        }
        return true;
    }

    static void PumpBuild() {
        // Spends the budget first handing waiting jobs to the worker, then applying finished ones;
        // the do-while applies at least one finished job per call even when dispatch used the
        // whole budget.
        float budget = Waiting.Count + ToBuild.Count + Finished.Count >
            BuildBacklog ? BuildBacklogBudgetMs : BuildBudgetMs;
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        double Spent() =>
            (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000d /
            System.Diagnostics.Stopwatch.Frequency;
        while (Waiting.Count > 0 && Spent() < budget) {
            var job = Waiting.Dequeue();
            // A job whose patch was freed or rebuilt since is dropped here.
            if (!Current(job)) { continue; }
            // Terrain is copied on the main thread; the worker reads only these copies.
            Prepare(job);
            // The worker starts with the first job.
            if (_worker == null) {
                _worker = new Thread(WorkerLoop) {
                    IsBackground = true,
                    Name = "GPU grass build",
                    Priority = System.Threading.ThreadPriority.BelowNormal
                };
                _worker.Start();
            }
            // The pulse wakes the worker waiting in WorkerLoop.
            lock (ToBuild) {
                ToBuild.Enqueue(job);
                Monitor.Pulse(ToBuild);
            }
        }
        do {
            BuildJob done;
            lock (Finished) {
                if (Finished.Count == 0) { break; }
                done = Finished.Dequeue();
            }
            // The first error switches building off; later errors are only skipped.
            if (done.Error != null && !_buildBroken) {
                _buildBroken = true;
                _log.LogWarning("[grass] building a patch failed, patches are " +
                    "the game's again: " + done.Error);
            }
            // Stale results are discarded, current ones become patches.
            if (Current(done)) { Apply(done); }
        } while (Spent() < budget);
    }

    /// <summary>
    /// A job is current while the entry of its owner still points at it; Freed and a rebuild of the
    /// same owner break that link.
    /// </summary>
    static bool Current(BuildJob job) =>
        Built.TryGetValue(job.Owner, out var entry) &&
        ReferenceEquals(entry.Job, job);

    /// <summary>
    /// Turns a finished job into one patch per kind with instances, stored from the job's shared
    /// rows, then drops the patches it replaces, so the cell never goes blank between builds.
    /// </summary>
    static void Apply(BuildJob job) {
        var entry = Built[job.Owner];
        entry.Job = null;
        if (job.Error == null) {
            for (int k = 0; k < job.Kinds.Length; k++) {
                int count = job.Count[k];
                var kind = job.Kinds[k];
                if (count == 0 || kind.Kind.Gone) { continue; }
                var p = new Patch();
                // A kind is skipped when no patch id is free.
                if (!Join(p, kind.Kind)) { continue; }
                var center = (job.Min[k] + job.Max[k]) * 0.5f;
                float radius = (job.Max[k] - center).magnitude;
                // The table position is the cell centre at height 0, where a game patch stores its
                // transform position.
                Store(p, job.Rows, job.Ground, job.First[k], count, center,
                    radius, new Vector3(job.Cell.x * job.Size, 0f,
                        job.Cell.y * job.Size),
                    kind.LodMin, kind.LodMax, kind.Flags);
                // New built patches start with lod count 0 and the first-frame flag set.
                OneState[0] = new Vector2(0f, 1f);
                _state.SetData(OneState, 0, p.Id, 1);
                p.StateDirty = false;
                entry.Drawn.Add(p);
            }
            // Kept for BuiltAround, which rebuilds matrices from these rows.
            entry.Kinds = job.Kinds;
            entry.First = job.First;
            entry.Count = job.Count;
            entry.Rows = job.Rows;
            entry.Size = job.Size;
        }
        // Replaced patches go after the new ones are stored, and also when the job failed.
        foreach (var p in job.Replaces) { ForgetPatch(p); }
        // The rows stay reachable through the entry; the job lets go of them.
        job.Rows = job.Ground = null;
    }

    // The built grass near a point, as { mesh, material, shadows, matrices }.
    static object[] BuiltAround(Vector3 point, float radius) {
        // Collects, for each built patch whose cell centre lies within radius plus the cell size
        // of the point on the XZ plane, one entry per live kind with its rebuilt matrices.
        var found = new List<object>();
        foreach (var entry in Built.Values) {
            if (entry.Rows == null) { continue; }
            // e.g. radius 10 and cell size 64 accept cells whose centre is within 74 m.
            float reach = radius + entry.Size;
            float dx = entry.Cell.x * entry.Size - point.x;
            float dz = entry.Cell.y * entry.Size - point.z;
            if (dx * dx + dz * dz > reach * reach) { continue; }
            for (int k = 0; k < entry.Kinds.Length; k++) {
                int count = entry.Count[k];
                var kind = entry.Kinds[k].Kind;
                if (count == 0 || kind.Gone) { continue; }
                var matrices = new Matrix4x4[count];
                for (int i = 0, row = entry.First[k] * 3; i < count;
                        i++, row += 3) {
                    var r0 = entry.Rows[row];
                    var r1 = entry.Rows[row + 1];
                    var r2 = entry.Rows[row + 2];
                    matrices[i] = new Matrix4x4 {
                        m00 = r0.x, m01 = r0.y, m02 = r0.z, m03 = r0.w,
                        m10 = r1.x, m11 = r1.y, m12 = r1.z, m13 = r1.w,
                        m20 = r2.x, m21 = r2.y, m22 = r2.z, m23 = r2.w,
                        m33 = 1f
                    };
                }
                found.Add(new object[] { kind.Mesh, kind.Original, kind.Shadows,
                    matrices });
            }
        }
        return found.ToArray();
    }

    // A freed patch hands its geometry to the newer patch of its cell, which
    // drops it once its own build lands.
    static void Freed(object owner) {
        // Runs before the game frees a patch; the entry leaves Built, so a late job for it is
        // dropped as stale.
        if (!Built.TryGetValue(owner, out var entry)) { return; }
        Built.Remove(owner);
        // replaced: a newer entry already holds the cell.
        bool replaced = BuiltCells.TryGetValue(entry.Cell, out var newer) &&
            !ReferenceEquals(newer, entry);
        if (!replaced) { BuiltCells.Remove(entry.Cell); }
        // If the newer entry's build is still pending it inherits these patches, and those this
        // entry was still to replace, and drops them on landing; otherwise they go now.
        if (replaced && newer.Job != null) {
            newer.Job.Replaces.AddRange(entry.Drawn);
            if (entry.Job != null) {
                newer.Job.Replaces.AddRange(entry.Job.Replaces);
            }
        } else {
            foreach (var p in entry.Drawn) { ForgetPatch(p); }
            if (entry.Job != null) {
                foreach (var p in entry.Job.Replaces) { ForgetPatch(p); }
            }
        }
        entry.Job = null;
    }

    /// <summary>
    /// Drops every built entry, queue and terrain copy; with onCard and a ready book their patches
    /// are first freed on the card.
    /// </summary>
    static void ClearBuilt(bool onCard) {
        if (onCard && _ready) {
            foreach (var entry in Built.Values) {
                foreach (var p in entry.Drawn) { ForgetPatch(p); }
                if (entry.Job != null) {
                    foreach (var p in entry.Job.Replaces) { ForgetPatch(p); }
                }
            }
        }
        Built.Clear();
        BuiltCells.Clear();
        Copies.Clear();
        Waiting.Clear();
        lock (ToBuild) { ToBuild.Clear(); }
        lock (Finished) { Finished.Clear(); }
        _buildKindsFrame = -1;
    }

    /// <summary>
    /// Rebuilds, at most once per frame, the kinds planted here: enabled, instanced clutter whose
    /// prefab renderer uses the grass shader and has a live kind.
    /// </summary>
    static void RefreshKinds(ClutterSystem cs) {
        if (_buildKindsFrame == Time.frameCount) { return; }
        _buildKindsFrame = Time.frameCount;
        KindsNow.Clear();
        var quality = Quality(cs);
        // Lod reach capped at the clutter distance less half a patch, e.g. 80 - 10 / 2 = 75.
        float lodMax = cs.m_distance - cs.m_grassPatchSize / 2f;
        for (int i = 0; i < cs.m_clutter.Count; i++) {
            var clutter = cs.m_clutter[i];
            if (!clutter.m_enabled || !clutter.m_instanced ||
                    clutter.m_prefab == null) {
                continue;
            }
            var renderer = clutter.m_prefab.GetComponent<InstanceRenderer>();
            if (renderer == null || renderer.m_mesh == null ||
                    renderer.m_material == null ||
                    !IsGrass(renderer.m_material)) {
                continue;
            }
            var kind = KindFor(renderer.m_mesh, renderer.m_material,
                renderer.m_shadowCasting);
            if (kind == null || kind.Gone) { continue; }
            int amount;
            // Med halves and Low quarters the amount, e.g. 80 becomes 40 or 20 before
            // m_amountScale.
            switch (quality) {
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
            // Tilt limits become limits on the normal's y: a maximum tilt of 30 degrees gives
            // MinNormal = cos 30 ≈ 0.866.
            KindsNow.Add(new BuildKind {
                Kind = kind, Index = i, Scale = renderer.m_scale,
                Extent = kind.Extent, Biome = clutter.m_biome,
                Amount = (int)(amount * cs.m_amountScale),
                LodMin = renderer.m_lodMinDistance,
                LodMax = Mathf.Min(renderer.m_lodMaxDistance, lodMax),
                Flags = FlagsOf(renderer),
                InForest = clutter.m_inForest,
                ForestMin = clutter.m_forestTresholdMin,
                ForestMax = clutter.m_forestTresholdMax,
                FractalScale = clutter.m_fractalScale,
                FractalOffset = clutter.m_fractalOffset,
                FractalMin = clutter.m_fractalTresholdMin,
                FractalMax = clutter.m_fractalTresholdMax,
                MinAlt = clutter.m_minAlt,
                MaxAlt = clutter.m_maxAlt,
                MinNormal = Mathf.Cos(Mathf.Deg2Rad * clutter.m_maxTilt),
                MaxNormal = Mathf.Cos(Mathf.Deg2Rad * clutter.m_minTilt),
                MinOcean = clutter.m_minOceanDepth,
                MaxOcean = clutter.m_maxOceanDepth,
                MinVegetation = clutter.m_minVegetation,
                MaxVegetation = clutter.m_maxVegetation,
                OnCleared = clutter.m_onCleared,
                OnUncleared = clutter.m_onUncleared,
                SnapToWater = clutter.m_snapToWater,
                TerrainTilt = clutter.m_terrainTilt,
                RandomOffset = clutter.m_randomOffset,
                ScaleMin = clutter.m_scaleMin,
                ScaleMax = clutter.m_scaleMax
            });
        }
        // A new array each refresh; jobs keep the one they were queued with.
        _buildKinds = KindsNow.ToArray();
    }

    // Copies the terrain under the patch's four corners for the worker.
    static void Prepare(BuildJob job) {
        // Corner order is (-x, -z), (+x, -z), (-x, +z), (+x, +z); corners in one zone share one
        // cached copy.
        float half = job.Size / 2f;
        float x = job.Cell.x * job.Size;
        float z = job.Cell.y * job.Size;
        job.Maps[0] = CopyAt(new Vector3(x - half, 0f, z - half));
        job.Maps[1] = CopyAt(new Vector3(x + half, 0f, z - half));
        job.Maps[2] = CopyAt(new Vector3(x - half, 0f, z + half));
        job.Maps[3] = CopyAt(new Vector3(x + half, 0f, z + half));
    }

    /// <summary>
    /// Returns the zone's cached copy or makes one from the full-detail heightmap holding the
    /// point; null when none holds it or its mask or heights are missing.
    /// </summary>
    static TerrainCopy CopyAt(Vector3 point) {
        var zone = ZoneSystem.GetZone(point);
        if (Copies.TryGetValue(zone, out var copy)) { return copy; }
        foreach (var hm in Heightmap.GetAllHeightmaps()) {
            if (hm.IsDistantLod || !hm.IsPointInside(point, 0f)) { continue; }
            var mask = HmMask(hm);
            var heights = HmHeights(hm);
            // A null is not cached, so later jobs try the zone again.
            if (mask == null || heights.Count == 0) { return null; }
            var corners = HmCorners(hm);
            copy = new TerrainCopy {
                Width = hm.m_width,
                Scale = hm.m_scale,
                Half = hm.m_width * hm.m_scale * 0.5f,
                Position = hm.transform.position,
                Heights = heights.ToArray(),
                Mask = mask.GetPixels32(),
                MaskWidth = mask.width,
                Ocean = (float[])HmOcean(hm).Clone(),
                Corners = new[] { corners[0].Biome, corners[1].Biome,
                                  corners[2].Biome, corners[3].Biome }
            };
            Copies[zone] = copy;
            return copy;
        }
        return null;
    }

    // A regenerated, repainted or disabled heightmap's copy is taken again.
    static void Forget(Heightmap h) {
        // Drops the copy of the zone under the heightmap's position; distant heightmaps are never
        // copied, so they are ignored.
        if (!h.IsDistantLod && Copies.Count > 0) {
            Copies.Remove(ZoneSystem.GetZone(h.transform.position));
        }
    }

    /// <summary>
    /// Takes jobs one at a time, builds them and hands them back, failures included; this thread
    /// alone uses _buildRows and _buildGround.
    /// </summary>
    static void WorkerLoop() {
        while (true) {
            BuildJob job;
            lock (ToBuild) {
                while (ToBuild.Count == 0) { Monitor.Wait(ToBuild); }
                job = ToBuild.Dequeue();
            }
            try {
                Build(job);
            } catch (Exception e) {
                // The job returns with its error; PumpBuild turns the first one into a switch-off.
                job.Error = e;
            }
            lock (Finished) { Finished.Enqueue(job); }
        }
    }

    /// <summary>
    /// First copy whose square contains the point, edges included; null when none of the four does.
    /// </summary>
    static TerrainCopy MapAt(BuildJob job, float x, float z) {
        foreach (var map in job.Maps) {
            if (map != null &&
                    x >= map.Position.x - map.Half && x <= map.Position.x + map.Half &&
                    z >= map.Position.z - map.Half && z <= map.Position.z + map.Half) {
                return map;
            }
        }
        return null;
    }

    /// <summary>
    /// Weight of a corner: (1.414 - distance) cubed in units of the heightmap's side; at the corner
    /// itself 1.414³ ≈ 2.83, at the opposite corner about 0.
    /// </summary>
    static float CornerPull(float x, float y, float rx, float ry) {
        float dx = x - rx;
        float dy = y - ry;
        float pull = 1.414f - (float)Math.Sqrt(dx * dx + dy * dy);
        return pull * pull * pull;
    }

    /// <summary>
    /// Biome at a point: the shared corner biome when all four agree, else the biome whose corners
    /// pull hardest at the point's position inside the heightmap.
    /// </summary>
    static Heightmap.Biome BiomeOf(TerrainCopy m, float px, float pz) {
        var corners = m.Corners;
        if (corners[0] == corners[1] && corners[0] == corners[2] &&
                corners[0] == corners[3]) {
            return corners[0];
        }
        float size = m.Width * m.Scale;
        float x = (px - m.Position.x) / size + 0.5f;
        float z = (pz - m.Position.z) / size + 0.5f;
        // Weights is shared static scratch; BiomeOf is called only from Build on the worker
        // thread.
        Array.Clear(Weights, 0, Weights.Length);
        Weights[BiomeHelpers.ToIndex(corners[0])] += CornerPull(x, z, 0f, 0f);
        Weights[BiomeHelpers.ToIndex(corners[1])] += CornerPull(x, z, 1f, 0f);
        Weights[BiomeHelpers.ToIndex(corners[2])] += CornerPull(x, z, 0f, 1f);
        Weights[BiomeHelpers.ToIndex(corners[3])] += CornerPull(x, z, 1f, 1f);
        int best = 0;
        float most = -99999f;
        for (int i = 1; i < Weights.Length; i++) {
            if (Weights[i] > most) {
                best = i;
                most = Weights[i];
            }
        }
        return BiomeHelpers.ToBiome((Heightmap.BiomeIndex)best);
    }

    /// <summary>
    /// Height and normal from the height grid of (Width + 1) × (Width + 1) samples, interpolated on
    /// the triangle of the cell that holds the point.
    /// </summary>
    static void GroundOf(TerrainCopy m, float px, float pz, out float y,
            out Vector3 normal) {
        float fx = (px - m.Position.x) / m.Scale + m.Width * 0.5f;
        float fz = (pz - m.Position.z) / m.Scale + m.Width * 0.5f;
        // e.g. Width 64, Scale 1, heightmap at x 0, px 0.3: fx = 32.3, cell 32, tx 0.3.
        int x = Mathf.Clamp((int)Math.Floor(fx), 0, m.Width - 1);
        int z = Mathf.Clamp((int)Math.Floor(fz), 0, m.Width - 1);
        float tx = fx - x;
        float tz = fz - z;
        int stride = m.Width + 1;
        float h00 = m.Heights[z * stride + x];
        float h10 = m.Heights[z * stride + x + 1];
        float h01 = m.Heights[(z + 1) * stride + x];
        float h11 = m.Heights[(z + 1) * stride + x + 1];
        float dx, dz;
        // Lower-left triangle when tx + tz <= 1, interpolated from h00; otherwise from h11.
        if (tx + tz <= 1f) {
            dx = h10 - h00;
            dz = h01 - h00;
            y = h00 + dx * tx + dz * tz;
        } else {
            dx = h11 - h01;
            dz = h11 - h10;
            y = h11 + dx * (tx - 1f) + dz * (tz - 1f);
        }
        y += m.Position.y;
        // Normal of the plane rising dx and dz per sample step of Scale metres.
        normal = new Vector3(-dx, m.Scale, -dz).normalized;
    }

    /// <summary>
    /// Paint-mask pixel under a point, clamped to the mask's edges.
    /// </summary>
    static Color32 PixelOf(TerrainCopy m, float px, float pz) {
        int half = (m.Width + 1) / 2;
        int x = Mathf.Clamp((int)Math.Floor(
            (px - m.Position.x) / m.Scale + 0.5f + half), 0, m.MaskWidth - 1);
        int z = Mathf.Clamp((int)Math.Floor(
            (pz - m.Position.z) / m.Scale + 0.5f + half), 0, m.MaskWidth - 1);
        return m.Mask[z * m.MaskWidth + x];
    }

    // Plants a patch the way the game does, off the main thread.
    static void Build(BuildJob job) {
        // Plants every kind of the cell with a generator seeded per cell and kind, filters
        // candidates by forest, noise, biome, altitude, tilt, ocean depth, vegetation and
        // clearing, and writes three rows plus a ground row per instance.
        var kinds = job.Kinds;
        job.First = new int[kinds.Length];
        job.Count = new int[kinds.Length];
        job.Min = new Vector3[kinds.Length];
        job.Max = new Vector3[kinds.Length];
        float size = job.Size;
        float half = size / 2f;
        float cx = job.Cell.x * size;
        float cz = job.Cell.y * size;
        var biomes = Heightmap.Biome.None;
        // All four corners must fall in a copied heightmap with a known biome, or the patch gets
        // no grass at all.
        for (int corner = 0; corner < 4; corner++) {
            float x = cx + (corner % 2 == 0 ? -half : half);
            float z = cz + (corner < 2 ? -half : half);
            var map = MapAt(job, x, z);
            var biome = map != null ? BiomeOf(map, x, z) : Heightmap.Biome.None;
            if (biome == Heightmap.Biome.None) {
                job.Rows = job.Ground = new Vector4[0];
                return;
            }
            // biomes gathers the corner biomes; a kind is only tried when its biome is among them.
            biomes |= biome;
        }
        int written = 0;
        for (int k = 0; k < kinds.Length; k++) {
            var kind = kinds[k];
            job.First[k] = written;
            if ((biomes & kind.Biome) == 0) { continue; }
            // Seeded from cell and kind index, so a cell plants the same grass each time it is
            // built.
            var random = new BuildRandom(
                job.Cell.x * (job.Cell.y * 1374) + kind.Index * 9321);
            var fractalOffset = new Vector3(kind.FractalOffset, 0f, 0f);
            var min = new Vector3(9999999f, 9999999f, 9999999f);
            var max = new Vector3(-9999999f, -9999999f, -9999999f);
            int placed = 0;
            // The order and number of random draws per candidate fix every later placement of the
            // kind; changing either moves all grass of that seed.
            for (int i = 0; i < kind.Amount; i++) {
                var p = new Vector3(random.Range(cx - half, cx + half), 0f,
                    random.Range(cz - half, cz + half));
                // The int overload: whole degrees from 0 to 359.
                float angle = random.Range(0, 360);
                if (kind.InForest) {
                    float forest = WorldGenerator.GetForestFactor(p);
                    if (forest < kind.ForestMin || forest > kind.ForestMax) {
                        continue;
                    }
                }
                if (kind.FractalScale > 0f) {
                    float fbm = Utils.Fbm(p * 0.01f * kind.FractalScale +
                        fractalOffset, 3, 1.6f, 0.7f);
                    if (fbm < kind.FractalMin || fbm > kind.FractalMax) {
                        continue;
                    }
                }
                var map = MapAt(job, p.x, p.z);
                if (map == null) { continue; }
                GroundOf(map, p.x, p.z, out float height, out Vector3 normal);
                if ((kind.Biome & BiomeOf(map, p.x, p.z)) == 0) { continue; }
                // Altitude is measured from the water level recorded with the job.
                float altitude = height - job.Water;
                if (altitude < kind.MinAlt || altitude > kind.MaxAlt ||
                        normal.y < kind.MinNormal || normal.y > kind.MaxNormal) {
                    continue;
                }
                // Only for kinds with a depth range: depth is interpolated from the four stored
                // ocean depths, by fx across and fz along the heightmap.
                if (kind.MinOcean != kind.MaxOcean) {
                    int mid = map.Width / 2;
                    int ox = (int)Math.Floor(
                        (p.x - map.Position.x) / map.Scale + 0.5f) + mid;
                    int oz = (int)Math.Floor(
                        (p.z - map.Position.z) / map.Scale + 0.5f) + mid;
                    float fx = ox / (float)map.Width;
                    float fz = oz / (float)map.Width;
                    float near = map.Ocean[3] + (map.Ocean[2] - map.Ocean[3]) * fx;
                    float far = map.Ocean[0] + (map.Ocean[1] - map.Ocean[0]) * fx;
                    float depth = near + (far - near) * fz;
                    if (depth < kind.MinOcean || depth > kind.MaxOcean) {
                        continue;
                    }
                }
                // Vegetation is the mask's alpha scaled to 0..1.
                if (kind.MinVegetation != kind.MaxVegetation) {
                    float vegetation =
                        PixelOf(map, p.x - 0.5f, p.z - 0.5f).a / 255f;
                    if (vegetation > kind.MaxVegetation ||
                            vegetation < kind.MinVegetation) {
                        continue;
                    }
                }
                // Cleared means any of red, green or blue above 127 in the paint mask.
                if (!kind.OnCleared || !kind.OnUncleared) {
                    var paint = PixelOf(map, p.x - 0.5f, p.z - 0.5f);
                    bool cleared = paint.r > 127 || paint.g > 127 || paint.b > 127;
                    if (kind.OnCleared && !cleared || kind.OnUncleared && cleared) {
                        continue;
                    }
                }
                p.y = kind.SnapToWater ? job.Water : height;
                if (kind.RandomOffset != 0f) {
                    p.y += random.Range(-kind.RandomOffset, kind.RandomOffset);
                }
                // Scale is drawn before the cap check, so capped candidates still use their draws.
                float scale = random.Range(kind.ScaleMin, kind.ScaleMax);
                if (placed >= MostPerKind) { continue; }
                // Half-angle sine and cosine of a rotation by angle about the up axis, or about
                // the ground normal when TerrainTilt.
                float s = (float)Math.Sin(angle * 0.5f * Mathf.PI / 180f);
                float c = (float)Math.Cos(angle * 0.5f * Mathf.PI / 180f);
                float qx = kind.TerrainTilt ? normal.x * s : 0f;
                float qy = kind.TerrainTilt ? normal.y * s : s;
                float qz = kind.TerrainTilt ? normal.z * s : 0f;
                float sx = kind.Scale.x * scale;
                float sy = kind.Scale.y * scale;
                float sz = kind.Scale.z * scale;
                // Scratch grows by doubling when the next instance would not fit.
                if ((written + 1) * 3 > _buildRows.Length) {
                    Array.Resize(ref _buildRows, _buildRows.Length * 2);
                }
                if (written + 1 > _buildGround.Length) {
                    Array.Resize(ref _buildGround, _buildGround.Length * 2);
                }
                _buildGround[written] = kind.SnapToWater
                    ? new Vector4(0f, 1f, 0f, 0f)
                    : new Vector4(normal.x, normal.y, normal.z, 0f);
                // Rows of the rotation matrix of quaternion (qx, qy, qz, c) with its columns
                // scaled by sx, sy and sz and the position in w; 180 degrees without tilt gives s
                // 1, c 0 and a first row of (-sx, 0, 0, p.x).
                _buildRows[written * 3] = new Vector4(
                    (1f - 2f * (qy * qy + qz * qz)) * sx,
                    2f * (qx * qy - qz * c) * sy,
                    2f * (qx * qz + qy * c) * sz, p.x);
                _buildRows[written * 3 + 1] = new Vector4(
                    2f * (qx * qy + qz * c) * sx,
                    (1f - 2f * (qx * qx + qz * qz)) * sy,
                    2f * (qy * qz - qx * c) * sz, p.y);
                _buildRows[written * 3 + 2] = new Vector4(
                    2f * (qx * qz - qy * c) * sx,
                    2f * (qy * qz + qx * c) * sy,
                    (1f - 2f * (qx * qx + qy * qy)) * sz, p.z);
                written++;
                placed++;
                // The kind's box grows by the instance's largest scaled axis times the mesh
                // extent.
                float reach = Mathf.Max(Mathf.Max(sx, sy), sz) * kind.Extent;
                var extent = new Vector3(reach, reach, reach);
                min = Vector3.Min(min, p - extent);
                max = Vector3.Max(max, p + extent);
            }
            job.Count[k] = placed;
            job.Min[k] = min;
            job.Max[k] = max;
        }
        // Results are copied out of the shared scratch before the worker takes the next job.
        job.Rows = new Vector4[written * 3];
        Array.Copy(_buildRows, job.Rows, written * 3);
        job.Ground = new Vector4[written];
        Array.Copy(_buildGround, job.Ground, written);
    }

    // ---------------------------------------------------------------------
    // Coverage-keeping mips of the grass textures
    // ---------------------------------------------------------------------

    internal static bool Coverage {
        // Off unless set to true.
        get => AppDomain.CurrentDomain.GetData(
                   "BrateRix.Shared.GpuGrass.coverage") is bool on && on;
        set => AppDomain.CurrentDomain.SetData(
                   "BrateRix.Shared.GpuGrass.coverage", value);
    }

    static void InitCoverage(ComputeShader cs) {
        _coverageReady = cs.HasKernel("CoverageBuild") &&
            cs.HasKernel("CoverageCount") &&
            SystemInfo.SupportsRandomWriteOnRenderTextureFormat(
                RenderTextureFormat.ARGBHalf);
        if (!_coverageReady) { return; }
        _coverageBuild = cs.FindKernel("CoverageBuild");
        _coverageCount = cs.FindKernel("CoverageCount");
    }

    /// <summary>
    /// Marks every cached coverage as dropped so a readback still in flight does nothing, and frees
    /// its texture.
    /// </summary>
    static void ResetCoverage() {
        foreach (var made in CoverageCache.Values) {
            made.Dropped = true;
            if (made.Copy != null) {
                made.Copy.Release();
                UnityEngine.Object.Destroy(made.Copy);
            }
        }
        CoverageCache.Clear();
        _coverageReady = false;
        Shader.SetGlobalFloat(GrassCoverageId, 0f);
    }

    /// <summary>
    /// Keeps the kind's coverage mips in step with its material's texture and alpha test, creating
    /// shared mips on demand, and binds them once their readback has finished.
    /// </summary>
    static void UseCoverage(Kind k) {
        var material = k.Original;
        var texture = material.HasProperty(MainTexId)
            ? material.GetTexture(MainTexId) : null;
        float alpha = material.HasProperty(ColorId)
            ? material.GetColor(ColorId).a : 1f;
        // The effective threshold is the cutoff over the colour's alpha: cutoff 0.5 with alpha 0.8
        // tests at 0.625; alpha 0 gives 0, which means no coverage.
        float threshold = alpha > 0f ? Mathf.Clamp01((material.HasProperty(CutoffId)
            ? material.GetFloat(CutoffId) : 0.5f) / alpha) : 0f;
        if (texture != k.CoverageTexture || threshold != k.CoverageThreshold) {
            k.CoverageTexture = texture;
            k.CoverageThreshold = threshold;
            k.Coverage = null;
            // Thresholds of 0 or 1 and a null texture get no mips.
            if (texture != null && threshold > 0f && threshold < 1f &&
                    !CoverageCache.TryGetValue((texture, threshold),
                        out k.Coverage)) {
                CoverageCache[(texture, threshold)] = k.Coverage =
                    MakeCoverage(texture, threshold, k.Name);
            }
        }
        // Until the mips are ready, both blocks turn coverage off.
        bool ready = k.Coverage != null && k.Coverage.Ready;
        SetCoverage(k.Block, ready ? k.Coverage.Copy : null);
        SetCoverage(k.ShadowBlock, ready ? k.Coverage.Copy : null);
    }

    static void SetCoverage(MaterialPropertyBlock block, Texture copy) {
        if (copy != null) { block.SetTexture(GrassCoverageTexId, copy); }
        block.SetFloat(GrassCoverageOnId, copy != null ? 1f : 0f);
    }

    /// <summary>
    /// Builds a half-float mip chain of the texture, counts each level's alpha histogram, then on
    /// readback picks per-level alpha scales that keep level 0's passing count and rebuilds the
    /// chain with them.
    /// </summary>
    static CoverageMips MakeCoverage(Texture tex, float threshold, string kind) {
        var made = new CoverageMips();
        if (tex.dimension != TextureDimension.Tex2D) { return made; }
        var cs = GrassBundle.Kernels;
        int w = tex.width;
        int h = tex.height;
        // Full chain down to one pixel: 512 wide gives 1 + 9 = 10 levels.
        int levels = 1 + (int)Math.Floor(Math.Log(Math.Max(w, h), 2d));
        // Counting covers at most 1024 × 1024 texels, the same grid for every level, so the level
        // counts compare directly.
        int gw = Math.Min(w, CoverageGrid);
        int gh = Math.Min(h, CoverageGrid);
        var desc = new RenderTextureDescriptor(w, h, RenderTextureFormat.ARGBHalf,
                0, levels) {
            useMipMap = true, autoGenerateMips = false,
            enableRandomWrite = true, sRGB = false
        };
        made.Copy = new RenderTexture(desc) {
            name = tex.name + " (coverage kept)",
            filterMode = FilterMode.Trilinear,
            wrapMode = tex.wrapMode,
            anisoLevel = tex.anisoLevel
        };
        made.Copy.Create();
        // First build with scale 1, for counting.
        Build(cs, tex, made.Copy, w, h, levels, null);
        var counts = new GraphicsBuffer(GraphicsBuffer.Target.Structured,
            levels * CoverageBins, 4);
        counts.SetData(new uint[levels * CoverageBins]);
        cs.SetTexture(_coverageCount, "_CovMade", made.Copy);
        cs.SetBuffer(_coverageCount, "_CovCount", counts);
        cs.SetInts("_CovSize", new[] { gw, gh });
        // Each level's 1024 bins sit at level × CoverageBins in one buffer.
        for (int level = 0; level < levels; level++) {
            cs.SetInt("_CovBase", level * CoverageBins);
            cs.SetFloat("_CovLevel", level);
            cs.Dispatch(_coverageCount, (gw + 7) / 8, (gh + 7) / 8, 1);
        }

        void Finish(uint[] bins) {
            counts.Release();
            if (made.Dropped || tex == null || made.Copy == null ||
                    bins == null) { return; }
            // n, the texels counted per level, turns counts into the logged fractions.
            long n = (long)gw * gh;
            double passing = Passing(bins, 0, threshold);
            var fractions = new float[levels];
            var scales = new float[levels];
            for (int k = 0; k < levels; k++) {
                fractions[k] = (float)(Passing(bins, k, threshold) / (double)n);
                // Each lower level gets the alpha at which it passes as many texels as level 0
                // does; its scale is threshold over that alpha, clamped to 0.25..16, e.g. 0.5 /
                // 0.4 = 1.25.
                float at = k == 0 ? threshold : AlphaAt(bins, k, passing);
                scales[k] = at > 0f
                    ? Mathf.Clamp(threshold / at, 0.25f, 16f) : 16f;
            }
            // The second build bakes the scales; only then does UseCoverage bind the mips.
            Build(cs, tex, made.Copy, w, h, levels, scales);
            made.Ready = true;
            _log.LogInfo("[grass] coverage kept: " + kind +
                "'s " + tex.name + " (" + w + "x" + h + ", " + tex.mipmapCount +
                " level(s) of its own, " + levels + " made, alpha test at " +
                threshold.ToString("F2") + "): passing per level as averaged " +
                string.Join(" ", fractions.Select(
                    s => (s * 100f).ToString("F0") + "%")) +
                ", alpha scaled " + string.Join(" ", scales.Select(
                    s => s.ToString("F2"))));
        }

        // Without async readback the counts are read at once, waiting for the GPU.
        if (SystemInfo.supportsAsyncGPUReadback) {
            AsyncGPUReadback.Request(counts,
                r => Finish(r.hasError ? null : r.GetData<uint>(0).ToArray()));
        } else {
            var bins = new uint[levels * CoverageBins];
            counts.GetData(bins);
            Finish(bins);
        }
        return made;
    }

    /// <summary>
    /// Runs the build kernel over each level in 8 × 8 groups, with the level's alpha scale or 1.
    /// </summary>
    static void Build(ComputeShader cs, Texture source, RenderTexture copy,
            int w, int h, int levels, float[] scales) {
        cs.SetTexture(_coverageBuild, "_CovSource", source);
        cs.SetInts("_CovFull", new[] { w, h });
        for (int level = 0; level < levels; level++) {
            int lw = Math.Max(1, w >> level);
            int lh = Math.Max(1, h >> level);
            cs.SetTexture(_coverageBuild, "_CovDest", copy, level);
            cs.SetInts("_CovSize", new[] { lw, lh });
            cs.SetFloat("_CovScale", scales != null ? scales[level] : 1f);
            cs.Dispatch(_coverageBuild, (lw + 7) / 8, (lh + 7) / 8, 1);
        }
    }

    /// <summary>
    /// Texels at or above the threshold: bins from ceil(threshold × 1024) upward, e.g. 512 through
    /// 1023 for 0.5.
    /// </summary>
    static long Passing(uint[] bins, int level, float threshold) {
        long passing = 0;
        for (int b = Math.Min(CoverageBins - 1,
                (int)Math.Ceiling(threshold * CoverageBins));
                b < CoverageBins; b++) {
            passing += bins[level * CoverageBins + b];
        }
        return passing;
    }

    // The alpha above which a level passes as many texels as wanted.
    static float AlphaAt(uint[] bins, int level, double wanted) {
        // Walks the bins from the top, adding counts, and interpolates inside the bin where wanted
        // is reached; 0 if the level never reaches it.
        double seen = 0;
        for (int b = CoverageBins - 1; b >= 0; b--) {
            uint count = bins[level * CoverageBins + b];
            if (count > 0 && seen + count >= wanted) {
                // e.g. wanted 100, 80 seen above, bin 400 holding 40: (401 - 20 / 40) / 1024 ≈
                // 0.391.
                return (float)((b + 1 - (wanted - seen) / count) /
                    (double)CoverageBins);
            }
            seen += count;
        }
        return 0f;
    }

    // ---------------------------------------------------------------------
    // The far grass shaded by itself instead of by the game's SSAO
    // ---------------------------------------------------------------------

    internal static bool OwnShade {
        // Off unless set to true.
        get => AppDomain.CurrentDomain.GetData(
                   "BrateRix.Shared.GpuGrass.ownshade") is bool on && on;
        set => AppDomain.CurrentDomain.SetData(
                   "BrateRix.Shared.GpuGrass.ownshade", value);
    }

    /// <summary>
    /// Each frame: decides whether far grass is shaded apart from the SSAO, keeps the copy texture
    /// matched to the camera, and keeps the two buffers right around the SSAO's apply.
    /// </summary>
    static void UpdateOwnShade(Camera camera) {
        bool on = OwnShade && !GameLogicToo && GrassBundle.OwnShade != null &&
            GrassBundle.OwnShade.isSupported;
        Shader.SetGlobalVector(GrassOwnShadeId, on ? OwnShadeRange : Vector4.zero);
        // Off while the SSAO does not apply after lighting or the camera stands in an interior.
        if (!on || !SsaoApplies(camera) ||
                Character.InInterior(camera.transform.position)) {
            RemoveOwnShadeBuffers();
            return;
        }
        if (_ownShadeCamera != camera) { RemoveOwnShadeBuffers(); }
        var format = camera.allowHDR
            ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default;
        // Size or HDR changes recreate the copy; the recorded buffers still hold the old texture,
        // so they are filled again.
        if (_beforeSsaoCopy == null ||
                _beforeSsaoCopy.width != camera.pixelWidth ||
                _beforeSsaoCopy.height != camera.pixelHeight ||
                _beforeSsaoFormat != format) {
            if (_beforeSsaoCopy != null) {
                _beforeSsaoCopy.Release();
                UnityEngine.Object.Destroy(_beforeSsaoCopy);
            }
            _beforeSsaoFormat = format;
            _beforeSsaoCopy = new RenderTexture(camera.pixelWidth,
                    camera.pixelHeight, 0, format, RenderTextureReadWrite.Linear) {
                name = "GpuGrass own shade: the frame before the SSAO",
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            if (_beforeSsao != null) { FillOwnShadeBuffers(); }
        }
        if (_beforeSsao == null) {
            _ownShadeMaterial = new Material(GrassBundle.OwnShade) {
                name = "GpuGrass own shade",
                hideFlags = HideFlags.HideAndDontSave
            };
            _beforeSsao = new CommandBuffer {
                name = "GpuGrass own shade: the frame before the SSAO"
            };
            _afterSsao = new CommandBuffer {
                name = "GpuGrass own shade: far grass without the SSAO"
            };
            FillOwnShadeBuffers();
        }
        // Same camera and no rescan: the order from last time still holds.
        if (_ownShadeCamera == camera && !_read) { return; }
        var buffers = camera.GetCommandBuffers(CameraEvent.BeforeImageEffectsOpaque);
        int apply = Array.FindIndex(buffers,
            b => b.name.StartsWith(_ssaoApplyPrefix, StringComparison.Ordinal));
        // No apply buffer this frame; -1 forces a rescan next frame.
        if (apply < 0) {
            _readCount = -1;
            return;
        }
        // Already in place: before, apply, after.
        if (_ownShadeCamera == camera && apply > 0 &&
                buffers[apply - 1].name == _beforeSsao.name &&
                apply + 1 < buffers.Length &&
                buffers[apply + 1].name == _afterSsao.name) {
            return;
        }
        // Our two buffers go right around the SSAO's apply.
        camera.RemoveCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, _beforeSsao);
        camera.RemoveCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, _afterSsao);
        // The apply and every buffer after it are removed and added back around ours, since adding
        // a buffer to a camera event appends it at the end.
        var moved = new List<CommandBuffer>();
        for (int i = apply; i < buffers.Length; i++) {
            if (buffers[i].name != _beforeSsao.name &&
                    buffers[i].name != _afterSsao.name) {
                moved.Add(buffers[i]);
            }
        }
        foreach (var b in moved) {
            camera.RemoveCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, b);
        }
        camera.AddCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, _beforeSsao);
        camera.AddCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, moved[0]);
        camera.AddCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, _afterSsao);
        for (int i = 1; i < moved.Count; i++) {
            camera.AddCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, moved[i]);
        }
        _ownShadeCamera = camera;
        if (!_ownShadeLogged) {
            _ownShadeLogged = true;
            var names = new StringBuilder();
            foreach (var b in camera.GetCommandBuffers(
                    CameraEvent.BeforeImageEffectsOpaque)) {
                names.Append(b.name).Append("; ");
            }
            _log.LogInfo("[grass] far grass shaded by itself, " +
                OwnShadeRange.x.ToString("F0") + "-" +
                OwnShadeRange.y.ToString("F0") +
                " m; before the image effects: " + names);
        }
    }

    /// <summary>
    /// Records the two buffers: before copies the camera target; after builds a quarter-resolution
    /// texture through passes 1, 2 and 3 of the own-shade material, then pass 0 writes from the
    /// copy into the camera target.
    /// </summary>
    static void FillOwnShadeBuffers() {
        int w = Mathf.Max(1, _beforeSsaoCopy.width / 4);
        int h = Mathf.Max(1, _beforeSsaoCopy.height / 4);
        _beforeSsao.Clear();
        _beforeSsao.Blit(BuiltinRenderTextureType.CameraTarget, _beforeSsaoCopy);
        _afterSsao.Clear();
        _afterSsao.SetGlobalTexture(BeforeSsaoId, _beforeSsaoCopy);
        _afterSsao.SetGlobalVector(AoTexelId, new Vector4(1f / w, 1f / h, w, h));
        _afterSsao.GetTemporaryRT(AoSmoothId, w, h, 0, FilterMode.Bilinear,
            RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
        _afterSsao.GetTemporaryRT(AoBlurId, w, h, 0, FilterMode.Bilinear,
            RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
        _afterSsao.Blit(BuiltinRenderTextureType.CameraTarget, AoSmoothId,
            _ownShadeMaterial, 1);
        _afterSsao.Blit(AoSmoothId, AoBlurId, _ownShadeMaterial, 2);
        _afterSsao.Blit(AoBlurId, AoSmoothId, _ownShadeMaterial, 3);
        _afterSsao.SetGlobalTexture(AoSmoothId, AoSmoothId);
        _afterSsao.Blit(_beforeSsaoCopy, BuiltinRenderTextureType.CameraTarget,
            _ownShadeMaterial, 0);
        _afterSsao.ReleaseTemporaryRT(AoBlurId);
        _afterSsao.ReleaseTemporaryRT(AoSmoothId);
    }

    // Whether the mesh's uv v grows from its lowest to its highest vertices.
    static bool HasFoot(Mesh mesh) {
        // Compares the mean uv v of vertices in the bottom and top tenth of the mesh height; true
        // when the top mean is more than 0.3 higher. Unreadable or mismatched meshes give false.
        if (mesh == null || !mesh.isReadable) { return false; }
        var vertices = mesh.vertices;
        var uvs = new List<Vector2>();
        mesh.GetUVs(0, uvs);
        if (vertices.Length == 0 || uvs.Count != vertices.Length) { return false; }
        float low = float.MaxValue;
        float high = float.MinValue;
        foreach (var v in vertices) {
            low = Mathf.Min(low, v.y);
            high = Mathf.Max(high, v.y);
        }
        // e.g. heights 0..1 give the bands y <= 0.1 and y >= 0.9.
        float band = (high - low) * 0.1f;
        float lowV = 0f;
        float highV = 0f;
        int lowCount = 0;
        int highCount = 0;
        for (int i = 0; i < vertices.Length; i++) {
            if (vertices[i].y <= low + band) {
                lowV += uvs[i].y;
                lowCount++;
            }
            if (vertices[i].y >= high - band) {
                highV += uvs[i].y;
                highCount++;
            }
        }
        return lowCount > 0 && highCount > 0 &&
            highV / highCount - lowV / lowCount > 0.3f;
    }

    /// <summary>
    /// True when the SSAO is on and its apply buffer sits among the camera's before-image-effects
    /// buffers.
    /// </summary>
    static bool SsaoApplies(Camera camera) {
        ReadBuffers(camera);
        if (!_readSsaoOn || _readApplied) {
            _ssaoElsewhereFrames = 0;
            return _readApplied;
        }
        // Logs once, after 60 consecutive frames of an SSAO that is on but applied another way.
        if (++_ssaoElsewhereFrames > 60 && !_ownShadeElsewhereLogged) {
            _ownShadeElsewhereLogged = true;
            _log.LogWarning("[grass] far grass shaded by itself: the game's " +
                "SSAO is applied another way than after the lighting; the " +
                "grass keeps it.");
        }
        return false;
    }

    // Reads the camera's buffers again only when something about them changed.
    static void ReadBuffers(Camera camera) {
        // Rescans only when the camera, the SSAO's on state, its apply buffer object or the
        // camera's buffer count changed; without a getter it rescans every frame.
        if (!_applyOfTried) {
            _applyOfTried = true;
            _applyOf = ApplyGetter();
        }
        bool on = _ssao != null && _ssao.isActiveAndEnabled;
        var apply = on && _applyOf != null ? _applyOf(_ssao) : null;
        int count = camera.commandBufferCount;
        _read = _applyOf == null || camera != _readCamera ||
            on != _readSsaoOn || !ReferenceEquals(apply, _readApply) ||
            count != _readCount;
        if (!_read) { return; }
        _ssao = camera.GetComponent<AmplifyOcclusionEffect>();
        on = _ssao != null && _ssao.isActiveAndEnabled;
        apply = on && _applyOf != null ? _applyOf(_ssao) : null;
        _readApplied = false;
        if (on) {
            foreach (var b in camera.GetCommandBuffers(
                    CameraEvent.BeforeImageEffectsOpaque)) {
                if (b.name.StartsWith(_ssaoApplyPrefix, StringComparison.Ordinal)) {
                    _readApplied = true;
                    break;
                }
            }
        }
        // A getter that returns a buffer with another name is distrusted and dropped.
        if (apply != null &&
                !apply.name.StartsWith(_ssaoApplyPrefix, StringComparison.Ordinal)) {
            _log.LogWarning("[grass] far grass shaded by itself: the SSAO's " +
                "buffer read as its apply is \"" + apply.name + "\"; the " +
                "camera's buffers are read every frame.");
            _applyOf = null;
        }
        _readCamera = camera;
        _readSsaoOn = on;
        _readApply = apply;
        _readCount = count;
    }

    /// <summary>
    /// Compiles a getter that loads the address of the effect's private apply holder and reads its
    /// public cmdBuffer, so the per-frame check avoids reflection; null when the fields are missing
    /// or compiling throws.
    /// </summary>
    static Func<AmplifyOcclusionEffect, CommandBuffer> ApplyGetter() {
        try {
            var holder = typeof(AmplifyOcclusionEffect).GetField(
                "m_commandBuffer_Apply",
                BindingFlags.Instance | BindingFlags.NonPublic);
            var buffer = holder != null ? holder.FieldType.GetField("cmdBuffer",
                BindingFlags.Instance | BindingFlags.Public) : null;
            if (buffer != null && buffer.FieldType == typeof(CommandBuffer)) {
                // The owner type and skip-visibility let the method read the non-public field.
                var method = new DynamicMethod("GpuGrass.SsaoApply",
                    typeof(CommandBuffer), new[] { typeof(AmplifyOcclusionEffect) },
                    typeof(AmplifyOcclusionEffect), true);
                var il = method.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldflda, holder);
                il.Emit(OpCodes.Ldfld, buffer);
                il.Emit(OpCodes.Ret);
                return (Func<AmplifyOcclusionEffect, CommandBuffer>)
                    method.CreateDelegate(
                        typeof(Func<AmplifyOcclusionEffect, CommandBuffer>));
            }
            _log.LogWarning("[grass] far grass shaded by itself: the SSAO's " +
                "apply buffer is not where it was; the camera's buffers are " +
                "read every frame.");
        } catch (Exception e) {
            _log.LogWarning("[grass] far grass shaded by itself: the SSAO's " +
                "apply buffer cannot be read (" + e.Message + "); the camera's " +
                "buffers are read every frame.");
        }
        return null;
    }

    /// <summary>
    /// Takes both buffers off the camera holding them.
    /// </summary>
    static void RemoveOwnShadeBuffers() {
        if (_ownShadeCamera != null && _beforeSsao != null) {
            _ownShadeCamera.RemoveCommandBuffer(
                CameraEvent.BeforeImageEffectsOpaque, _beforeSsao);
            _ownShadeCamera.RemoveCommandBuffer(
                CameraEvent.BeforeImageEffectsOpaque, _afterSsao);
        }
        _ownShadeCamera = null;
    }

    /// <summary>
    /// Releases buffers, material and copy texture, and clears the read state so a later run
    /// rescans.
    /// </summary>
    static void ResetOwnShade() {
        RemoveOwnShadeBuffers();
        _beforeSsao?.Release();
        _afterSsao?.Release();
        _afterSsao = null;
        _beforeSsao = null;
        if (_ownShadeMaterial != null) {
            UnityEngine.Object.Destroy(_ownShadeMaterial);
        }
        _ownShadeMaterial = null;
        if (_beforeSsaoCopy != null) {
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

    // ---------------------------------------------------------------------
    // Near grass in the sun's shadow map
    // ---------------------------------------------------------------------

    internal static Vector4 SunShadows {
        // x is the wanted near-shadow reach in metres; zero when unset, which keeps these shadows
        // off.
        get => AppDomain.CurrentDomain.GetData(
                   "BrateRix.Shared.GpuGrass.sunshadows") is Vector4 shadows
               ? shadows : Vector4.zero;
        set => AppDomain.CurrentDomain.SetData(
                   "BrateRix.Shared.GpuGrass.sunshadows", value);
    }

    /// <summary>
    /// Shadow draw records per patch and the command buffer that goes on the sun.
    /// </summary>
    static void InitSunShadows() {
        _shadowDraw = new GraphicsBuffer(GraphicsBuffer.Target.Structured,
            MaxPatches, 16);
        _sunShadow = new CommandBuffer {
            name = "GpuGrass: near grass into the sun's shadow map"
        };
    }

    static void ResetSunShadows() {
        ShadowOn(null, null);
        _shadowDraw?.Release();
        _shadowDraw = null;
        _sunShadow?.Release();
        _sunShadow = null;
        _shadowBase = 0u;
        _shadowLogged = false;
    }

    /// <summary>
    /// The reach is the smaller of SunShadows.x and the end of the second cascade, or 0 without an
    /// active shadow-casting sun, with shadows disabled or in GameLogicToo; the cull reads it from
    /// _Shadow.
    /// </summary>
    static float PrepareSunShadows(ComputeShader cs, Camera camera) {
        var sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
        float reach = GameLogicToo || sun == null || !sun.isActiveAndEnabled ||
            sun.shadows == LightShadows.None ||
            QualitySettings.shadows == ShadowQuality.Disable
            ? 0f : Mathf.Min(SunShadows.x, SecondCascadeEnd());
        if (reach <= 0f) { reach = 0f; }
        cs.SetVector("_Shadow", new Vector4(reach, ShadowSweep, 0f, 0f));
        cs.SetVector("_SunDir",
            sun != null ? (Vector4)sun.transform.forward : Vector4.zero);
        // Shadow args live in the second half, starting at block MaxKinds.
        cs.SetInt("_ShadowArgs", MaxKinds);
        cs.SetInt("_ShadowBase", (int)_shadowBase);
        cs.SetBuffer(_cull, "_ShadowDraw", _shadowDraw);
        ShadowOn(reach > 0f ? sun : null, camera);
        return reach;
    }

    /// <summary>
    /// Far edge of cascade 1: the shadow distance times the second split with three or more
    /// cascades, else the whole distance; e.g. 150 m and split 0.3 give 45 m.
    /// </summary>
    static float SecondCascadeEnd() =>
        QualitySettings.shadowDistance * (QualitySettings.shadowCascades >= 3
            ? QualitySettings.shadowCascade4Split.y : 1f);

    /// <summary>
    /// Expands the shadow records into the second half of _visible and records one indirect draw
    /// per kind through its ShadowCaster pass.
    /// </summary>
    static void DrawSunShadows(ComputeShader cs, Camera camera, float reach) {
        if (reach <= 0f) { return; }
        cs.SetBuffer(_expand, "_Draw", _shadowDraw);
        cs.SetBuffer(_expand, "_Visible", _visible);
        cs.Dispatch(_expand, _idTop, 1, 1);
        _sunShadow.Clear();
        // Fades from 60% of the reach to the reach, e.g. from 18 to 30 m.
        var fade = new Vector4(reach * FadeFrom, reach, 0f, 1f);
        var eye = camera.transform.position;
        int drawn = 0;
        foreach (var kind in KindList) {
            // Only kinds whose renderers cast no shadows of their own are added here.
            if (kind.Total == 0 || kind.Gone ||
                    kind.Shadows != ShadowCastingMode.Off) {
                continue;
            }
            int pass = kind.Copy.FindPass("ShadowCaster");
            if (pass < 0) { continue; }
            // Shadow survivors sit at _shadowBase plus the kind's base.
            kind.ShadowBlock.SetInteger(GrassFirst, (int)_shadowBase + kind.Base);
            kind.ShadowBlock.SetFloat(GrassThinOnId, kind.Fades ? 1f : 0f);
            kind.ShadowBlock.SetVector(GrassShadowId, fade);
            kind.ShadowBlock.SetVector(GrassShadowEyeId, eye);
            // The byte offset of the kind's shadow block: (MaxKinds + index) × 20.
            _sunShadow.DrawMeshInstancedIndirect(kind.Mesh, 0, kind.Copy, pass,
                _args, (MaxKinds + kind.Index) * 20, kind.ShadowBlock);
            drawn++;
        }
        if (!_shadowLogged && drawn > 0) {
            _shadowLogged = true;
            _log.LogInfo("[grass] near grass casts the sun's shadows to " +
                reach.ToString("F0") + " m (cascades 0 and 1, " + drawn +
                " kinds)");
        }
    }

    // The shadow buffer stays on the sun only while the main camera renders.
    static void ShadowOn(Light sun, Camera camera) {
        // Attaches the shadow buffer to the given sun and subscribes the camera hooks that keep it
        // there only while the main camera renders; null detaches and unsubscribes.
        if (sun != _shadowSun || sun == null) { Attach(false); }
        _shadowSun = sun;
        _shadowCamera = camera;
        _shadowWanted = sun != null;
        if (_shadowWanted != _shadowHooked) {
            if (_shadowWanted) {
                Camera.onPreCull += ShadowPreCull;
                Camera.onPostRender += ShadowPostRender;
            } else {
                Camera.onPreCull -= ShadowPreCull;
                Camera.onPostRender -= ShadowPostRender;
            }
            _shadowHooked = _shadowWanted;
        }
        if (_shadowWanted) { Attach(true); }
    }

    /// <summary>
    /// Before each camera culls: attached only for the main camera.
    /// </summary>
    static void ShadowPreCull(Camera cam) {
        Attach(_shadowWanted && cam == _shadowCamera);
    }

    /// <summary>
    /// After another camera renders, the buffer goes back on while still wanted.
    /// </summary>
    static void ShadowPostRender(Camera cam) {
        if (cam != _shadowCamera) { Attach(_shadowWanted); }
    }

    static void Attach(bool on) {
        // No change, no sun or no buffer means nothing to do; without a sun the buffer counts as
        // detached.
        if (on == _shadowAttached || _shadowSun == null || _sunShadow == null) {
            if (_shadowSun == null) { _shadowAttached = false; }
            return;
        }
        if (on) {
            _shadowSun.AddCommandBuffer(LightEvent.AfterShadowMapPass, _sunShadow,
                NearCascades);
        } else {
            _shadowSun.RemoveCommandBuffer(LightEvent.AfterShadowMapPass,
                _sunShadow);
        }
        _shadowAttached = on;
    }

    // ---------------------------------------------------------------------
    // Verification: the GPU buffers read back and checked against the book
    // ---------------------------------------------------------------------

    static void AuditIfDue() {
        // Starts a buffer audit when the check is switched on, none is in flight, and the interval
        // has passed or GrassSnapshot asks for one.
        if (!SteadyFramePlugin.Cfg.VerifyGpuGrassBuffers.On ||
                _audit != null) {
            return;
        }
        if (Time.time < _nextAudit &&
                !GrassSnapshot.TakeAudit()) { return; }
        _nextAudit = Time.time + AuditEvery;

        // Snapshot of the CPU side taken in the same frame as the readbacks are requested.
        var audit = new Audit {
            IdTop = _idTop, Kinds = KindList.Count, Capacity = _capacity,
            VisibleCapacity = _visibleCapacity,
            Regrowths = _regrowths, Frame = Time.frameCount,
            Totals = new long[KindList.Count],
            Bases = new uint[KindList.Count],
            KindNames = new string[KindList.Count]
        };
        for (int k = 0; k < KindList.Count; k++) {
            audit.Totals[k] = KindList[k].Total;
            audit.Bases[k] = KindBases[k];
            audit.KindNames[k] = KindList[k].Mesh != null ?
                KindList[k].Mesh.name : "?";
        }
        foreach (int id in FreeIds) { audit.FreeIds.Add(id); }
        foreach (var kv in Patches) {
            var p = kv.Value;
            if (!p.Grass) { continue; }
            var r = kv.Key;
            var ap = new AuditPatch {
                Name = r != null ? r.name : "(destroyed)",
                Position = r != null ? r.transform.position : Vector3.zero,
                Id = p.Id, Slot = p.Slot, Capacity = p.Capacity,
                Count = p.Uploaded, Kind = p.Kind.Index,
                Sphere = new Vector4(p.Center.x, p.Center.y, p.Center.z,
                    p.Radius)
            };
            // Only a patch the shader has already been handed is comparable.
            if (r != null && !p.Dirty &&
                    InstanceCount(r) == p.Uploaded) {
                // Rows copied from the game's array now, to compare with what the card holds.
                var m = Matrices(r);
                ap.Rows = new Vector4[p.Uploaded * 3];
                for (int i = 0; i < p.Uploaded; i++) {
                    var src = m[i];
                    ap.Rows[i * 3] = new Vector4(src.m00, src.m01, src.m02,
                        src.m03);
                    ap.Rows[i * 3 + 1] = new Vector4(src.m10, src.m11, src.m12,
                        src.m13);
                    ap.Rows[i * 3 + 2] = new Vector4(src.m20, src.m21, src.m22,
                        src.m23);
                }
            }
            audit.Patches.Add(ap);
        }
        foreach (var entry in Built.Values) {
            foreach (var p in entry.Drawn) { AddBuilt(audit, p); }
            if (entry.Job != null) {
                foreach (var p in entry.Job.Replaces) { AddBuilt(audit, p); }
            }
        }
        // Pending starts at seven, one per Read below; Arrived runs the check when all are back.
        _audit = audit;
        Read(_patches, audit, (PatchGpu[] d) => audit.Table = d);
        Read(_objectToWorld, audit, (Vector4[] d) => audit.ObjectToWorld = d);
        Read(_worldToObject, audit, (Vector4[] d) => audit.WorldToObject = d);
        Read(_draw, audit, (uint[] d) => audit.Draw = d);
        Read(_visible, audit, (uint[] d) => audit.Visible = d);
        Read(_args, audit, (uint[] d) => audit.Args = d);
        Read(_kindBase, audit, (uint[] _) => { });
    }

    // Patches built off the main thread, drawn or about to be replaced.
    static void AddBuilt(Audit audit, Patch p) {
        // Built patches have no renderer, so only the row comparison is skipped for them.
        audit.Patches.Add(new AuditPatch {
            Name = "(built off the main thread)", Position = p.Center,
            Id = p.Id, Slot = p.Slot, Capacity = p.Capacity,
            Count = p.Uploaded, Kind = p.Kind.Index,
            Sphere = new Vector4(p.Center.x, p.Center.y, p.Center.z, p.Radius)
        });
    }

    /// <summary>
    /// Requests an async readback and stores its data; a missing buffer counts as a failed read.
    /// </summary>
    static void Read<T>(GraphicsBuffer buffer, Audit audit,
            Action<T[]> store) where T : struct {
        if (buffer == null) { Arrived(audit, true); return; }
        AsyncGPUReadback.Request(buffer, request => {
            if (!request.hasError) {
                store(request.GetData<T>(0).ToArray());
            }
            Arrived(audit, request.hasError);
        });
    }

    /// <summary>
    /// Counts down the outstanding reads; the last one frees the audit slot and, if none failed,
    /// runs Check.
    /// </summary>
    static void Arrived(Audit audit, bool failed) {
        if (failed) { audit.Failed++; }
        if (--audit.Pending > 0) { return; }
        if (ReferenceEquals(_audit, audit)) { _audit = null; }
        if (audit.Failed > 0) {
            SteadyFramePlugin.Log.LogInfo("[grass] GPU buffers check at " +
                "frame " + audit.Frame + ": " + audit.Failed + " reads failed, " +
                "skipped");
            return;
        }
        try {
            Check(audit);
        } catch (Exception e) {
            SteadyFramePlugin.Log.LogError("[grass] GPU buffers check " +
                "failed: " + e);
        }
    }

    /// <summary>
    /// Compares the snapshot with the readbacks: table entries, copied rows, inverses, spheres,
    /// slot overlaps, orphan table entries, draw records, the visible list and args; problems are
    /// grouped by type with at most AuditLogged details kept each.
    /// </summary>
    static void Check(Audit audit) {
        var problems = new Dictionary<string, (int Count, StringBuilder Detail)>();
        void Problem(string kind, string detail) {
            if (!problems.TryGetValue(kind,
                    out var v)) {
                v = (0, new StringBuilder());
            }
            if (v.Count < AuditLogged) {
                v.Detail.Append("\n    ").Append(detail);
            }
            problems[kind] = (v.Count + 1, v.Detail);
        }
        string Describe(AuditPatch p) => "patch id " + p.Id + " '" + p.Name +
            "' at " + p.Position.ToString("F1") + ", kind " + p.Kind +
            " (" + audit.KindNames[p.Kind] + "), slot " + p.Slot + " cap " +
            p.Capacity + ", count " + p.Count;

        // ---- Patches, and the matrices the shader is handed ------------
        var byId = new Dictionary<int, AuditPatch>();
        long count = 0, rowsChecked = 0;
        foreach (var p in audit.Patches) {
            byId[p.Id] = p;
            count += p.Count;
            // The table entry must be live, bit 1 set, with the same count, slot and kind.
            var g = audit.Table[p.Id];
            uint slot = (uint)Math.Max(p.Slot, 0);
            if ((g.Flags & 1) == 0 || g.Count != p.Count ||
                    g.Slot != slot || g.Kind != p.Kind) {
                Problem("table", Describe(p) + ": GPU has flags " + g.Flags +
                    " count " + g.Count + " slot " + g.Slot + " kind " + g.Kind);
            }
            if (p.Count > 0) {
                if (p.Slot < 0 || p.Count > p.Capacity ||
                        p.Slot + p.Capacity > audit.Capacity) {
                    Problem("table", Describe(p) + ": allocation out of bounds (buffer " +
                        audit.Capacity + ")");
                }
            }
            if (p.Count == 0 || p.Slot < 0) { continue; }
            for (int i = 0; i < p.Count; i++) {
                int at = (p.Slot + i) * 3;
                var r0 = audit.ObjectToWorld[at];
                var r1 = audit.ObjectToWorld[at + 1];
                var r2 = audit.ObjectToWorld[at + 2];
                // What the CPU uploaded, against what the buffer now holds.
                if (p.Rows != null) {
                    rowsChecked++;
                    if (r0 != p.Rows[i * 3] || r1 != p.Rows[i * 3 + 1] ||
                            r2 != p.Rows[i * 3 + 2]) {
                        Problem("rows", Describe(p) + ", instance " + i + ": GPU " +
                            "position (" + r0.w.ToString("F2") + ", " +
                            r1.w.ToString("F2") + ", " + r2.w.ToString("F2") +
                            "), " + "game (" + p.Rows[i * 3].w.ToString("F2") +
                            ", " + p.Rows[i * 3 + 1].w.ToString("F2") + ", " +
                            p.Rows[i * 3 + 2].w.ToString("F2") + ")");
                    }
                }
                // World to object must be the inverse of object to world.
                var w0 = audit.WorldToObject[at];
                var w1 = audit.WorldToObject[at + 1];
                var w2 = audit.WorldToObject[at + 2];
                float linear, offset;
                InverseError(r0, r1, r2, w0, w1, w2, out linear, out offset);
                var origin = new Vector3(r0.w, r1.w, r2.w);
                // The comparisons are negated so a NaN error also counts as a problem.
                if (!(linear < 1e-3f) ||
                        !(offset < 1e-5f * (1f + origin.magnitude))) {
                    Problem("inverse", Describe(p) + ", instance " + i + ": " +
                        "world-to-object x object-to-world off identity by " +
                        linear.ToString("G3") + " (3x3), " +
                        offset.ToString("G3") + " m (offset)");
                }
                // Each instance inside its patch's sphere, at a sane scale.
                var position = new Vector3(r0.w, r1.w, r2.w);
                // Scale is the longest of the three column vectors.
                float scale = Mathf.Max(new Vector3(r0.x, r1.x, r2.x).magnitude,
                    Mathf.Max(new Vector3(r0.y, r1.y, r2.y).magnitude,
                              new Vector3(r0.z, r1.z, r2.z).magnitude));
                // Allows 0.01 m beyond the sphere; the scale must lie strictly between 0.01 and
                // 20, and NaN fails.
                if ((position - (Vector3)p.Sphere).magnitude > p.Sphere.w + 0.01f ||
                        !(scale < 20f) || !(scale > 0.01f)) {
                    Problem("sanity", Describe(p) + ", instance " + i + ": at " +
                        position.ToString("F2") + ", scale " +
                        scale.ToString("G3") + ", sphere " +
                        p.Sphere.ToString("F1"));
                }
            }
        }

        // ---- Slots -----------------------------------------------------
        var order = new List<AuditPatch>();
        foreach (var p in audit.Patches) {
            if (p.Slot >= 0) { order.Add(p); }
        }
        // Sorted by slot, each block must end at or before the next one starts.
        order.Sort((x, y) => x.Slot.CompareTo(y.Slot));
        for (int i = 1; i < order.Count; i++) {
            if (order[i - 1].Slot + order[i - 1].Capacity >
                    order[i].Slot) {
                Problem("slots", Describe(order[i - 1]) + " overlaps " + Describe(order[i]));
            }
        }

        // ---- Table entries no patch uses -------------------------------
        for (int id = 0; id < audit.IdTop; id++) {
            // An id without a live patch must read as inactive.
            if (byId.ContainsKey(id)) { continue; }
            if ((audit.Table[id].Flags & 1) != 0) {
                Problem("table", "id " + id + " (free " + audit.FreeIds.Contains(id) +
                    ") has no live patch but is active: count " +
                    audit.Table[id].Count + " slot " + audit.Table[id].Slot + " kind " +
                    audit.Table[id].Kind);
            }
        }

        // ---- Records and the visible list ------------------------------
        var kindSum = new long[audit.Kinds];
        long visible = 0;
        for (int id = 0; id < audit.IdTop; id++) {
            // Draw record per id: slot, survivor count, first visible entry and one unused.
            uint slot = audit.Draw[id * 4];
            uint len = audit.Draw[id * 4 + 1];
            uint first = audit.Draw[id * 4 + 2];
            if (len == 0) { continue; }
            var g = audit.Table[id];
            string who;
            if (byId.TryGetValue(id, out var owner)) {
                who = Describe(owner);
            } else {
                who = "id " + id + " (no live patch)";
            }
            if (g.Kind >= (uint)audit.Kinds) {
                Problem("draws", who + ": kind " + g.Kind + " of " + audit.Kinds);
                continue;
            }
            kindSum[g.Kind] += len;
            // A record starts at its patch's slot and holds no more than its count.
            if (slot != g.Slot || len > g.Count) {
                Problem("draws", who + ": record slot " + slot + " count " +
                    len + ", table slot " + g.Slot + " count " + g.Count);
            }
            long kindBase = audit.Bases[g.Kind];
            long kindEnd = kindBase + audit.Totals[g.Kind];
            // A record's survivors lie inside its kind's slice of the list.
            if (first < kindBase || first + len > kindEnd ||
                    first + len > audit.Visible.Length) {
                Problem("draws", who + ": places " + first + ".." + (first + len) +
                    " outside its kind's " + kindBase + ".." + kindEnd +
                    " (visible list " + audit.Visible.Length + ")");
            } else {
                for (uint i = 0; i < len; i++) {
                    visible++;
                    if (audit.Visible[first + i] != slot + i) {
                        Problem("visible", who + ": visible[" + (first + i) + "] = " +
                            audit.Visible[first + i] + ", expected " + (slot + i));
                        break;
                    }
                }
            }
        }
        // Each kind's drawn count must equal the sum of its records and stay within its total.
        for (int k = 0; k < audit.Kinds; k++) {
            uint n = audit.Args[k * 5 + 1];
            if (n != kindSum[k] || n > audit.Totals[k]) {
                Problem("args", "kind " + k + " (" + audit.KindNames[k] + "): draws " +
                    n + " instances, records sum " + kindSum[k] + ", total " +
                    audit.Totals[k]);
            }
        }

        string headline = "frame " + audit.Frame + ": " + audit.Patches.Count +
            " patches, " + count + " instances (" + rowsChecked +
            " rows compared), " + audit.Kinds + " kinds, slots " + audit.Capacity +
            " (grown " + audit.Regrowths + "), " + visible + " visible entries";
        // Reports agreement or the grouped problems to the check's config entry.
        if (problems.Count == 0) {
            SteadyFramePlugin.Cfg.VerifyGpuGrassBuffers.Agreed();
            SteadyFramePlugin.Log.LogInfo(
                "[grass] GPU buffers check " + headline + ": consistent");
        } else {
            var sb = new StringBuilder(headline);
            foreach (var kv in problems) {
                sb.Append("\n  ").Append(kv.Key).Append(": ")
                  .Append(kv.Value.Count).Append(kv.Value.Detail);
            }
            SteadyFramePlugin.Cfg.VerifyGpuGrassBuffers.Diverged(
                sb.ToString());
        }
    }

    // How far world-to-object times object-to-world is off the identity.
    static void InverseError(Vector4 o0, Vector4 o1, Vector4 o2,
            Vector4 w0, Vector4 w1, Vector4 w2,
            out float linear, out float offset) {
        // Builds both matrices with (0, 0, 0, 1) bottom rows and returns the largest 3×3 deviation
        // of w × o from identity and the largest translation left over.
        var o = new Matrix4x4();
        o.SetRow(0, o0); o.SetRow(1, o1); o.SetRow(2, o2);
        o.SetRow(3, new Vector4(0f, 0f, 0f, 1f));
        var w = new Matrix4x4();
        w.SetRow(0, w0); w.SetRow(1, w1); w.SetRow(2, w2);
        w.SetRow(3, new Vector4(0f, 0f, 0f, 1f));
        var m = w * o;
        linear = offset = 0f;
        for (int i = 0; i < 3; i++) {
            for (int j = 0; j < 3; j++) {
                linear = Mathf.Max(linear, Mathf.Abs(m[i, j] -
                    (i == j ? 1f : 0f)));
            }
            offset = Mathf.Max(offset, Mathf.Abs(m[i, 3]));
        }
    }

    // ---------------------------------------------------------------------
    // Types
    // ---------------------------------------------------------------------

    sealed class AuditPatch {
        public string Name;
        public Vector3 Position;
        public int Id;
        public int Slot;
        public int Capacity;
        public int Count;
        public int Kind;
        public Vector4 Sphere;
        /// <summary>
        /// Game rows at audit time; null when the patch was dirty, was built here or its renderer
        /// is gone.
        /// </summary>
        public Vector4[] Rows;
    }

    sealed class Audit {
        /// <summary>
        /// CPU snapshot and readback results of one audit.
        /// </summary>
        public int IdTop;
        public int Kinds;
        public int Capacity;
        public int VisibleCapacity;
        public int Failed;
        public long Regrowths;
        public long Frame;
        public long[] Totals;
        public uint[] Bases;
        public string[] KindNames;
        public PatchGpu[] Table;
        public Vector4[] ObjectToWorld;
        public Vector4[] WorldToObject;
        public uint[] Draw;
        public uint[] Visible;
        public uint[] Args;
        /// <summary>
        /// Seven reads outstanding, matching the Read calls in AuditIfDue.
        /// </summary>
        public int Pending = 7;
        public readonly List<AuditPatch> Patches = new List<AuditPatch>();
        public readonly HashSet<int> FreeIds = new HashSet<int>();
    }

    /// <summary>
    /// Compares and hashes by object identity only, bypassing any Equals or GetHashCode override of
    /// the keyed type.
    /// </summary>
    sealed class ByReference<T> : IEqualityComparer<T> where T : class {
        internal static readonly ByReference<T> Instance = new ByReference<T>();
        public bool Equals(T x, T y) => ReferenceEquals(x, y);
        public int GetHashCode(T obj) => RuntimeHelpers.GetHashCode(obj);
    }

    /// <summary>
    /// Book entry for one renderer, grass or not, or for one kind of a built patch: table id, slot
    /// block, uploaded count and sphere.
    /// </summary>
    sealed class Patch {
        public bool Grass;
        public Kind Kind;
        public int Capacity;
        public int Uploaded;
        public Vector3 Center;
        public float Radius;
        /// <summary>
        /// Id, Member and Slot are -1 until assigned.
        /// </summary>
        public int Id = -1;
        public int Member = -1;
        public int Slot = -1;
        /// <summary>
        /// New patches start dirty so the first Before uploads them.
        /// </summary>
        public bool Dirty = true;
        public bool StateDirty = true;
    }

    /// <summary>
    /// One mesh, material, shadow mode and layer combination, drawn by one indirect command with
    /// its own material copy and property blocks.
    /// </summary>
    sealed class Kind {
        public Mesh Mesh;
        public Material Original;
        public Material Copy;
        public ShadowCastingMode Shadows;
        public int Layer;
        public int Index;
        public MaterialPropertyBlock Block;
        public MaterialPropertyBlock ShadowBlock;
        /// <summary>
        /// Instances across all members; Base is their start in the visible list.
        /// </summary>
        public long Total;
        public int Base;
        public Bounds Bounds;
        public KindKey Key;
        public string Name;
        public float Extent;
        public bool Fades;
        public CoverageMips Coverage;
        public Texture CoverageTexture;
        public float CoverageThreshold;
        /// <summary>
        /// Gone: mesh or material destroyed; Retired: removed from Kinds with its index freed.
        /// </summary>
        public bool Gone;
        public bool Retired;
        public readonly List<Patch> Members = new List<Patch>();
        public bool BoundsDirty = true;
    }

    /// <summary>
    /// Key by reference identity of mesh and material plus shadow mode and layer.
    /// </summary>
    readonly struct KindKey : IEquatable<KindKey> {
        readonly Mesh _mesh;
        readonly Material _material;
        readonly int _shadows;
        readonly int _layer;

        public KindKey(Mesh mesh, Material material, ShadowCastingMode shadows,
                int layer) {
            _mesh = mesh;
            _material = material;
            _shadows = (int)shadows;
            _layer = layer;
        }

        public bool Equals(KindKey o) =>
            ReferenceEquals(_mesh, o._mesh) &&
            ReferenceEquals(_material, o._material) &&
            _shadows == o._shadows && _layer == o._layer;

        public override bool Equals(object o) => o is KindKey key && Equals(key);

        public override int GetHashCode() =>
            ((RuntimeHelpers.GetHashCode(_mesh) * 397) ^
                RuntimeHelpers.GetHashCode(_material)) * 31 +
            _shadows * 7 + _layer;
    }

    /// <summary>
    /// Main-thread copy of a heightmap for the worker; Half is half its side in metres.
    /// </summary>
    sealed class TerrainCopy {
        public int Width;
        public int MaskWidth;
        public float Scale;
        public float Half;
        public Vector3 Position;
        public float[] Heights;
        public float[] Ocean;
        public Color32[] Mask;
        public Heightmap.Biome[] Corners;
    }

    /// <summary>
    /// Per-kind placement rules captured from the clutter settings for the worker.
    /// </summary>
    sealed class BuildKind {
        public Kind Kind;
        public int Index;
        public int Amount;
        public Vector3 Scale;
        public float Extent;
        public float LodMin;
        public float LodMax;
        public uint Flags;
        public Heightmap.Biome Biome;
        public bool InForest;
        public bool OnCleared;
        public bool OnUncleared;
        public bool SnapToWater;
        public bool TerrainTilt;
        public float ForestMin;
        public float ForestMax;
        public float FractalScale;
        public float FractalOffset;
        public float FractalMin;
        public float FractalMax;
        public float MinAlt;
        public float MaxAlt;
        public float MinNormal;
        public float MaxNormal;
        public float MinOcean;
        public float MaxOcean;
        public float MinVegetation;
        public float MaxVegetation;
        public float RandomOffset;
        public float ScaleMin;
        public float ScaleMax;
    }

    /// <summary>
    /// One cell's build: inputs filled on the main thread, outputs by the worker, Replaces by
    /// Freed.
    /// </summary>
    sealed class BuildJob {
        public object Owner;
        public Vector2Int Cell;
        public float Size;
        public float Water;
        public BuildKind[] Kinds;
        public Vector4[] Rows;
        public Vector4[] Ground;
        public int[] First;
        public int[] Count;
        public Vector3[] Min;
        public Vector3[] Max;
        public Exception Error;
        public readonly TerrainCopy[] Maps = new TerrainCopy[4];
        public readonly List<Patch> Replaces = new List<Patch>();
    }

    /// <summary>
    /// What stays of a built cell: the kinds and rows for BuiltAround and the patches drawn from
    /// them.
    /// </summary>
    sealed class BuiltPatch {
        public Vector2Int Cell;
        public BuildJob Job;
        public BuildKind[] Kinds;
        public int[] First;
        public int[] Count;
        public Vector4[] Rows;
        public float Size;
        public readonly List<Patch> Drawn = new List<Patch>();
    }

    // The same xorshift sequence as UnityEngine.Random, off the main thread.
    struct BuildRandom {
        uint _x;
        uint _y;
        uint _z;
        uint _w;

        /// <summary>
        /// Seeds the four state words from one seed.
        /// </summary>
        public BuildRandom(int seed) {
            _x = (uint)seed;
            _y = _x * 1812433253u + 1u;
            _z = _y * 1812433253u + 1u;
            _w = _z * 1812433253u + 1u;
        }

        /// <summary>
        /// One xorshift step over the four words.
        /// </summary>
        uint Next() {
            uint t = _x ^ (_x << 11);
            _x = _y;
            _y = _z;
            _z = _w;
            return _w = _w ^ (_w >> 19) ^ t ^ (t >> 8);
        }

        /// <summary>
        /// Scales the low 23 bits into 0 to just under 1; t near 0 returns max and t near 1
        /// approaches min.
        /// </summary>
        public float Range(float min, float max) {
            float t = (Next() & 0x7FFFFFu) * 1.192093e-07f;
            return min * t + (1f - t) * max;
        }

        /// <summary>
        /// Needs max above min; otherwise min is returned.
        /// </summary>
        public int Range(int min, int max) =>
            max > min ? min + (int)(Next() % (uint)(max - min)) : min;
    }

    /// <summary>
    /// Dropped is set by ResetCoverage so a late readback leaves the texture alone.
    /// </summary>
    internal sealed class CoverageMips {
        public RenderTexture Copy;
        public bool Ready;
        public bool Dropped;
    }

    /// <summary>
    /// 64 bytes: two float4, one float and seven uints, the last three padding; its layout is what
    /// Marshal.SizeOf and the compute shader see.
    /// </summary>
    struct PatchGpu {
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

    // ---------------------------------------------------------------------
    // Patches
    // ---------------------------------------------------------------------

    [HarmonyPatch(typeof(InstanceRenderer), "CustomUpdate")]
    static class Patch_CustomUpdate {

        /// <summary>
        /// false skips the game's CustomUpdate for this renderer.
        /// </summary>
        static bool Prefix(InstanceRenderer __instance) =>
            Before(__instance);

        // Routes both of the renderer's DrawMeshInstanced calls through Draw,
        // with the renderer itself as the last argument.
        static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions) {
            // Exactly two draw calls are expected; any other count throws, which makes Install
            // undo every patch.
            var draw = AccessTools.Method(typeof(Graphics), "DrawMeshInstanced",
                new[] { typeof(Mesh), typeof(int), typeof(Material),
                        typeof(Matrix4x4[]), typeof(int),
                        typeof(MaterialPropertyBlock),
                        typeof(ShadowCastingMode), typeof(bool), typeof(int) });
            var code = new List<CodeInstruction>(instructions);
            int calls = 0;
            foreach (var ins in code) {
                if (ins.Calls(draw)) { calls++; }
            }
            if (calls != 2) {
                throw new InvalidOperationException(
                    "InstanceRenderer.CustomUpdate has " + calls +
                    " DrawMeshInstanced calls (expected 2)");
            }
            var output = new List<CodeInstruction>(code.Count + 2);
            foreach (var ins in code) {
                if (ins.Calls(draw)) {
                    // ldarg_0 pushes the renderer as Draw's extra last argument; the call's labels
                    // move to it so any branch that targeted the call also runs the new push.
                    var self = new CodeInstruction(OpCodes.Ldarg_0);
                    ins.MoveLabelsTo(self);
                    output.Add(self);
                    // Same arguments plus the renderer, now to the static Draw.
                    ins.opcode = OpCodes.Call;
                    ins.operand = AccessTools.Method(typeof(GpuGrass), "Draw");
                }
                output.Add(ins);
            }
            return output;
        }
    }

    [HarmonyPatch(typeof(MonoUpdatersExtra), "CustomUpdate")]
    static class Patch_Pass {

        /// <summary>
        /// Only the pass over the renderer list gets the grass begin and end.
        /// </summary>
        static void Prefix(List<IMonoUpdater> source) {
            if (ReferenceEquals(source, InstanceRenderer.Instances)) {
                BeginPass();
            }
        }

        static void Postfix(List<IMonoUpdater> source, float deltaTime) {
            if (ReferenceEquals(source, InstanceRenderer.Instances)) {
                EndPass(deltaTime);
            }
        }

        // Decides, once a pass, which renderers this one queues: the ones
        // left to the game plus everything touched since the last pass.
        static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions) {
            // Redirects the one AddRange to AddToPass, whose static (container, source) signature
            // takes the same stack as the instance call; any other count leaves the game's code as
            // it is.
            var addRange = AccessTools.Method(typeof(List<IMonoUpdater>),
                nameof(List<IMonoUpdater>.AddRange));
            var code = new List<CodeInstruction>(instructions);
            var calls = code.FindAll(ins => ins.Calls(addRange));
            if (calls.Count != 1) {
                _log.LogWarning("MonoUpdatersExtra.CustomUpdate has " +
                    calls.Count + " AddRange calls (expected 1): every " +
                    "renderer keeps its turn");
                return code;
            }
            calls[0].opcode = OpCodes.Call;
            calls[0].operand = AccessTools.Method(typeof(GpuGrass),
                nameof(AddToPass));
            return code;
        }
    }

    [HarmonyPatch(typeof(InstanceRenderer), "OnEnable")]
    static class Patch_OnEnable {
        static void Postfix(InstanceRenderer __instance) => Born(__instance);
    }

    [HarmonyPatch(typeof(InstanceRenderer), "OnDisable")]
    static class Patch_OnDisable {
        static void Postfix(InstanceRenderer __instance) => Forget(__instance);
    }

    [HarmonyPatch(typeof(InstanceRenderer), "Clear")]
    static class Patch_Clear {
        /// <summary>
        /// Clear and the instance setters mark the patch for re-upload.
        /// </summary>
        static void Postfix(InstanceRenderer __instance) => Touch(__instance);
    }

    [HarmonyPatch(typeof(InstanceRenderer), "SetInstance")]
    static class Patch_SetInstance {
        static void Postfix(InstanceRenderer __instance) => Touch(__instance);
    }

    [HarmonyPatch(typeof(InstanceRenderer), "SetInstances")]
    static class Patch_SetInstances {
        static void Postfix(InstanceRenderer __instance) => Touch(__instance);
    }

    [HarmonyPatch(typeof(InstanceRenderer), "SetInstancesBillboard")]
    static class Patch_SetBillboard {
        static void Postfix(InstanceRenderer __instance) => Touch(__instance);
    }

    // The game builds the patch without the grass kinds built here; the
    // patch's grass is queued for the worker instead.
    [HarmonyPatch(typeof(ClutterSystem), "GenerateVegPatch")]
    static class Patch_Build {

        /// <summary>
        /// Disables the GPU-planted kinds for this generation only, when building is on for this
        /// clutter system and not in menu mode.
        /// </summary>
        static void Prefix(ClutterSystem __instance) {
            if (!_buildOn || !ReferenceEquals(__instance, _buildFor) ||
                    __instance.m_menuHack) { return; }
            RefreshKinds(__instance);
            foreach (var k in _buildKinds) {
                __instance.m_clutter[k.Index].m_enabled = false;
            }
            _holding = true;
        }

        /// <summary>
        /// A generated patch gets an entry and a queued job; the same cell's older entry finds the
        /// new one through BuiltCells when it is freed.
        /// </summary>
        static void Postfix(ClutterSystem __instance, object __result,
                Vector2Int patchID, float size) {
            if (!_holding || __result == null) { return; }
            var job = new BuildJob {
                Owner = __result, Cell = patchID, Size = size,
                Water = __instance.m_waterLevel, Kinds = _buildKinds
            };
            var entry = new BuiltPatch { Cell = patchID, Job = job };
            Built[__result] = entry;
            // The entry that keeps the cell: when the new one's build lands,
            // the old one's geometry leaves with it.
            BuiltCells[patchID] = entry;
            Waiting.Enqueue(job);
        }

        /// <summary>
        /// Runs even if generation threw, so the disabled kinds always come back.
        /// </summary>
        static void Finalizer(ClutterSystem __instance) {
            if (!_holding) { return; }
            _holding = false;
            foreach (var k in _buildKinds) {
                __instance.m_clutter[k.Index].m_enabled = true;
            }
        }
    }

    [HarmonyPatch(typeof(ClutterSystem), "FreePatch")]
    static class Patch_FreePatch {
        /// <summary>
        /// Runs before the game frees the patch.
        /// </summary>
        static void Prefix(object patch) => Freed(patch);
    }

    [HarmonyPatch(typeof(Heightmap), "Regenerate")]
    static class Patch_Regenerate {
        /// <summary>
        /// Regenerate, PaintCleared and OnDisable all drop the zone's terrain copy.
        /// </summary>
        static void Postfix(Heightmap __instance) => Forget(__instance);
    }

    [HarmonyPatch(typeof(Heightmap), "PaintCleared")]
    static class Patch_PaintCleared {
        static void Postfix(Heightmap __instance) => Forget(__instance);
    }

    [HarmonyPatch(typeof(Heightmap), "OnDisable")]
    static class Patch_HeightmapOff {
        static void Postfix(Heightmap __instance) => Forget(__instance);
    }
}

}
