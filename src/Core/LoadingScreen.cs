using UnityEngine;

namespace SteadyFrame.Core
{
    /// <summary>
    /// Whether the game's own loading screen, the CanvasGroup in the HUD, is active and fully shown.
    /// </summary>
    internal static class LoadingScreen
    {
        internal static bool Covered
        {
            get
            {
                var loading = Hud.instance != null ? Hud.instance.m_loadingScreen : null;
                // An inactive screen never counts, whatever its alpha; an alpha of 0.99 or above
                // counts as fully shown.
                return loading != null && loading.gameObject.activeInHierarchy && loading.alpha >= 0.99f;
            }
        }
    }
}
