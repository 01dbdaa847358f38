namespace SteadyFrame.Core
{
    internal static class LoadingScreen
    {
        // True while the loading screen is active and fully opaque.
        internal static bool Covered
        {
            get
            {
                var gr = Hud.instance != null ? Hud.instance.m_loadingScreen : null;
                // The threshold is 0.99 rather than 1 so that a fade that stops just short of 1
                // still counts as covered.
                return gr != null && gr.gameObject.activeInHierarchy && gr.alpha >= 0.99f;
            }
        }
    }
}
