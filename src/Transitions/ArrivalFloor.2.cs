using System.Collections.Generic;
using HarmonyLib;
using SteadyFrame.Core;
using SteadyFrame.SceneStreaming;
using UnityEngine;

namespace SteadyFrame.Transitions
{
    /// <summary>
    /// Stands in for ZoneSystem.FindFloor inside Player.UpdateTeleport, so a false return holds the
    /// arrival one more frame and true lets it land.
    /// </summary>
    internal static class ArrivalFloor
    {
        /// <summary>
        /// The wait limit is kept one second under this so the mod always releases before this
        /// deadline is reached.
        /// </summary>
        private const float VanillaDeadline = 15f;
        private static readonly List<ZDO> _temp = new List<ZDO>();
        private static readonly ArrivalRules.Timing Timing = new ArrivalRules.Timing(Tuning.ArrivalQuiet, Tuning.ArrivalShallowWait, Tuning.ArrivalFirstWait, Tuning.ArrivalConfirmWait);
        private static bool _armed;
        private static Vector3 _point;
        private static float _since, _lastCall, _nextCountAt, _grewAt;
        private static int _known, _knownAtStart;
        private static bool _waiting;

        internal static bool Applied { get; set; }
        public static int Holds { get; private set; }
        public static float LastHeld { get; private set; }
        public static string LastRelease { get; private set; } = "none";

        private static SteadySettings Cfg => SteadyFramePlugin.Cfg;
        private static bool Enabled => Cfg != null && Cfg.Enabled.Value;

        /// <summary>
        /// Must keep FindFloor's shape plus the instance as first argument, because the transpiler
        /// swaps the call in place with the same stack.
        /// </summary>
        public static bool FloorReady(ZoneSystem zones, Vector3 point, out float height)
        {
            height = 0f;
            if (zones == null) return false;
            // The vanilla result is computed first so that every early exit can hand it back
            // unchanged.
            bool vanilla = zones.FindFloor(point, out height);

            // Short teleports and a disabled mod keep vanilla behaviour and drop any pending hold.
            if (!Enabled || !LoadMode.ReadDistantNow())
            {
                _armed = false;
                _waiting = false;
                return vanilla;
            }

            float now = Time.realtimeSinceStartup;
            // A gap of over half a second or a new target point means a new arrival, so the
            // counters start again.
            if (!_armed || now - _lastCall > 0.5f || (point - _point).sqrMagnitude > 0.01f)
                Begin(point);
            _lastCall = now;

            if (!vanilla) return false;

            // A floor close below the point can be trusted without waiting for the
            // area around it to finish loading.
            bool shallow = point.y - height <= Tuning.ArrivalMaxDrop;

            // Counting objects is throttled to once every 0.2 seconds, and the count only ever
            // grows within one arrival.
            if (now >= _nextCountAt)
            {
                _nextCountAt = now + 0.2f;
                int count = CountKnown(point);
                if (count > _known)
                {
                    _known = count;
                    _grewAt = now;
                }
            }

            float vanillaTimer = LoadMode.ReadTimerNow(Player.m_localPlayer);
            // Prefers the game's own teleport timer; -1 means it could not be read, so the mod's
            // start time is used instead.
            float elapsed = vanillaTimer >= 0f ? vanillaTimer : now - _since;
            // With no network, or when this is the host, the local world is authoritative.
            bool host = ZNet.instance == null || ZNet.instance.IsServer();
            bool confirmed = PortalInterest.IsConfirmed(point);
            if (ArrivalRules.Settled(host, PortalInterest.ServerConfirms, confirmed, elapsed, _known > _knownAtStart, now - _grewAt, shallow, in Timing))
            {
                // A shallow drop needs no area check. Otherwise the scene must report the area
                // ready, even after the rules settle.
                if (shallow || ZNetScene.instance == null || ZNetScene.instance.IsAreaReady(point))
                {
                    Release(host ? "host" : confirmed ? "confirmed by host" : PortalInterest.ServerConfirms ? "stream check, host confirmation missing" : "stream check, host does not confirm");
                    return true;
                }
            }

            // Clamped to 0..14 seconds, so a large setting never outlasts the game's own deadline.
            float deadline = Mathf.Clamp(Tuning.ArrivalFloorWait, 0f, VanillaDeadline - 1f);
            if (now - _since > deadline || vanillaTimer > VanillaDeadline - 1f)
            {
                Release("wait limit");
                return true;
            }

            _waiting = true;
            return false;
        }

