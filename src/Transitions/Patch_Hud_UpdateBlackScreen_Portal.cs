/*
 * Runs after the game updates its black screen each frame, and forces the loading screen fully
 * opaque whenever the mod is enabled and the player's teleport animation is showing, overriding
 * any partial fade the game set for that frame.
 */
using HarmonyLib;
using SteadyFrame.Core;
using UnityEngine;

namespace SteadyFrame.Transitions
{
    /// <summary>
    /// Keeps the game's loading screen fully opaque while the teleport animation shows.
    /// </summary>
    [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateBlackScreen))]
    internal static class Patch_Hud_UpdateBlackScreen_Portal
    {
        static void Postfix(Hud __instance, Player player)
        {
            var cfg = SteadyFramePlugin.Cfg;
            if (cfg == null || !cfg.Enabled.Value || player == null
                || !player.ShowTeleportAnimation() || __instance.m_loadingScreen == null)
            {
                return;
            }

            __instance.m_loadingScreen.alpha = 1f;
        }
    }
}
