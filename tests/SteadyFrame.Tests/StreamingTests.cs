/*
 * Tests object streaming, teleport loading and dungeon room placement in the fixture's game world,
 * with the player at the origin. Helpers create persistent ZDOs, destroy them together with their
 * instances, move them east, and advance frames through StandInLoop. Skipped runs one
 * CreateDestroyObjects and reports whether that pass left the area's object list empty; Settle
 * repeats frames until a pass does. StartTeleport and EndTeleport bracket a teleport and put the
 * player back at the origin. Since the world, settings, camera and player are shared, each test
 * restores what it changed and drops every ZDO it made in a finally block.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using SteadyFrame.SceneStreaming;
using SteadyFrame.Transitions;
using SteadyFrame.Transitions.ObjectLoading;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SteadyFrame.Tests
{
    // Jobs S1-S8 and T11 on the example's world around the player at the origin, and the rules
    // they rest on.
    [Collection(PluginCollection.Name)]
    public sealed class StreamingTests
    {
        private readonly PluginFixture _f;

        public StreamingTests(PluginFixture f)
        {
            _f = f;
        }

        private static Core.SteadySettings Cfg => SteadyFramePlugin.Cfg;
        private static ZNetScene Scene => ZNetScene.instance;
        private static Player Me => Player.m_localPlayer;
        /// <summary>
        /// Prefab ids are the names' GetHashCode values, the same key SlowPrefab uses to register
        /// its prefab in the scene.
        /// </summary>
        private static readonly int Rock = "rock".GetHashCode(), Tree = "tree".GetHashCode(), Wall = "wood_wall".GetHashCode(), Crypt = "crypt".GetHashCode();
        // Fifty zones east: nothing there is loaded. Next door: the zone east of the player's.
        private static readonly Vector3 Far = new Vector3(3200f, 0f, 0f), NextDoor = new Vector3(64f, 0f, 0f);

        // An object that takes 0.3 ms to create.
        private sealed class Heavy : MonoBehaviour
        {
            /// <summary>
            /// A busy wait of 0.3 ms in Awake, so each created copy costs measurable time against
            /// the spawn budgets.
            /// </summary>
            private void Awake()
            {
                for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalMilliseconds < 0.3;) { }
            }
        }

        /// <summary>
        /// A static initializer, so the prefab is registered once with the live scene before any
        /// test here uses Slow.
        /// </summary>
        private static readonly int Slow = SlowPrefab();

        private static int SlowPrefab()
        {
            var holder = new GameObject("test prefabs");
            // The holder is inactive, so the registered prefab never wakes and runs Heavy's Awake,
            // while copies made from it do.
            holder.SetActive(false);
            var prefab = new GameObject("slow", typeof(Heavy), typeof(ZNetView));
            prefab.transform.SetParent(holder.transform, false);
            Scene.m_namedPrefabs["slow".GetHashCode()] = prefab;
            return "slow".GetHashCode();
        }

        private static ZDO Put(Vector3 at, int prefab)
        {
            // Each call makes a new ZDO; every test pairs it with Drop in its cleanup.
            var zdo = ZDOMan.instance.CreateNewZDO(at, prefab);
            zdo.Persistent = true;
            return zdo;
        }

        private static List<ZDO> Batch(int count, int prefab, Vector3 around = default) =>
            Enumerable.Range(0, count).Select(i => Put(around + new Vector3(i % 40 - 20, 0f, i / 40 - 20), prefab)).ToList();

        // The object goes with its instance.
        private static void Drop(ZDO zdo)
        {
            // The instance is destroyed and removed from the scene's map before the ZDO goes, so
            // the scene keeps no entry for a destroyed ZDO.
            if (Scene.m_instances.TryGetValue(zdo, out var view))
            {
                if (view != null) Object.Destroy(view.gameObject);
                Scene.m_instances.Remove(zdo);
            }
            ZDOMan.instance.DestroyZDO(zdo);
        }

        private static void Move(IEnumerable<ZDO> zdos, float dx)
        {
            foreach (var zdo in zdos) zdo.SetPosition(zdo.GetPosition() + new Vector3(dx, 0f, 0f));
        }

        // Whether the scene's pass was skipped: the game's pass fills its list of the area's objects anew.
        private static bool Skipped()
        {
            // The list is emptied before the pass, because a pass that runs refills it; when the
            // pass is skipped, the saved contents go back so the scene is left as found.
            var seen = Scene.m_tempCurrentObjects.ToList();
            Scene.m_tempCurrentObjects.Clear();
            Scene.CreateDestroyObjects();
            if (Scene.m_tempCurrentObjects.Count > 0) return false;
            Scene.m_tempCurrentObjects.AddRange(seen);
            return true;
        }

        // Frames until every object around the player is created and a pass finds nothing to do.
        private static void Settle()
        {
            // At most 600 frames, so a world that never settles cannot hang the test.
            for (int i = 0; i < 600 && !Skipped(); i++) StandInLoop.Frame();
        }

        // A teleport begun and seen by the plug-in; the player is moved to the target at once.
        private static void StartTeleport(Vector3 to, bool distant)
        {
            StandInLoop.Frame(2.1f);
            Assert.True(Me.TeleportTo(to, Quaternion.identity, distant));
            // One frame so the plug-in sees the teleport and enters load mode, as the assertion
            // requires.
            StandInLoop.Frame();
            Assert.True(LoadMode.Active);
        }

        private static void EndTeleport()
        {
            // The teleport flag is cleared and the player returned to the origin; the frame lets
            // the plug-in leave load mode.
            Me.m_teleporting = false;
            Me.transform.position = Vector3.zero;
            StandInLoop.Frame();
        }

        private static DungeonGenerator Dungeon(ZDO zdo) =>
            Scene.m_instances.TryGetValue(zdo, out var view) && view != null ? view.GetComponent<DungeonGenerator>() : null;

        // Frames until the dungeon's first rooms are placed.
        private static void FirstRooms(ZDO crypt, int frames = 30)
        {
            // Stops at the first frame in which the dungeon exists with at least one placed room,
            // or when the frame count runs out.
            for (int i = 0; i < frames && Dungeon(crypt)?.m_placedRooms?.Count is null or 0; i++) StandInLoop.Frame();
        }

        private string Signature(int mark) =>
            Regex.Match(string.Join("\n", _f.Log.Since(mark).Where(l => l.Contains("[verify] dungeon"))), "signature (\\w+)").Groups[1].Value;

        // S1
        [Fact]
        public void WhileATeleportLoadsThePassLooksAtTheSmallestRange()
        {
            Settle();
            // This object lies 128 m east of the far destination, two zones out, at the edge of
            // the game's range.
            var edge = Put(Far + new Vector3(128f, 0f, 0f), Rock);
            try
            {
                StartTeleport(Far, true);
                // With narrow range on, the pass leaves the edge object out; the same pass with
                // the setting off includes it.
                Scene.CreateDestroyObjects();
                Assert.DoesNotContain(edge, Scene.m_tempCurrentObjects);
                Cfg.PortalNarrowRange.Value = false;
                Scene.CreateDestroyObjects();
                Assert.Contains(edge, Scene.m_tempCurrentObjects);
            }
            finally
            {
                Cfg.PortalNarrowRange.Value = true;
                EndTeleport();
                Drop(edge);
            }
        }

        // A destination within the loaded area keeps the game's range.
        [Fact]
        public void ATeleportWithinTheLoadedAreaKeepsTheGamesRange()
        {
            Settle();
            // The next-door destination already lies in the loaded area, so the game's wider range
            // stays and the edge object is seen.
            var edge = Put(NextDoor + new Vector3(128f, 0f, 0f), Rock);
            try
            {
                StartTeleport(NextDoor, true);
                Scene.CreateDestroyObjects();
                Assert.Contains(edge, Scene.m_tempCurrentObjects);
            }
            finally
            {
                EndTeleport();
                Drop(edge);
            }
        }

        // S2
        [Fact]
        public void APassWithNothingChangedIsSkippedAndAChangeMakesTheNextRun()
        {
            Settle();
            var rocks = new List<ZDO> { Put(Vector3.one, Rock) };
            try
            {
                // Two passes take in the new rock, so the next pass has nothing to do.
                Scene.CreateDestroyObjects();
                Scene.CreateDestroyObjects();
                Assert.True(Skipped());
                // A second rock at the same spot is a change the pass can see, so the next pass
                // runs and creates it.
                rocks.Add(Put(Vector3.one, Rock));
                Assert.False(Skipped());
                Assert.True(rocks[1].Created);

                // Under the check every pass runs.
                PluginFixture.SetVerify(Cfg.VerifyIdlePass, true);
                int mark = _f.Log.Mark();
                Scene.CreateDestroyObjects();
                Assert.False(Skipped());
                // Summary is called directly, so its line appears now instead of when its timer
                // falls due.
                Core.Verification.Summary();
                Assert.True(_f.Log.Has(mark, "[verify] Idle pass:"));
                Assert.False(_f.Log.Has(mark, "DIVERGED"));
            }
            finally
            {
                PluginFixture.SetVerify(Cfg.VerifyIdlePass, false);
                rocks.ForEach(Drop);
            }
        }

        // The change counters: a change outside the area leaves the next pass skipped; one
        // inside it, or portal objects marked dirty, makes it run.
        [Fact]
        public void OnlyAChangeThePassCouldSeeMakesItRun()
        {
            Settle();
            var zdos = new List<ZDO> { Put(Vector3.one, Rock) };
            try
            {
                Scene.CreateDestroyObjects();
                Scene.CreateDestroyObjects();
                // A rock 3200 m away is outside the area, so the pass after it is still skipped.
                zdos.Add(Put(Far, Rock));
                Assert.True(Skipped());
                // Portal objects marked dirty force the next pass to run.
                ZDOMan.instance.DirtyPortalObjects = true;
                Assert.False(Skipped());
                // A ZDO with prefab id 0 at the player's spot makes one pass run; the pass after
                // it is skipped again.
                zdos.Add(Put(Vector3.one, 0));
                Assert.False(Skipped());
                Assert.True(Skipped());
            }
            finally
            {
                zdos.ForEach(Drop);
            }
        }

        // S3
        [Fact]
        public void ObjectsOfAZoneThatLeftTheAreaAreUnloadedByZone()
        {
            Settle();
            var rocks = Batch(300, Rock);
            try
            {
                // Frames until all 300 rocks exist, at most 100.
                for (int i = 0; i < 100 && rocks.Any(z => !z.Created); i++) StandInLoop.Frame();
                // Moved 640 m east, ten zones out: the first pass leaves 50 of the 300 created and
                // the second leaves none.
                Move(rocks, 640f);
                Scene.CreateDestroyObjects();
                Assert.Equal(50, rocks.Count(z => z.Created));
                Scene.CreateDestroyObjects();
                Assert.Equal(0, rocks.Count(z => z.Created));

                Move(rocks, -640f);
                for (int i = 0; i < 100 && rocks.Any(z => !z.Created); i++) StandInLoop.Frame();
                // The same unload repeated with the check on, which must report no divergence.
                PluginFixture.SetVerify(Cfg.VerifyUnload, true);
                int mark = _f.Log.Mark();
                Move(rocks, 640f);
                Scene.CreateDestroyObjects();
                Core.Verification.Summary();
                Assert.Equal(0, rocks.Count(z => z.Created));
                Assert.True(_f.Log.Has(mark, "[verify] Unload by zone:"));
                Assert.False(_f.Log.Has(mark, "DIVERGED"));
            }
            finally
            {
                PluginFixture.SetVerify(Cfg.VerifyUnload, false);
                rocks.ForEach(Drop);
            }
        }

        // Behind a loading screen the whole backlog goes in one pass; in the distant band only
        // objects seen from afar stay.
        [Fact]
        public void BehindALoadingScreenTheWholeBacklogGoesAndTheDistantBandKeepsDistantObjects()
        {
            Settle();
            var rocks = Batch(300, Rock);
            var tree = Put(Vector3.one, Tree);
            // Marked Distant, the tree is an object seen from afar.
            tree.Distant = true;
            try
            {
                for (int i = 0; i < 100 && rocks.Any(z => !z.Created); i++) StandInLoop.Frame();
                StartTeleport(Far, true);
                // The tree and one rock go 128 m past the far destination; the other 299 rocks
                // stay at home, now away from the player.
                Move(new[] { rocks[0], tree }, Far.x + 128f);
                // One pass under the loading screen unloads every rock, while the distant tree
                // stays created.
                Scene.CreateDestroyObjects();
                Assert.Equal(0, rocks.Count(z => z.Created));
                Assert.True(tree.Created);
            }
            finally
            {
                EndTeleport();
                rocks.ForEach(Drop);
                Drop(tree);
            }
        }

        // S4
        [Fact]
        public void WhileLoadingALoadedZoneGetsItsObjectsBeforeTheWholeArea()
        {
            var south = new Vector3(0f, 0f, -6400f);
            var rock = Put(south, Rock);
            try
            {
                // Teleport to a destination 6400 m south: the rock there must be created within 60
                // frames while the whole active area is still not loaded.
                StartTeleport(south, true);
                for (int i = 0; i < 60 && !rock.Created; i++) StandInLoop.Frame();
                Assert.True(rock.Created);
                Assert.False(ZoneSystem.instance.IsActiveAreaLoaded());
            }
            finally
            {
                EndTeleport();
                Drop(rock);
            }
        }

        // S5
        [Fact]
        public void AfterAnArrivalAPassCreatesWhatTheBudgetAffords()
        {
            Settle();
            // A teleport without the distant flag, 20 m from home; frames of 0.5 s run until load
            // mode ends, and catching up must then be on.
            StartTeleport(new Vector3(20f, 0f, 20f), false);
            for (int i = 0; i < 100 && LoadMode.Active; i++) StandInLoop.Frame(0.5f);
            Assert.True(LoadMode.CatchingUp);
            var slow = Batch(1000, Slow);
            try
            {
                Scene.CreateDestroyObjects();
                int pending = slow.Count(z => !z.Created);
                Scene.CreateDestroyObjects();
                // A single pass must create at least 10 objects but fewer than a twentieth of the
                // backlog: with about 990 pending, 10 to 48.
                Assert.InRange(pending - slow.Count(z => !z.Created), 10, pending / 20 - 1);
            }
            finally
            {
                slow.ForEach(Drop);
                Me.transform.position = Vector3.zero;
            }
        }

        // S6
        [Fact]
        public void WhileLoadingObjectsAheadComeFirstAndDistantNatureLast()
        {
            Settle();
            var eye = Camera.main.transform;
            var (was, wasTurned) = (eye.position, eye.rotation);
            // The camera is placed at the destination with identity rotation, facing +z, so the
            // wall 120 m north is ahead and the wall 100 m south is behind.
            eye.SetPositionAndRotation(NextDoor, Quaternion.identity);
            StartTeleport(NextDoor, true);
            var ahead = Put(NextDoor + new Vector3(0f, 0f, 120f), Wall);
            var behind = Put(NextDoor + new Vector3(0f, 0f, -100f), Wall);
            // A rock 40 m west of the origin, 104 m from the destination: nature away from it.
            var nature = Put(new Vector3(-40f, 0f, 0f), Rock);
            var queue = new List<ZDO> { nature, behind, ahead };
            var order = new List<ZDO>();
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    int created = 0;
                    // A limit of 1 creates one object per call, so three calls give the order;
                    // Single picks the one created in this round.
                    Scene.CreateObjectsSorted(queue, 1, ref created);
                    order.Add(queue.Single(z => z.Created && !order.Contains(z)));
                }
                Assert.Equal(new[] { ahead, behind, nature }, order);
            }
            finally
            {
                EndTeleport();
                queue.ForEach(Drop);
                eye.SetPositionAndRotation(was, wasTurned);
            }
        }

        // S7: after a timed pass the timings are logged once the minute since the last report is
        // over, and not again within it.
        [Fact]
        public void TheSceneTimingsAreLogged()
        {
            // With the idle pass check on, every pass runs instead of being skipped, so there is a
            // pass to time.
            PluginFixture.SetVerify(Cfg.VerifyIdlePass, true);
            try
            {
                // A zero _nextReport makes the report due now; the second pass falls within the
                // following minute and logs nothing.
                typeof(SceneTiming).GetField("_nextReport", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
                int mark = _f.Log.Mark();
                Scene.CreateDestroyObjects();
                StandInLoop.Frame();
                Assert.True(_f.Log.Has(mark, "[timing] idle pass:"));
                mark = _f.Log.Mark();
                Scene.CreateDestroyObjects();
                StandInLoop.Frame();
                Assert.False(_f.Log.Has(mark, "[timing]"));
            }
            finally
            {
                PluginFixture.SetVerify(Cfg.VerifyIdlePass, false);
            }
        }

        // S8
        [Fact]
        public void ADungeonsRoomsArePlacedOverFramesWithinTheBudget()
        {
            Settle();
            var at = new Vector3(-70f, 0f, -70f);
            var zone = ZoneSystem.GetZone(at);
            PluginFixture.SetVerify(Cfg.VerifyDungeonSpawn, true);
            // A budget of 0.001 ms is smaller than any room's cost, so at most one room goes in
            // per frame.
            Cfg.DungeonBudgetMs.Value = 0.001f;
            var crypt = Put(at, Crypt);
            try
            {
                int mark = _f.Log.Mark();
                var frames = new List<(int Placed, bool Loaded)>();
                // At most 30 frames, stopping once six rooms are placed; each frame records the
                // room count and whether the zone counts as loaded.
                for (int i = 0; i < 30 && (Dungeon(crypt)?.m_placedRooms?.Count ?? 0) < 6; i++)
                {
                    StandInLoop.Frame();
                    frames.Add((Dungeon(crypt)?.m_placedRooms?.Count ?? 0, ZoneSystem.instance.IsZoneLoaded(zone)));
                }
                // Frames before the first room are dropped. Rooms then go in one per frame, and
                // the zone counts as loaded only in the frame that places the sixth.
                frames.RemoveAll(f => f.Placed == 0);
                Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, frames.Select(f => f.Placed));
                Assert.Equal(new[] { false, false, false, false, false, true }, frames.Select(f => f.Loaded));
                // Room names with positions record the layout, so later placements can be compared
                // with it.
                var spread = Dungeon(crypt).m_placedRooms.Select(r => r.name + r.transform.position).ToList();
                string signature = Signature(mark);

                // Behind the HUD's loading screen with the player dead (no teleport): all in one frame.
                Drop(crypt);
                // Health 0 brings up the HUD's loading screen without a teleport; frames of 0.25 s
                // run until it covers the screen.
                Me.m_health = 0f;
                for (int i = 0; i < 10 && !Core.LoadingScreen.Covered; i++) StandInLoop.Frame(0.25f);
                crypt = Put(at, Crypt);
                FirstRooms(crypt);
                // Placed all at once behind the screen, the rooms must match the layout of the
                // frame-by-frame placement.
                Assert.Equal(spread, Dungeon(crypt).m_placedRooms.Select(r => r.name + r.transform.position));
                Me.m_health = 100f;
                for (int i = 0; i < 10 && Core.LoadingScreen.Covered; i++) StandInLoop.Frame(0.25f);

                Drop(crypt);
                // Budget 0 turns spreading off; both the layout and the verify signature must
                // match the first placement.
                Cfg.DungeonBudgetMs.Value = 0f;
                mark = _f.Log.Mark();
                crypt = Put(at, Crypt);
                FirstRooms(crypt);
                Assert.Equal(spread, Dungeon(crypt).m_placedRooms.Select(r => r.name + r.transform.position));
                Assert.Equal(signature, Signature(mark));
                Assert.NotEmpty(signature);
            }
            finally
            {
                Me.m_health = 100f;
                // 4 ms is the budget the other tests here expect.
                Cfg.DungeonBudgetMs.Value = 4f;
                PluginFixture.SetVerify(Cfg.VerifyDungeonSpawn, false);
                Drop(crypt);
            }
        }

        // A dungeon whose Generate throws leaves the rooms still queued to be placed and their zone to load.
        [Fact]
        public void ADungeonWhoseGenerateThrowsLeavesTheOthersToBePlaced()
        {
            Settle();
            var at = new Vector3(-70f, 0f, -70f);
            Cfg.DungeonBudgetMs.Value = 0.001f;
            var crypt = Put(at, Crypt);
            GameObject broken = null;
            try
            {
                FirstRooms(crypt);
                // It throws in the next frame, while the crypt's other rooms are queued.
                broken = new GameObject("broken crypt", typeof(DungeonGenerator));
                broken.GetComponent<DungeonGenerator>().m_availableRooms = null;
                // Despite the other generator throwing, the crypt must still reach six rooms and
                // its zone must load.
                for (int i = 0; i < 30 && Dungeon(crypt).m_placedRooms.Count < 6; i++) StandInLoop.Frame();
                Assert.Equal(6, Dungeon(crypt).m_placedRooms.Count);
                Assert.True(ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(at)));
            }
            finally
            {
                Cfg.DungeonBudgetMs.Value = 4f;
                Object.Destroy(broken);
                Drop(crypt);
            }
        }

        // Behind a loading screen a dungeon's rooms all go in at once, whatever the budget.
        [Fact]
        public void BehindALoadingScreenADungeonsRoomsAreAllPlacedAtOnce()
        {
            var north = new Vector3(0f, 0f, 6400f);
            Cfg.DungeonBudgetMs.Value = 0.001f;
            var crypt = Put(north, Crypt);
            try
            {
                // Teleport 6400 m north with the tiny budget: by the time the first rooms appear,
                // all six are there.
                StartTeleport(north, true);
                FirstRooms(crypt, 60);
                Assert.Equal(6, Dungeon(crypt).m_placedRooms.Count);
            }
            finally
            {
                Cfg.DungeonBudgetMs.Value = 4f;
                EndTeleport();
                Drop(crypt);
            }
        }

        // With no budget, the other mod keeps its own room spread for the session and says why.
        [Fact]
        public void WithNoBudgetTheOtherModKeepsItsRoomSpread()
        {
            using var run = new FreshRun();
            run.Plugin("ValheimCommunityPatch.dll");
            run.Config("ru.renvitia.steadyframe.cfg", "[5 - Object streaming]\nDungeon spawn budget = 0\n");
            // With the other mod's assembly present and the budget set to 0, the log must say that
            // mod's room spread does the job for the session.
            Assert.Contains("[vcp] VCP's DungeonRoomSpreadPatch does this job for the session: \"Dungeon spawn budget\" is off", run.Run());
        }

        // T11: behind a portal's loading screen a pass creates what the spawn budget affords at the
        // measured cost per object, not the game's 100.
        [Fact]
        public void BehindAPortalsLoadingScreenAPassCreatesWhatTheMeasuredCostAffords()
        {
            Settle();
            var west = new Vector3(-6400f, 0f, 0f);
            // Slow objects at home first, so the cost measured is theirs.
            var slow = Batch(40, Slow);
            Settle();
            var far = Batch(1000, Slow, west);
            try
            {
                StartTeleport(west, true);
                for (int i = 0; i < 60 && !far.Any(z => z.Created); i++) StandInLoop.Frame();
                Assert.True(LoadMode.Active);
                int pending = far.Count(z => !z.Created);
                // Budget divided by the measured cost per object, truncated to whole objects. The
                // range makes sure the limit is not the game's 100 and is smaller than the
                // backlog, so the pass stops at the limit.
                int limit = (int)(Core.Tuning.SpawnBudgetMs / SpawnCost.MsPerObject);
                Assert.InRange(limit, 101, pending - 1);
                Scene.CreateDestroyObjects();
                // The objects created by one pass must equal the limit exactly.
                Assert.Equal(limit, pending - far.Count(z => !z.Created));
            }
            finally
            {
                EndTeleport();
                slow.Concat(far).ToList().ForEach(Drop);
            }
        }

        // StreamingGeometry with near 2 and total 4: circles, or squares with the band outside near.
        [Theory]
        [InlineData(2, 1, false, 1)]
        [InlineData(2, 2, false, 2)]
        [InlineData(4, 3, false, 0)]
        [InlineData(2, 2, true, 1)]
        [InlineData(3, 0, true, 2)]
        [InlineData(5, 0, true, 0)]
        public void AZoneFallsInTheNearRingTheDistantBandOrNeither(int dx, int dy, bool classic, int membership)
        {
            // The second call maps (dx, dy) to (-dy, -dx), so the answer must not depend on
            // direction; in both shapes a zone past the total of 4, (4, 3) at distance 5 or (5,
            // 0), gives 0.
            Assert.Equal((StreamingGeometry.Membership)membership, StreamingGeometry.Of(dx, dy, 2, 4, classic));
            Assert.Equal((StreamingGeometry.Membership)membership, StreamingGeometry.Of(-dy, -dx, 2, 4, classic));
        }

        // Nature next to the destination keeps its place, and with "Defer distant nature" off
        // nature away from it too: it comes before a wall behind the camera.
        [Fact]
        public void NatureIsDeferredOnlyAwayFromTheDestinationAndWhenAsked()
        {
            Settle();
            var eye = Camera.main.transform;
            var (was, wasTurned) = (eye.position, eye.rotation);
            eye.SetPositionAndRotation(NextDoor, Quaternion.identity);
            try
            {
                // First round: a rock at the origin, 64 m from the destination, with deferring on.
                // Second round: a rock 40 m west, with deferring off.
                foreach (var (at, defer) in new[] { (Vector3.zero, true), (new Vector3(-40f, 0f, 0f), false) })
                {
                    Cfg.PortalDeferNature.Value = defer;
                    StartTeleport(NextDoor, true);
                    var wall = Put(NextDoor + new Vector3(0f, 0f, -120f), Wall);
                    var rock = Put(at, Rock);
                    int created = 0;
                    // A limit of 1 means only one of the two can be created, and it must be the
                    // rock rather than the wall 120 m behind the camera.
                    Scene.CreateObjectsSorted(new List<ZDO> { wall, rock }, 1, ref created);
                    Assert.True(rock.Created);
                    Assert.False(wall.Created);
                    EndTeleport();
                    Drop(wall);
                    Drop(rock);
                }
            }
            finally
            {
                // Deferring is set back on, as the other tests expect.
                Cfg.PortalDeferNature.Value = true;
                eye.SetPositionAndRotation(was, wasTurned);
            }
        }
    }
}
