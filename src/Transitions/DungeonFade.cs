/*
 * Shortens the HUD fade for short teleports. The Hud.GetFadeDuration postfix asks Duration, which
 * returns 80% of the configured seconds while a non-distant teleport runs, and the full value for
 * that many seconds afterwards to cover the fade back in. In every other case the game's own
 * result stands.
 */
using HarmonyLib;
using SteadyFrame.Core;
using UnityEngine;

namespace SteadyFrame.Transitions
{
    /// <summary>
    /// Shortens the fade of short-range teleports, such as dungeon entries, to the configured
    /// seconds, for the fade out and the fade back in that follows.
    /// </summary>
    internal static class DungeonFade
    {
        private static float _fadeInUntil;

        internal static float Seconds
        {
            get
            {
                var cfg = SteadyFramePlugin.Cfg;
                // A disabled or missing config gives 0, which Duration treats as no override; set
                // values are clamped to between 0 and 2 seconds.
                return cfg == null || !cfg.Enabled.Value
                    ? 0f
                    : Mathf.Clamp(cfg.PortalDungeonFade.Value, 0f, 2f);
            }
        }

        /// <summary>Null means vanilla fade timing applies.</summary>
        internal static float? Duration(Player player)
        {
            float quick = Seconds;
            if (quick <= 0f || player == null || player.IsDead() || player.IsSleeping())
            {
                return null;
            }
            // The live distant flag is read because LoadMode.IsDistant updates only inside
            // LoadMode.Tick; if the flag can't be read, every teleport counts as short. With 1 s
            // configured, the fade out takes 0.8 s, and each teleporting frame pushes the 1 s
            // fade-in window forward.
            if (player.IsTeleporting() && !LoadMode.ReadDistantNow())
            {
                _fadeInUntil = Time.time + quick;
                return quick * 0.8f;
            }
            if (Time.time < _fadeInUntil)
            {
                return quick;
            }
            return null;
        }
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.GetFadeDuration))]
    internal static class Patch_Hud_GetFadeDuration_Dungeon
    {
        static void Postfix(Player player, ref float __result)
        {
            float? quick = DungeonFade.Duration(player);
            if (quick.HasValue)
            {
                __result = quick.Value;
            }
        }
    }
}
