using HarmonyLib;
using SteadyFrame.Core;
using SteadyFrame.SceneStreaming;
using SteadyFrame.Terrain;
using UnityEngine;

namespace SteadyFrame.Transitions
{
    /// <summary>
    /// Reads the player's private teleport fields once per frame and marks when a teleport starts
    /// and ends.
    /// </summary>
    internal static class LoadMode
    {
        private static AccessTools.FieldRef<Player, Vector3> _targetPos;
        private static AccessTools.FieldRef<Player, Vector3> _fromPos;
        private static AccessTools.FieldRef<Player, bool> _distant;
        private static AccessTools.FieldRef<Player, float> _timer;
        private static bool _resolved;

        public static bool Teleporting { get; private set; }
        public static bool Active { get; private set; }
        public static bool IsDistant { get; private set; }

        /// <summary>
        /// Reads the value live rather than the per-frame copy. False when the field is missing or
        /// there is no local player.
        /// </summary>
        public static bool ReadDistantNow()
        {
            var player = Player.m_localPlayer;
            if (_distant == null || player == null) return false;
            return _distant.Invoke(player);
        }

        public static float ReadTimerNow(Player player)
        {
            if (_timer == null || player == null) return -1f;
            return _timer.Invoke(player);
        }

        public static Vector3 Target { get; private set; }
        public static Vector3 From { get; private set; }
        public static bool HasFrom { get; private set; }
        public static bool JustStarted { get; private set; }
        public static bool JustFinished { get; private set; }

        private static float _catchUpUntil = -1f;
        public static bool CatchingUp => Time.realtimeSinceStartup <= _catchUpUntil;

        private static AccessTools.FieldRef<Player, T> TryField<T>(string name)
        {
            try { return AccessTools.FieldRefAccess<Player, T>(name); }
            catch (System.Exception ex)
            {
                SteadyFramePlugin.Log.LogError($"[portal] Player.{name} unavailable: {ex.GetType().Name}");
                return null;
            }
        }

        public static void Tick()
        {
            if (!_resolved)
            {
                _resolved = true;
                _targetPos = TryField<Vector3>("m_teleportTargetPos");
                _fromPos = TryField<Vector3>("m_teleportFromPos");
                _distant = TryField<bool>("m_distantTeleport");
                _timer = TryField<float>("m_teleportTimer");
                if (_targetPos == null) SteadyFramePlugin.Log.LogError("[portal] Player.m_teleportTargetPos unavailable; portal acceleration disabled");
                if (_distant == null) SteadyFramePlugin.Log.LogError("[portal] Player.m_distantTeleport unavailable; floor grace applies to all teleports");
            }

            bool wasTeleporting = Teleporting;
            var player = Player.m_localPlayer;
            // A missing target field means a teleport is never seen, which turns off everything
            // that depends on it.
            Teleporting = player != null && _targetPos != null && player.IsTeleporting();

            JustStarted = Teleporting && !wasTeleporting;
            JustFinished = wasTeleporting && !Teleporting;

            // Catch-up runs for a set window after each teleport ends, no matter whether the mod
            // is enabled.
            if (JustFinished)
                _catchUpUntil = Time.realtimeSinceStartup + Mathf.Max(0f, Tuning.CatchUpSeconds);

            Active = Teleporting && SteadyFramePlugin.Cfg != null && SteadyFramePlugin.Cfg.Enabled.Value;
            // Target, From and IsDistant keep their last values after a teleport ends, and
            // ArrivalGround reads them then.
            if (!Teleporting) return;

            Target = _targetPos(player);
            HasFrom = _fromPos != null;
            if (HasFrom) From = _fromPos(player);
            IsDistant = _distant != null && _distant(player);

            // The request is sent once at the start. Prioritizing repeats every frame of the
            // teleport.
            if (JustStarted && Active)
                TerrainPriority.Request(Target);
            if (Active)
                TerrainPriority.Prioritize(Target);
        }
    }
}
