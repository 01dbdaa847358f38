using HarmonyLib;
using SteadyFrame.Core;
using UnityEngine;

namespace SteadyFrame.Transitions
{
    /// <summary>
    /// After a distant arrival, watches for terrain that loads in higher than first measured and
    /// lifts a player left underneath it.
    /// </summary>
    internal static class ArrivalGround
    {
        private const float RiseMargin = 0.25f;
        private const float SinkMargin = 0.05f;
        private const float StrayRadius = 4f;
        private static AccessTools.FieldRef<Character, Rigidbody> _body;
        private static AccessTools.FieldRef<Character, float> _maxAir;
        private static bool _resolved;
        private static bool _armed;
        private static Vector3 _point;
        private static float _baseGround, _until;

        public static int Lifts { get; private set; }

        private static SteadySettings Cfg => SteadyFramePlugin.Cfg;
        private static bool Enabled => Cfg != null && Cfg.Enabled.Value;

        /// <summary>
        /// Arms on the frame the teleport ends, then disarms after the watch time, once the player
        /// moves over 4 m sideways, or once the player stands on the ground.
        /// </summary>
        public static void Tick()
        {
            if (!Enabled)
            {
                _armed = false;
                return;
            }
            if (LoadMode.JustFinished) Arm();
            if (!_armed) return;

            var player = Player.m_localPlayer;
            if (player == null || Time.realtimeSinceStartup > _until)
            {
                _armed = false;
                return;
            }

            Vector3 pos = player.transform.position;
            Vector2 offset = new Vector2(pos.x - _point.x, pos.z - _point.z);
            if (offset.sqrMagnitude > StrayRadius * StrayRadius)
            {
                _armed = false;
                return;
            }
            if (ZoneSystem.instance == null) return;

            // Only lift once the ground at the target has risen clearly above the
            // height measured on arrival, and the player is below the ground under them.
            if (!ZoneSystem.instance.GetGroundHeight(_point, out float ground) || ground < _baseGround + RiseMargin) return;
            if (!ZoneSystem.instance.GetGroundHeight(pos, out float actual)) return;
            // A player within 5 cm below the ground or above it is left alone. That is treated as
            // standing, and the watch ends.
            if (pos.y >= actual - SinkMargin)
            {
                _armed = false;
                return;
            }

            Lift(player, actual);
        }

        private static void Arm()
        {
            _armed = false;
            // Without a ground height at the target there is no baseline to compare with, so
            // nothing arms.
            if (!LoadMode.IsDistant || ZoneSystem.instance == null) return;
            _point = LoadMode.Target;
            if (!ZoneSystem.instance.GetGroundHeight(_point, out _baseGround)) return;
            _armed = true;
            _until = Time.realtimeSinceStartup + Mathf.Max(0f, Tuning.ArrivalGroundWatch);
        }

        private static void Lift(Player player, float ground)
        {
            _armed = false;
            Resolve();
            Vector3 pos = player.transform.position;
            // The player is placed 10 cm above the ground, and the velocity is cleared so a
            // falling speed does not carry over.
            pos.y = ground + 0.1f;
            player.transform.position = pos;
            if (_body != null)
            {
                Rigidbody body = _body(player);
                if (body != null) body.linearVelocity = Vector3.zero;
            }
            // The maximum air altitude is reset to the new height so the lift is not taken as a
            // fall, which could deal fall damage.
            if (_maxAir != null) _maxAir(player) = pos.y;
            Lifts++;
        }

        private static void Resolve()
        {
            // The fields are looked up once. A failed lookup stays null and its step is skipped
            // from then on.
            if (_resolved) return;
            _resolved = true;
            _body = TryField<Rigidbody>("m_body");
            _maxAir = TryField<float>("m_maxAirAltitude");
        }

        private static AccessTools.FieldRef<Character, T> TryField<T>(string name)
        {
            try { return AccessTools.FieldRefAccess<Character, T>(name); }
            catch (System.Exception ex)
            {
                SteadyFramePlugin.Log.LogError($"[portal] Character.{name} unavailable: {ex.GetType().Name}");
                return null;
            }
        }
    }
}
