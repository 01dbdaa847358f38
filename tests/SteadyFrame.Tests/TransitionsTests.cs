/*
 * Drives the player's teleports, the portals and the host–client messages through StandInLoop
 * frames, and checks how the plug-in tracks, holds and releases arrivals. Most tests call Ready
 * first, so the game's cooldown has passed and the area is loaded. Tests that act as a client set
 * ZNet.m_isServer to false or swap ZRoutedRpc.instance, and they restore both in finally blocks.
 * The Client class and the Portal and Drop helpers set up and tear down the shared networking and
 * portal state. ArrivalRules is tested directly as pure functions. The transpilers are fed method
 * bodies of the wrong shape to check that they refuse them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using SteadyFrame.Transitions;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SteadyFrame.Tests
{
    /// <summary>
    /// Tests in one xUnit collection do not run in parallel, which matters because they all share
    /// the fixture's single player, ZNet and routed RPC instance.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public sealed class TransitionsTests
    {
        /// <summary>
        /// Gives access to the plug-in's log through Mark and Has, so a test can check only the
        /// lines written after its mark.
        /// </summary>
        private readonly PluginFixture _f;

        public TransitionsTests(PluginFixture f)
        {
            _f = f;
        }

        private static Core.SteadySettings Cfg => SteadyFramePlugin.Cfg;

        private static Player Me => Player.m_localPlayer;

        // A point of the loaded area around the origin.
        private static Vector3 Spot(float x) => new Vector3(x, 0f, 5f);

        // The game's 2 s cooldown has passed and the area around the player is loaded.
        private static void Ready()
        {
            // One 2.1 s frame passes the game's 2 s teleport cooldown.
            StandInLoop.Frame(2.1f);
            // Runs up to 600 frames. If the area is still not ready after that, the helper returns
            // without failing.
            for (int i = 0; i < 600 && !ZNetScene.instance.IsAreaReady(Me.transform.position); i++) StandInLoop.Frame();
        }

        // Frames until the teleport ends; how many it took.
        private static int Arrive(float dt = 1f / 60f)
        {
            // Counts frames while the player is teleporting. It stops at 600, so a teleport that
            // never ends returns 600 rather than hanging.
            int frames = 0;
            for (; frames < 600 && Me.IsTeleporting(); frames++) StandInLoop.Frame(dt);
            return frames;
        }

        private static ZDO Zdo(Vector3 at, ZDO.ObjectType type)
        {
            var zdo = ZDOMan.instance.CreateNewZDO(at, 0);
            zdo.Type = type;
            return zdo;
        }

        // A client joined to the host over the loopback: its routed calls, its end of the connection and
        // the host's record of it, streaming around home. The host's routed calls become the game's.
        private sealed class Client : IDisposable
        {
            /// <summary>
            /// The client's own routed RPC instance, created as a non-server, with a uid of its
            /// own.
            /// </summary>
            public readonly ZRoutedRpc Rpc = new ZRoutedRpc(false);
            public readonly ZRpc End;
            public readonly ZDOMan.ZDOPeer Peer;
            /// <summary>
            /// Records the size of each ZDOData package that reaches the client's end. T9 compares
            /// these round sizes.
            /// </summary>
            public readonly List<int> Rounds = new List<int>();
            private readonly ZRoutedRpc _was = ZRoutedRpc.instance;

            /// <summary>
            /// Static, so every new Client takes the next uid, starting at 101.
            /// </summary>
            private static long _uid = 100L;

            // Each client has a uid of its own, as a reconnecting one would.
            public Client(Vector3 home)
            {
                var host = new ZRoutedRpc(true);
                host.SetUID(1L);
                Rpc.SetUID(++_uid);
                ZRpc.Connect(out var hostEnd, out End);
                // The host's record of the client, with home as its reference position, so the
                // host sends zones around that point.
                host.AddPeer(new ZNetPeer(hostEnd, false) { m_uid = _uid, m_refPos = home });
                Rpc.AddPeer(new ZNetPeer(End, true) { m_uid = 1L });
                // Registers the host's peer with ZDOMan. The peer it adds is read back as the last
                // element of the peer list.
                ZDOMan.instance.AddPeer(host.m_peers[0]);
                Peer = ZDOMan.instance.m_peers.Last();
                End.Register("ZDOData", (rpc, pkg) => Rounds.Add(pkg.Size()));
                ZRoutedRpc.instance = host;
                // This frame runs a first sending round, so Rounds already holds one entry when
                // the constructor returns.
                StandInLoop.Frame();
            }

            public void Dispose()
            {
                // Removes the peer before restoring the routed instance and running a frame, so no
                // further round goes to this client.
                ZDOMan.instance.m_peers.Remove(Peer);
                ZRoutedRpc.instance = _was;
                StandInLoop.Frame();
            }
        }

        // T1
        [Fact]
        public void TeleportIsTrackedFromStartToFinish()
        {
            Ready();
            var from = Me.transform.position;
            Assert.True(Me.TeleportTo(Spot(20f), Quaternion.identity, true));
            StandInLoop.Frame();
            // After the first frame of a distant teleport, every start flag should be set, and the
            // target and origin should be recorded.
            Assert.True(LoadMode.JustStarted && LoadMode.Teleporting && LoadMode.Active && LoadMode.IsDistant);
            Assert.Equal(Spot(20f), LoadMode.Target);
            Assert.Equal(from, LoadMode.From);
            Arrive();
            StandInLoop.Frame();
            // One frame after arrival, the finish flags should be set and the plug-in should be
            // catching up.
            Assert.True(LoadMode.JustFinished && !LoadMode.Teleporting && LoadMode.CatchingUp);
        }

        // T2
        [Fact]
        public void ClientArrivalIsHeldUntilItsFloorSettles()
        {
            Ready();
            // Acts as a client with no host connected, so nothing can confirm the arrival.
            ZNet.instance.m_isServer = false;
            try
            {
                Assert.True(Me.TeleportTo(Spot(-20f), Quaternion.identity, true));
                StandInLoop.Frame();
                StandInLoop.Frame();
                Assert.True(Me.IsTeleporting()); // no host confirms: the first wait of 1 s runs
                StandInLoop.Frame(1f);
                // A single 1 s frame covers the first wait and releases the player.
                Assert.False(Me.IsTeleporting());
            }
            finally
            {
                ZNet.instance.m_isServer = true;
            }
        }

        // T2: supports that keep arriving hold the wait until the 14 s of the game's timer, short
        // of the game's own 15 s timeout; the arrival is then put on its floor.
        [Fact]
        public void ArrivalWaitIsCappedWhileSupportsKeepArriving()
        {
            Ready();
            var added = new List<ZDO>();
            ZNet.instance.m_isServer = false;
            try
            {
                Assert.True(Me.TeleportTo(Spot(20f), Quaternion.identity, true));
                StandInLoop.Frame();
                // The frames add up to 5 + 5 + 4.5 = 14.5 s, which passes the 14 s cap. A new
                // solid support appears before each frame.
                foreach (float dt in new[] { 5f, 5f, 4.5f })
                {
                    Assert.True(Me.IsTeleporting());
                    added.Add(Zdo(Spot(20f) + new Vector3(added.Count, 0f, 1f), ZDO.ObjectType.Solid));
                    // A quarter second of real time passes between adding each support and running
                    // its frame.
                    Thread.Sleep(250);
                    StandInLoop.Frame(dt);
                }
                Assert.False(Me.IsTeleporting()); // released at 14.5 s
                // The reason recorded for the release names the cap, not a settled floor.
                Assert.Equal("wait limit", ArrivalFloor.LastRelease);
                Assert.True(ZoneSystem.instance.FindFloor(Spot(20f), out float floor));
                // On release, the player is placed at the height the zone system finds for the
                // floor at the target.
                Assert.Equal(floor, Me.transform.position.y);
            }
            finally
            {
                ZNet.instance.m_isServer = true;
                added.ForEach(ZDOMan.instance.DestroyZDO);
            }
        }

        // T3: the game holds a distant arrival 8 s and a short one 2 s.
        [Fact]
        public void LoadedArrivalPassesTheGatesInOneFrame()
        {
            foreach (bool distant in new[] { true, false })
            {
                Ready();
                // The distant case teleports 20 m and the short case −20 m. In both, the area is
                // already loaded.
                Assert.True(Me.TeleportTo(Spot(distant ? 20f : -20f), Quaternion.identity, distant));
                // The game would hold for 8 s or 2 s; here the teleport ends on the first frame.
                Assert.Equal(1, Arrive());
                Assert.Equal(Spot(distant ? 20f : -20f).x, Me.transform.position.x);
            }
        }

        // T4
        [Fact]
        public void CooldownIsTheSetting()
        {
            Ready();
            Assert.True(Me.TeleportTo(Spot(10f), Quaternion.identity, false));
            Arrive();
            // 0.3 s after arriving, a new teleport is refused.
            StandInLoop.Frame(0.3f);
            Assert.False(Me.TeleportTo(Spot(-10f), Quaternion.identity, false));
            StandInLoop.Frame(0.3f);
            // By 0.6 s in total it is accepted, so the cooldown is the setting rather than the
            // game's 2 s.
            Assert.True(Me.TeleportTo(Spot(-10f), Quaternion.identity, false)); // 0.5 s; the game waits 2 s
            Arrive();
        }

        // T5
        [Fact]
        public void DungeonFadeTakesTheSetting()
        {
            Ready();
            Cfg.PortalDungeonFade.Value = 0.5f;
            try
            {
                Assert.True(Me.TeleportTo(Spot(10f), Quaternion.identity, false));
                // The fade lasts 0.4 s during the teleport, the 0.5 s setting on arrival, and 1 s
                // again once 0.6 s have passed.
                Assert.Equal(0.4f, Hud.instance.GetFadeDuration(Me), 4);
                Arrive();
                Assert.Equal(0.5f, Hud.instance.GetFadeDuration(Me), 4);
                StandInLoop.Frame(0.6f);
                Assert.Equal(1f, Hud.instance.GetFadeDuration(Me));
            }
            finally
            {
                // The setting is reset to 0 in finally so that later tests see the value they
                // started with.
                Cfg.PortalDungeonFade.Value = 0f;
            }
        }

        // T6
        [Fact]
        public void LoadingScreenIsOpaqueWhileThePortalAnimationShows()
        {
            Ready();
            Assert.True(Me.TeleportTo(Spot(20f), Quaternion.identity, true));
            // Calls the black-screen update directly while the teleport is running; the loading
            // screen must be fully opaque.
            Hud.instance.UpdateBlackScreen(Me, 0.1f);
            Assert.Equal(1f, Hud.instance.m_loadingScreen.alpha);
            Arrive();
            StandInLoop.Frame();
            Assert.True(Hud.instance.m_loadingScreen.alpha < 1f);
        }

        // The destination's ground asked for of the builder.
        private static bool Asked(Vector3 dest) =>
            HeightmapBuilder.instance.m_toBuild.Any(d => ZoneSystem.GetZone(d.m_center) == ZoneSystem.GetZone(dest));

        // A portal whose gate is at the point and leads to dest.
        internal static GameObject Portal(Vector3 at, ZDO dest)
        {
            var gate = Zdo(at, ZDO.ObjectType.Default);
            // Links the gate to the destination's uid as a portal connection. The TeleportWorld
            // reads where the portal leads from that link.
            gate.SetConnection(ZDOExtraData.ConnectionType.Portal, dest.m_uid);
            var portal = new GameObject("portal");
            portal.transform.position = at;
            // The ZNetView is given the gate ZDO directly, so the portal needs no spawning through
            // the scene.
            portal.AddComponent<ZNetView>().m_zdo = gate;
            portal.AddComponent<TeleportWorld>();
            return portal;
        }

        // The portal and its objects gone, and what it warmed forgotten.
        internal static void Drop(GameObject portal, ZDO dest)
        {
            // The gate is read before the GameObject is destroyed. Object.Destroy is deferred, and
            // the frame that follows carries it out.
            var gate = portal.GetComponent<ZNetView>().m_zdo;
            Object.Destroy(portal);
            StandInLoop.Frame();
            // Clears what the plug-in remembers of warmed destinations and the builder's queue, so
            // the next test does not find ground already requested.
            PortalWarm.Clear();
            HeightmapBuilder.instance.m_toBuild.Clear();
            ZDOMan.instance.DestroyZDO(dest);
            ZDOMan.instance.DestroyZDO(gate);
        }

        // T7: 40 m from the player the portal is out of reach; at 10 m its destination's ground is asked for.
        [Fact]
        public void PortalInReachWarmsItsDestination()
        {
            Ready();
            var dest = Zdo(new Vector3(5000f, 10f, 5000f), ZDO.ObjectType.Default);
            var portal = Portal(Me.transform.position + new Vector3(40f, 0f, 0f), dest);
            try
            {
                StandInLoop.Frame();
                Assert.False(Asked(dest.GetPosition()));
                // Moves the portal from 40 m to 10 m from the player.
                portal.transform.position -= new Vector3(30f, 0f, 0f);
                StandInLoop.Frame();
                Assert.True(Asked(dest.GetPosition()));
            }
            finally
            {
                Drop(portal, dest);
            }
        }

        // T8
        [Fact]
        public void HostSendsTheDestinationFirstAndEchoesReady()
        {
            var dest = new Vector3(-2000f, 0f, -2000f);
            // The destination holds one terrain ZDO, two solids and one creature. Only the terrain
            // and the solids are expected to be sent early.
            var supports = new[] { Zdo(dest, ZDO.ObjectType.Terrain), Zdo(dest + Vector3.right, ZDO.ObjectType.Solid), Zdo(dest + Vector3.left, ZDO.ObjectType.Solid) };
            var creature = Zdo(dest + Vector3.forward, ZDO.ObjectType.Default);
            // The client's home is far from the destination, so nothing there reaches it through
            // ordinary streaming.
            using var client = new Client(new Vector3(2000f, 0f, 2000f));
            bool acked = false;
            var ready = new List<Vector3>();
            client.Rpc.Register("VFB_HelloAck", sender => acked = sender == 1L);
            client.Rpc.Register<Vector3>("VFB_ArrivalReady", (sender, point) => ready.Add(point));
            try
            {
                client.Rpc.InvokeRoutedRPC("VFB_Hello");
                // The acknowledgement counts only if it comes from the host's uid, 1.
                Assert.True(acked);
                client.Rpc.InvokeRoutedRPC("VFB_PortalInterest", dest);
                StandInLoop.Frame();
                // One frame after the interest message, every support at the destination is in the
                // client's peer record.
                Assert.All(supports, z => Assert.True(client.Peer.m_zdos.ContainsKey(z.m_uid)));
                Assert.False(client.Peer.m_zdos.ContainsKey(creature.m_uid)); // not in the client's area yet
                // Waits up to 20 frames, each after 60 ms of real time, for the host to echo that
                // the destination is ready.
                for (int i = 0; i < 20 && ready.Count == 0; i++)
                {
                    Thread.Sleep(60);
                    StandInLoop.Frame();
                }
                // Exactly one echo arrives, and it carries the requested point.
                Assert.Equal(new[] { dest }, ready);
            }
            finally
            {
                supports.Append(creature).ToList().ForEach(ZDOMan.instance.DestroyZDO);
            }
        }

        // T8, client side: the plug-in greets the host, asks for a warmed destination and for the
        // teleport's, and lets the arrival go on the host's echo.
        [Fact]
        public void ClientAsksTheHostAndArrivesOnItsEcho()
        {
            Ready();
            // The test plays the host: it answers a hello with an acknowledgement and echoes each
            // requested point straight back as ready.
            var host = new ZRoutedRpc(true);
            var own = new ZRoutedRpc(false);
            var was = ZRoutedRpc.instance;
            host.SetUID(1L);
            own.SetUID(2L);
            ZRpc.Connect(out var hostEnd, out var ownEnd);
            host.AddPeer(new ZNetPeer(hostEnd, false) { m_uid = 2L });
            var server = new ZNetPeer(ownEnd, true) { m_uid = 1L };
            own.AddPeer(server);
            // Adding the server peer to ZNet's list lets the plug-in find a host to address.
            ZNet.instance.m_peers.Add(server);
            var asked = new List<Vector3>();
            host.Register("VFB_Hello", sender => host.InvokeRoutedRPC(sender, "VFB_HelloAck"));
            host.Register<Vector3>("VFB_PortalInterest", (sender, point) =>
            {
                asked.Add(point);
                host.InvokeRoutedRPC(sender, "VFB_ArrivalReady", point);
            });
            var dest = Zdo(new Vector3(3000f, 10f, 3000f), ZDO.ObjectType.Default);
            var portal = Portal(Me.transform.position + new Vector3(10f, 0f, 0f), dest);
            ZNet.instance.m_isServer = false;
            // From here on, the plug-in's routed calls go through the client instance and reach
            // the host over the loopback.
            ZRoutedRpc.instance = own;
            try
            {
                // The example's portal nearby may have been asked for first: one ask a second.
                for (int i = 0; i < 30 && !asked.Contains(dest.GetPosition()); i++)
                {
                    Thread.Sleep(50);
                    StandInLoop.Frame();
                }
                Assert.Contains(dest.GetPosition(), asked);
                Assert.True(Me.TeleportTo(Spot(20f), Quaternion.identity, true));
                StandInLoop.Frame();
                // The teleport's own target is the most recent request.
                Assert.Equal(Spot(20f), asked.Last());
                // The host's immediate echo lets the arrival go in the same frame.
                Assert.False(Me.IsTeleporting()); // the host confirmed the arrival on its echo: no wait
            }
            finally
            {
                ZNet.instance.m_isServer = true;
                ZNet.instance.m_peers.Remove(server);
                ZRoutedRpc.instance = was;
                Drop(portal, dest);
            }
        }

        // T9
        [Fact]
        public void AskingPeerGetsFourTimesTheSendBudget()
        {
            var home = new Vector3(-3000f, 0f, 3000f);
            // Places 2000 ZDOs in a 50 by 40 grid at the client's home, enough that a round fills
            // its whole budget.
            var many = Enumerable.Range(0, 2000).Select(i => Zdo(home + new Vector3(i % 50, 0f, i / 50), ZDO.ObjectType.Default)).ToList();
            try
            {
                using var client = new Client(home);
                // This round was sent during the constructor, before the client asked for
                // anything.
                int plain = client.Rounds.Last();
                client.Rpc.InvokeRoutedRPC("VFB_PortalInterest", home);
                StandInLoop.Frame();
                int boosted = client.Rounds.Last();
                // The plain round is 10240 bytes plus up to 64 bytes of overhead. The boosted
                // round is 4 × 10240 = 40960 bytes plus the same overhead.
                Assert.InRange(plain, 10240, 10240 + 64);
                Assert.InRange(boosted, 4 * 10240, 4 * 10240 + 64);
            }
            finally
            {
                many.ForEach(ZDOMan.instance.DestroyZDO);
            }
        }

        // T10
        [Fact]
        public void PlayerUnderLateGroundIsLiftedOnce()
        {
            Ready();
            Assert.True(Me.TeleportTo(Spot(20f), Quaternion.identity, true));
            Arrive();
            float y = Me.transform.position.y;
            var ground = new GameObject("late ground");
            // Levelled ground appears 2 m above the player after the arrival.
            ground.transform.position = Me.transform.position + Vector3.up * 2f;
            var level = ground.AddComponent<TerrainModifier>();
            level.m_level = true;
            try
            {
                StandInLoop.Frame();
                StandInLoop.Frame();
                StandInLoop.Frame();
                // After three frames, the player stands 2.1 m higher: the 2 m of ground plus 0.1
                // m.
                Assert.Equal(y + 2.1f, Me.transform.position.y, 3);
                level.m_levelOffset = 3f;
                // Toggling the modifier applies the new 3 m offset again.
                level.enabled = false;
                level.enabled = true;
                StandInLoop.Frame();
                StandInLoop.Frame();
                // The height does not change, so the player is lifted only once.
                Assert.Equal(y + 2.1f, Me.transform.position.y, 3);
            }
            finally
            {
                Object.Destroy(ground);
                StandInLoop.Frame();
            }
        }

        [Fact]
        public void ArrivalRulesDecideWhenAWaitEnds()
        {
            var t = new ArrivalRules.Timing(0.75f, 1f, 3f, 3f);
            Assert.True(ArrivalRules.Settled(true, false, false, 0f, false, 0f, true, t)); // host
            Assert.True(ArrivalRules.Settled(false, true, true, 0f, false, 0f, true, t)); // confirmed
            Assert.False(ArrivalRules.Settled(false, true, false, 2.9f, true, 9f, true, t)); // confirmation awaited
            Assert.True(ArrivalRules.Settled(false, true, false, 3f, false, 0f, true, t));
            Assert.False(ArrivalRules.Settled(false, false, false, 9f, true, 0.5f, true, t)); // still growing
            Assert.True(ArrivalRules.Settled(false, false, false, 0.1f, true, 0.75f, false, t));
            Assert.True(ArrivalRules.Settled(false, false, false, 1f, false, 0f, true, t)); // shallow first wait
            Assert.False(ArrivalRules.Settled(false, false, false, 2.9f, false, 0f, false, t)); // deep first wait

            // Of these five items, ordering keeps the two of type 2 ahead of the one of type 3 and
            // drops types 0 and 1.
            var items = new List<(int Type, float Distance)> { (2, 20f), (0, 1f), (3, 10f), (2, 5f), (1, 2f) };
            ArrivalRules.OrderPrefetch(items, i => i.Type, i => i.Distance);
            Assert.Equal(new[] { (2, 20f), (2, 5f), (3, 10f) }, items);

            Assert.True(ArrivalRules.Covered(items, i => i.Type, i => i.Distance, i => i.Type == 3, 4f)); // solids beyond reach
            Assert.False(ArrivalRules.Covered(items, i => i.Type, i => i.Distance, i => i.Type != 3, 4f)); // terrain at any distance
            // A NaN distance is never covered, while an item of type 1 at distance 0 is.
            Assert.False(ArrivalRules.Covered(new List<(int, float)> { (2, float.NaN) }, i => i.Item1, i => i.Item2, i => false, 8f));
            Assert.True(ArrivalRules.Covered(new List<(int, float)> { (1, 0f) }, i => i.Item1, i => i.Item2, i => false, 8f));
        }

        // Each transpiler given a body without its shape logs why and changes nothing.
        [Fact]
        public void TranspilersRefuseAnUnknownShape()
        {
            var teleportTo = AccessTools.Method(typeof(Player), nameof(Player.TeleportTo));
            var update = AccessTools.Method(typeof(Player), nameof(Player.UpdateTeleport));
            var send = AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.SendZDOs));
            // Each case gives a transpiler the body of a different method from its target, so the
            // shape it looks for is absent.
            var cases = new (Type Patch, MethodBase Body, MethodBase Original, string Line)[]
            {
                (typeof(Patch_Player_UpdateTeleport_Floor), teleportTo, update, "expected one FindFloor call in UpdateTeleport, found 0"),
                (typeof(Patch_Player_UpdateTeleport), teleportTo, update, "expected one 2f and one 8f gate in UpdateTeleport, found 1 and 0"),
                (typeof(Patch_Player_TeleportTo_Cooldown), update, teleportTo, "expected one cooldown comparison in TeleportTo, found 0"),
                (typeof(Patch_ZDOMan_SendZDOs_Boost), AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.AddPeer)), send, "the round budget in SendZDOs is not a plain value"),
            };
            foreach (var c in cases)
            {
                var code = PatchProcessor.GetOriginalInstructions(c.Body);
                var before = code.Select(i => i.ToString()).ToList();
                var transpiler = AccessTools.Method(c.Patch, "Transpiler");
                int mark = _f.Log.Mark();
                // Transpilers that take two parameters also receive the target method.
                var args = transpiler.GetParameters().Length == 2 ? new object[] { code, c.Original } : new object[] { code };
                var result = (IEnumerable<CodeInstruction>)transpiler.Invoke(null, args);
                // The instructions must come back unchanged, compared as strings, and the expected
                // reason must be logged after the mark.
                Assert.Equal(before, result.Select(i => i.ToString()).ToList());
                Assert.True(_f.Log.Has(mark, c.Line), c.Patch.Name);
            }
        }
    }
}
