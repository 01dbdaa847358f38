/*
 * The class has two halves, and which one runs depends on whether this process is the server. The
 * client's Tick greets the server once per connection. It then sends the destination of a distant
 * teleport the moment it starts, or, between teleports, the target PortalWarm is warming, at a
 * limited rate. The server stores these requests per sender in RPC_Interest. ServerTick then feeds
 * the supports near each request into that client's forced-send set and, for clients that said
 * hello, checks until the client holds them and echoes ReadyRpc. The client keeps recent echoes
 * for IsConfirmed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using SteadyFrame.Core;
using SteadyFrame.SceneStreaming;
using UnityEngine;

namespace SteadyFrame.Transitions
{
    /// <summary>
    /// Client side: asks the server to prepare a teleport destination. Server side: pushes the
    /// objects around that point to the asking client first and reports back once the client
    /// holds them.
    /// </summary>
    internal static class PortalInterest
    {
        // Channel-distinct from every vanilla route.
        private const string InterestRpc = "VFB_PortalInterest";
        private const string ReadyRpc = "VFB_ArrivalReady";
        private const string HelloRpc = "VFB_Hello";
        private const string HelloAckRpc = "VFB_HelloAck";

        /// <summary>
        /// Least seconds between two servings for the same client, counted across all of its
        /// requests.
        /// </summary>
        private const float MinInterval = 0.5f;

        /// <summary>
        /// Seconds between two support checks for the same request.
        /// </summary>
        private const float CheckInterval = 0.1f;

        /// <summary>
        /// A request not heard again within this many seconds is dropped, whether served or not.
        /// </summary>
        private const float RequestLifetime = 30f;

        /// <summary>
        /// Horizontal radius within which a reported ready point matches a queried one.
        /// </summary>
        private const float MatchDistance = 4f;

        /// <summary>
        /// A ready echo older than this many seconds no longer confirms anything.
        /// </summary>
        private const float ConfirmationLifetime = 30f;

        /// <summary>
        /// Cap on the requests the server keeps per client and on the ready echoes the client
        /// keeps; the oldest entry goes first.
        /// </summary>
        private const int MaxPoints = 4;

        /// <summary>
        /// Largest absolute value accepted for each coordinate of a requested point.
        /// </summary>
        private const float WorldLimit = 12000f;

        /// <summary>
        /// Counters for prefetches run, ids newly added to forced-send sets, and ready echoes sent.
        /// </summary>
        public static int Served { get; private set; }

        public static int Queued { get; private set; }

        public static int Confirmed { get; private set; }

        // True once the server has answered the hello.
        public static bool ServerConfirms { get; private set; }

        /// <summary>
        /// One stored request: Served marks that the serving step has run, and NextCheck is the
        /// earliest time of its next support check.
        /// </summary>
        private sealed class Request
        {
            public Vector3 Point;
            public float HeardAt;
            public bool Served;
            public float NextCheck;
        }

        /// <summary>
        /// Server side: requests by sender uid, oldest first.
        /// </summary>
        private static readonly Dictionary<long, List<Request>> _requests = new Dictionary<long, List<Request>>();

        // When each client was last served.
        private static readonly Dictionary<long, float> _servedAt = new Dictionary<long, float>();

        /// <summary>
        /// Scratch collections reused by ServerTick: uids to drop once enumeration ends, and the
        /// uids of peers connected this tick.
        /// </summary>
        private static readonly List<long> _finished = new List<long>();
        private static readonly HashSet<long> _present = new HashSet<long>();

        /// <summary>
        /// Clients that sent hello; only these get readiness echoes.
        /// </summary>
        private static readonly HashSet<long> _greeted = new HashSet<long>();

        /// <summary>
        /// Accessor for the ZDO manager's peer list, resolved once in Resolve.
        /// </summary>
        private static AccessTools.FieldRef<ZDOMan, List<ZDOMan.ZDOPeer>> _peers;

        private static bool _resolved;

        // Most forced-send entries a peer holds at once.
        private const int FeedDepth = 512;

        // Most ids remembered per client.
        private const int FeedLimit = 20000;

        /// <summary>
        /// Runs on every Tick on client and server alike; registration and the state reset happen
        /// once per ZRoutedRpc instance.
        /// </summary>
        private static void EnsureRegistered()
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _registeredOn)
            {
                return;
            }
            _registeredOn = rpc;

            // A fresh connection: the new server receives new requests, so re-ask immediately
            // instead of waiting for the target to move or the repeat interval to pass.
            _lastSent = Vector3.zero;
            // Everything tied to the previous connection is dropped, including whether the server
            // answered hello.
            _requests.Clear();
            _feeds.Clear();
            _servedAt.Clear();
            _greeted.Clear();
            _helloSent = false;
            _ready.Clear();
            ServerConfirms = false;

            rpc.Register<Vector3>(InterestRpc, RPC_Interest);
            rpc.Register(HelloRpc, RPC_Hello);
            rpc.Register(HelloAckRpc, RPC_HelloAck);
            rpc.Register<Vector3>(ReadyRpc, RPC_Ready);
        }

        // The rpc manager is recreated on every connection; comparing the object catches a reconnect.
        private static ZRoutedRpc _registeredOn;

        /// <summary>
        /// Client side: the last point sent, compared against the warm target.
        /// </summary>
        private static Vector3 _lastSent;

        /// <summary>
        /// Earliest time the warm path may send again, set to one second after each send.
        /// </summary>
        private static float _nextSendAt;

        private static float _sentAt;

        /// <summary>
        /// The PortalWarm.Approach value at the last warm send.
        /// </summary>
        private static int _sentApproach;

        // Minimum time before an unchanged destination is asked for again.
        private const float RepeatAfter = 10f;

        private static bool _helloSent;

        // When the current distant teleport began; readiness echoed before it does not count.
        private static float _attemptSince;

        public static void Tick()
        {
            if (SteadyFramePlugin.Cfg == null || !SteadyFramePlugin.Cfg.Enabled.Value)
            {
                return;
            }
            EnsureRegistered();
            // Registration above happens on the server too; everything after this point is
            // client-only.
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                return;
            }
            // Hello is sent once per connection, after the local player exists; the server's
            // acknowledgement sets ServerConfirms.
            if (!_helloSent && Player.m_localPlayer != null)
            {
                _helloSent = true;
                ZRoutedRpc.instance.InvokeRoutedRPC(HelloRpc);
            }
            if (LoadMode.JustStarted && LoadMode.IsDistant)
            {
                // The attempt start is recorded even without ServerConfirms, so no earlier echo
                // can confirm this teleport. When the server confirms, the destination is sent at
                // once and _nextSendAt is ignored.
                _attemptSince = Time.realtimeSinceStartup;
                if (ServerConfirms)
                {
                    Send(LoadMode.Target);
                    return;
                }
            }
            // Nothing else is sent while teleporting.
            if (LoadMode.Teleporting)
            {
                return;
            }
            if (!SteadyFramePlugin.Cfg.PortalInterestEnabled.Value || !PortalWarm.HasTarget)
            {
                return;
            }
            if (Time.realtimeSinceStartup < _nextSendAt)
            {
                return;
            }
            var target = PortalWarm.LastTarget;
            // An unchanged target (within 1 m) is skipped unless the approach has changed and
            // RepeatAfter has passed: for the same target with a new approach, a send after 4 s
            // stays quiet, while one after 12 s goes out again.
            if ((target - _lastSent).sqrMagnitude < 1f
                && (PortalWarm.Approach == _sentApproach || Time.realtimeSinceStartup - _sentAt < RepeatAfter))
            {
                return;
            }
            _sentApproach = PortalWarm.Approach;
            Send(target);
        }

        private static void Send(Vector3 target)
        {
            _sentAt = Time.realtimeSinceStartup;
            // This throttles only the warm path; the teleport-start path does not check it.
            _nextSendAt = _sentAt + 1f;
            _lastSent = target;
            ZRoutedRpc.instance.InvokeRoutedRPC(InterestRpc, target);
        }

        /// <summary>
        /// True when the server reported the area around the point ready since the current
        /// teleport began.
        /// </summary>
        public static bool IsConfirmed(Vector3 point)
        {
            // Scans every stored echo and accepts one that is still fresh, no older than the
            // current attempt, and within MatchDistance horizontally; an echo 3 m to the side with
            // a 10 m height difference still matches.
            float now = Time.realtimeSinceStartup;
            foreach (var entry in _ready)
            {
                if (now - entry.Value > ConfirmationLifetime || entry.Value < _attemptSince)
                {
                    continue;
                }
                Vector3 apart = point - entry.Key;
                apart.y = 0f;
                if (apart.sqrMagnitude <= MatchDistance * MatchDistance)
                {
                    return true;
                }
            }
            return false;
        }

        private static void RPC_Hello(long sender)
        {
            // Hello is answered only on the server.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                return;
            }
            _greeted.Add(sender);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, HelloAckRpc);
        }

        private static bool FromServer(long sender)
        {
            // The host never accepts these messages, and a client accepts them only from the
            // server peer's uid.
            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                return false;
            }
            var server = ZNet.instance.GetServerPeer();
            return server != null && sender == server.m_uid;
        }

        private static void RPC_HelloAck(long sender)
        {
            if (FromServer(sender))
            {
                ServerConfirms = true;
            }
        }

        private static readonly List<KeyValuePair<Vector3, float>> _ready = new List<KeyValuePair<Vector3, float>>();

        private static void RPC_Ready(long sender, Vector3 point)
        {
            if (!FromServer(sender))
            {
                return;
            }
            // Keeps only the newest MaxPoints echoes.
            if (_ready.Count >= MaxPoints)
            {
                _ready.RemoveAt(0);
            }
            _ready.Add(new KeyValuePair<Vector3, float>(point, Time.realtimeSinceStartup));
        }

        private static void RPC_Interest(long sender, Vector3 target)
        {
            // Only the server serves requests.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            // The value arrives as peer data and must be checked before it reaches any arithmetic:
            // a non-finite request fails every comparison, so it is only accepted when each
            // coordinate is shown to be within range.
            if (!(Mathf.Abs(target.x) <= WorldLimit) || !(Mathf.Abs(target.z) <= WorldLimit)
                || !(Mathf.Abs(target.y) <= WorldLimit))
            {
                return;
            }
            // A point within 1 m of a stored one only refreshes that request's HeardAt and keeps
            // its Served flag, so a client that repeats itself is not served twice; a new point
            // evicts the oldest once MaxPoints are stored.
            if (!_requests.TryGetValue(sender, out var list))
            {
                _requests[sender] = list = new List<Request>();
            }
            float now = Time.realtimeSinceStartup;
            foreach (var r in list)
            {
                if ((r.Point - target).sqrMagnitude < 1f)
                {
                    r.HeardAt = now;
                    return;
                }
            }
            if (list.Count >= MaxPoints)
            {
                list.RemoveAt(0);
            }
            list.Add(new Request { Point = target, HeardAt = now });
        }

        /// <summary>
        /// Resolves the peer-list accessor on the first call only; later calls report that first
        /// outcome.
        /// </summary>
        private static bool Resolve()
        {
            if (_resolved)
            {
                return _peers != null;
            }
            _resolved = true;
            try
            {
                _peers = AccessTools.FieldRefAccess<ZDOMan, List<ZDOMan.ZDOPeer>>("m_peers");
            }
            catch (Exception e)
            {
                SteadyFramePlugin.Log.LogError($"[portal] ZDOMan.m_peers not recognized ({e.GetType().Name}); multiplayer destination prefetch disabled");
                _peers = null;
            }
            return _peers != null;
        }

        // Scratch
        private static readonly List<ZDO> _temp = new List<ZDO>();

        // Client uid -> ids still to be fed into its forced-send set, nearest last.
        private static readonly Dictionary<long, List<ZDOID>> _feeds = new Dictionary<long, List<ZDOID>>();
        private static readonly List<ZDOID> _portion = new List<ZDOID>();

        // Queues the supports around the target for this client, bounded by FeedLimit.
        private static void Prefetch(ZDOMan.ZDOPeer peer, long uid, Vector3 target)
        {
            _temp.Clear();
            SectorObjects.FindNeighbourhood(ZoneSystem.GetZone(target), _temp);
            // Non-supports are dropped and the rest are ordered so that the end of the list holds
            // terrain and then the nearest solids, which Feed takes first.
            ArrivalRules.OrderPrefetch(_temp, zdo => (int)zdo.Type,
                zdo => (zdo.GetPosition() - target).sqrMagnitude);
            // New ids are appended to any feed left from earlier prefetches, so they are fed ahead
            // of the older ones; the same id may appear twice.
            if (!_feeds.TryGetValue(uid, out var list))
            {
                _feeds[uid] = list = new List<ZDOID>();
            }
            foreach (var zdo in _temp)
            {
                list.Add(zdo.m_uid);
            }
            _temp.Clear();
            // Trimming removes from the front, which holds the ids that would be fed last.
            if (list.Count > FeedLimit)
            {
                list.RemoveRange(0, list.Count - FeedLimit);
            }
            Served++;
            // The first portion goes out now, and ServerTick tops up the rest on later ticks.
            Feed(peer, list);
            SendBoost.Open(uid);
        }

        private static void Feed(ZDOMan.ZDOPeer peer, List<ZDOID> feed)
        {
            var sent = peer.m_forceSend;
            // room is how many entries the forced-send set can take before it holds FeedDepth; a
            // full set leaves the feed untouched.
            int room = FeedDepth - sent.Count;
            if (room <= 0)
            {
                return;
            }
            // Walk from the end, where the nearest ids are.
            int i = feed.Count;
            // Every id walked leaves the feed, including ids whose object is gone or that
            // ShouldSend rejects: with room 3 and a feed ending F G H J, where H is rejected, the
            // portion is J, G, F and all four are removed.
            while (i > 0 && _portion.Count < room)
            {
                var id = feed[--i];
                var zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null && peer.ShouldSend(zdo))
                {
                    _portion.Add(id);
                }
            }
            feed.RemoveRange(i, feed.Count - i);
            // Added farthest first.
            for (int j = _portion.Count - 1; j >= 0; j--)
            {
                // Added in reverse, so the farthest id of the portion goes in first; ids already
                // in the set do not raise Queued.
                if (sent.Add(_portion[j]))
                {
                    Queued++;
                }
            }
            _portion.Clear();
        }

        // True once the peer holds every support near the point, with terrain at its current revision.
        private static bool HasSupports(ZDOMan.ZDOPeer peer, Vector3 point)
        {
            var held = peer.m_zdos;
            _temp.Clear();
            SectorObjects.FindNeighbourhood(ZoneSystem.GetZone(point), _temp);
            // A terrain object counts as held only when the peer's copy is at the current data
            // revision or later; other supports only need to be present.
            bool covered = ArrivalRules.Covered(_temp, zdo => (int)zdo.Type,
                zdo =>
                {
                    var d = zdo.GetPosition() - point;
                    d.y = 0f;
                    return d.magnitude;
                },
                zdo => held.TryGetValue(zdo.m_uid, out var info)
                    && (zdo.Type != ZDO.ObjectType.Terrain || info.m_dataRevision >= zdo.DataRevision),
                Tuning.ArrivalSupportRadius);
            _temp.Clear();
            return covered;
        }

        public static void ServerTick()
        {
            if (SteadyFramePlugin.Cfg == null || !SteadyFramePlugin.Cfg.Enabled.Value)
            {
                return;
            }
            // With no requests and no feeds there is nothing to do, and without the peer list the
            // whole server side stays idle.
            if ((_requests.Count == 0 && _feeds.Count == 0)
                || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null
                || ZRoutedRpc.instance == null || !Resolve())
            {
                return;
            }
            var peers = _peers(ZDOMan.instance);
            if (peers == null)
            {
                // A missing peer list drops all pending work.
                _requests.Clear();
                _feeds.Clear();
                return;
            }
            float now = Time.realtimeSinceStartup;
            bool prepare = SteadyFramePlugin.Cfg.PortalInterestEnabled.Value;
            _present.Clear();
            foreach (var peer in peers)
            {
                var net = peer?.m_peer;
                if (net == null)
                {
                    continue;
                }
                long uid = net.m_uid;
                _present.Add(uid);

                // Tops up this peer's forced-send set from its feed every tick.
                if (_feeds.TryGetValue(uid, out var feed))
                {
                    Feed(peer, feed);
                    if (feed.Count == 0)
                    {
                        _feeds.Remove(uid);
                    }
                }

                if (!_requests.TryGetValue(uid, out var list))
                {
                    continue;
                }
                // The list is walked backwards so RemoveAt keeps the remaining indices valid; this
                // means the newest request is considered first.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var r = list[i];
                    if (now - r.HeardAt > RequestLifetime)
                    {
                        list.RemoveAt(i);
                        continue;
                    }
                    if (!r.Served)
                    {
                        // One serving per interval per client: the client resends its request,
                        // and rebuilding this list for each repeat is pure repetition.
                        if (!_servedAt.TryGetValue(uid, out float last) || now - last >= MinInterval)
                        {
                            _servedAt[uid] = now;
                            r.Served = true;
                            // With preparation switched off, a request is still marked served, so
                            // the readiness checks and clean-up go ahead without any prefetch.
                            if (prepare)
                            {
                                Prefetch(peer, uid, r.Point);
                            }
                        }
                    }
                    if (!_greeted.Contains(uid))
                    {
                        // A client that never said hello gets no readiness echo; once served, its request is done.
                        if (r.Served)
                        {
                            list.RemoveAt(i);
                        }
                    }
                    else if (now >= r.NextCheck)
                    {
                        // Greeted clients are checked at most once per CheckInterval, even before
                        // their request is served, and the request ends once the echo is sent.
                        r.NextCheck = now + CheckInterval;
                        if (HasSupports(peer, r.Point))
                        {
                            ZRoutedRpc.instance.InvokeRoutedRPC(uid, ReadyRpc, r.Point);
                            Confirmed++;
                            list.RemoveAt(i);
                        }
                    }
                }
                // An emptied list marks the client for removal after the loop.
                if (list.Count == 0)
                {
                    _finished.Add(uid);
                }
            }
            // Requests from clients that are no longer connected are dropped as well.
            foreach (var uid in _requests.Keys)
            {
                if (!_present.Contains(uid))
                {
                    _finished.Add(uid);
                }
            }
            // A client that reconnects must say hello again before it gets echoes.
            _greeted.IntersectWith(_present);
            SendBoost.KeepOnly(_present);
            // Without this, every client that has ever disconnected leaves its last serving time
            // behind for the life of the server.
            if (_servedAt.Count > _present.Count)
            {
                foreach (var uid in new List<long>(_servedAt.Keys))
                {
                    if (!_present.Contains(uid))
                    {
                        _servedAt.Remove(uid);
                    }
                }
            }
            // Removal waits until here because the dictionary was being enumerated above.
            foreach (var uid in _finished)
            {
                _requests.Remove(uid);
            }
            _finished.Clear();
            // Feeds of disconnected clients are dropped the same way, reusing the scratch list.
            if (_feeds.Count > 0)
            {
                foreach (var uid in _feeds.Keys)
                {
                    if (!_present.Contains(uid))
                    {
                        _finished.Add(uid);
                    }
                }
                foreach (var uid in _finished)
                {
                    _feeds.Remove(uid);
                }
                _finished.Clear();
            }
        }
    }
}
