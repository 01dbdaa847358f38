using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimCommunityPatch;
using Xunit;
using Object = UnityEngine.Object;

namespace SteadyFrame.Tests
{
    // Jobs R1-R4 and T12: the ground's meshes, rebuilds and build order, and the zones made while
    // a teleport loads.
    [Collection(PluginCollection.Name)]
    public sealed class TerrainTests
    {
        private readonly PluginFixture _f;

        public TerrainTests(PluginFixture f) => _f = f;

        private static Player Me => Player.m_localPlayer;

        private static HeightmapBuilder Builder => HeightmapBuilder.instance;

        // A zone's ground far from the world's, built with its meshes.
        private static Heightmap Ground(Vector3 at)
        {
            var map = new GameObject("terrain test ground").AddComponent<Heightmap>();
            map.transform.position = at;
            map.m_buildData = new HeightmapBuilder.HMBuildData(at, map.m_width, map.m_scale, false);
            Builder.Build(map.m_buildData);
            map.Regenerate();
            return map;
        }

        // A piece with a ground edit streaming in at the point; levelling sets the ground there.
        private static GameObject Piece(Vector3 at, bool level)
        {
            var piece = new GameObject("terrain test piece");
            piece.SetActive(false);
            piece.transform.position = at;
            piece.AddComponent<TerrainModifier>().m_level = level;
            piece.SetActive(true);
            return piece;
        }

        // A distant teleport to the target starts (first frame run); Stop ends it where it began.
        private static Vector3 Start(Vector3 target)
        {
            StandInLoop.Frame(2.1f);
            var from = Me.transform.position;
            Assert.True(Me.TeleportTo(target, Quaternion.identity, true));
            StandInLoop.Frame();
            return from;
        }

        private static void Stop(Vector3 from)
        {
            Me.m_teleporting = false;
            Me.transform.position = from;
            StandInLoop.Frame();
        }

        // The destination's zone and the eight around it.
        private static List<Vector2s> Block(Vector3 target)
        {
            var c = ZoneSystem.GetZone(target);
            return Enumerable.Range(0, 9).Select(i => new Vector2s(c.x + i % 3 - 1, c.y + i / 3 - 1)).ToList();
        }

        // The collision mesh of a zone's ground, once built.
        private static Mesh Built(Vector2s zone) =>
            ZoneSystem.instance.m_zones.TryGetValue(zone, out var root) ? root.GetComponent<Heightmap>().m_collisionMesh : null;

        // Other ground asked for before, as zones that just appeared would, in a row along x;
        // Waiting counts those still queued.
        private static void Crowd(Vector3 near)
        {
            for (int i = 0; i < 12; i++)
                Builder.RequestTerrain(near + new Vector3(64f * i, 0f, 0f), 16, 4f, false);
        }

        private static int Waiting(Vector3 near) => Builder.m_toBuild.Count(d => d.m_center.z == near.z);

        // R1
        [Fact]
        public void UnchangedGroundKeepsItsMeshesAndChangedGroundIsRebuilt()
        {
            var map = Ground(new Vector3(3000f, 0f, 3000f));
            var (collision, render) = (map.m_collisionMesh, map.m_renderMesh);
            var pieces = new[] { Piece(map.transform.position, false), null };
            try
            {
                StandInLoop.Frame();
                Assert.Same(collision, map.m_collisionMesh);
                Assert.Same(render, map.m_renderMesh);
                pieces[1] = Piece(map.transform.position + Vector3.up * 40f, true);
                StandInLoop.Frame();
                Assert.NotSame(collision, map.m_collisionMesh);
                Assert.NotSame(render, map.m_renderMesh);
                Assert.True(map.GetHeight(map.transform.position, out var height) && height == map.transform.position.y + 40f);
            }
            finally
            {
                foreach (var piece in pieces) Object.DestroyImmediate(piece);
                Object.DestroyImmediate(map.gameObject);
            }
        }

        // R1 verification: the game's mesh is built and compared with the one that would be kept.
        [Fact]
        public void VerificationComparesTheKeptMeshAndReportsADifference()
        {
            ConfigEntry<bool> verify = _f.Loader.Plugins[0].Config.Bind("9 - Verification", "Keep unchanged ground meshes", false);
            var map = Ground(new Vector3(3200f, 0f, 3000f));
            var mark = _f.Log.Mark();
            try
            {
                verify.Value = true;
                var collision = map.m_collisionMesh;
                map.Poke(false);
                Assert.NotSame(collision, map.m_collisionMesh);
                Assert.False(_f.Log.Has(mark, "DIVERGED"));
                map.m_scale = 5f; // the same heights, further apart: the kept mesh would be wrong
                map.Poke(false);
                Assert.True(_f.Log.Has(mark, "[verify] Keep unchanged ground meshes: DIVERGED"));
            }
            finally
            {
                verify.Value = false;
                Object.DestroyImmediate(map.gameObject);
            }
        }

        // R2: as compiled (Tuning.DeferTerrainRebuilds false), a rebuild asked for while loading
        // is not held back.
        [Fact]
        public void RebuildsAskedForWhileLoadingRunAtOnceAsCompiled()
        {
            var map = Ground(new Vector3(3400f, 0f, 3000f));
            var from = Start(new Vector3(-9000f, 0f, 0f));
            var piece = Piece(map.transform.position + Vector3.up * 40f, true);
            try
            {
                var collision = map.m_collisionMesh;
                StandInLoop.Frame();
                Assert.True(Transitions.LoadMode.Active);
                Assert.NotSame(collision, map.m_collisionMesh);
            }
            finally
            {
                Stop(from);
                Object.DestroyImmediate(piece);
                Object.DestroyImmediate(map.gameObject);
            }
        }

