/*
 * Gates the game's floor search during an arrival. It is expected to be polled with the same point
 * on every call until it returns true. Each call runs ZoneSystem.FindFloor. When the mod is off,
 * or LoadMode reports that distant objects are not being read now, the raw result is returned and
 * any wait is dropped. Otherwise, a first call, a gap of more than 0.5 s, or a point that moved
 * more than 0.1 m starts a fresh wait. While waiting, the support count is refreshed every 0.2 s,
 * and ArrivalRules.Settled or the time limit ends the wait. Release records why the wait ended and
 * how long it took.
 */
using UnityEngine;
using SteadyFrame.Core;

namespace SteadyFrame.Transitions
{
    /// <summary>
    /// Decides when an arrival may stop waiting for its floor. The game's floor search must
    /// have found ground, and ArrivalRules must agree that the support objects known around the
    /// point have settled; a floor further than ArrivalMaxDrop below the point also needs the
    /// area to be ready. The wait never lasts longer than ArrivalFloorWait, at most 14 seconds,
    /// or past 14 seconds of the game's loading timer.
    /// </summary>
    internal static class ArrivalFloor
    {
        internal const float VanillaDeadline = 15f;

        static bool _armed;              // a wait is in progress
        static Vector3 _point;
        static float _since;              // when the wait began, realtime
        static float _lastCall;
        static float _nextCountAt;        // realtime
        static float _grewAt;             // realtime: the last count growth
        static int _known, _knownAtStart; // known support at that radius
        /// <summary>
        /// Set only when a call actually returned false. An arrival released on its first check
        /// never counts as a hold.
        /// </summary>
        static bool _waiting;             // holding right now

        internal static bool Applied { get; set; }

        /// <summary>
        /// Holds, LastHeld and LastRelease only record results; nothing in this class reads them
        /// back.
        /// </summary>
        public static int Holds { get; private set; }
        public static float LastHeld { get; private set; }
        public static string LastRelease { get; private set; } = "none";

        static SteadySettings Cfg => SteadyFramePlugin.Cfg;
        static bool Enabled => Cfg != null && Cfg.Enabled.Value;

        static readonly ArrivalRules.Timing Timing = new ArrivalRules.Timing(Tuning.ArrivalQuiet,
            Tuning.ArrivalShallowWait, Tuning.ArrivalFirstWait, Tuning.ArrivalConfirmWait);

        // The game's floor search, held back while the arrival point is still loading.
        public static bool FloorReady(ZoneSystem zones, Vector3 point, out float height)
        {
            height = 0f;
            if (zones == null) return false;

            bool ground = zones.FindFloor(point, out height);

            if (!Enabled || !LoadMode.ReadDistantNow())
            {
                _armed = false;
                _waiting = false;
                return ground;
            }

            float now = Time.realtimeSinceStartup;

            // A squared distance of 0.01 is 0.1 m. A gap longer than 0.5 s since the last call is
            // treated as a new arrival even at the same point.
            if (!_armed || now - _lastCall > 0.5f || (point - _point).sqrMagnitude > 0.01f)
                Begin(point);
            _lastCall = now;
            if (!ground) return false;

            // The drop is measured from the arrival point down to the floor found. For example, a
            // point at y = 40 over a floor at y = 30 has a drop of 10, which is compared with
            // ArrivalMaxDrop.
            bool floorOk = point.y - height <= Tuning.ArrivalMaxDrop;

            // Recounted every 0.2 s; growth marks the last time new support arrived.
            if (now >= _nextCountAt)
            {
                _nextCountAt = now + 0.2f;
                int count = CountKnown(point);
                // The count only rises. If fewer objects are found later, _known and _grewAt stay
                // as they were.
                if (count > _known) { _known = count; _grewAt = now; }
            }

            // The loading timer when the mode reports one, else the time since the wait began.
            float readTimer = LoadMode.ReadTimerNow(Player.m_localPlayer);
            // A negative timer means LoadMode reports none.
            float elapsed = readTimer >= 0f ? readTimer : now - _since;

            // A floor deeper than the allowed drop is trusted only once the area is ready.
            if (ArrivalRules.Settled((ZNet.instance == null) || ZNet.instance.IsServer(),
                    PortalInterest.ServerConfirms, PortalInterest.IsConfirmed(point),
                    elapsed, _known > _knownAtStart,
                    now - _grewAt, floorOk, Timing))
            {
                // When ZNetScene is missing, the area counts as ready.
                if (floorOk || ZNetScene.instance == null || ZNetScene.instance.IsAreaReady(point))
                {
                    // The reason names the role: host, a client the host confirmed, or a client
                    // relying on its own stream check.
                    Release(ZNet.instance == null || ZNet.instance.IsServer() ? "host"
                        : PortalInterest.IsConfirmed(point) ? "confirmed by host"
                        : PortalInterest.ServerConfirms ? "stream check, host confirmation missing"
                        : "stream check, host does not confirm");
                    return true;
                }
            }

            // The clamp keeps the limit between 0 and 14 s. A setting of 20 becomes 14, and a
            // negative setting becomes 0, which releases as soon as this check is reached.
            float limit = Mathf.Clamp(Tuning.ArrivalFloorWait, 0f, 14f);
            if (now - _since > limit || readTimer > 14f)
            {
                Release("wait limit");
                return true;
            }

            _waiting = true;
            return false;
        }

        static void Begin(Vector3 point)
        {
            _armed = true;
            _waiting = false;
            _point = point;
            _since = Time.realtimeSinceStartup;
            _grewAt = _since;
            _nextCountAt = _since + 0.2f;
            // The count at the start is the baseline, so the growth test passed to Settled means
            // new support arrived during this wait.
            _known = _knownAtStart = CountKnown(point);
        }

        /// <summary>
        /// Cleared before each count and filled by FindNeighbourhood, so no ZDO is kept between
        /// calls.
        /// </summary>
        static readonly System.Collections.Generic.List<ZDO> _temp = new System.Collections.Generic.List<ZDO>();   // reused, never retained

        // ZDOs known right now around the point, of the classes a landing supports the
        // player on: the client's own copies, not what the server is still sending.
        static int CountKnown(Vector3 point)
        {
            // With no ZDO manager or zone system, nothing is known, and the count is 0.
            if (ZDOMan.instance == null || ZoneSystem.instance == null) return 0;
            _temp.Clear();
            SteadyFrame.SceneStreaming.SectorObjects.FindNeighbourhood(ZoneSystem.GetZone(point), _temp);
            int count = 0;
            foreach (var z in _temp)
            {
                if (!ArrivalRules.IsSupport((int)z.Type)) continue;
                // The comparison uses squared distances, which gives the same result as comparing
                // distances without a square root.
                if ((z.GetPosition() - point).sqrMagnitude <= Tuning.ArrivalKnownRadius * Tuning.ArrivalKnownRadius)
                    count++;
            }
            return count;
        }

        static void Release(string reason)
        {
            _armed = false;
            LastRelease = reason;
            // LastHeld is recorded even when the arrival never held.
            LastHeld = Time.realtimeSinceStartup - _since;
            if (!_waiting) return;
            _waiting = false;
            Holds++;
        }
    }
}
