/*
 * Tests SteadyFrame's GPU grass path by making InstanceRenderer objects, advancing frames with
 * StandInLoop.Frame, then reading the global buffer _GrassObjectToWorld and the draws recorded in
 * Graphics.StandInDraws. Meadow builds sloped ground far from the other tests and hands the
 * clutter system its own kinds, distance, water level and camera, putting them back on Dispose.
 * BuiltHereAsTheGame fetches the worker's instances through an AppDomain data slot, then sets
 * GpuGrass.BuildPaused so the game builds the same cells, and compares the two. Other tests cover
 * the fallback draw, the Ctrl+Home snapshot, the buffer audit and the image check. Each test
 * restores the settings it changed and destroys what it made in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BrateRix.Shared;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SteadyFrame.Tests
{
    /// <summary>
    /// The tests share one PluginFixture, and xUnit runs a collection's tests one after another.
    /// This matters because they change global settings, the camera and the shader buffers.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public sealed class GpuGrassTests
    {
        /// <summary>
        /// Prefix of the AppDomain data names read here. Slot + ".elected" is compared with the
        /// plugin's Guid, and Slot + ".around" holds a function that gives the instances near a
        /// point.
        /// </summary>
        private const string Slot = "BrateRix.Shared.GpuGrass";
        /// <summary>
        /// One material for every renderer made here; the fallback test checks that the game's draw
        /// uses this very material.
        /// </summary>
        private static readonly Material Grass = new Material(Shader.Find("Custom/Grass"));
        private readonly PluginFixture _f;
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so this list holds only the
        /// current test's objects, which Cleanup destroys.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();

        public GpuGrassTests(PluginFixture f)
        {
            _f = f;
        }

        /// <summary>
        /// One triangle, 0.1 wide and 0.5 high. The name is what Instances keys by, and the tests
        /// pick their draws out by this mesh.
        /// </summary>
        private static Mesh Blade(string name) => new Mesh
        {
            name = name, vertices = new[] { Vector3.zero, new Vector3(0.1f, 0f, 0f), new Vector3(0f, 0.5f, 0f) }, triangles = new[] { 0, 1, 2 }
        };

        // A grass renderer with count instances in a row from at, each at its own place.
        private InstanceRenderer Renderer(Mesh mesh, int count, Vector3 at)
        {
            var renderer = new GameObject("gpu grass test").AddComponent<InstanceRenderer>();
            _made.Add(renderer.gameObject);
            renderer.transform.position = at;
            renderer.m_mesh = mesh;
            renderer.m_material = Grass;
            // Instance i sits 0.25 m further along x, so 100 instances span x from at.x to at.x +
            // 24.75. No two matrices are equal, which lets SlotOf find the renderer's run.
            for (var i = 0; i < count; i++)
                renderer.AddInstance(at + new Vector3(i * 0.25f, 0f, 0f), Quaternion.identity, 1f);
            return renderer;
        }

        // Destroyed at the end of the frame, so gone from the next.
        private static void Drop(InstanceRenderer renderer)
        {
            Object.Destroy(renderer.gameObject);
            StandInLoop.Frame();
        }

        private static T[] Read<T>(string global) where T : struct
        {
            var buffer = Shader.StandInGlobalBuffer(global);
            // The element count comes from count × stride bytes divided by the size of T. A buffer
            // of N elements of stride 48, read as Vector4 (16 bytes), gives 3N values.
            var data = new T[buffer.count * buffer.stride / System.Runtime.InteropServices.Marshal.SizeOf<T>()];
            buffer.GetData(data);
            return data;
        }

        // The first slot of the instance buffer holding the renderer's matrices, or -1.
        private static int SlotOf(InstanceRenderer r)
        {
            // Each instance takes three consecutive Vector4 entries, compared here with rows 0 to
            // 2 of its matrix.
            var rows = Read<Vector4>("_GrassObjectToWorld");
            bool At(int slot, int i) => rows[(slot + i) * 3] == r.m_instances[i].GetRow(0) && rows[(slot + i) * 3 + 1] == r.m_instances[i].GetRow(1)
                                        && rows[(slot + i) * 3 + 2] == r.m_instances[i].GetRow(2);
            // A slot is the start of a run of m_instanceCount instances that must still fit in the
            // buffer. Instance 0 is tested first only to skip the full run where it does not
            // match. The first slot that matches wins.
            for (var slot = 0; slot + r.m_instanceCount <= rows.Length / 3; slot++)
                if (At(slot, 0) && Enumerable.Range(0, r.m_instanceCount).All(i => At(slot, i)))
                    return slot;
            return -1;
        }

        // A meadow of sloped ground far from the rest, the camera above it and the clutter system given the kinds;
        // all put back on Dispose.
        private sealed class Meadow : IDisposable
        {
            /// <summary>
            /// Far from the renderers of the other tests, which sit between x -340 and 0, so the
            /// two kinds of grass do not mix.
            /// </summary>
            public static readonly Vector3 At = new Vector3(-4096f, 0f, 4096f);
            public readonly ClutterSystem Clutter = ClutterSystem.instance;
            public readonly Heightmap Ground;
            /// <summary>
            /// These four fields are what the constructor changes; Dispose puts them back.
            /// </summary>
            private readonly List<ClutterSystem.Clutter> _kinds;
            private readonly float _distance, _water;
            private readonly Vector3 _eye;

            public Meadow(params ClutterSystem.Clutter[] kinds)
            {
                // A pass first, so building here has begun before the first patch.
                StandInLoop.Frame();
                (_kinds, _distance, _water, _eye) = (Clutter.m_clutter, Clutter.m_distance, Clutter.m_waterLevel, Camera.main.transform.position);
                // With a width of 32 the ground needs 33 × 33 base heights, one per corner of its
                // grid.
                Ground = new GameObject("gpu grass meadow").AddComponent<Heightmap>();
                Ground.transform.position = At;
                Ground.m_width = 32;
                Ground.m_buildData = new HeightmapBuilder.HMBuildData(At, 32, Ground.m_scale, false);
                // Each height rises 0.4 per column, 0.7 per row modulo 4, and adds noise of 0 to
                // 1.2. For example i = 34 (row 1, column 1) gives 10 + 0.4 + 0.7 + 3 × 0.3 = 12.0.
                // All heights lie between 10 and about 26, above the water level of 0 set below.
                for (var i = 0; i < 33 * 33; i++)
                    Ground.m_buildData.m_baseHeights.Add(10f + i % 33 * 0.4f + i / 33 % 4 * 0.7f + i * 7 % 5 * 0.3f);
                Ground.Regenerate();
                Clutter.m_clutter = kinds.ToList();
                Clutter.m_distance = 20f;
                Clutter.m_waterLevel = 0f;
                Camera.main.transform.position = At + new Vector3(0f, 60f, 0f);
                // Patches built for the old kinds are dropped, so all grass around the camera is
                // built afresh with the meadow's kinds.
                FreeAll();
            }

            private void FreeAll()
            {
                foreach (var patch in Clutter.m_patches.Values)
                {
                    foreach (var o in patch.m_objects)
                        Object.Destroy(o);
                    Clutter.FreePatch(patch);
                }
                // The dictionary is cleared after the loop, not inside it, because it is being
                // enumerated.
                Clutter.m_patches.Clear();
            }

            public static ClutterSystem.Clutter Kind(string mesh, Heightmap.Biome biome = Heightmap.Biome.Meadows)
            {
                var prefab = new GameObject(mesh);
                prefab.SetActive(false);
                var renderer = prefab.AddComponent<InstanceRenderer>();
                renderer.m_mesh = Blade(mesh);
                renderer.m_material = Grass;
                // With m_minAlt at -1000 altitude never rules out a point of this ground. m_amount
                // 40 gives each cell enough grass to compare.
                return new ClutterSystem.Clutter { m_biome = biome, m_instanced = true, m_prefab = prefab, m_amount = 40, m_minAlt = -1000f };
            }

            // The instances of every patch in range, by mesh name and cell: built here (drawn from the card) or by the game.
            public Dictionary<(string, Vector2Int), Matrix4x4[]> Instances(bool here)
            {
                var grass = new Dictionary<(string, Vector2Int), Matrix4x4[]>();
                if (here)
                    foreach (object[] kind in ((Func<Vector3, float, object[]>)AppDomain.CurrentDomain.GetData(Slot + ".around"))(At, 40f))
                        foreach (var cell in ((Matrix4x4[])kind[3]).GroupBy(m => Clutter.GetVegPatch(m.GetPosition())))
                            grass[(((Mesh)kind[0]).name, cell.Key)] = cell.ToArray();
                else
                    foreach (var patch in Clutter.m_patches)
                        foreach (var renderer in patch.Value.m_objects.Select(o => o.GetComponent<InstanceRenderer>()))
                            grass[(renderer.m_mesh.name, patch.Key)] = renderer.m_instances.Take(renderer.m_instanceCount).ToArray();
                return grass;
            }

            // Frames until the grass has not changed for ten frames.
            public void Settle(bool here)
            {
                // Starting the count at -1 means the first frame never counts as still.
                var (count, still) = (-1, 0);
                for (var i = 0; i < 400 && still < 10; i++)
                {
                    StandInLoop.Frame();
                    // A short pause gives the worker thread time between frames.
                    System.Threading.Thread.Sleep(2);
                    var now = Instances(here).Values.Sum(m => m.Length);
                    // A change in the total, or any patch still waiting for a reset, starts the
                    // ten frames over. For example the totals 0, 120, 240, 240 give still 0, 0, 0,
                    // 1. After 400 frames the loop stops anyway, and the assertions that follow
                    // decide.
                    still = now == count && !Clutter.m_patches.Values.Any(p => p.m_reset) ? still + 1 : 0;
                    count = now;
                }
            }

            public void Dispose()
            {
                // The meadow's patches go before the old kinds return, so none built from the
                // meadow's kinds outlive it.
                FreeAll();
                Object.Destroy(Ground.gameObject);
                Clutter.m_clutter = _kinds;
                Clutter.m_distance = _distance;
                Clutter.m_waterLevel = _water;
                Camera.main.transform.position = _eye;
                StandInLoop.Frame();
            }
        }

        // The grass built on the worker, then the same cells built by the game once building here pauses.
        private static void BuiltHereAsTheGame(Meadow meadow)
        {
            meadow.Settle(true);
            var here = meadow.Instances(true);
            // Grass from the worker and none from the game shows the worker path took over the
            // building.
            Assert.NotEmpty(here);
            Assert.Empty(meadow.Instances(false));
            GpuGrass.BuildPaused = true;
            try
            {
                meadow.Settle(false);
                var game = meadow.Instances(false);
                // The keys are ordered by their text only so that the two sets of cells compare as
                // equal sets.
                Assert.Equal(game.Keys.OrderBy(k => k.ToString()), here.Keys.OrderBy(k => k.ToString()));
                foreach (var cell in game)
                {
                    Assert.Equal(cell.Value.Length, here[cell.Key].Length);
                    // Zip pairs the matrices in order, so each cell must list its instances in the
                    // game's order. Near allows 1e-4 per element.
                    Assert.All(cell.Value.Zip(here[cell.Key]), m => Assert.True(Near(m.First, m.Second), $"{cell.Key}: {m.First} / {m.Second}"));
                }
            }
            finally
            {
                // Reset even when an assertion fails, so that later tests keep building on the
                // worker.
                GpuGrass.BuildPaused = false;
            }
        }

        private static bool Near(Matrix4x4 a, Matrix4x4 b) => Enumerable.Range(0, 16).All(i => Math.Abs(a[i] - b[i]) < 1e-4f);

        private void Cleanup()
        {
            foreach (var made in _made)
                Object.Destroy(made);
            StandInLoop.Frame();
        }

        // G5
        [Fact]
        public void EachPatchGoesIntoItsSlotsAndEachKindIsOneIndirectDraw()
        {
            var blade = Blade("gpu blade");
            var tuft = Blade("gpu tuft");
            try
            {
                // a and b share one mesh and c has another: three patches, but two kinds.
                var a = Renderer(blade, 100, new Vector3(-300f, 0f, 300f));
                var b = Renderer(blade, 10, new Vector3(-300f, 0f, 310f));
                var c = Renderer(tuft, 30, new Vector3(-300f, 0f, 320f));
                StandInLoop.Frame();
                // The plugin's Guid must be the one stored under the ".elected" name.
                Assert.Equal(SteadyFramePlugin.Guid, AppDomain.CurrentDomain.GetData(Slot + ".elected"));
                var draws = Graphics.StandInDraws.Where(d => d.Mesh == blade || d.Mesh == tuft).ToList();
                // One indirect draw for each mesh, although there are three renderers.
                Assert.Equal(new[] { "RenderMeshIndirect", "RenderMeshIndirect" }, draws.Select(d => d.Call));
                Assert.Equal(2, draws.Select(d => d.Command).Distinct().Count());
                Assert.All(draws, d => Assert.Equal(GrassBundle.Shader, d.Material.shader));
                var slot = SlotOf(a);
                Assert.True(slot >= 0 && SlotOf(b) >= 0 && SlotOf(c) >= 0);

                // When a patch goes its slots are freed, and the next patch of their size (up to 128) takes them.
                Drop(a);
                var d = Renderer(blade, 120, new Vector3(-300f, 0f, 330f));
                StandInLoop.Frame();
                Assert.Equal(slot, SlotOf(d));
            }
            finally
            {
                Cleanup();
            }
        }

        // A patch keeps its range while it fits its size class (17 and 32 instances take 32 slots) and moves when it
        // outgrows it; a kind's patches leave by swapping the last into the gap, so its draw covers those left.
        [Fact]
        public void PatchesKeepTheirSizeClassAndLeaveTheirKindBySwapping()
        {
            var mesh = Blade("swapped");
            // The z of each row is 250 + count, so every upload brings positions unlike the last.
            Vector4[] Row(float x, int count) => Enumerable.Range(0, count).Select(i => new Vector4(x + i * 0.25f, 0f, 250f + count, 1f)).ToArray();
            try
            {
                // 17 instances already take the class of 32, so growing to 32 keeps the slot, and
                // 33 needs the next class.
                var a = Renderer(mesh, 17, new Vector3(-320f, 0f, 300f));
                var b = Renderer(mesh, 5, new Vector3(-330f, 0f, 300f));
                var c = Renderer(mesh, 5, new Vector3(-340f, 0f, 300f));
                StandInLoop.Frame();
                var slot = SlotOf(a);
                a.SetInstancesBillboard(Row(-320f, 32), 32);
                StandInLoop.Frame();
                Assert.Equal(slot, SlotOf(a));
                a.SetInstancesBillboard(Row(-320f, 33), 33);
                StandInLoop.Frame();
                var moved = SlotOf(a);
                Assert.NotEqual(slot, moved);
                // Shrinking to 10 keeps the range it moved to.
                a.SetInstancesBillboard(Row(-320f, 10), 10);
                StandInLoop.Frame();
                Assert.Equal(moved, SlotOf(a));

                Drop(a);
                Drop(c);
                StandInLoop.Frame();
                // Only b is left, with instances from x -330 to -329. The kind's single draw must
                // still cover them.
                var bounds = Assert.Single(Graphics.StandInDraws, d => d.Mesh == mesh).Bounds;
                Assert.InRange(bounds.min.x, -340f, -330f);
                Assert.InRange(bounds.max.x, -329f, -320f);
                Drop(b);
                StandInLoop.Frame();
                Assert.DoesNotContain(Graphics.StandInDraws, d => d.Mesh == mesh);
            }
            finally
            {
                Cleanup();
            }
        }

        // The game's way is kept with the setting off, with the bundle refused, or without compute shaders.
        [Theory]
        [InlineData("setting", null)]
        [InlineData("bundle", "grass-linux.bundle does not load on this platform")]
        [InlineData("compute", "no compute shader support")]
        public void TheGameDrawsTheGrassWhenGpuDrawingIsOffOrUnavailable(string way, string reason)
        {
            var mesh = Blade("fallback " + way);
            var on = SteadyFramePlugin.Cfg.GpuGrass;
            try
            {
                Renderer(mesh, 5, new Vector3(0f, 0f, 40f));
                // A frame with the setting off first, so that the state set next is taken up from
                // a change of the setting.
                on.Value = false;
                StandInLoop.Frame();
                AssetBundle.StandInLoads = way != "bundle";
                SystemInfo.StandInComputeShaders = way != "compute";
                // Only the "setting" case leaves GPU drawing switched off; the other two switch it
                // back on against a missing bundle or missing compute shaders.
                on.Value = way != "setting";
                var mark = _f.Log.Mark();
                StandInLoop.Frame();
                var draw = Assert.Single(Graphics.StandInDraws, d => d.Mesh == mesh);
                // The fallback is the game's own instanced draw: the 5 instances with the
                // renderer's material.
                Assert.Equal(("DrawMeshInstanced", 5, Grass), (draw.Call, draw.Count, draw.Material));
                if (reason != null)
                    Assert.True(_f.Log.Has(mark, $"[grass] GPU drawing unavailable ({reason}); grass drawn the game's way."));
            }
            finally
            {
                // Same pattern as the setup: off for a frame, then on, so the next test starts
                // with GPU drawing available again.
                AssetBundle.StandInLoads = SystemInfo.StandInComputeShaders = true;
                on.Value = false;
                StandInLoop.Frame();
                on.Value = true;
                Cleanup();
            }
        }

        // G6
        [Fact]
        public void APatchBuiltOnTheWorkerHasTheGamesInstances()
        {
            using var meadow = new Meadow(Meadow.Kind("worker blade"));
            // The ground is raised in places after a first build, and its grass rebuilt: the worker reads the new ground.
            meadow.Settle(true);
            var heights = meadow.Ground.m_buildData.m_baseHeights;
            for (var i = 0; i < heights.Count; i++)
                heights[i] += i % 3 * 0.5f;
            meadow.Ground.Regenerate();
            meadow.Clutter.ResetGrass(Meadow.At, 100f);
            BuiltHereAsTheGame(meadow);
        }

        // The game's placement rules on the worker: tilt limits and tilting with the ground, the random offset and
        // snapping to water, the biome between corners, the ocean depth, and the paint (vegetation and cleared).
        [Fact]
        public void TheWorkerPlacesAsTheGameDoes()
        {
            var tilted = Meadow.Kind("tilted");
            (tilted.m_terrainTilt, tilted.m_maxTilt, tilted.m_minTilt, tilted.m_randomOffset) = (true, 30f, 5f, 0.3f);
            var water = Meadow.Kind("water");
            (water.m_snapToWater, water.m_randomOffset, water.m_scaleMin, water.m_scaleMax) = (true, 0.5f, 0.5f, 2f);
            var forest = Meadow.Kind("forest", Heightmap.Biome.BlackForest);
            (forest.m_minOceanDepth, forest.m_maxOceanDepth) = (3.5f, 10f);
            var painted = Meadow.Kind("painted");
            (painted.m_minVegetation, painted.m_maxVegetation, painted.m_onCleared, painted.m_onUncleared) = (0.3f, 1f, false, true);
            using var meadow = new Meadow(tilted, water, forest, painted);
            meadow.Ground.m_cornerBiomes[1] = meadow.Ground.m_cornerBiomes[3] = new BiomeSector(Heightmap.Biome.BlackForest);
            meadow.Ground.m_oceanDepth = new[] { 0f, 2f, 4f, 8f };
            var mask = meadow.Ground.m_paintMask;
            meadow.Ground.m_paintMask.SetPixels32(Enumerable.Range(0, mask.width * mask.height)
                .Select(i => new Color32((byte)(i % 7 == 0 ? 200 : 0), 0, 0, (byte)(i * 37 % 256))).ToArray());
            BuiltHereAsTheGame(meadow);
        }

        // G7
        [Fact]
        public void ChecksReadTheBuffersBackAndWriteTheirFilesUnderTheCache()
        {
            string[] Files(string folder)
            {
                // PNG files under the plugin's cache folder, or none if the folder does not exist
                // yet.
                var path = Path.Combine(Paths.CachePath, "SteadyFrame", folder);
                return Directory.Exists(path) ? Directory.GetFiles(path, "*.png") : new string[0];
            }
            // Files left by earlier runs are taken out with Except, so only this test's files are
            // counted.
            var before = Files("grass-snapshot").Concat(Files("grass-check")).ToList();
            var mark = _f.Log.Mark();
            try
            {
                var renderer = Renderer(Blade("checked blade"), 12, new Vector3(0f, 0f, 60f));
                PluginFixture.SetVerify(SteadyFramePlugin.Cfg.VerifyGpuGrassBuffers, true);
                PluginFixture.SetVerify(SteadyFramePlugin.Cfg.VerifyGpuGrass, true);
                StandInLoop.Frame();
                // One of the blade's matrices changed on the card: the audit reports it.
                Shader.StandInGlobalBuffer("_GrassObjectToWorld").SetData(new[] { renderer.m_instances[3].GetRow(0) * 1.01f }, 0, (SlotOf(renderer) + 3) * 3, 1);
                // Ctrl+Home: the snapshot of the screen and the camera's seven buffers, then the image check of the
                // next frame, its images kept, and a buffer audit.
                Input.StandInHold(KeyCode.LeftControl, KeyCode.Home);
                for (var i = 0; i < 4; i++)
                    StandInLoop.Frame();
                Assert.True(_f.Log.Has(mark, "[grass] snapshot "));
                // Eight new files: the screen and the camera's seven buffers.
                Assert.Equal(8, Files("grass-snapshot").Except(before).Count());
                Assert.True(_f.Log.Has(mark, "images saved on request"));
                Assert.Equal(4, Files("grass-check").Except(before).Count());
                // The last buffer report must list exactly one wrong row, the one changed above.
                Assert.Contains("\n  rows: 1\n    patch id", _f.Log.Since(mark).Last(l => l.Contains("[verify] GPU grass buffers: DIVERGED")));
            }
            finally
            {
                PluginFixture.SetVerify(SteadyFramePlugin.Cfg.VerifyGpuGrassBuffers, false);
                PluginFixture.SetVerify(SteadyFramePlugin.Cfg.VerifyGpuGrass, false);
                Cleanup();
            }
        }

        // The Invert kernel's part, which the stand-in's kernels leave undone: world-to-object rows for every instance.
        private static void Invert()
        {
            var rows = Read<Vector4>("_GrassObjectToWorld");
            var inverse = new Vector4[rows.Length];
            for (var i = 0; i < rows.Length; i += 3)
            {
                // An all-zero first row marks an unused entry, and its inverse stays zero.
                if (rows[i] == Vector4.zero)
                    continue;
                var m = Matrix4x4.identity;
                m.SetRow(0, rows[i]);
                m.SetRow(1, rows[i + 1]);
                m.SetRow(2, rows[i + 2]);
                // With rotation identity and scale 1 only the translation flips. Rows
                // (1,0,0,-300), (0,1,0,0), (0,0,1,80) invert to (1,0,0,300), (0,1,0,0),
                // (0,0,1,-80).
                m = m.inverse;
                (inverse[i], inverse[i + 1], inverse[i + 2]) = (m.GetRow(0), m.GetRow(1), m.GetRow(2));
            }
            Shader.StandInGlobalBuffer("_GrassWorldToObject").SetData(inverse);
        }

        // With the card's own work done the buffers agree with the game's grass; a matrix the card holds wrong is
        // reported, and nothing else.
        [Fact]
        public void TheAuditReportsWhatTheCardHoldsWrong()
        {
            var renderer = Renderer(Blade("audited"), 20, new Vector3(0f, 0f, 80f));
            string Audit()
            {
                var mark = _f.Log.Mark();

                // Each frame is preceded by Invert, so the inverse buffer is ready whenever the
                // audit reads it. The loop ends at the first report, or after 60 frames.
                for (var i = 0; i < 60 && !_f.Log.Has(mark, "GPU buffers check") && !_f.Log.Has(mark, "GPU grass buffers: DIVERGED"); i++)
                {
                    Invert();
                    StandInLoop.Frame(1f);
                }
                return _f.Log.Since(mark).Last(l => l.Contains("GPU buffers check") || l.Contains("GPU grass buffers: DIVERGED"));
            }
            try
            {
                PluginFixture.SetVerify(SteadyFramePlugin.Cfg.VerifyGpuGrassBuffers, true);
                // The grass around the camera built first, so nothing new is uploaded while the buffers are read.
                for (var i = 0; i < 80; i++)
                    StandInLoop.Frame();
                Assert.EndsWith(": consistent", Audit());
                var slot = SlotOf(renderer);
                var rows = Shader.StandInGlobalBuffer("_GrassObjectToWorld");
                var row = new[] { renderer.m_instances[3].GetRow(0) * 1.01f };
                // Instance 3 sits at (0.75, 0, 80), so its first row (1, 0, 0, 0.75) becomes
                // (1.01, 0, 0, 0.7575). (slot + 3) × 3 is where that row starts.
                rows.SetData(row, 0, (slot + 3) * 3, 1);
                var report = Audit();
                Assert.Contains("DIVERGED", report);
                Assert.Contains("\n  rows: 1\n    patch id", report);
                // The report must name the rows alone, with no inverse or table section.
                Assert.DoesNotContain("\n  inverse", report);
                Assert.DoesNotContain("\n  table", report);
            }
            finally
            {
                PluginFixture.SetVerify(SteadyFramePlugin.Cfg.VerifyGpuGrassBuffers, false);
                Cleanup();
            }
        }

        // The image check: grass is what the game's picture has and the picture without grass lacks; the GPU's
        // picture may differ from the carried-over shader's in scattered pixels, not in a cluster.
        [Theory]
        [InlineData(false, false, "not counted")]
        [InlineData(true, false, "GPU path on 0.083% (0 clustered pixels)")]
        [InlineData(true, true, "GPU path on 0.174% (1600 clustered pixels)")]
        public void TheImageCheckCountsOnlyClusteredDifferences(bool grass, bool cluster, string says)
        {
            Texture2D Picture(Func<int, int, Color32?> at)
            {
                var picture = new Texture2D(1280, 720, TextureFormat.RGBA32, false);
                // A 1280 × 720 picture, sky-coloured wherever the function gives null.
                picture.SetPixels32(Enumerable.Range(0, 1280 * 720).Select(i => at(i % 1280, i / 1280) ?? new Color32(90, 120, 200, 255)).ToArray());
                return picture;
            }
            // With grass on, a 300 × 200 patch of green stands for the grass.
            Color32? Grass(int x, int y) => grass && x >= 100 && x < 400 && y >= 100 && y < 300 ? new Color32(40, 140, 30, 255) : null;
            var game = Picture(Grass);
            // Scattered red pixels fall on every 40th column and 30th row: 32 × 24 = 768 of
            // 921600, which is 0.083%. The cluster is 40 × 40 = 1600 pixels, 0.174%, and lies
            // inside the grass.
            var gpu = Picture((x, y) => (cluster ? x >= 200 && x < 240 && y >= 200 && y < 240 : x % 40 == 0 && y % 30 == 0) ? new Color32(200, 40, 40, 255) : Grass(x, y));
            var none = Picture((x, y) => null);
            // The check's cameras are painted after rendering. Names ending in B2 get the GPU
            // picture, names ending in C get the one without grass, and the rest get the game's.
            Camera.CameraCallback paint = camera =>
            {
                if (camera.name.StartsWith("SteadyFrame grass check "))
                    Graphics.Blit(camera.name.EndsWith("B2") ? gpu : camera.name.EndsWith("C") ? none : game, camera.targetTexture);
            };
            Camera.onPostRender += paint;
            var mark = _f.Log.Mark();
            try
            {
                Renderer(Blade("pictured"), 20, new Vector3(0f, 0f, 30f));
                PluginFixture.SetVerify(SteadyFramePlugin.Cfg.VerifyGpuGrass, true);
                // Stops at the first report of the GPU check, or after 40 frames.
                for (var i = 0; i < 40 && !_f.Log.Has(mark, "[grass] GPU check "); i++)
                    StandInLoop.Frame(1f);
                Assert.True(_f.Log.Has(mark, says));
                // Only the cluster counts as a divergence; the scattered pixels are reported but
                // not flagged.
                Assert.Equal(cluster, _f.Log.Has(mark, "[verify] GPU grass: DIVERGED"));
            }
            finally
            {
                // Removed even when the test fails, so later tests' cameras are not painted.
                Camera.onPostRender -= paint;
                PluginFixture.SetVerify(SteadyFramePlugin.Cfg.VerifyGpuGrass, false);
                Cleanup();
            }
        }
    }
}
