/*
 * Checks housekeeping patches against the game's own behaviour inside the one plug-in the fixture
 * loaded. Each test builds game objects or world data, drives frames through StandInLoop, and
 * compares the patched result with the game's (package bytes, mist placements, save bytes), or
 * checks the log for lines between a Mark() and the end of the action. Harmony spies count calls
 * to game methods and are always unpatched in a finally so they cannot count in later tests.
 * Static counters are reset right before each use, and settings and verification checks are put
 * back in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using SteadyFrame.Housekeeping;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SteadyFrame.Tests
{
    /// <summary>
    /// Joining the collection shares the fixture's loaded plug-in and log; the assembly attribute
    /// keeps tests from running in parallel, so the static counters below are never raced.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public sealed class HousekeepingTests
    {
        private readonly PluginFixture _f;

        public HousekeepingTests(PluginFixture f)
        {
            _f = f;
        }

        private static Core.SteadySettings Cfg => SteadyFramePlugin.Cfg;

        /// <summary>
        /// GetField returns null for an unknown name, so a misspelt field fails here with a
        /// NullReferenceException rather than passing silently.
        /// </summary>
        private static void SetStatic(Type type, string field, object value) =>
            type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

        /// <summary>
        /// Counts calls to ZPackage.GetArray made while the spy is patched in.
        /// </summary>
        private static int _copies;

        private static void Copied() => _copies++;

        // H1: the game copies the inner package into an array first (GetArray); the bytes are the same.
        [Fact]
        public void NestedPackageIsWrittenWithTheGamesBytesWithoutACopy()
        {
            var inner = new ZPackage();
            inner.Write(7);
            inner.Write(new string('x', 300)); // the stream's buffer is longer than its data
            inner.Write(new Vector3(1f, 2f, 3f));
            var outer = new ZPackage();
            // Outer and reference start with the same long, so the byte comparison also covers
            // where the nested write lands after earlier data.
            outer.Write(1L);
            var spy = new Harmony("steadyframe.tests.copies");
            spy.Patch(AccessTools.Method(typeof(ZPackage), nameof(ZPackage.GetArray)), postfix: new HarmonyMethod(typeof(HousekeepingTests), nameof(Copied)));
            _copies = 0;
            try
            {
                outer.Write(inner);
            }
            finally
            {
                // Unpatched before asserting, so a failing Write or assertion still removes the
                // counter.
                spy.UnpatchAll(spy.Id);
            }
            Assert.Equal(0, _copies);
            // The reference is built the game's way, from the inner package's array, and must
            // match the outer package byte for byte.
            var game = new ZPackage();
            game.Write(1L);
            game.Write(inner.GetArray());
            Assert.Equal(game.GetArray(), outer.GetArray());
        }

        // H2
        [Fact]
        public void CollisionDataReuseFollowsTheSettingLive()
        {
            try
            {
                // The setting takes effect on a frame, not when the value changes, hence a frame
                // before each check.
                StandInLoop.Frame();
                Assert.True(Physics.reuseCollisionCallbacks);
                Cfg.ReuseCollisionCallbacks.Value = false;
                StandInLoop.Frame();
                Assert.False(Physics.reuseCollisionCallbacks);
            }
            finally
            {
                // Put back to true, the value the first assertion expects, so a rerun or later
                // test starts from it.
                Cfg.ReuseCollisionCallbacks.Value = true;
            }
        }

        // H3
        [Fact]
        public void LoadingEndsWhenAWaitingObjectWasDestroyedUntold()
        {
            var scene = ZNetScene.instance;
            var point = ZNet.instance.GetReferencePosition();
            // Wait up to 600 frames for the area to be ready, so the later false comes only from
            // the new waiting object.
            for (int i = 0; i < 600 && !scene.IsAreaReady(point); i++) StandInLoop.Frame();
            var lost = Man.CreateNewZDO(point, "rock".GetHashCode());
            for (int i = 0; i < 60 && !lost.Created; i++) StandInLoop.Frame();
            // Destroyed directly, so the scene still lists the object in m_instances with a
            // destroyed game object and nothing tells it.
            Object.DestroyImmediate(scene.m_instances[lost].gameObject);
            var waiting = Man.CreateNewZDO(point, "rock".GetHashCode());
            int mark = _f.Log.Mark();
            try
            {
                // The second, not yet created object keeps the area waiting; once it is gone, only
                // the destroyed one is left.
                Assert.False(scene.IsAreaReady(point));
                Man.DestroyZDO(waiting);
                Assert.True(scene.IsAreaReady(point));
                Assert.True(_f.Log.Has(mark, "counted it as present"));
            }
            finally
            {
                Man.DestroyZDO(waiting);
                Man.DestroyZDO(lost);
                // Its game object is gone, so the entry is removed by hand to keep the scene from
                // holding it for later tests.
                scene.m_instances.Remove(lost);
            }
        }

        // H4: the game's OnDestroy disposes arrays that were never made, and throws.
        [Fact]
        public void TarPitDestroyedBeforeItsArraysExistDoesNotThrow()
        {
            int mark = _f.Log.Mark();
            // DestroyImmediate runs OnDestroy at once, so anything it logs falls after the mark.
            Object.DestroyImmediate(new GameObject("tar pit", typeof(LiquidVolume)));
            Assert.False(_f.Log.Has(mark, "NativeArray"));
        }

        // H5: Unity logs every zero direction it is asked to face; the patch asks it once, then answers itself.
        [Fact]
        public void ProjectileWithoutDirectionGetsTheIdentityRotationQuietly()
        {
            var go = new GameObject("arrow", typeof(Projectile));
            StandInLoop.Frame();
            // A non-identity rotation before the frame shows that the frame itself set the
            // identity.
            go.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            int mark = _f.Log.Mark();
            StandInLoop.Frame();
            Assert.True(go.transform.rotation == Quaternion.identity);
            Assert.False(_f.Log.Has(mark, "Look rotation viewing vector is zero"));
            Object.DestroyImmediate(go);
        }

        // H6
        [Fact]
        public void ContainerLinesAreDroppedAndSendFailuresLoggedOncePerTenSeconds()
        {
            // Zero lets the first send failure be logged at once.
            SetStatic(typeof(LogSpam), "_nextSendFailure", 0f);
            int mark = _f.Log.Mark();
            var chest = new GameObject("chest", typeof(Container)).GetComponent<Container>();
            chest.m_items = 3;
            chest.RPC_RequestOpen(1L, 2L);
            chest.RPC_RequestStack(1L, 2L);
            chest.RPC_RequestTakeAll(1L, 2L);
            // The user taken from the open request and no items left show the RPCs ran; the check
            // after it shows their lines were not logged.
            Assert.Equal((2L, 0), (chest.m_user, chest.m_items));
            Assert.False(_f.Log.Has(mark, "wants to"));

            var socket = new ZSteamSocket();
            // Three failed sends on an unconnected socket make one line; the rest are only
            // counted.
            for (int i = 0; i < 3; i++) socket.Send(new ZPackage());
            Assert.Single(_f.Log.Since(mark), l => l.Contains("Failed to send data"));
            SetStatic(typeof(LogSpam), "_nextSendFailure", 0f); // ten seconds later
            socket.Send(new ZPackage());
            // After the window, the next failure logs a summary with the count of failures in it.
            Assert.True(_f.Log.Has(mark, "Failed to send data k_EResultNoConnection (3 times in the last 10 s)"));
            Object.DestroyImmediate(chest.gameObject);
        }

        /// <summary>
        /// The mist areas' transforms and the number of times their positions were read while the
        /// spy is patched in.
        /// </summary>
        private static Transform[] _areas;
        private static int _areaReads;

        /// <summary>
        /// Prefix on the Transform.position getter; reads of any other transform are not counted.
        /// </summary>
        private static void PositionRead(Transform __instance)
        {
            if (Array.IndexOf(_areas, __instance) >= 0) _areaReads++;
        }

        // H7: the same mist, with the checks answered from one read of the areas' positions per update.
        [Fact]
        public void MistIsPlacedAsTheGamePlacesIt()
        {
            // Three areas at x 0, 20 and 45 with radii 30, 10 and 15: the first two overlap, the
            // third stands apart.
            var misters = new[] { (0f, 30f), (20f, 10f), (45f, 15f) }.Select(m =>
            {
                var mister = new GameObject("mist area", typeof(Mister)).GetComponent<Mister>();
                mister.transform.position = new Vector3(m.Item1, 0f, 0f);
                mister.m_radius = m.Item2;
                return mister;
            }).ToList();
            var mist = new GameObject("mist", typeof(ParticleMist)).GetComponent<ParticleMist>();
            // Taken after the areas are made, so every registered Mister is counted, including any
            // made elsewhere.
            _areas = Mister.m_instances.Select(m => m.transform).ToArray();
            var spy = new Harmony("steadyframe.tests.mistreads");
            spy.Patch(AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.position)), prefix: new HarmonyMethod(typeof(HousekeepingTests), nameof(PositionRead)));
            int Reads()
            {
                _areaReads = 0;
                StandInLoop.Frame();
                return _areaReads;
            }
            int mark = _f.Log.Mark();
            try
            {
                // First frame with the snapshot on, then one the game's way, each counting area
                // reads on its own.
                int snapshotReads = Reads();
                int snapshot = mist.m_placed;
                Cfg.MistSnapshot.Value = false;
                int gameReads = Reads();
                // Unpatched before the assertions; the finally unpatches again in case an earlier
                // step throws.
                spy.UnpatchAll(spy.Id);
                // Both ways must place the same amount of mist, and some must be placed for the
                // comparison to mean anything.
                Assert.Equal(mist.m_placed, snapshot);
                Assert.NotEqual(0, snapshot);
                // The game's checks read every area's position each time; the snapshot once an update.
                Assert.InRange(snapshotReads, 1, gameReads / 4);
                Cfg.MistSnapshot.Value = true;
                // With the check on, the game's lookups are made beside the snapshot's and
                // compared in the summary.
                PluginFixture.SetVerify(Cfg.VerifyMistSnapshot, true);
                StandInLoop.Frame();
                Core.Verification.Summary();
                Assert.True(_f.Log.Has(mark, "[verify] Mist emission lookups: "));
                Assert.False(_f.Log.Has(mark, "DIVERGED"));
            }
            finally
            {
                spy.UnpatchAll(spy.Id);
                Cfg.MistSnapshot.Value = true;
                PluginFixture.SetVerify(Cfg.VerifyMistSnapshot, false);
                Object.DestroyImmediate(mist.gameObject);
                misters.ForEach(m => Object.DestroyImmediate(m.gameObject));
            }
        }

        private static ZDOMan Man => ZDOMan.instance;

        /// <summary>
        /// Prepares the save and writes the whole world into memory; two calls on an unchanged
        /// world are compared byte for byte.
        /// </summary>
        private static byte[] SaveWorld()
        {
            Man.PrepareSave();
            var bytes = new MemoryStream();
            Man.SaveAsync(new BinaryWriter(bytes));
            return bytes.ToArray();
        }

        /// <summary>
        /// One persistent object and one that is not, both with float key 11, the kept one
        /// connected to the dropped one by a portal, so the save writes a link to an object it does
        /// not write.
        /// </summary>
        private static (ZDO Kept, ZDO Dropped) SavedAndUnsaved()
        {
            var kept = Man.CreateNewZDO(new Vector3(5f, 0f, 5f), 1);
            kept.Persistent = true;
            var dropped = Man.CreateNewZDO(new Vector3(6f, 0f, 5f), 1);
            ZDOExtraData.Set(kept.m_uid, 11, 1.5f);
            ZDOExtraData.Set(dropped.m_uid, 11, 2.5f);
            kept.SetConnection(ZDOExtraData.ConnectionType.Portal, dropped.m_uid);
            return (kept, dropped);
        }

        // H8
        [Fact]
        public void WorldSaveCopiesOnlyTheObjectsItWritesWithTheSameBytes()
        {
            var (kept, dropped) = SavedAndUnsaved();
            int mark = _f.Log.Mark();
            try
            {
                var lean = SaveWorld();
                // The lean copy holds extra data only for the object that is written.
                Assert.True(ZDOExtraData.s_saveFloats.ContainsKey(kept.m_uid));
                Assert.False(ZDOExtraData.s_saveFloats.ContainsKey(dropped.m_uid));
                PluginFixture.SetVerify(Cfg.VerifyLeanSave, true);
                // Under the check the game's full copy is also made, so the dropped object's data
                // appears too, and the bytes must not change.
                Assert.Equal(SaveWorld(), lean);
                Assert.True(ZDOExtraData.s_saveFloats.ContainsKey(dropped.m_uid));
                Assert.True(_f.Log.Has(mark, "write the same bytes as from the game's copy"));
                Assert.False(_f.Log.Has(mark, "DIVERGED"));
            }
            finally
            {
                PluginFixture.SetVerify(Cfg.VerifyLeanSave, false);
                Man.DestroyZDO(kept);
                Man.DestroyZDO(dropped);
            }
        }

        private static int _regenerateFaults;

        /// <summary>
        /// Throws while the count is above zero: with 1, only the first call throws.
        /// </summary>
        private static void FailOnce()
        {
            if (_regenerateFaults-- > 0) throw new InvalidOperationException("broken connection data");
        }

        [Fact]
        public void LeanSaveCopyFallsBackToTheGamesCopyForGoodAfterAFailure()
        {
            var (kept, dropped) = SavedAndUnsaved();
            var harmony = new Harmony("tests.housekeeping.faults");
            harmony.Patch(AccessTools.Method(typeof(ZDOExtraData), nameof(ZDOExtraData.RegenerateConnectionHashData)),
                new HarmonyMethod(typeof(HousekeepingTests), nameof(FailOnce)));
            int mark = _f.Log.Mark();
            try
            {
                _regenerateFaults = 1;
                var first = SaveWorld();
                Assert.True(_f.Log.Has(mark, "lean save copy failed, the game copies everything from now on"));
                // After the failure the game's copy is used, so the dropped object's data is
                // copied, and it stays that way on the next save.
                Assert.True(ZDOExtraData.s_saveFloats.ContainsKey(dropped.m_uid));
                Assert.Equal(first, SaveWorld());
                Assert.True(ZDOExtraData.s_saveFloats.ContainsKey(dropped.m_uid));
            }
            finally
            {
                harmony.UnpatchAll(harmony.Id);
                // The failure flag is static and kept for good, so it is cleared here for later
                // tests to use the lean copy again.
                SetStatic(typeof(LeanSaveCopy), "_failed", false);
                Man.DestroyZDO(kept);
                Man.DestroyZDO(dropped);
            }
        }
    }
}