        // R3: the destination's ground is asked for as the teleport starts and built before
        // the ground asked for earlier.
        [Fact]
        public void ATeleportsDestinationGroundIsBuiltFirst()
        {
            var target = new Vector3(-3000f, 0f, -3000f);
            var crowd = new Vector3(6000f, 0f, 6000f);
            Crowd(crowd);
            var from = Start(target);
            try
            {
                for (int i = 0; i < 9; i++) StandInLoop.Frame();
                Assert.All(Block(target), zone => Assert.NotNull(Built(zone)));
                Assert.True(Waiting(crowd) >= 10);
            }
            finally
            {
                Stop(from);
                Builder.m_toBuild.Clear();
            }
        }

        // R3: near a portal its destination's ground is asked for and kept once built, so the
        // arrival's zones have their ground at once, though other ground built since has filled
        // the builder's ready list.
        [Fact]
        public void APortalsDestinationGroundIsKeptForTheArrival()
        {
            var target = new Vector3(-3000f, 0f, 3000f);
            var dest = ZDOMan.instance.CreateNewZDO(target, 0);
            var portal = TransitionsTests.Portal(Me.transform.position + new Vector3(10f, 0f, 0f), dest);
            Vector3? from = null;
            try
            {
                StandInLoop.Frame();
                for (int i = 0; i < 200 && Builder.m_toBuild.Any(d => Block(target).Contains(ZoneSystem.GetZone(d.m_center))); i++)
                    StandInLoop.Frame();
                StandInLoop.Frame();
                // Other ground finished since fills the builder's ready list.
                for (int i = 0; i < Builder.m_maxReady; i++)
                    Builder.AddReady(new HeightmapBuilder.HMBuildData(new Vector3(6000f + 64f * i, 0f, 3000f), 16, 4f, false));
                from = Start(target);
                // Built one a frame, nine zones would take nine frames.
                for (int i = 0; i < 3 && Block(target).Any(zone => Built(zone) == null); i++) StandInLoop.Frame();
                Assert.All(Block(target), zone => Assert.NotNull(Built(zone)));
            }
            finally
            {
                if (from != null) Stop(from.Value);
                TransitionsTests.Drop(portal, dest);
            }
        }

        // R4: with VCP's terrain loop running, the destination's zones are its priority while the
        // teleport loads, with ghost zones paused, and both are released afterwards.
        [Fact]
        public void VcpsTerrainLoopIsDrivenTowardTheDestination()
        {
            var vcp = new GameObject("Valheim Community Patch").AddComponent<ValheimCommunityPatch.Plugin>();
            var target = new Vector3(3000f, 0f, -3000f);
            Vector3? from = null;
            try
            {
                var crowd = new Vector3(6000f, 0f, -6000f);
                Crowd(crowd);
                from = Start(target);
                Assert.Equal(Block(target).OrderBy(z => z.x).ThenBy(z => z.y), APIReceiver.PriorityZones.OrderBy(z => z.x).ThenBy(z => z.y));
                Assert.True(APIReceiver.SkipGhostZones);
                for (int i = 0; i < 9 && APIReceiver.PriorityZones.Count > 0; i++) StandInLoop.Frame();
                Assert.Empty(APIReceiver.PriorityZones);
                Assert.False(APIReceiver.SkipGhostZones);
                Assert.True(Waiting(crowd) >= 10);
            }
            finally
            {
                if (from != null) Stop(from.Value);
                new HarmonyLib.Harmony(APIReceiver.Guid).UnpatchAll(APIReceiver.Guid);
                APIReceiver.States.Clear();
                Object.DestroyImmediate(vcp.gameObject);
                Builder.m_toBuild.Clear();
            }
        }

        // T12: the game makes one zone a frame; while loading, the rest of the destination's
        // 5 x 5 active area is made in the same frame.
        [Fact]
        public void WhileLoadingTheZonesAreCreatedInABatch()
        {
            var target = new Vector3(0f, 0f, 9000f);
            var centre = ZoneSystem.GetZone(target);
            int Around() => ZoneSystem.instance.m_zones.Keys.Count(z => System.Math.Abs(z.x - centre.x) <= 2 && System.Math.Abs(z.y - centre.y) <= 2);
            var from = Start(target);
            try
            {
                Assert.Equal(25, Around());
            }
            finally
            {
                Stop(from);
            }
        }

        // Terrain switched off: the teleport still calls the priority, and the ground keeps the
        // game's order.
        [Fact]
        public void WithTheTerrainModuleOffTheGroundKeepsTheGamesOrder()
        {
            var crowd = new Vector3(6000f, 0f, 0f);
            SteadyFramePlugin.Terrain.Uninstall();
            Crowd(crowd);
            var from = Start(new Vector3(-3000f, 0f, 0f));
            try
            {
                for (int i = 0; i < 9; i++) StandInLoop.Frame();
                Assert.True(Waiting(crowd) < 10);
            }
            finally
            {
                Stop(from);
                SteadyFramePlugin.Terrain.Install();
                Builder.m_toBuild.Clear();
            }
        }
    }
}
