/*
 * Follows the local player's teleport through Player fields read by reflection. Tick runs once per
 * frame and resolves the accessors on first use. It compares IsTeleporting with the previous tick
 * to raise the one-tick JustStarted and JustFinished flags, and opens the catch-up window when a
 * teleport ends. While teleporting, it refreshes Target, From and IsDistant and keeps terrain work
 * pointed at the target. These values are left untouched when the teleport ends, so readers on the
 * finishing tick still see the last destination.
 */
using System;
using HarmonyLib;
using SteadyFrame.Core;
using SteadyFrame.Terrain;
using UnityEngine;

namespace SteadyFrame.Transitions
{
    /// <summary>
    /// Tracks the game's own teleport: when it begins and ends, where it leads and whether it
    /// is distant.
    /// </summary>
    internal static class LoadMode
    {
        private static AccessTools.FieldRef<Player, Vector3> _targetPos;

        private static AccessTools.FieldRef<Player, Vector3> _fromPos;

        private static AccessTools.FieldRef<Player, bool> _distant;

        private static AccessTools.FieldRef<Player, float> _timer;

        private static bool _resolved;

        public static bool Teleporting { get; private set; }

        /// <summary>
        /// True while teleporting with the mod enabled; this gates every terrain request.
        /// </summary>
        public static bool Active { get; private set; }

        public static bool IsDistant { get; private set; }

        /// <summary>
        /// m_distantTeleport at this instant.
        /// </summary>
        public static bool ReadDistantNow()
        {
            var player = Player.m_localPlayer;
            return _distant != null && player != null && _distant(player);
        }

        /// <summary>The live m_teleportTimer; -1 when unreadable.</summary>
        public static float ReadTimerNow(Player player)
        {
            return _timer == null || player == null ? -1f : _timer(player);
        }

        /// <summary>The destination (m_teleportTargetPos).</summary>
        public static Vector3 Target { get; private set; }

        public static Vector3 From { get; private set; }

        public static bool HasFrom { get; private set; }

        public static bool JustStarted { get; private set; }

        public static bool JustFinished { get; private set; }

        // Set for a short while after a teleport ends.
        private static float _catchUpUntil = -1f;

        /// <summary>
        /// Measured in real time; before any teleport has ended the window is closed, since
        /// _catchUpUntil starts at -1.
        /// </summary>
        public static bool CatchingUp => Time.realtimeSinceStartup <= _catchUpUntil;

        private static AccessTools.FieldRef<Player, T> TryField<T>(string name)
        {
            try
            {
                return AccessTools.FieldRefAccess<Player, T>(name);
            }
            catch (Exception e)
            {
                SteadyFramePlugin.Log.LogError($"[portal] Player.{name} unavailable: {e.GetType().Name}");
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
                // Without the target field, Teleporting never turns true, so no flag, target or
                // terrain request is ever produced.
                if (_targetPos == null)
                {
                    SteadyFramePlugin.Log.LogError("[portal] Player.m_teleportTargetPos unavailable; portal acceleration disabled");
                }
                if (_distant == null)
                {
                    SteadyFramePlugin.Log.LogError("[portal] Player.m_distantTeleport unavailable; floor grace applies to all teleports");
                }
            }

            bool was = Teleporting;
            var player = Player.m_localPlayer;
            bool now = player != null && _targetPos != null && player.IsTeleporting();

            // Each edge flag is true for exactly one tick after the change and is cleared by the
            // next Tick.
            JustStarted = now && !was;
            JustFinished = was && !now;
            Teleporting = now;
            if (JustFinished)
            {
                // A negative tuning value is clamped to zero, so the window then covers only this
                // instant.
                _catchUpUntil = Time.realtimeSinceStartup + Mathf.Max(0f, Tuning.CatchUpSeconds);
            }
            Active = now && SteadyFramePlugin.Cfg != null && SteadyFramePlugin.Cfg.Enabled.Value;

            if (!now)
            {
                return;
            }
            Target = _targetPos(player);
            // HasFrom shows whether the field resolved, not whether a meaningful value was read.
            HasFrom = _fromPos != null;
            if (HasFrom)
            {
                From = _fromPos(player);
            }
            IsDistant = _distant != null && _distant(player);
            // The request is made once, on the first teleporting tick, while the priority is
            // renewed on every tick while active.
            if (JustStarted && Active)
            {
                TerrainPriority.Request(Target);
            }
            if (Active)
            {
                TerrainPriority.Prioritize(Target);
            }
        }
    }
}
