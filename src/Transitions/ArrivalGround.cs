/*
 * Lifts the local player onto ground that loads late after a distant teleport. Tick runs each
 * frame. When LoadMode reports that a teleport just ended, Arm records the destination and its
 * ground height at that moment and starts a real-time watch window. While armed, each tick disarms
 * if the window ends, if the player wanders off, or if the player is found standing on the ground.
 * Otherwise, once the destination's ground has risen clearly above the recorded height and the
 * player is below the ground under them, Lift moves the body up. Every path that ends the watch
 * clears _armed, so each teleport gets at most one lift.
 */
using System;
using HarmonyLib;
using SteadyFrame.Core;
using UnityEngine;

namespace SteadyFrame.Transitions
{
    /// <summary>
    /// After a distant teleport, watches the arrival point for a while: when the ground there
    /// rises (it loaded late) and the player is left below it, the player is lifted onto it.
    /// </summary>
    internal static class ArrivalGround
    {
        /// <summary>
        /// Number of lifts done since start, counted in Lift.
        /// </summary>
        public static int Lifts { get; private set; }

        private static SteadySettings Cfg => SteadyFramePlugin.Cfg;

        private static bool Enabled => Cfg != null && Cfg.Enabled.Value;

        /// <summary>
        /// Ground at the arrival point must rise at least this far above _baseGround before anyone
        /// is lifted: with a base of 30.0, a reading of 30.2 keeps waiting and 30.3 goes on to the
        /// sink test.
        /// </summary>
        private const float RiseMargin = 0.25f;

        // Only a clear sink below the ground counts.
        private const float SinkMargin = 0.05f;

        // How far the body has to drift from the arrival point before the watch stops.
        private const float StrayRadius = 4f;

        private static AccessTools.FieldRef<Character, Rigidbody> _body;

        private static AccessTools.FieldRef<Character, float> _maxAir;

        private static bool _resolved;

        private static bool _armed;

        /// <summary>
        /// Destination copied from LoadMode.Target when armed; the rise test reads the ground here,
        /// while the sink test reads it under the player.
        /// </summary>
        private static Vector3 _point;

        /// <summary>
        /// Ground height at _point when the watch was armed; this is the baseline for RiseMargin.
        /// </summary>
        private static float _baseGround;

        /// <summary>
        /// End of the watch in real time, so a slowed or paused game clock does not stretch it.
        /// </summary>
        private static float _until;

        public static void Tick()
        {
            if (!Enabled)
            {
                _armed = false;
                return;
            }

            // JustFinished stays set only until LoadMode.Tick runs again, so this arms once per
            // finished teleport; rearming discards any earlier watch.
            if (LoadMode.JustFinished)
            {
                Arm();
            }
            if (!_armed)
            {
                return;
            }

            var player = Player.m_localPlayer;
            if (player == null || Time.realtimeSinceStartup > _until)
            {
                _armed = false;
                return;
            }

            var pos = player.transform.position;
            var stray = new Vector2(pos.x - _point.x, pos.z - _point.z);
            if (stray.sqrMagnitude > StrayRadius * StrayRadius)
            {
                // Walked away before settling; whoever is there now is the player's call.
                _armed = false;
                return;
            }

            if (ZoneSystem.instance == null)
            {
                return;
            }

            // A failed height read just waits for a later frame, and the watch window still bounds
            // how long that waiting lasts.
            if (!ZoneSystem.instance.GetGroundHeight(_point, out var rose) || rose < _baseGround + RiseMargin)
            {
                return;
            }

            if (!ZoneSystem.instance.GetGroundHeight(pos, out var ground))
            {
                return;
            }
            // A player at or above the ground, or within SinkMargin below it, is taken as settled
            // and the watch ends: with ground at 30.3, a body at 30.27 counts as standing, while
            // one at 29.0 is lifted to 30.4.
            if (pos.y >= ground - SinkMargin)
            {
                _armed = false;
                return;
            }

            Lift(player, ground);
        }

        private static void Arm()
        {
            _armed = false;
            // Short teleports and failed ground reads leave the watch disarmed.
            if (!LoadMode.IsDistant || ZoneSystem.instance == null)
            {
                return;
            }
            _point = LoadMode.Target;
            if (!ZoneSystem.instance.GetGroundHeight(_point, out _baseGround))
            {
                return;
            }
            _armed = true;
            // A negative tuning value becomes zero, so the watch ends on the next tick.
            _until = Time.realtimeSinceStartup + Mathf.Max(0f, Tuning.ArrivalGroundWatch);
        }

        private static void Lift(Player player, float ground)
        {
            // Disarmed first, so nothing that follows can trigger a second lift for this teleport.
            _armed = false;
            Resolve();

            // Keep x/z, put the body on the ground.
            var pos = player.transform.position;
            pos.y = ground + 0.1f;
            player.transform.position = pos;

            // Each field access is optional; when one could not be resolved, that step is skipped
            // and only the position change happens.
            if (_body != null)
            {
                var body = _body(player);
                if (body != null)
                {
                    // Zeroing the velocity keeps the body from carrying its downward speed into
                    // the new position.
                    body.linearVelocity = Vector3.zero;
                }
            }

            if (_maxAir != null)
            {
                _maxAir(player) = pos.y;
            }

            Lifts++;
        }

        /// <summary>
        /// Resolves both Character fields once, on the first lift; a failure is logged and leaves
        /// that accessor null for good.
        /// </summary>
        private static void Resolve()
        {
            if (_resolved)
            {
                return;
            }
            _resolved = true;
            _body = TryField<Rigidbody>("m_body");
            _maxAir = TryField<float>("m_maxAirAltitude");
        }

        private static AccessTools.FieldRef<Character, T> TryField<T>(string name)
        {
            try
            {
                return AccessTools.FieldRefAccess<Character, T>(name);
            }
            catch (Exception e)
            {
                SteadyFramePlugin.Log.LogError($"[portal] Character.{name} unavailable: {e.GetType().Name}");
                return null;
            }
        }
    }
}
