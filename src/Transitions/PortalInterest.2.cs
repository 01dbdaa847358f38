/*
 * Lets a client ask the host to stream in the area around a portal or teleport target before it
 * arrives, and lets the host report back when that area has reached the client. On the client,
 * Tick greets the host once, then sends the target as an interest RPC. RPC_Interest stores the
 * target per sender on the host. ServerTick walks the ZDOMan peers by reflection: it forces nearby
 * objects into each requester's send set, then polls whether the peer holds enough supports and,
 * if so, answers with a ready RPC. The client keeps those answers for IsConfirmed. Only Tick
 * registers the handlers, so it must also run on the host for any of this to work.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using SteadyFrame.Core;
using SteadyFrame.SceneStreaming;
using UnityEngine;

namespace SteadyFrame.Transitions
{
    internal static class PortalInterest
    {
        private const string InterestRpc = "VFB_PortalInterest";
        private const string ReadyRpc = "VFB_ArrivalReady";
        private const string HelloRpc = "VFB_Hello";
        private const string HelloAckRpc = "VFB_HelloAck";
        private const float MinInterval = 0.5f;
        private const float CheckInterval = 0.1f;
        private const float RequestLifetime = 30f;
        private const float MatchDistance = 4f;
        private const float ConfirmationLifetime = 30f;

        private const int MaxPoints = 4;
        /// <summary>
        /// Pending interest points per sender, at most MaxPoints each, with the oldest evicted
        /// first.
        /// </summary>
        private static readonly Dictionary<long, List<Request>> _requests = new Dictionary<long, List<Request>>();
        /// <summary>
        /// When each peer last had a request served, so serving is spaced by MinInterval per peer
        /// rather than per request.
        /// </summary>
        private static readonly Dictionary<long, float> _servedAt = new Dictionary<long, float>();
        /// <summary>
        /// Uids to drop after the sweep, since removing from _requests while enumerating its keys
        /// would throw.
        /// </summary>
        private static readonly List<long> _finished = new List<long>();
        private static readonly HashSet<long> _present = new HashSet<long>();
        /// <summary>
        /// Senders that said hello; only these get readiness polling and a ready reply.
        /// </summary>
        private static readonly HashSet<long> _greeted = new HashSet<long>();
        /// <summary>
        /// Shared scratch list; Prefetch and HasSupports each clear it before and after use.
        /// </summary>
        private static readonly List<ZDO> _temp = new List<ZDO>();
        private static FieldInfo _peersField, _forceSendField, _peerRefField, _zdosField;
        private static bool _resolved;
        /// <summary>
        /// Client-side confirmations as point and receipt time, holding the last MaxPoints.
        /// </summary>
        private static readonly List<KeyValuePair<Vector3, float>> _ready = new List<KeyValuePair<Vector3, float>>();
        /// <summary>
        /// The routed RPC instance the handlers are bound to; a different instance means a new
        /// session, so state is reset and the handlers are registered again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        private static Vector3 _lastSent;
        private static float _nextSendAt;
        private static bool _helloSent;
        private const float WorldLimit = 12000f;

        public static int Served { get; private set; }
        public static int Queued { get; private set; }
        public static int Confirmed { get; private set; }

        // Set once the host acknowledges the hello. Until then its silence proves
        // nothing, so the arrival floor must not wait on a confirmation.
        public static bool ServerConfirms { get; private set; }

        private sealed class Request
        {
            public Vector3 Point;
            public float HeardAt;
            public bool Served;
            public float NextCheck;
        }

        private static void EnsureRegistered()
        {
            var rpc = ZRoutedRpc.instance;
            // Returning early when the instance is unchanged keeps a handler from being registered
            // twice on one instance.
            if (rpc == null || rpc == _registeredOn) return;
            _registeredOn = rpc;
            _lastSent = Vector3.zero;
            _requests.Clear();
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

        public static void Tick()
        {
            var cfg = SteadyFramePlugin.Cfg;
            if (cfg == null || !cfg.Enabled.Value) return;
            EnsureRegistered();

            // Everything past here is client-only, but registration above has already run on the
            // host too.
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;

            // _helloSent is cleared on each new registration, so one hello is sent per session,
            // once a local player exists.
            if (!_helloSent && Player.m_localPlayer != null)
            {
                _helloSent = true;
                ZRoutedRpc.instance.InvokeRoutedRPC(HelloRpc);
            }

            // At the start of a distant load, if the host has promised confirmations and none
            // covers the target yet, ask for it now. This skips the one-second spacing and the
            // repeat check, and the return skips the portal path for this tick.
            if (LoadMode.JustStarted && LoadMode.IsDistant && ServerConfirms && !IsConfirmed(LoadMode.Target))
            {
                Send(LoadMode.Target);
                return;
            }

            if (LoadMode.Teleporting) return;
            if (!cfg.PortalInterestEnabled.Value || !PortalWarm.HasTarget) return;
            if (Time.realtimeSinceStartup < _nextSendAt) return;
            Vector3 target = PortalWarm.LastTarget;
            // A target within one unit of the last one sent is a repeat; for example, a shift of
            // 0.8 gives 0.64, which is below 1, so nothing is sent.
            if ((target - _lastSent).sqrMagnitude < 1f) return;
            Send(target);
        }

        private static void Send(Vector3 target)
        {
            // Spaces later portal-driven sends at least one second apart.
            _nextSendAt = Time.realtimeSinceStartup + 1f;
            _lastSent = target;
            ZRoutedRpc.instance.InvokeRoutedRPC(InterestRpc, target);
        }

        /// <summary>
        /// Compares horizontally only, within MatchDistance. For example, point (10,50,0) against a
        /// ready point (13,0,0) gives 3² = 9 ≤ 16, so it matches. Entries older than
        /// ConfirmationLifetime are skipped but stay in the list until the size cap pushes them
        /// out.
        /// </summary>
        public static bool IsConfirmed(Vector3 point)
        {
            float now = Time.realtimeSinceStartup;
            foreach (var ready in _ready)
            {
                if (now - ready.Value > ConfirmationLifetime) continue;
                Vector3 delta = point - ready.Key;
                delta.y = 0f;
                if (delta.sqrMagnitude <= MatchDistance * MatchDistance) return true;
            }
            return false;
        }

        private static void RPC_Hello(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            // Recording the greeting is what later enables readiness polling for this sender.
            _greeted.Add(sender);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, HelloAckRpc);
        }

        private static bool FromServer(long sender)
        {
            // False on the host itself, and false whenever no server peer is known.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return false;
            ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
            return serverPeer != null && sender == serverPeer.m_uid;
        }

        private static void RPC_HelloAck(long sender)
        {
            // The server will confirm arrivals from now on.
            if (FromServer(sender)) ServerConfirms = true;
        }

        private static void RPC_Ready(long sender, Vector3 point)
        {
            // Trust nothing a client sent here: the point gates an arrival decision.
            if (!FromServer(sender)) return;
            // Drops the oldest confirmation to stay within MaxPoints.
            if (_ready.Count >= MaxPoints) _ready.RemoveAt(0);
            _ready.Add(new KeyValuePair<Vector3, float>(point, Time.realtimeSinceStartup));
        }

        private static void RPC_Interest(long sender, Vector3 target)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Written as negated ≤ tests so a NaN coordinate, which fails every comparison, is
            // rejected along with out-of-range ones.
            if (!(Mathf.Abs(target.x) <= WorldLimit) || !(Mathf.Abs(target.z) <= WorldLimit) || !(Mathf.Abs(target.y) <= WorldLimit)) return;
            if (!_requests.TryGetValue(sender, out List<Request> points)) _requests[sender] = points = new List<Request>();

            float now = Time.realtimeSinceStartup;
            foreach (var request in points)
            {
                // A repeat of a known point only refreshes its lifetime; its Served flag stays
                // set, so it is not prefetched again.
                if ((request.Point - target).sqrMagnitude < 1f)
                {
                    request.HeardAt = now;
                    return;
                }
            }
            if (points.Count >= MaxPoints) points.RemoveAt(0);
            points.Add(new Request { Point = target, HeardAt = now });
        }

        private static bool Resolve()
        {
            // Resolution is tried once; a failure leaves _peersField null, so every later call
            // returns false.
            if (_resolved) return _peersField != null;
            _resolved = true;
            _peersField = AccessTools.Field(typeof(ZDOMan), "m_peers");
            var peerType = AccessTools.Inner(typeof(ZDOMan), "ZDOPeer");
            _forceSendField = peerType != null ? AccessTools.Field(peerType, "m_forceSend") : null;
            _peerRefField = peerType != null ? AccessTools.Field(peerType, "m_peer") : null;
            _zdosField = peerType != null ? AccessTools.Field(peerType, "m_zdos") : null;
            if (_peersField == null || _forceSendField == null || _peerRefField == null || _zdosField == null)
            {
                SteadyFramePlugin.Log.LogError("[portal] ZDOMan.ZDOPeer layout not recognized; multiplayer destination prefetch disabled");
                _peersField = null;
                return false;
            }
            return true;
        }

        public static void ServerTick()
        {
            var cfg = SteadyFramePlugin.Cfg;
            if (cfg == null || !cfg.Enabled.Value || _requests.Count == 0) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZRoutedRpc.instance == null || !Resolve()) return;
            // If the peer collection cannot be read as a list, all pending requests are dropped
            // rather than kept forever.
            if (!(_peersField.GetValue(ZDOMan.instance) is System.Collections.IList peers))
            {
                _requests.Clear();
                return;
            }

            float now = Time.realtimeSinceStartup;
            // With fan-out off, requests are still marked served and polled for readiness, but
            // nothing is queued to the peer.
            bool fanOut = cfg.PortalInterestEnabled.Value;
            _present.Clear();
            foreach (object peer in peers)
            {
                if (!(_peerRefField.GetValue(peer) is ZNetPeer peerRef)) continue;
                long uid = peerRef.m_uid;
                _present.Add(uid);
                if (!_requests.TryGetValue(uid, out List<Request> points)) continue;

                // Iterates backwards so RemoveAt(i) does not shift entries that have not been
                // visited yet.
                for (int i = points.Count - 1; i >= 0; i--)
                {
                    Request request = points[i];
                    if (now - request.HeardAt > RequestLifetime)
                    {
                        points.RemoveAt(i);
                        continue;
                    }

                    // Serves at most one request per peer per MinInterval. If two new requests
                    // arrive in the same tick, the second waits at least 0.5 s.
                    if (!request.Served && (!_servedAt.TryGetValue(uid, out float lastServed) || now - lastServed >= MinInterval))
                    {
                        _servedAt[uid] = now;
                        request.Served = true;
                        if (fanOut) Prefetch(peer, uid, request.Point);
                    }

                    if (!_greeted.Contains(uid))
                    {
                        // A client that never said hello cannot use a readiness
                        // reply, so its request ends once it has been served.
                        if (request.Served) points.RemoveAt(i);
                        continue;
                    }

                    // Polls readiness at most every CheckInterval per request.
                    if (now < request.NextCheck) continue;
                    request.NextCheck = now + CheckInterval;
                    if (!HasSupports(peer, request.Point)) continue;

                    // After the ready reply the request is removed, so each point is confirmed
                    // once.
                    ZRoutedRpc.instance.InvokeRoutedRPC(uid, ReadyRpc, request.Point);
                    Confirmed++;
                    points.RemoveAt(i);
                }

                if (points.Count == 0) _finished.Add(uid);
            }

            // Requests from senders that are no longer connected peers are dropped.
            foreach (long uid in _requests.Keys)
                if (!_present.Contains(uid)) _finished.Add(uid);
            _greeted.IntersectWith(_present);
            SendBoost.KeepOnly(_present);

            // Pruning runs only when the map holds more entries than there are peers present.
            if (_servedAt.Count > _present.Count)
                foreach (long uid in new List<long>(_servedAt.Keys))
                    if (!_present.Contains(uid)) _servedAt.Remove(uid);

            // Removal is deferred to here because the loops above enumerate _requests.
            foreach (long uid in _finished) _requests.Remove(uid);
            _finished.Clear();
        }

        private static void Prefetch(object peer, long uid, Vector3 target)
        {
            // HashSet.Add returns true only for ids not already forced, so Queued counts each
            // newly queued object once.
            if (!(_forceSendField.GetValue(peer) is HashSet<ZDOID> forceSend)) return;
            _temp.Clear();
            SectorObjects.FindNeighbourhood(ZoneSystem.GetZone(target), _temp);

            // Keep only what can support an arrival and order it before queueing.
            ArrivalRules.OrderPrefetch(_temp, zdo => (int)zdo.Type, zdo => (zdo.GetPosition() - target).sqrMagnitude);

            foreach (ZDO zdo in _temp)
                if (forceSend.Add(zdo.m_uid)) Queued++;
            _temp.Clear();
            Served++;
            // Counts the serve and opens a send boost for this peer; KeepOnly in ServerTick later
            // trims boosts to connected peers.
            SendBoost.Open(uid);
        }

        // Only solid objects and terrain are counted as supports.
        private static bool HasSupports(object peer, Vector3 point)
        {
            // Reads the peer's ZDO dictionary; if it cannot be read, the point is treated as not
            // covered.
            if (!(_zdosField.GetValue(peer) is System.Collections.IDictionary held)) return false;
            _temp.Clear();
            SectorObjects.FindNeighbourhood(ZoneSystem.GetZone(point), _temp);

            // Terrain counts at any distance; other supports only within the
            // support radius.
            bool covered = ArrivalRules.Covered(_temp, zdo => (int)zdo.Type, zdo =>
            {
                var delta = zdo.GetPosition() - point;
                delta.y = 0f;
                // Horizontal distance, with the height difference zeroed as in IsConfirmed.
                return delta.magnitude;
            }, zdo => held.Contains(zdo.m_uid), Tuning.ArrivalSupportRadius);
            _temp.Clear();
            return covered;
        }
    }
}
