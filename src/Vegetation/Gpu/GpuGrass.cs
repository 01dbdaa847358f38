/*
 * Draws the game's grass on the GPU in place of each InstanceRenderer's instanced draws, through
 * Harmony patches on the renderer's update, its setters and the updater pass over
 * InstanceRenderer.Instances. The first BeginPass loads the shader bundle and the buffers; until
 * that succeeds every hook leaves the game alone. During the pass, Before registers each renderer
 * as a patch, groups grass patches into kinds by mesh, material and shadows, and copies changed
 * matrices into a slot range of one shared buffer. EndPass then writes the inverses, culls into
 * per-kind indirect arguments and issues one indirect draw per kind. An optional audit reads every
 * buffer back and compares it with the game's arrays.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using HarmonyLib;
using SteadyFrame.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace SteadyFrame.Vegetation.Gpu;

/// <summary>
/// Draws the game's grass from GPU buffers. Each patch's matrices are uploaded
/// into slots of one shared buffer, and only when they change. A compute shader
/// culls patches and instances into an indirect argument buffer per kind, so a
/// single indirect draw per kind replaces the game's instanced draws. The game
/// still fills the arrays.
/// </summary>
internal static class GpuGrass
{
    /// <summary>
    /// Accessors for InstanceRenderer's private fields, read by Before, Upload and the audit each
    /// time a patch is updated or checked.
    /// </summary>
    static readonly AccessTools.FieldRef<InstanceRenderer, int> InstanceCount =
        AccessTools.FieldRefAccess<InstanceRenderer, int>("m_instanceCount");
    static readonly AccessTools.FieldRef<InstanceRenderer, Matrix4x4[]> Matrices =
        AccessTools.FieldRefAccess<InstanceRenderer, Matrix4x4[]>("m_instances");
    static readonly AccessTools.FieldRef<InstanceRenderer, float> LodCount =
        AccessTools.FieldRefAccess<InstanceRenderer, float>("m_lodCount");
    static readonly AccessTools.FieldRef<InstanceRenderer, bool> FirstFrame =
        AccessTools.FieldRefAccess<InstanceRenderer, bool>("m_firstFrame");

    /// <summary>Keyed by identity: InstanceRenderer does not define equals.</summary>
    static readonly Dictionary<InstanceRenderer, Patch> Patches =
        new Dictionary<InstanceRenderer, Patch>(4096, ReferenceComparer<InstanceRenderer>.Instance);

    // A patch is one InstanceRenderer. A kind is one draw: one per mesh,
    // material, shadow casting and layer. A patch without a kind (not grass,
    // or over the limits) is left to the game.
    sealed class Patch
    {
        /// <summary>
        /// True only once the patch has both a kind and an id; otherwise Before returns true and
        /// the game updates and draws it as usual.
        /// </summary>
        public bool Grass;
        public Kind? Kind;
        /// <summary>
        /// Index into the patch table, the state buffer and the draw records; -1 until Register
        /// hands one out.
        /// </summary>
        public int Id = -1;
        /// <summary>
        /// Position of this patch in its kind's Members list, kept so Forget can swap-remove it
        /// without searching.
        /// </summary>
        public int Member = -1;
        /// <summary>
        /// First slot of the patch's range in the matrix buffers, where each slot holds three
        /// float4 rows; -1 while nothing is allocated.
        /// </summary>
        public int Slot = -1;
        /// <summary>
        /// Size of the allocated range, always a power of two from ClassOf, so it can exceed the
        /// instance count.
        /// </summary>
        public int Capacity;
        /// <summary>
        /// Instance count last uploaded; compared with the game's count to force an upload, and
        /// subtracted from the kind's total when the patch goes.
        /// </summary>
        public int Uploaded;
        /// <summary>
        /// Starts true so the first Before uploads; Touch sets it again when the game changes the
        /// instances.
        /// </summary>
        public bool Dirty = true;
        /// <summary>
        /// The LOD count and first-frame flag are resent only when this is set: after registering,
        /// and for every patch when drawing is switched back on.
        /// </summary>
        public bool StateDirty = true;
        /// <summary>
        /// Bounding sphere of all instances, computed in Upload and used for the cull record and
        /// the kind's bounds.
        /// </summary>
        public Vector3 Center;
        public float Radius;
    }

    /// <summary>
    /// One kind is one indirect draw: its Index selects five uints in the argument buffer and one
    /// entry in the kind base buffer.
    /// </summary>
    sealed class Kind
    {
        public Mesh Mesh = null!;
        public Material Original = null!;
        /// <summary>
        /// Clone of the game's material with the bundle's shader; EndPass copies the original's
        /// properties into it every frame.
        /// </summary>
        public Material Copy = null!;
        public ShadowCastingMode Shadows;
        public int Layer;
        /// <summary>
        /// Position in KindList, reused from FreeKinds after a kind retires.
        /// </summary>
        public int Index;
        public MaterialPropertyBlock Block = null!;
        public readonly List<Patch> Members = new List<Patch>();
        /// <summary>
        /// Sum of the members' Uploaded counts; it sizes this kind's range in the visible list.
        /// </summary>
        public long Total;
        /// <summary>
        /// Start of this kind's range in the visible list, recomputed by EndPass and passed to the
        /// shader as _GrassFirst.
        /// </summary>
        public int Base;
        /// <summary>
        /// Set by Upload and Forget; EndPass rebuilds the bounds from the member spheres only then.
        /// </summary>
        public bool BoundsDirty = true;
        public Bounds Bounds;
        public KindKey Key;
        public string Name = null!;
        // Set once the mesh or material the kind was keyed on is destroyed;
        // retired once its patches are gone.
        public bool Gone;
        /// <summary>
        /// Keeps the index from being pushed onto FreeKinds twice while the retired kind still sits
        /// in KindList.
        /// </summary>
        public bool Retired;
    }

    /// <summary>Compared by reference: Unity objects compare equal when they are equally dead.</summary>
    readonly struct KindKey : IEquatable<KindKey>
    {
        readonly Mesh _mesh;
        readonly Material _material;
        readonly int _shadows;
        readonly int _layer;

        /// <summary>
        /// The shadow mode is stored as an int so the key compares and hashes it as a plain number.
        /// </summary>
        public KindKey(Mesh mesh, Material material, ShadowCastingMode shadows, int layer) =>
            (_mesh, _material, _shadows, _layer) = (mesh, material, (int)shadows, layer);

        /// <summary>
        /// ReferenceEquals skips Unity's overloaded equality, so a destroyed mesh never matches a
        /// live one or another destroyed one.
        /// </summary>
        public bool Equals(KindKey o) =>
            ReferenceEquals(_mesh, o._mesh) && ReferenceEquals(_material, o._material) && _shadows == o._shadows && _layer == o._layer;
        public override bool Equals(object? o) => o is KindKey k && Equals(k);
        /// <summary>
        /// RuntimeHelpers.GetHashCode is the identity hash, consistent with the reference
        /// comparison in Equals.
        /// </summary>
        public override int GetHashCode() => ((RuntimeHelpers.GetHashCode(_mesh) * 397 ^ RuntimeHelpers.GetHashCode(_material)) * 31) + _shadows * 7 + _layer;
    }

    /// <summary>
    /// Looks up the kind for a renderer's mesh, material, shadows and layer; a retired kind is
    /// removed so the same key builds a new one.
    /// </summary>
    static readonly Dictionary<KindKey, Kind> Kinds = new Dictionary<KindKey, Kind>();
    /// <summary>
    /// Indexed by Kind.Index; a retired kind stays in its entry until a new kind takes the index.
    /// </summary>
    static readonly List<Kind> KindList = new List<Kind>();
    /// <summary>
    /// Indices of retired kinds, popped by Register before KindList grows.
    /// </summary>
    static readonly Stack<int> FreeKinds = new Stack<int>();
    // Whether a material draws with the game's grass shader, by identity.
    static readonly Dictionary<Material, bool> GrassMaterials = new Dictionary<Material, bool>(ReferenceComparer<Material>.Instance);

    /// <summary>
    /// Requires a successful Init as well as both config switches, so turning the option on without
    /// a bundle still leaves the game drawing.
    /// </summary>
    static bool Active
    {
        get => _ready && SteadyFramePlugin.Cfg.Enabled.Value && SteadyFramePlugin.Cfg.GpuGrass.Value;
    }

    /// <summary>
    /// Returned by Before while drawing is active, so with the check on the game's update still
    /// runs and its draws reach Draw.
    /// </summary>
    static bool GameLogicToo
    {
        get => SteadyFramePlugin.Cfg.VerifyGpuGrass.On;
    }

    // Slots are handed out in power-of-two classes from one growing buffer.
    const int MinClass = 4, Classes = 7, StartSlots = 1 << 19;
    /// <summary>
    /// Class c holds freed range starts of 1 &lt;&lt; (c + 4) slots, so the seven classes cover
    /// ranges of 16 up to 1024 slots.
    /// </summary>
    static readonly Stack<int>[] Free = new Stack<int>[Classes];
    /// <summary>
    /// Ids given back by Forget, reused before _idTop grows.
    /// </summary>
    static readonly Stack<int> FreeIds = new Stack<int>();
    /// <summary>
    /// _top is the first never-allocated slot, _idTop the number of ids ever handed out (the patch
    /// count the kernels run over), _capacity the slots the matrix buffers hold.
    /// </summary>
    static int _top, _idTop, _capacity;
    /// <summary>
    /// The two matrix buffers hold three float4 rows per slot; _visible holds one uint per visible
    /// instance.
    /// </summary>
    static GraphicsBuffer _objectToWorld = null!, _worldToObject = null!, _visible = null!;
    static GraphicsBuffer _invertRecords = null!;
    /// <summary>
    /// Element capacities of _visible and _invertRecords, grown by Ensure.
    /// </summary>
    static int _visibleCapacity, _invertRecordCapacity;

    /// <summary>
    /// 16384 patch ids and 256 kinds: the table, state and draw buffers are sized by the first, the
    /// argument and base buffers by the second.
    /// </summary>
    const int MaxPatches = 1 << 14, MaxKinds = 256;
    /// <summary>
    /// Per id: a PatchGpu record, a Vector2 state and a four-uint draw record; per kind: five
    /// argument uints and one base.
    /// </summary>
    static GraphicsBuffer _patches = null!, _state = null!, _draw = null!, _args = null!, _kindBase = null!;
    /// <summary>
    /// One-element staging arrays, reused so a single record can be written at an id with SetData.
    /// </summary>
    static readonly PatchGpu[] OnePatch = new PatchGpu[1];
    static readonly Vector2[] OneState = new Vector2[1];
    /// <summary>
    /// Five uints per kind: index count, instance count, start index, base vertex and start
    /// instance, the layout RenderMeshIndirect reads.
    /// </summary>
    static readonly uint[] ArgsData = new uint[MaxKinds * 5];
    static readonly uint[] KindBases = new uint[MaxKinds];
    /// <summary>
    /// Set when a kind's total may have changed; EndPass then recomputes every base and resizes the
    /// visible list.
    /// </summary>
    static bool _kindsDirty = true;
    /// <summary>
    /// Active as of the previous BeginPass, used to spot drawing being switched on.
    /// </summary>
    static bool _activeLast;
    /// <summary>
    /// Layer of every kind, looked up by name in Init; -1 until then.
    /// </summary>
    static int _layer = -1;

    /// <summary>
    /// Kernel indices in the bundle's compute shader, found once in Init.
    /// </summary>
    static int _cull, _expand, _invert, _copy;
    /// <summary>
    /// _tried makes Init run once until ResetState clears it; _ready holds whether it succeeded.
    /// </summary>
    static bool _ready, _tried;
    static readonly Vector4[] Planes = new Vector4[6];
    /// <summary>
    /// Staging rows for one upload: three per instance, so room for 1024 instances.
    /// </summary>
    static readonly Vector4[] Rows = new Vector4[3 * 1024];

    /// <summary>
    /// Counters for the periodic report; _overflow counts renderers left to the game because a kind
    /// or id limit was hit.
    /// </summary>
    static long _uploads, _uploadedInstances, _frames, _regrowths, _overflow;
    /// <summary>
    /// Instances drawn in the last frame whose argument buffer was read back.
    /// </summary>
    static uint _lastDrawn;
    static bool _readbackPending;
    /// <summary>
    /// Realtime of the next report; it also gates the sampling readback of the arguments.
    /// </summary>
    static float _nextReport;

    // When enabled, the GPU buffers are read back every AuditEvery seconds and
    // checked against the game's own view of the same instances.
    const float AuditEvery = 20f;
    /// <summary>
    /// At most this many details are logged per problem category; the count still covers all of
    /// them.
    /// </summary>
    const int AuditLogged = 8;
    /// <summary>
    /// Time.time of the next due audit; the first falls 40 seconds in.
    /// </summary>
    static float _nextAudit = 40f;
    /// <summary>
    /// The audit whose readbacks are still outstanding; no new one starts until it completes.
    /// </summary>
    static Audit? _audit;

    /// <summary>The material copy a grass patch is drawn with, or null.</summary>
    internal static Material? CopyOf(InstanceRenderer r)
    {
        // Kind is non-null whenever Grass is true, so the copy is returned only for patches drawn
        // here.
        GpuGrass.Patch? p;
        return Patches.TryGetValue(r, out p) && p.Grass ? p.Kind!.Copy : null;
    }

    /// <summary>
    /// Loads the bundle and creates every fixed-size buffer; on failure it returns false and _ready
    /// stays false, so every hook leaves the game alone.
    /// </summary>
    static bool Init()
    {
        var error = GrassBundle.Load();
        if (error != null)
        {
            SteadyFramePlugin.Log.LogWarning($"[grass] GPU drawing unavailable ({error}); grass drawn the game's way.");
            return false;
        }
        // The free stacks are created here, before Grow and any Allocate can use them.
        for (var i = 0; i < Classes; i++) Free[i] = new Stack<int>();
        var kernels = GrassBundle.Kernels;
        _cull = kernels.FindKernel("Cull");
        _expand = kernels.FindKernel("Expand");
        _invert = kernels.FindKernel("Invert");
        _copy = kernels.FindKernel("Copy");
        _patches = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxPatches, Marshal.SizeOf<PatchGpu>());
        // Zero-fills the table so unused ids have flag bit 0 clear and are treated as inactive.
        _patches.SetData(new PatchGpu[MaxPatches]);
        // Eight bytes per id: the Vector2 of LOD count and first-frame flag written by Before.
        _state = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxPatches, 8);
        _draw = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxPatches, 16);
        _args = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, MaxKinds * 5, sizeof(uint));
        _kindBase = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxKinds, sizeof(uint));
        _layer = LayerMask.NameToLayer("InstanceRenderer");
        // 524288 slots make 1572864 rows of 16 bytes, 24 MiB in each matrix buffer.
        Grow(StartSlots);
        SteadyFramePlugin.Log.LogInfo($"[grass] GPU drawing ready ({SystemInfo.graphicsDeviceType})");
        return true;
    }

    /// <summary>At boot and for a new game: Unity objects are fresh.</summary>
    internal static void ResetState()
    {
        // Clearing _tried makes the next BeginPass run Init again with fresh buffers.
        _ready = _tried = false;
        // Null-conditional because before the first Init, or after it failed, some buffers were
        // never created.
        foreach (var b in new GraphicsBuffer[] { _objectToWorld, _worldToObject, _visible, _invertRecords, _patches, _state, _draw, _args, _kindBase })
            b?.Release();
        _kindBase = _args = _draw = _state = _patches = _invertRecords = _visible = _worldToObject = _objectToWorld = null!;

        foreach (var k in KindList)
        {
            // The copy is unique to this mod, so nothing else can still draw it.
            if (k.Copy != null) UnityEngine.Object.Destroy(k.Copy);
        }
        Patches.Clear();
        Kinds.Clear();
        KindList.Clear();
        FreeKinds.Clear();
        GrassMaterials.Clear();
        FreeIds.Clear();
        // The free slot stacks are not cleared here; Init replaces them with new ones.
        _top = _idTop = _capacity = _visibleCapacity = _invertRecordCapacity = _inverts = 0;
        _kindsDirty = true;
        GrassBundle.Unload();
        GrassCheck.ResetState();
        GrassSnapshot.ResetState();
    }

    // Slot and count of each upload whose inverse the Invert kernel still has to write.
    static uint[] _invertData = new uint[1 << 12];
    /// <summary>
    /// Number of pending invert records, four uints each in _invertData: slot, count and two more
    /// that Upload does not set.
    /// </summary>
    static int _inverts;

    /// <summary>
    /// Grows the slot buffers, copying what they held on the GPU, and moves
    /// the globals to the new buffers.
    /// </summary>
    static void Grow(int capacity)
    {
        // The old buffers are kept until their contents are copied into the new ones.
        var oldObjectToWorld = _objectToWorld;
        var oldWorldToObject = _worldToObject;
        var oldCapacity = _capacity;
        _capacity = capacity;
        // A 16-byte stride is one float4 row; three rows per slot.
        _objectToWorld = new GraphicsBuffer(GraphicsBuffer.Target.Structured, capacity * 3, 4 * 4);
        _worldToObject = new GraphicsBuffer(GraphicsBuffer.Target.Structured, capacity * 3, 4 * 4);
        // On the first call from Init there is nothing to copy.
        if (oldObjectToWorld != null)
        {
            var kernels = GrassBundle.Kernels;
            // Only the old capacity's rows are copied; the group count is that row count over 256,
            // rounded up and capped at 4096.
            kernels.SetInt("_CopyCount", oldCapacity * 3);
            kernels.SetBuffer(_copy, "_CopySource", oldObjectToWorld);
            kernels.SetBuffer(_copy, "_CopyDest", _objectToWorld);
            kernels.Dispatch(_copy, Math.Min(4096, (oldCapacity * 3 + 255) / 256), 1, 1);
            kernels.SetBuffer(_copy, "_CopySource", oldWorldToObject);
            kernels.SetBuffer(_copy, "_CopyDest", _worldToObject);
            kernels.Dispatch(_copy, Math.Min(4096, (oldCapacity * 3 + 255) / 256), 1, 1);
            // Released after the copies are dispatched; the globals below are then moved to the
            // new buffers.
            oldObjectToWorld.Release();
            oldWorldToObject!.Release();
        }
        // Shaders read the matrices through these globals, so they must follow every regrowth.
        Shader.SetGlobalBuffer("_GrassObjectToWorld", _objectToWorld);
        Shader.SetGlobalBuffer("_GrassWorldToObject", _worldToObject);
    }

    /// <summary>
    /// Smallest c with 1 &lt;&lt; (c + 4) at least count: 100 gives 16, 32, 64 too small, then c =
    /// 3 and 128 slots; any count up to 16 gives c = 0.
    /// </summary>
    static int ClassOf(int count)
    {
        var c = 0;
        while (1 << (c + MinClass) < count) c++;
        return c;
    }

    /// <summary>
    /// Takes a freed range of the same class when there is one; otherwise it bumps _top, doubling
    /// the buffers first if the range would not fit.
    /// </summary>
    static void Allocate(Patch p, int count)
    {
        var c = ClassOf(count);
        var capacity = 1 << (c + MinClass);
        if (Free[c].Count > 0)
        {
            p.Slot = Free[c].Pop();
            p.Capacity = capacity;
            return;
        }
        // A range is at most 1024 slots and the buffer starts at 524288, so one doubling always
        // makes room.
        if (_top + capacity > _capacity)
        {
            _regrowths++;
            Grow(_capacity * 2);
        }
        p.Slot = _top;
        p.Capacity = capacity;
        _top += capacity;
    }

    /// <summary>
    /// Freed ranges go back to their class stack; they are never merged or returned to _top.
    /// </summary>
    static void Deallocate(Patch p)
    {
        if (p.Slot >= 0) Free[ClassOf(p.Capacity)].Push(p.Slot);
        p.Slot = -1;
        p.Capacity = 0;
    }

    /// <summary>
    /// Cached per material by identity, so the shader name is compared once per material.
    /// </summary>
    static bool IsGrass(Material m)
    {
        if (!GrassMaterials.TryGetValue(m, out var g))
        {
            g = m.shader != null && m.shader.name == "Custom/Grass";
            GrassMaterials[m] = g;
        }
        return g;
    }

    /// <returns>False when the game's own update is skipped.</returns>
    static bool Before(InstanceRenderer r)
    {
        // Before Init, or after it failed, the game does everything.
        if (!_ready) return true;
        Patch? p;
        if (!Patches.TryGetValue(r, out p))
        {
            // Non-grass renderers are stored too, so later calls cost one lookup and skip
            // Register.
            p = Register(r);
            Patches.Add(r, p);
        }
        if (!p.Grass) return true;
        // A kind whose mesh or material was destroyed is drawn by neither side: the game's update
        // is skipped as well.
        if (p.Kind!.Gone) return false;

        var total = InstanceCount(r);
        if (p.Dirty || total != p.Uploaded) // equal counts can still hold new matrices
        {
            // Upload reads the mesh bounds, so a destroyed mesh skips both the upload and the
            // game's update.
            if (r.m_mesh == null) return false;
            Upload(p, r, total);
        }
        // Off: the game draws, but the uploads stay current.
        if (!Active) return true;

        // The LOD count and first-frame flag are sent once after registering, and again after
        // every switch-on from BeginPass.
        if (p.StateDirty)
        {
            OneState[0] = new Vector2(LodCount(r), FirstFrame(r) ? 1f : 0f);
            _state.SetData(OneState, 0, p.Id, 1);
            p.StateDirty = false;
        }
        // With the check off the game's update is skipped, so its own instanced draws never run.
        return GameLogicToo;
    }

    /// <summary>
    /// Returns a patch with Grass false when the renderer lacks a mesh or material, its shader is
    /// not the game's grass shader, or a kind or id limit is reached.
    /// </summary>
    static Patch Register(InstanceRenderer r)
    {
        var p = new Patch();
        if (r.m_mesh == null || r.m_material == null || !IsGrass(r.m_material)) return p;

        // _layer is the same for every kind, so only mesh, material and shadow mode split kinds.
        var key = new KindKey(r.m_mesh, r.m_material, r.m_shadowCasting, _layer);
        Kind kind;
        if (!Kinds.TryGetValue(key, out kind!))
        {
            // The argument and base buffers hold MaxKinds kinds.
            if (FreeKinds.Count == 0 && KindList.Count == MaxKinds)
            {
                _overflow++;
                return p;
            }
            // The index reuses a retired kind's index when one is free, else takes the next
            // KindList position.
            kind = new Kind
            {
                Mesh = r.m_mesh,
                Original = r.m_material,
                Shadows = r.m_shadowCasting,
                Layer = _layer,
                Index = FreeKinds.Count > 0 ? FreeKinds.Pop() : KindList.Count,
                Key = key,
                Name = r.m_mesh.name,
                Copy = new Material(r.m_material) { shader = GrassBundle.Shader, name = r.m_material.name + " (SteadyFrame)" },
                Block = new MaterialPropertyBlock(),
            };
            // Copies the original's properties after the shader was swapped; EndPass repeats this
            // each frame to follow the game's changes.
            kind.Copy.CopyPropertiesFromMaterial(r.m_material);
            Kinds.Add(key, kind);
            // A reused index overwrites the retired kind in KindList.
            if (kind.Index == KindList.Count) KindList.Add(kind);
            else KindList[kind.Index] = kind;
        }
        if (FreeIds.Count > 0) p.Id = FreeIds.Pop();
        else if (_idTop < MaxPatches) p.Id = _idTop++;
        else { _overflow++; return p; }
        p.Grass = true;
        p.Kind = kind;
        // Records the position this patch takes in Members, used by Forget's swap-remove.
        p.Member = kind.Members.Count;
        kind.Members.Add(p);
        return p;
    }

    /// <summary>
    /// Called with a kind and id assigned and the mesh alive; copies the matrices into the patch's
    /// range and rewrites its table record.
    /// </summary>
    static void Upload(Patch p, InstanceRenderer r, int total)
    {
        // A new range is taken only when none is held or the count outgrows it; a shrinking patch
        // keeps its range.
        if (total > 0 && (p.Slot < 0 || total > p.Capacity))
        {
            Deallocate(p);
            Allocate(p, total);
        }
        var src = Matrices(r);
        // Culled by the mesh's longest axis, so slender blades are not culled early.
        var extent = r.m_mesh.bounds.extents.magnitude;
        // Seeds for the min and max of the instance boxes; each instance expands them by its
        // position plus or minus its radius.
        var lo = new Vector3(9999999f, 9999999f, 9999999f);
        var hi = new Vector3(-9999999f, -9999999f, -9999999f);
        for (var i = 0; i < total; i++)
        {
            var m = src[i];
            var at = new Vector3(m.m03, m.m13, m.m23);
            var s = m.lossyScale;
            // Largest axis scale times the half-diagonal of the mesh bounds: scale (1, 2, 1) with
            // extents (0.1, 0.5, 0.1) gives 2 × 0.52 = 1.04.
            var radius = Mathf.Max(Mathf.Max(s.x, s.y), s.z) * extent;
            lo = Vector3.Min(lo, at - Vector3.one * radius);
            hi = Vector3.Max(hi, at + Vector3.one * radius);
            // Only the first three rows are stored; the shader side gets a 3x4 affine matrix per
            // instance.
            Rows[i * 3] = new Vector4(m.m00, m.m01, m.m02, m.m03);
            Rows[i * 3 + 1] = new Vector4(m.m10, m.m11, m.m12, m.m13);
            Rows[i * 3 + 2] = new Vector4(m.m20, m.m21, m.m22, m.m23);
        }
        // With no instances nothing is written, and the seeds leave the center at zero and a
        // radius of about 1.7e7.
        if (total > 0)
        {
            _objectToWorld.SetData(Rows, 0, p.Slot * 3, total * 3);
            // The inverse is written on the GPU by the Invert kernel at the end of the pass.
            if (_inverts * 4 + 4 > _invertData.Length) System.Array.Resize(ref _invertData, _invertData.Length * 2);
            _invertData[_inverts * 4 + 0] = (uint)p.Slot;
            _invertData[_inverts * 4 + 1] = (uint)total;
            _inverts++;
        }
        // The sphere encloses the box: its center is the box center and its radius the
        // half-diagonal.
        p.Center = (lo + hi) * 0.5f;
        p.Radius = (hi - p.Center).magnitude;
        // Adjusts the kind's total by the change in count, e.g. from 40 to 55 adds 15, so the
        // totals stay the sum of the members.
        p.Kind!.Total += total - p.Uploaded;
        p.Kind.BoundsDirty = true;
        _kindsDirty = true;
        p.Uploaded = total;
        p.Dirty = false;
        _uploads++;
        _uploadedInstances += total;

        // The renderer's position, with the LOD minimum distance packed into w.
        var position = r.transform.position;
        OnePatch[0] = new PatchGpu
        {
            Sphere = new Vector4(p.Center.x, p.Center.y, p.Center.z, p.Radius),
            Position = new Vector4(position.x, position.y, position.z, r.m_lodMinDistance),
            LodMax = r.m_lodMaxDistance,
            Flags = 1 | (r.m_frustumCull ? 2u : 0u) | (r.m_useLod ? 4u : 0u) | (r.m_useXZLodDistance ? 8u : 0u),
            Count = (uint)total,
            Slot = (uint)Math.Max(p.Slot, 0),
            Kind = (uint)p.Kind.Index,
        };
        // Overwrites the record at the patch's id, one per upload.
        _patches.SetData(OnePatch, 0, p.Id, 1);
    }

    /// <summary>
    /// A disabled patch gives back its id, slots and table record, so the
    /// record does not keep drawing out of slots handed to another patch.
    /// </summary>
    static void Forget(InstanceRenderer r)
    {
        Patch? p;
        if (!_ready || !Patches.TryGetValue(r, out p)) return;
        // Non-grass patches are only dropped from the map; they own no GPU state.
        Patches.Remove(r);
        if (!p.Grass) return;

        // The zeroed record clears the active flag, so the table no longer marks the id as in use.
        OnePatch[0] = default(PatchGpu);
        _patches.SetData(OnePatch, 0, p.Id, 1);
        FreeIds.Push(p.Id);
        Deallocate(p);

        var k = p.Kind!;
        // Keeps the kind's total equal to the sum of its remaining members.
        k.Total -= p.Uploaded;
        // Swap-remove: the last member moves into the freed index; when the removed patch is
        // itself last, it is overwritten with itself and then removed.
        var last = k.Members[k.Members.Count - 1];
        k.Members[p.Member] = last;
        last.Member = p.Member;
        k.Members.RemoveAt(k.Members.Count - 1);
        k.BoundsDirty = _kindsDirty = true;
    }

    /// <summary>
    /// Only marks the patch; the upload happens in the next Before. Unregistered renderers are
    /// ignored, as a new patch starts dirty.
    /// </summary>
    static void Touch(InstanceRenderer r)
    {
        Patch? p;
        if (Patches.TryGetValue(r, out p)) p.Dirty = true;
    }

    /// <summary>
    /// Stands in for the game's DrawMeshInstanced calls: grass drawn on the GPU
    /// is left out (and only handed to the check when it runs), everything else
    /// is drawn as the game would.
    /// </summary>
    public static void Draw(Mesh mesh, int submesh, Material material, Matrix4x4[] matrices, int count,
        MaterialPropertyBlock props, ShadowCastingMode shadows, bool receive, int layer, InstanceRenderer self)
    {
        Patch? p = null;
        // Non-grass patches and all patches while drawing is off are drawn exactly as the game
        // asked.
        if (!Active || !Patches.TryGetValue(self, out p) || !p.Grass)
        {
            Graphics.DrawMeshInstanced(mesh, submesh, material, matrices, count, props, shadows, receive, layer);
            return;
        }
        // Grass is otherwise not drawn here, since EndPass draws it; on a check frame the game's
        // draw is handed to the check with the copy.
        if (GrassCheck.Frame) GrassCheck.DrawGame(mesh, material, p.Kind!.Copy, matrices, count, shadows, receive, layer);
    }

    /// <summary>The first entry of a kind in the visible list.</summary>
    static readonly int GrassFirst = Shader.PropertyToID("_GrassFirst");

    /// <summary>Before the game's update of its renderers: starts up once, and re-sends every patch's state when drawing is switched on.</summary>
    static void BeginPass()
    {
        // Init runs on the first pass after startup or ResetState, whether or not it succeeds.
        if (!_tried)
        {
            _tried = true;
            _ready = Init();
        }
        var active = Active;
        // On a switch from off to on every patch resends its state, because Before only writes
        // state while active.
        if (active && !_activeLast)
        {
            foreach (var p in Patches.Values) p.StateDirty = true;
        }
        _activeLast = active;
        if (active) GrassCheck.BeginPass();
    }

    /// <summary>
    /// Grows only, to at least double the old size and at least 1024 elements: capacity 1024 with
    /// 1500 needed gives 2048. Old contents are dropped.
    /// </summary>
    static void Ensure(ref GraphicsBuffer? buffer, ref int capacity, int needed, int stride, string? global)
    {
        if (buffer != null && capacity >= needed) return;
        buffer?.Release();
        capacity = Math.Max(needed, Math.Max(capacity * 2, 1024));
        buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, capacity, stride);
        // Only buffers read by shaders get a global name; the invert records are bound to the
        // kernel directly.
        if (global != null) Shader.SetGlobalBuffer(global, buffer);
    }

    /// <summary>
    /// After the game's update of its renderers: writes the inverses of this
    /// pass's uploads, culls on the GPU and issues one indirect draw per kind.
    /// </summary>
    static void EndPass(float deltaTime)
    {
        // Without Init nothing was queued, and Before let the game draw.
        if (!_ready) return;
        // Inverses of the matrices uploaded this pass.
        var kernels = GrassBundle.Kernels;
        // Inverses are written even while drawing is off, because Before keeps uploading then.
        if (_inverts > 0)
        {
            Ensure(ref _invertRecords, ref _invertRecordCapacity, _inverts, sizeof(uint) * 4, null);
            _invertRecords.SetData(_invertData, 0, 0, _inverts * 4);
            kernels.SetBuffer(_invert, "_Records", _invertRecords);
            kernels.SetBuffer(_invert, "_ObjectToWorld", _objectToWorld);
            kernels.SetBuffer(_invert, "_WorldToObject", _worldToObject);
            kernels.SetInt("_RecordCount", _inverts);
            // One thread group per record; the pending list is then emptied for the next pass.
            kernels.Dispatch(_invert, _inverts, 1, 1);
            _inverts = 0;
        }

        // With drawing off or no patch ever registered, only the inverses are kept current.
        if (!Active || _idTop == 0) return;
        var camera = Utils.GetMainCamera();
        var planes = Utils.GetMainCameraFrustumPlanes();
        // Without a main camera or its frustum planes nothing is culled or drawn this frame.
        if (camera == null || planes == null) return;
        _frames++;

        var kinds = KindList.Count;
        // Kind bases move only when a count changed.
        if (_kindsDirty)
        {
            // Running sum of totals: totals 300, 0 and 50 give bases 0, 300 and 300, and 350
            // visible entries.
            long placed = 0;
            for (var i = 0; i < kinds; i++)
            {
                KindList[i].Base = (int)placed;
                KindBases[i] = (uint)placed;
                placed += KindList[i].Total;
            }
            _kindBase.SetData(KindBases, 0, 0, kinds);
            // At least one element, since a buffer of zero elements cannot be created.
            Ensure(ref _visible, ref _visibleCapacity, (int)Math.Max(placed, 1L), sizeof(uint), "_GrassVisible");
            _kindsDirty = false;
        }

        for (var i = 0; i < kinds; i++)
        {
            var kind = KindList[i];
            // Unity's null check is true for a destroyed object, so this detects the borrowed mesh
            // or material going away.
            if (!kind.Gone && (kind.Mesh == null || kind.Original == null))
            {
                // The borrowed mesh or material was destroyed: the grass is
                // not drawn any more.
                kind.Gone = true;
                SteadyFramePlugin.Log.LogInfo($"[grass] the mesh or material of grass '{kind.Name}' was destroyed (another mod's grass?); " +
                    $"its {kind.Members.Count} patches are no longer drawn");
            }
            if (kind.Gone)
            {
                // Once its patches are gone the kind retires, and its index is reused.
                if (!kind.Retired && kind.Members.Count == 0)
                {
                    Kinds.Remove(kind.Key);
                    if (kind.Copy != null) UnityEngine.Object.Destroy(kind.Copy);
                    kind.Retired = true;
                    FreeKinds.Push(kind.Index);
                }
                // Zeroed arguments make the draw at this index draw nothing; the render loop below
                // also skips the kind.
                System.Array.Clear(ArgsData, i * 5, 5);
                continue;
            }
            var mesh = kind.Mesh;
            // Arguments come from submesh 0 of the kind's mesh; the instance count is left for the
            // cull kernel.
            ArgsData[i * 5 + 0] = mesh.GetIndexCount(0);
            ArgsData[i * 5 + 1] = 0; // instances, filled on the GPU
            ArgsData[i * 5 + 2] = mesh.GetIndexStart(0);
            ArgsData[i * 5 + 3] = (uint)mesh.GetBaseVertex(0);
            // Start instance stays 0; the shader offsets into the visible list through _GrassFirst
            // instead.
            ArgsData[i * 5 + 4] = 0;
        }
        _args.SetData(ArgsData, 0, 0, kinds * 5);

        // Each plane as normal and distance in one Vector4 for the kernel.
        for (var i = 0; i < 6; i++)
            Planes[i] = new Vector4(planes[i].normal.x, planes[i].normal.y, planes[i].normal.z, planes[i].distance);
        var eye = camera.transform.position;
        kernels.SetVectorArray("_Planes", Planes);
        // The camera position with the pass's deltaTime packed into w.
        kernels.SetVector("_Camera", new Vector4(eye.x, eye.y, eye.z, deltaTime));
        kernels.SetInt("_PatchCount", _idTop);
        kernels.SetBuffer(_cull, "_Patches", _patches);
        kernels.SetBuffer(_cull, "_State", _state);
        kernels.SetBuffer(_cull, "_Draw", _draw);
        kernels.SetBuffer(_cull, "_Args", _args);
        kernels.SetBuffer(_cull, "_KindBase", _kindBase);
        // One thread per patch id in groups of 64: 1000 ids dispatch 16 groups.
        kernels.Dispatch(_cull, (_idTop + 63) / 64, 1, 1);
        kernels.SetBuffer(_expand, "_Draw", _draw);
        kernels.SetBuffer(_expand, "_Visible", _visible);
        // One group per patch id, turning each draw record into entries of the visible list.
        kernels.Dispatch(_expand, _idTop, 1, 1);

        foreach (var kind in KindList)
        {
            // Empty and gone kinds issue no draw.
            if (kind.Total == 0 || kind.Gone) continue;
            if (kind.BoundsDirty)
            {
                // Union of the boxes around each member's sphere; members with no uploaded
                // instances are left out.
                var lo = Vector3.one * float.MaxValue;
                var hi = Vector3.one * float.MinValue;
                foreach (var p in kind.Members)
                    if (p.Uploaded > 0)
                    {
                        lo = Vector3.Min(lo, p.Center - Vector3.one * p.Radius);
                        hi = Vector3.Max(hi, p.Center + Vector3.one * p.Radius);
                    }
                kind.Bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
                kind.BoundsDirty = false;
            }
            // The copy follows the game's material every frame.
            kind.Copy.CopyPropertiesFromMaterial(kind.Original);
            // Tells the shader where this kind's entries start in the visible list.
            kind.Block.SetInteger(GrassFirst, kind.Base);
            var parameters = new RenderParams(kind.Copy)
            {
                worldBounds = kind.Bounds,
                matProps = kind.Block,
                shadowCastingMode = kind.Shadows,
                receiveShadows = true,
                layer = kind.Layer,
                camera = GrassCheck.Frame ? GrassCheck.Gpu : null,
                lightProbeUsage = LightProbeUsage.BlendProbes,
                reflectionProbeUsage = ReflectionProbeUsage.BlendProbes,
                motionVectorMode = MotionVectorGenerationMode.Camera,
            };
            // One command starting at the kind's index, so the draw reads the five arguments
            // written for this kind.
            Graphics.RenderMeshIndirect(in parameters, kind.Mesh, _args, 1, kind.Index);
        }
        // The audit is queued after the draws, so its readbacks see this frame's cull output.
        AuditIfDue();

        // Sampled for the report, not per frame: at most one read is outstanding.
        if (!_readbackPending && Time.realtimeSinceStartup >= _nextReport)
        {
            _readbackPending = true;
            // Reads kinds × 5 × 4 bytes of the argument buffer; LateTick moves _nextReport on, so
            // this runs about once per report.
            AsyncGPUReadback.Request(_args, kinds * 5 * 4, 0, req =>
            {
                _readbackPending = false;
                if (req.hasError) return;
                var v = req.GetData<uint>();
                var n = 0u;
                // Sums the instance count of each kind, the second of its five arguments.
                for (var i = 0; i < v.Length / 5; i++) n += v[i * 5 + 1];
                _lastDrawn = n;
            });
        }

    }

    /// <summary>
    /// When a check is due, copies the game's side by value and queues the
    /// readbacks of every GPU buffer; the check runs when the last one arrives.
    /// </summary>
    static void AuditIfDue()
    {
        // Runs only with buffer checking on, no audit in flight, and either the interval elapsed
        // or a snapshot asked for one.
        if (!SteadyFramePlugin.Cfg.VerifyGpuGrassBuffers.On || _audit != null || (Time.time < _nextAudit && !GrassSnapshot.TakeAudit())) return;
        _nextAudit = Time.time + AuditEvery;
        // Capacities and counts are copied now, since the buffers may change before the readbacks
        // arrive.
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
        for (var i = 0; i < KindList.Count; i++)
        {
            audit.Totals[i] = KindList[i].Total;
            audit.Bases[i] = KindBases[i];
            audit.KindNames[i] = KindList[i].Mesh != null ? KindList[i].Mesh.name : "?";
        }
        foreach (var id in FreeIds) audit.FreeIds.Add(id);
        // Copied by value on the main thread.
        foreach (var kv in Patches)
        {
            var p = kv.Value;
            if (!p.Grass) continue;
            var r = kv.Key;
            var ap = new AuditPatch
            {
                Name = r != null ? r.name : "(destroyed)",
                Position = r != null ? r.transform.position : Vector3.zero,
                Id = p.Id,
                Slot = p.Slot,
                Capacity = p.Capacity,
                Count = p.Uploaded,
                Kind = p.Kind!.Index,
                Sphere = new Vector4(p.Center.x, p.Center.y, p.Center.z, p.Radius),
            };
            // Rows are captured only while the game's array still matches the upload: not dirty
            // and the same count.
            if (r != null && !p.Dirty && InstanceCount(r) == p.Uploaded)
            {
                var m = Matrices(r);
                ap.Rows = new Vector4[p.Uploaded * 3];
                for (var j = 0; j < p.Uploaded; j++)
                {
                    var q = m[j];
                    ap.Rows[j * 3] = new Vector4(q.m00, q.m01, q.m02, q.m03);
                    ap.Rows[j * 3 + 1] = new Vector4(q.m10, q.m11, q.m12, q.m13);
                    ap.Rows[j * 3 + 2] = new Vector4(q.m20, q.m21, q.m22, q.m23);
                }
            }
            audit.Patches.Add(ap);
        }
        // Set before the reads so no second audit starts while these are outstanding.
        _audit = audit;
        Read(_patches, audit, (PatchGpu[] d) => audit.Table = d);
        Read(_objectToWorld, audit, (Vector4[] d) => audit.ObjectToWorld = d);
        Read(_worldToObject, audit, (Vector4[] d) => audit.WorldToObject = d);
        Read(_draw, audit, (uint[] d) => audit.Draw = d);
        Read(_visible, audit, (uint[] d) => audit.Visible = d);
        Read(_args, audit, (uint[] d) => audit.Args = d);
        Read(_kindBase, audit, (uint[] _) => { }); // only for its Failed count
    }

    static void Read<T>(GraphicsBuffer buffer, Audit audit, Action<T[]> store) where T : struct
    {
        // A missing buffer counts as a failed read, so the audit still completes.
        if (buffer == null) { Arrived(audit, true); return; }
        AsyncGPUReadback.Request(buffer, req =>
        {
            // ToArray copies the data out before the callback returns.
            if (!req.hasError) store(req.GetData<T>().ToArray());
            Arrived(audit, req.hasError);
        });
    }

    /// <summary>
    /// Counts down the outstanding reads; the seventh arrival ends the audit and runs the check
    /// unless any read failed.
    /// </summary>
    static void Arrived(Audit audit, bool failed)
    {
        if (failed) audit.Failed++;
        if (--audit.Pending > 0) return;
        // Cleared only if it is still the current audit, so a later one is not cancelled.
        if (ReferenceEquals(_audit, audit)) _audit = null;
        if (audit.Failed > 0)
        {
            SteadyFramePlugin.Log.LogInfo($"[grass] GPU buffers check at frame {audit.Frame}: {audit.Failed} reads failed, skipped");
            return;
        }
        try { Check(audit); }
        catch (Exception ex) { SteadyFramePlugin.Log.LogError($"[grass] GPU buffers check failed: {ex}"); }
    }

    /// <summary>
    /// Checks the read-back buffers against the copied game state in three passes and reports
    /// through the config's Agreed or Diverged.
    /// </summary>
    static void Check(Audit audit)
    {
        var problems = new Dictionary<string, (int count, StringBuilder detail)>();
        // Counts every problem per category but keeps details for only the first AuditLogged of
        // each.
        void Problem(string kind, string detail)
        {
            if (!problems.TryGetValue(kind, out var p)) p = (0, new StringBuilder());
            if (p.count < AuditLogged) p.detail.Append("\n    ").Append(detail);
            problems[kind] = (p.count + 1, p.detail);
        }
        string Patch(AuditPatch p)
            => $"patch id {p.Id} '{p.Name}' at {p.Position:F1}, kind {p.Kind} ({audit.KindNames[p.Kind]}), slot {p.Slot} cap {p.Capacity}, count {p.Count}";

        // 1. Table, allocations and the instance matrices against the game.
        var byId = new Dictionary<int, AuditPatch>();
        long instances = 0, compared = 0;
        foreach (var p in audit.Patches)
        {
            byId[p.Id] = p;
            instances += p.Count;
            // The table is indexed by id, so each live patch's record sits at its Id.
            var e = audit.Table![p.Id];
            var slot = (uint)Math.Max(p.Slot, 0);
            if ((e.Flags & 1) == 0 || e.Count != p.Count || e.Slot != slot || e.Kind != p.Kind)
                Problem("table", $"{Patch(p)}: GPU has flags {e.Flags} count {e.Count} slot {e.Slot} kind {e.Kind}");
            // A range must hold the count and lie within the buffer capacity captured with the
            // audit.
            if (p.Count > 0 && (p.Slot < 0 || p.Count > p.Capacity || p.Slot + p.Capacity > audit.Capacity))
                Problem("table", $"{Patch(p)}: allocation out of bounds (buffer {audit.Capacity})");
            if (p.Count == 0 || p.Slot < 0) continue;
            for (var i = 0; i < p.Count; i++)
            {
                // Each slot takes three rows, so instance i of a patch at slot 100 starts at row
                // (100 + i) × 3.
                var o = (p.Slot + i) * 3;
                var rowA = audit.ObjectToWorld![o];
                var rowB = audit.ObjectToWorld[o + 1];
                var rowC = audit.ObjectToWorld[o + 2];
                if (p.Rows != null)
                {
                    compared++;
                    // Exact equality holds because the rows were uploaded unchanged from the same
                    // matrices.
                    if (rowA != p.Rows[i * 3] || rowB != p.Rows[i * 3 + 1] || rowC != p.Rows[i * 3 + 2])
                        Problem("rows", $"{Patch(p)}, instance {i}: GPU position ({rowA.w:F2}, {rowB.w:F2}, {rowC.w:F2}), " +
                            $"game ({p.Rows[i * 3].w:F2}, {p.Rows[i * 3 + 1].w:F2}, {p.Rows[i * 3 + 2].w:F2})");
                }
                // The inverse the Invert kernel wrote must undo the row.
                var rowI = audit.WorldToObject![o];
                var rowJ = audit.WorldToObject[o + 1];
                var rowK = audit.WorldToObject[o + 2];
                InverseError(rowA, rowB, rowC, rowI, rowJ, rowK, out var linear, out var offset);
                var magnitude = new Vector3(rowA.w, rowB.w, rowC.w).magnitude;
                // The offset tolerance scales with distance: 1e-5 × (1 + 1000) allows about 0.01 m
                // at 1000 m. The negated comparisons also flag NaN.
                if (!(linear < 1e-3f) || !(offset < 1e-5f * (1f + magnitude)))
                    Problem("inverse", $"{Patch(p)}, instance {i}: world-to-object x object-to-world off identity by {linear:G3} (3x3), {offset:G3} m (offset)");
                // Each instance must lie in its patch's sphere, at a sane scale.
                var position = new Vector3(rowA.w, rowB.w, rowC.w);
                var scale = Mathf.Max(new Vector3(rowA.x, rowB.x, rowC.x).magnitude,
                    Mathf.Max(new Vector3(rowA.y, rowB.y, rowC.y).magnitude, new Vector3(rowA.z, rowB.z, rowC.z).magnitude));
                // Each instance must lie within its sphere plus 1 cm and have a largest axis scale
                // between 0.01 and 20.
                if ((position - (Vector3)p.Sphere).magnitude > p.Sphere.w + 1e-2f ||
                    !(scale < 20f) || !(scale > 1e-2f))
                    Problem("sanity", $"{Patch(p)}, instance {i}: at {position:F2}, scale {scale:G3}, sphere {p.Sphere:F1}");
            }
        }

        // 2. The id and slot structure both draw buffers read.
        var alive = new List<AuditPatch>();
        // Sorted by slot, each range is compared with the next; an overlap means two patches share
        // slots.
        foreach (var p in audit.Patches) if (p.Slot >= 0) alive.Add(p);
        alive.Sort((x, y) => x.Slot.CompareTo(y.Slot));
        for (var i = 1; i < alive.Count; i++)
            if (alive[i - 1].Slot + alive[i - 1].Capacity > alive[i].Slot)
                Problem("slots", Patch(alive[i - 1]) + " overlaps " + Patch(alive[i]));
        // Any id below IdTop that the table marks active must belong to a live patch.
        for (var id = 0; id < audit.IdTop; id++)
        {
            if (byId.ContainsKey(id) || (audit.Table![id].Flags & 1) == 0) continue;
            Problem("table", $"id {id} (free {audit.FreeIds.Contains(id)}) has no live patch but is active: " +
                $"count {audit.Table[id].Count} slot {audit.Table[id].Slot} kind {audit.Table[id].Kind}");
        }

        // 3. The culling output: per-patch records against the table and the
        //    visible list, and the per-kind totals the draw call reads.
        var drawn = new long[audit.Kinds];
        long listed = 0;
        for (var id = 0; id < audit.IdTop; id++)
        {
            // Each draw record is four uints: slot at 0, count at 1 and base at 2.
            var count = audit.Draw![id * 4 + 1];
            var base_ = audit.Draw![id * 4 + 2];
            if (count == 0) continue;
            var e = audit.Table![id];
            var who = byId.TryGetValue(id, out var ap) ? Patch(ap) : $"id {id} (no live patch)";
            // A kind index beyond the captured kinds cannot be checked against bases or totals.
            if (e.Kind >= audit.Kinds) { Problem("draws", $"{who}: kind {e.Kind} of {audit.Kinds}"); continue; }
            drawn[e.Kind] += count;
            if (audit.Draw![id * 4] != e.Slot || count > e.Count)
                Problem("draws", $"{who}: record slot {audit.Draw[id * 4]} count {count}, table slot {e.Slot} count {e.Count}");
            var lo = audit.Bases![e.Kind];
            var hi = lo + audit.Totals![e.Kind];
            // The record's entries must fall within its kind's range and within the visible list.
            if (base_ < lo || base_ + count > hi || base_ + count > audit.Visible!.Length)
            {
                Problem("draws", $"{who}: places {base_}..{base_ + count} outside its kind's {lo}..{hi} (visible list {audit.Visible!.Length})");
                continue;
            }
            for (uint i = 0; i < count; i++)
            {
                listed++;
                // Entries must be consecutive slots: base + i holds slot + i. Only the first
                // mismatch per patch is reported.
                if (audit.Visible![base_ + i] != audit.Draw![id * 4] + i)
                {
                    Problem("visible", $"{who}: visible[{base_ + i}] = {audit.Visible[base_ + i]}, expected {audit.Draw[id * 4] + i}");
                    break;
                }
            }
        }
        for (var k = 0; k < audit.Kinds; k++)
        {
            var drawnDeclared = audit.Args![k * 5 + 1];
            // Each kind's drawn count must equal the sum of its records and not exceed its total.
            if (drawnDeclared != drawn[k] || drawnDeclared > audit.Totals![k])
                Problem("args", $"kind {k} ({audit.KindNames[k]}): draws {drawnDeclared} instances, records sum {drawn[k]}, total {audit.Totals[k]}");
        }

        var summary = $"frame {audit.Frame}: {audit.Patches.Count} patches, {instances} instances ({compared} rows compared), " +
            $"{audit.Kinds} kinds, slots {audit.Capacity} (grown {audit.Regrowths}), {listed} visible entries";
        if (problems.Count == 0)
        {
            SteadyFramePlugin.Cfg.VerifyGpuGrassBuffers.Agreed();
            SteadyFramePlugin.Log.LogInfo($"[grass] GPU buffers check {summary}: consistent");
        }
        else
        {
            var sb = new StringBuilder(summary);
            foreach (var kv in problems) sb.Append($"\n  {kv.Key}: {kv.Value.count}").Append(kv.Value.detail);
            SteadyFramePlugin.Cfg.VerifyGpuGrassBuffers.Diverged(sb.ToString());
        }
    }

    /// <summary>
    /// Rebuilds both 3x4 matrices as 4x4 with bottom row (0, 0, 0, 1); their product is identity
    /// when the inverse is right.
    /// </summary>
    static void InverseError(Vector4 r0, Vector4 r1, Vector4 r2, Vector4 w0, Vector4 w1, Vector4 w2,
        out float linear, out float offset)
    {
        var m = new Matrix4x4();
        m.SetRow(0, r0);
        m.SetRow(1, r1);
        m.SetRow(2, r2);
        m.SetRow(3, new Vector4(0, 0, 0, 1));
        var w = new Matrix4x4();
        w.SetRow(0, w0);
        w.SetRow(1, w1);
        w.SetRow(2, w2);
        w.SetRow(3, new Vector4(0, 0, 0, 1));
        var product = w * m;
        // linear is the largest deviation in the 3x3 part, offset the largest translation left in
        // the last column.
        linear = offset = 0f;
        for (var i = 0; i < 3; i++)
        {
            for (var j = 0; j < 3; j++)
                linear = Mathf.Max(linear, Mathf.Abs(product[i, j] - (i == j ? 1f : 0f)));
            offset = Mathf.Max(offset, Mathf.Abs(product[i, 3]));
        }
    }

    internal static void LateTick()
    {
        if (!_ready) return;
        // Read before GrassCheck.LateUpdate, so the snapshot is told about the frame that just
        // ran.
        var frame = GrassCheck.Frame;
        GrassCheck.LateUpdate();
        GrassSnapshot.LateUpdate(Active, frame);
        if (Time.realtimeSinceStartup < _nextReport) return;
        // Reports every 600 seconds of real time.
        _nextReport = Time.realtimeSinceStartup + 600f;
        // Live counts: ids and kind indices handed out minus those waiting for reuse.
        SteadyFramePlugin.Log.LogInfo($"[grass] GPU drawing {(Active ? "on" : "off")}: patches {_idTop - FreeIds.Count} in {KindList.Count - FreeKinds.Count} kinds, " +
            $"slots {_top}/{_capacity} (grown {_regrowths}), uploads {_uploads} ({_uploadedInstances} instances), " +
            $"{_lastDrawn} instances drawn in the last sampled frame, {_frames} frames, over limits {_overflow}");
    }

    [HarmonyPatch(typeof(InstanceRenderer), "CustomUpdate")]
    static class Patch_CustomUpdate
    {
        /// <summary>
        /// Before's result decides whether the game's CustomUpdate runs.
        /// </summary>
        static bool Prefix(InstanceRenderer __instance) => Before(__instance);

        // Both DrawMeshInstanced calls go through Draw, with the renderer appended.
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Matches the exact nine-parameter overload the game calls.
            var drawMeshInstanced = AccessTools.Method(typeof(Graphics), "DrawMeshInstanced", new[]
            {
                typeof(Mesh), typeof(int), typeof(Material), typeof(Matrix4x4[]), typeof(int),
                typeof(MaterialPropertyBlock), typeof(ShadowCastingMode), typeof(bool), typeof(int),
            });
            var list = new List<CodeInstruction>(instructions);
            var calls = 0;
            foreach (var ins in list)
                if (ins.Calls(drawMeshInstanced)) calls++;
            // Any count other than two throws rather than patching.
            if (calls != 2)
                throw new InvalidOperationException($"InstanceRenderer.CustomUpdate has {calls} DrawMeshInstanced calls (expected 2)");
            // Room for one added instruction per call.
            var result = new List<CodeInstruction>(list.Count + 2);
            foreach (var ins in list)
            {
                if (ins.Calls(drawMeshInstanced))
                {
                    // Pushes the renderer after the game's nine arguments, so it becomes Draw's
                    // tenth.
                    var self = new CodeInstruction(OpCodes.Ldarg_0);
                    // Labels move to the push, so branches that targeted the call now land before
                    // the added argument.
                    ins.MoveLabelsTo(self);
                    result.Add(self);
                    // Call, since Draw is static like the method it replaces.
                    ins.opcode = OpCodes.Call;
                    ins.operand = AccessTools.Method(typeof(GpuGrass), nameof(Draw));
                }
                result.Add(ins);
            }
            return result;
        }
    }

    [HarmonyPatch(typeof(MonoUpdatersExtra), "CustomUpdate")]
    static class Patch_Pass
    {
        static void Prefix(List<IMonoUpdater> source)
        {
            // The updater handles other lists too; only the pass over InstanceRenderer.Instances
            // is bracketed.
            if (ReferenceEquals(source, InstanceRenderer.Instances)) BeginPass();
        }

        static void Postfix(List<IMonoUpdater> source, float deltaTime)
        {
            if (ReferenceEquals(source, InstanceRenderer.Instances)) EndPass(deltaTime);
        }
    }

    [HarmonyPatch(typeof(InstanceRenderer), "OnDisable")]
    static class Patch_OnDisable
    {
        /// <summary>
        /// Gives back the patch's id, slots and kind membership.
        /// </summary>
        static void Postfix(InstanceRenderer __instance) => Forget(__instance);
    }

    [HarmonyPatch(typeof(InstanceRenderer), "Clear")]
    static class Patch_Clear
    {
        /// <summary>
        /// Each of these setters marks the patch dirty, so the next Before uploads.
        /// </summary>
        static void Postfix(InstanceRenderer __instance) => Touch(__instance);
    }

    [HarmonyPatch(typeof(InstanceRenderer), "SetInstance")]
    static class Patch_SetInstance
    {
        static void Postfix(InstanceRenderer __instance) => Touch(__instance);
    }

    [HarmonyPatch(typeof(InstanceRenderer), "SetInstances")]
    static class Patch_SetInstances
    {
        static void Postfix(InstanceRenderer __instance) => Touch(__instance);
    }

    [HarmonyPatch(typeof(InstanceRenderer), "SetInstancesBillboard")]
    static class Patch_SetBillboard
    {
        static void Postfix(InstanceRenderer __instance) => Touch(__instance);
    }

    /// <summary>
    /// A value copy of one grass patch taken on the main thread when the audit starts.
    /// </summary>
    sealed class AuditPatch
    {
        public string Name = null!;
        public Vector3 Position;
        public int Id;
        public int Slot;
        public int Capacity;
        public int Count;
        public int Kind;
        public Vector4 Sphere;
        /// <summary>
        /// Only set when the game's matrices matched the upload; otherwise the row comparison is
        /// skipped.
        /// </summary>
        public Vector4[]? Rows;
    }

    /// <summary>
    /// Everything one check needs, filled on the main thread and by the readback callbacks.
    /// </summary>
    sealed class Audit
    {
        public int IdTop;
        public int Kinds;
        public int Capacity;
        public int VisibleCapacity;
        public int Failed;
        public long Regrowths;
        public long Frame;
        public long[] Totals = null!;
        public uint[] Bases = null!;
        public string[] KindNames = null!;
        public PatchGpu[]? Table;
        public Vector4[]? ObjectToWorld;
        public Vector4[]? WorldToObject;
        public uint[]? Draw;
        public uint[]? Visible;
        public uint[]? Args;
        /// <summary>
        /// One per Read call in AuditIfDue.
        /// </summary>
        public int Pending = 7;
        public readonly List<AuditPatch> Patches = new List<AuditPatch>();
        public readonly HashSet<int> FreeIds = new HashSet<int>();
    }

    /// <summary>One patch's record in the table the cull kernel reads; padded to 64 bytes.</summary>
    struct PatchGpu
    {
        /// <summary>
        /// 16 + 16 bytes, then eight four-byte fields make the 64-byte record; the three pads exist
        /// only for that size.
        /// </summary>
        public Vector4 Sphere;
        /// <summary>
        /// The renderer's position, with the LOD minimum distance in w.
        /// </summary>
        public Vector4 Position;
        public float LodMax;
        /// <summary>
        /// Bit 0 active, bit 1 frustum cull, bit 2 LOD, bit 3 XZ LOD distance.
        /// </summary>
        public uint Flags;
        public uint Count;
        public uint Slot;
        public uint Kind;
        public uint Pad0;
        public uint Pad1;
        public uint Pad2;
    }
}
