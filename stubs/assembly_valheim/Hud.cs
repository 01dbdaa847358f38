// Stand-in for the game's Hud (assembly_valheim): the loading screen that fades in while the local
// player is teleporting or dead and out again afterwards.
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public CanvasGroup m_loadingScreen;

    private void Awake()
    {
        instance = this;
        m_loadingScreen = new GameObject("LoadingScreen").AddComponent<CanvasGroup>();
        m_loadingScreen.alpha = 0f;
        m_loadingScreen.gameObject.SetActive(false);
    }

    private void Update()
    {
        UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime);
    }

    // Seconds of the fade to black and back.
    public float GetFadeDuration(Player player)
    {
        return 1f;
    }

    public void UpdateBlackScreen(Player player, float dt)
    {
        bool dark = player == null || player.IsDead() || player.IsTeleporting();
        float alpha = Mathf.MoveTowards(m_loadingScreen.alpha, dark ? 1f : 0f, dt / GetFadeDuration(player));
        m_loadingScreen.gameObject.SetActive(alpha > 0f);
        m_loadingScreen.alpha = alpha;
    }
}