        /// <summary>
        /// Takes a baseline count so that later growth tells whether new support objects have
        /// streamed in.
        /// </summary>
        private static void Begin(Vector3 point)
        {
            _armed = true;
            _waiting = false;
            _point = point;
            _since = Time.realtimeSinceStartup;
            _grewAt = _since;
            _nextCountAt = _since + 0.2f;
            _known = CountKnown(point);
            _knownAtStart = _known;
        }

        private static int CountKnown(Vector3 point)
        {
            if (ZDOMan.instance == null || ZoneSystem.instance == null) return 0;
            _temp.Clear();
            SectorObjects.FindNeighbourhood(ZoneSystem.GetZone(point), _temp);
            int count = 0;
            foreach (var zdo in _temp)
            {
                // Solid objects and terrain count, and the radius test is squared to avoid a
                // square root.
                if (!ArrivalRules.IsSupport((int)zdo.Type)) continue;
                if ((zdo.GetPosition() - point).sqrMagnitude <= Tuning.ArrivalKnownRadius * Tuning.ArrivalKnownRadius) count++;
            }
            return count;
        }

        /// <summary>
        /// Holds only counts releases that followed at least one frame of waiting, not an immediate
        /// pass.
        /// </summary>
        private static void Release(string reason)
        {
            _armed = false;
            LastRelease = reason;
            LastHeld = Time.realtimeSinceStartup - _since;
            if (!_waiting) return;
            _waiting = false;
            Holds++;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    internal static class Patch_Player_UpdateTeleport_Floor
    {
        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            var code = new System.Collections.Generic.List<HarmonyLib.CodeInstruction>(instructions);
            System.Reflection.MethodInfo findFloor = HarmonyLib.AccessTools.Method(typeof(ZoneSystem), "FindFloor",
                new[] { typeof(Vector3), typeof(float).MakeByRefType() }, null);
            System.Reflection.MethodInfo substitute = HarmonyLib.AccessTools.Method(typeof(ArrivalFloor), nameof(ArrivalFloor.FloorReady), null, null);
            if (findFloor == null || substitute == null)
            {
                SteadyFramePlugin.Log.LogError("[portal] ZoneSystem.FindFloor unavailable; arrival floor check disabled");
                return code;
            }

            // The patch proceeds only if exactly one call is found. Zero or several means the
            // method changed shape, and guessing could swap the wrong call.
            int found = 0;
            foreach (var i in code)
                if ((i.opcode == System.Reflection.Emit.OpCodes.Callvirt || i.opcode == System.Reflection.Emit.OpCodes.Call) && i.operand as System.Reflection.MethodInfo == findFloor) found++;
            if (found != 1)
            {
                SteadyFramePlugin.Log.LogError($"[portal] expected one FindFloor call in UpdateTeleport, found {found}; arrival floor check disabled");
                return code;
            }

            foreach (var i in code)
            {
                if ((i.opcode == System.Reflection.Emit.OpCodes.Callvirt || i.opcode == System.Reflection.Emit.OpCodes.Call) && i.operand as System.Reflection.MethodInfo == findFloor)
                {
                    // Call rather than Callvirt, because the substitute is static and takes the
                    // ZoneSystem instance as its first argument.
                    i.opcode = System.Reflection.Emit.OpCodes.Call;
                    i.operand = substitute;
                    break;
                }
            }
            ArrivalFloor.Applied = true;
            return code;
        }
    }
}
