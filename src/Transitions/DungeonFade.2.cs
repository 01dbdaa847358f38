using HarmonyLib;
using SteadyFrame.Core;
using UnityEngine;

namespace SteadyFrame.Transitions
{
    internal static class DungeonFade
    {
        private static float _fadeOutUntil;

        internal static float Seconds
        {
            get
            {
                var c = SteadyFramePlugin.Cfg;
                if (c == null || !c.Enabled.Value) return 0f;
                // The fade is limited to 0..2 seconds.
                return Mathf.Clamp(c.PortalDungeonFade.Value, 0f, 2f);
            }
        }

        /// <summary>
        /// Null keeps the game's own fade. A near teleport uses 80% of the setting to fade out,
        /// then the full setting to fade in.
        /// </summary>
        internal static float? Duration(Player player)
        {
            float duration = Seconds;
            if (duration <= 0f || player == null || player.IsDead() || player.IsSleeping()) return null;
            if (player.IsTeleporting() && !LoadMode.ReadDistantNow())
            {
                // Marks how long the fade-in after the jump still uses the custom duration.
                _fadeOutUntil = Time.time + duration;
                return duration * 0.8f;
            }
            return Time.time < _fadeOutUntil ? duration : (float?)null;
        }
    }

    [HarmonyPatch(typeof(Hud), "GetFadeDuration")]
    internal static class Patch_Hud_GetFadeDuration_Dungeon
    {
        private static void Postfix(Player player, ref float __result)
        {
            float? duration = DungeonFade.Duration(player);
            if (duration.HasValue) __result = duration.Value;
        }
    }
}
