/*
 * Holds two hooks for portal travel. After Hud.UpdateBlackScreen, the loading screen is kept fully
 * opaque while the local player shows the teleport animation. After every
 * TeleportWorld.UpdatePortal, PortalWarm.Consider decides whether that portal becomes or stays the
 * chosen one. It then reads the portal's connected destination ZDO and passes its position to
 * TerrainPriority. PortalWarm keeps static state (the chosen portal, its distance and the last
 * position requested) that is shared by every portal's update calls. Clear resets this state when
 * the chosen portal falls outside the warm radius.
 */
using HarmonyLib;
using SteadyFrame.Terrain;
using SteadyFrame.Core;
using UnityEngine;

namespace SteadyFrame.Transitions
{
    [HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
    internal static class Patch_Hud_UpdateBlackScreen_Portal
    {
        private static void Postfix(Hud __instance, Player player)
        {
            var cfg = SteadyFramePlugin.Cfg;
            if (cfg == null || !cfg.Enabled.Value || player == null || !player.ShowTeleportAnimation() ||
                __instance.m_loadingScreen == null)
                return;

            // This runs after the vanilla update, so whatever alpha it set for this frame is
            // overwritten.
            __instance.m_loadingScreen.alpha = 1f;
        }
    }

    // When a TeleportWorld comes near, request terrain around its destination.
    internal static class PortalWarm
    {
        /// <summary>
        /// The field is resolved lazily on the first in-range call; _resolved limits this to one
        /// attempt. A failure leaves the accessor null for the rest of the session.
        /// </summary>
        private static AccessTools.FieldRef<TeleportWorld, ZNetView> _nview;
        private static bool _resolved;

        private static TeleportWorld _chosen;
        private static float _chosenDist;
        private const float SwitchMargin = 0.8f; // the new portal must be this much closer than the current one to take over

        public static Vector3 LastTarget { get; private set; }
        public static bool HasTarget { get; private set; }
        public static int Warms { get; private set; }
        public static int Approach { get; private set; } // raised each time a portal becomes the chosen one

        public static void Consider(TeleportWorld portal)
        {
            if (SteadyFramePlugin.Cfg == null || !SteadyFramePlugin.Cfg.Enabled.Value) return;
            var player = Player.m_localPlayer;
            if (player == null || portal == null) return;

            float r = Core.Tuning.WarmRadius;
            float d = Vector3.Distance(player.transform.position, portal.transform.position);
            // Only the chosen portal clears the state when out of range; other distant portals
            // leave it alone.
            if (d > r) { if (_chosen == portal) Clear(); return; }

            if (!_resolved)
            {
                _resolved = true;
                try
                {
                    _nview = AccessTools.FieldRefAccess<TeleportWorld, ZNetView>("m_nview");
                }
                catch (System.Exception ex)
                {
                    SteadyFramePlugin.Log.LogError($"[portal] TeleportWorld.m_nview unavailable ({ex.GetType().Name}); destination warming disabled");
                    _nview = null;
                }
            }
            // ZDOMan.instance is checked here because it is used below to fetch or request the
            // destination.
            if (_nview == null || ZDOMan.instance == null) return;
            var nview = _nview(portal);
            var zdo = nview != null ? nview.GetZDO() : null;
            if (zdo == null) return;
            var target = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (target == ZDOID.None) return;
            var dest = ZDOMan.instance.GetZDO(target);
            // The destination is not held locally yet. It is requested, and a later UpdatePortal
            // call retries once it has arrived.
            if (dest == null) { ZDOMan.instance.RequestZDO(target); return; }

            Vector3 pos = dest.GetPosition();

            // Keep one portal while its destination resolves; once resolved, only a clearly nearer one may replace it.
            if (_chosen == portal) _chosenDist = d;
            else
            {
                // The second test uses Unity's destroyed-object check, so a destroyed chosen
                // portal can be replaced by any portal. Example: the current portal is 10 m away;
                // a portal at 8.5 m is refused because 8.5 >= 8, while one at 7.9 m takes over.
                if (_chosen != null && _chosen && d >= _chosenDist * SwitchMargin) return;
                _chosen = portal;
                _chosenDist = d;
                Approach++;
            }

            // A new terrain request is made only when the destination moved more than 0.1 m
            // (squared 0.01) since the last one. Harvest still runs on every call.
            if (!_hasWarmed || (pos - _warmed).sqrMagnitude > 0.01f)
            {
                _warmed = pos;
                _hasWarmed = true;
                TerrainPriority.Request(pos);
                Warms++;
            }
            TerrainPriority.Harvest(pos);
            LastTarget = pos;
            HasTarget = true;
        }

        /// <summary>
        /// Last destination passed to TerrainPriority.Request; _hasWarmed tells whether it is
        /// valid.
        /// </summary>
        private static Vector3 _warmed;
        private static bool _hasWarmed;

        /// <summary>
        /// LastTarget, Warms, Approach and _chosenDist are kept, so the counters add up across
        /// portals.
        /// </summary>
        public static void Clear()
        {
            HasTarget = false;
            _chosen = null;
            _hasWarmed = false;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
    internal static class Patch_TeleportWorld_UpdatePortal
    {
        private static void Postfix(TeleportWorld __instance) => PortalWarm.Consider(__instance);
    }
}
