using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BrateRix.Shared;
using HarmonyLib;
using SteadyFrame.Core;
using SteadyFrame.Vegetation;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SteadyFrame.Tests
{
    [Collection(PluginCollection.Name)]
    public sealed class GrassTests
    {
        private const string PatchesSlot = "BrateRix.Shared.GrassPatches";
        private readonly PluginFixture _f;

        public GrassTests(PluginFixture f)
        {
            _f = f;
        }

        private static SteadySettings Cfg => SteadyFramePlugin.Cfg;

        private static T Get<T>(Type type, string field, object of = null) =>
            (T)type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).GetValue(of);

        // The constructor patch run again on this thread: it records the thread it runs on as the game's,
        // the one thread whose renderers reuse arrays (a test may run on another than the fixture's).
        private static MethodInfo ArraysTranspiler =>
            AccessTools.Method(AccessTools.Inner(typeof(GrassArrays), "Patch_Constructor"), "Transpiler");

        private static void PatchConstructorHere() => ArraysTranspiler.Invoke(null,
            new object[] { PatchProcessor.GetOriginalInstructions(AccessTools.Constructor(typeof(InstanceRenderer))) });

        private static int Ring(Vector2Int p, Vector2Int c) => Math.Max(Math.Abs(p.x - c.x), Math.Abs(p.y - c.y));

        // The instances of every patch, by cell.
        private static Dictionary<Vector2Int, List<Matrix4x4>> Grass(ClutterSystem cs) => cs.m_patches.ToDictionary(kv => kv.Key,
            kv => kv.Value.m_objects.SelectMany(o => { var r = o.GetComponent<InstanceRenderer>(); return r.m_instances.Take(r.m_instanceCount); }).ToList());

        // A meadow far from the rest of the world, the camera above it looking down, and the clutter system
        // given one grass kind there that is drawn the game's way (not the GPU's); all put back on Dispose.
        private sealed class Site : IDisposable
        {
            public static readonly Vector3 At = new Vector3(4096f, 0f, 4096f);
            public readonly ClutterSystem Clutter = ClutterSystem.instance;
            public readonly ClutterSystem.Clutter Kind;
            private readonly Transform _camera = Camera.main.transform;
            private readonly Vector3 _cameraAt;
            private readonly Quaternion _cameraTurn;
            private readonly List<ClutterSystem.Clutter> _kinds;
            private readonly float _distance, _water;
            private readonly GameObject _ground = new GameObject("test meadow");

            public Site()
            {
                _cameraAt = _camera.position;
                _cameraTurn = _camera.rotation;
                _kinds = Clutter.m_clutter;
                _distance = Clutter.m_distance;
                _water = Clutter.m_waterLevel;
                FreeAll();
                _ground.transform.position = At;
                var ground = _ground.AddComponent<Heightmap>();
                ground.m_width = 64;
                ground.m_buildData = new HeightmapBuilder.HMBuildData(At, 64, ground.m_scale, false);
                for (var i = 0; i < 65 * 65; i++)
                    ground.m_buildData.m_baseHeights.Add(10f + i % 65 * 0.05f);
                ground.Regenerate();
                var prefab = new GameObject("test grass");
                prefab.SetActive(false);
                var renderer = prefab.AddComponent<InstanceRenderer>();
                renderer.m_mesh = new Mesh();
                renderer.m_material = new Material(Shader.Find("Standard"));
                renderer.m_useLod = true;
                renderer.m_lodMinDistance = 100f;
                renderer.m_lodMaxDistance = 200f;
                Kind = new ClutterSystem.Clutter { m_biome = Heightmap.Biome.Meadows, m_instanced = true, m_prefab = prefab, m_amount = 12 };
                Clutter.m_clutter = new List<ClutterSystem.Clutter> { Kind };
                Clutter.m_distance = 20f;
                Clutter.m_waterLevel = 0f;
                Look(At);
            }

            public void Look(Vector3 at)
            {
                _camera.position = at + new Vector3(0f, 60f, 0f);
                _camera.rotation = Quaternion.Euler(90f, 0f, 0f);
            }

            // All patches in range at once, as the game builds them in its menu.
            public void BuildAll()
            {
                Clutter.m_menuHack = true;
                StandInLoop.Frame();
                Clutter.m_menuHack = false;
            }

            public void FreeAll()
            {
                foreach (var patch in Clutter.m_patches.Values)
                {
                    foreach (var o in patch.m_objects)
                        Object.Destroy(o);
                    Clutter.FreePatch(patch);
                }
                Clutter.m_patches.Clear();
            }

            public void Dispose()
            {
                FreeAll();
                Object.Destroy(_ground);
                Clutter.m_clutter = _kinds;
                Clutter.m_distance = _distance;
                Clutter.m_waterLevel = _water;
                _camera.position = _cameraAt;
                _camera.rotation = _cameraTurn;
                StandInLoop.Frame();
            }
        }

        // G1
        [Fact]
        public void FullRebuildIsSpreadOverFramesNearestFirstWithTheSameGrass()
        {
            var budget = Cfg.GrassBudgetMs.Value;
            using var site = new Site();
            var cs = site.Clutter;
            try
            {
                // At 0 the game's way: the whole rebuild in one frame.
                Cfg.GrassBudgetMs.Value = 0f;
                cs.ResetGrass(Site.At, float.MaxValue);
                StandInLoop.Frame();
                var whole = Grass(cs);
                Assert.True(whole.Count > 9);
                Assert.DoesNotContain(cs.m_patches.Values, p => p.m_reset);

                // A budget spent at once: one patch a frame, nearest first, until all are rebuilt.
                Cfg.GrassBudgetMs.Value = 0.0001f;
                cs.ResetGrass(Site.At, float.MaxValue);
                var centre = cs.GetVegPatch(Site.At);
                var rings = new List<int>();
                for (var frame = 0; frame < 100 && cs.m_patches.Values.Any(p => p.m_reset); frame++)
                {
                    var before = cs.m_patches.ToDictionary(kv => kv.Key, kv => kv.Value);
                    StandInLoop.Frame();
                    var rebuilt = cs.m_patches.Where(kv => !ReferenceEquals(before[kv.Key], kv.Value)).ToList();
                    rings.Add(Ring(Assert.Single(rebuilt).Key, centre));
                }
                Assert.Equal(whole.Count, rings.Count);
                Assert.Equal(rings.OrderBy(r => r), rings);
                var spread = Grass(cs);
                Assert.All(whole, kv => Assert.Equal(kv.Value, spread[kv.Key]));

                // Behind the loading screen the budget does not apply: all in the one call.
                var screen = Hud.instance.m_loadingScreen;
                var (shown, alpha) = (screen.gameObject.activeSelf, screen.alpha);
                screen.gameObject.SetActive(true);
                screen.alpha = 1f;
                cs.ResetGrass(Site.At, float.MaxValue);
                cs.UpdateGrass(1f / 60f, true, Site.At);
                screen.alpha = alpha;
                screen.gameObject.SetActive(shown);
                Assert.DoesNotContain(cs.m_patches.Values, p => p.m_reset);
            }
            finally
            {
                Cfg.GrassBudgetMs.Value = budget;
            }
        }

        // G2
        [Fact]
        public void LeanDrawPassReadsTheCameraOnceAndDrawsTheSame()
        {
            var lean = Cfg.GrassDraw.Value;
            using var site = new Site();
            site.BuildAll();
            var renderers = InstanceRenderer.Instances.Count;
            Assert.True(renderers > 9);
            var updaters = new List<IMonoUpdater>();
            (int reads, List<(Mesh, Material, int)> draws) Pass(bool on)
            {
                Cfg.GrassDraw.Value = on;
                var reads = Utils.MainCameraReads;
                var drawn = Graphics.StandInDraws.Count;
                updaters.CustomUpdate(InstanceRenderer.Instances, 1f / 60f);
                return (Utils.MainCameraReads - reads, Graphics.StandInDraws.Skip(drawn).Select(d => (d.Mesh, d.Material, d.Count)).ToList());
            }
            try
            {
                var game = Pass(false);
                var cached = Pass(true);
                Assert.Equal(renderers, game.draws.Count);
                Assert.Equal(game.draws, cached.draws);
                // The game asks for the camera twice a renderer (its own read and the frustum test); the
                // lean pass once each for the whole pass.
                Assert.Equal(2 * (renderers - 1), game.reads - cached.reads);

                // Under the check the game's reads are made and compared with the kept ones.
                PluginFixture.SetVerify(Cfg.VerifyGrassDraw, true);
                var mark = _f.Log.Mark();
                Assert.Equal(game.draws, Pass(true).draws);
                Verification.Summary();
                Assert.True(_f.Log.Has(mark, "[verify] Lean grass draw pass: "));
                Assert.False(_f.Log.Has(mark, "DIVERGED"));
            }
            finally
            {
                Cfg.GrassDraw.Value = lean;
                PluginFixture.SetVerify(Cfg.VerifyGrassDraw, false);
            }
        }

        // G3
        [Fact]
        public void ArraysOfDestroyedPatchesAreReusedCleared()
        {
            PatchConstructorHere();
            using var site = new Site();
            site.Kind.m_amount = 20;
            site.BuildAll();
            var old = new HashSet<Matrix4x4[]>(site.Clutter.m_patches.Values
                .SelectMany(p => p.m_objects.Select(o => o.GetComponent<InstanceRenderer>().m_instances)));
            // Out of range, the old patches are freed after two seconds, their renderers destroyed.
            site.Look(Site.At + new Vector3(100f, 0f, 0f));
            for (var i = 0; i < 12; i++)
                StandInLoop.Frame(0.25f);
            site.Kind.m_amount = 5;
            site.Clutter.ResetGrass(Site.At, float.MaxValue);
            site.BuildAll();
            var now = InstanceRenderer.Instances.Cast<InstanceRenderer>().Where(r => old.Contains(r.m_instances)).ToList();
            Assert.NotEmpty(now);
            Assert.All(now, r => Assert.All(r.m_instances.Skip(r.m_instanceCount), m => Assert.Equal(default, m)));
        }

        private static int _walks;

        private static void Walked() => _walks++;

        // G4: SteadyFrame's patch keeping was elected at start. The game walks every patch in range
        // each frame (GeneratePatches); the kept list walks none while nothing changes, builds the
        // same patches nearest first and frees those left behind two seconds later.
        [Fact]
        public void SharedPatchKeepingIsElectedAndWalksOnlyWhatChanges()
        {
            Assert.Equal(SteadyFramePlugin.Name, AppDomain.CurrentDomain.GetData(PatchesSlot + ".elected"));

            using var site = new Site();
            var cs = site.Clutter;
            var centre = cs.GetVegPatch(Site.At);
            var rings = new List<int>();
            for (var frame = 0; frame < 100; frame++)
            {
                var before = cs.m_patches.Keys.ToList();
                StandInLoop.Frame();
                var added = cs.m_patches.Keys.Except(before).ToList();
                if (added.Count == 0)
                    break;
                rings.Add(Ring(Assert.Single(added), centre));
            }
            Assert.True(rings.Count > 9);
            Assert.Equal(rings.OrderBy(r => r), rings);

            var spy = new Harmony("steadyframe.tests.walks");
            spy.Patch(AccessTools.Method(typeof(ClutterSystem), nameof(ClutterSystem.GeneratePatches)), postfix: new HarmonyMethod(typeof(GrassTests), nameof(Walked)));
            _walks = 0;
            try
            {
                for (var i = 0; i < 3; i++)
                    StandInLoop.Frame();
            }
            finally
            {
                spy.UnpatchAll(spy.Id);
            }
            Assert.Equal(0, _walks);

            // Three patches over, the cells left behind stay for two seconds and are freed then.
            var moved = Site.At + new Vector3(24f, 0f, 0f);
            site.Look(moved);
            var left = cs.m_patches.Keys.Where(p => Utils.DistanceXZ(cs.GetVegPatchCenter(p), moved) > cs.m_distance).ToList();
            Assert.NotEmpty(left);
            for (var i = 0; i < 6; i++)
                StandInLoop.Frame(0.25f);
            Assert.All(left, p => Assert.True(cs.m_patches.ContainsKey(p)));
            for (var i = 0; i < 6; i++)
                StandInLoop.Frame(0.25f);
            Assert.All(left, p => Assert.False(cs.m_patches.ContainsKey(p)));
        }

        // The election: the highest version whose runs-test passes (a failing or throwing test is passed
        // over), a tie to the first offer or the one better() prefers, held once, Nobody when none runs.
        [Fact]
        public void ElectionTakesTheHighestVersionThatRuns()
        {
            var installed = new List<string>();
            object[] Offer(int version, string name, Func<bool> runs) =>
                new object[] { version, name, (Action)(() => installed.Add(name)), runs };
            string Elect(Func<object[], object[], bool> better, params object[][] offers)
            {
                var slot = "SteadyFrame.Tests.Election." + Guid.NewGuid();
                SharedElection.Offers(slot).AddRange(offers);
                SharedElection.Elect(slot, 3, better);
                SharedElection.Elect(slot, 3, better);
                return (string)AppDomain.CurrentDomain.GetData(slot + ".elected");
            }

            Assert.Equal("a", Elect(null, Offer(3, "a", () => true), Offer(5, "throws", () => throw new InvalidOperationException()),
                Offer(4, "off", () => false), Offer(3, "b", () => true), Offer(2, "old", () => true)));
            Assert.Equal("b", Elect((o, best) => (string)o[1] == "b", Offer(3, "a", () => true), Offer(3, "b", () => true)));
            Assert.Equal(SharedElection.Nobody, Elect(null, Offer(4, "off", () => false)));
            Assert.Equal(new[] { "a", "b" }, installed);
        }

        // A constructor the patch finds no allocation in leaves every array the game's: none is pooled.
        [Fact]
        public void NoArrayIsPooledWhenTheConstructorPatchDidNotTake()
        {
            var pool = Get<Stack<Matrix4x4[]>>(typeof(GrassArrays), "Pool");
            var mark = _f.Log.Mark();
            ArraysTranspiler.Invoke(null, new object[] { new List<CodeInstruction>() });
            try
            {
                Assert.True(_f.Log.Has(mark, "grass arrays are allocated the game's way"));
                pool.Clear();
                using (var site = new Site())
                {
                    site.BuildAll();
                    site.FreeAll();
                    StandInLoop.Frame();
                    StandInLoop.Frame();
                }
                Assert.Empty(pool);
            }
            finally
            {
                PatchConstructorHere();
            }
        }
    }
}
