// Stand-in for UnityEngine.CanvasGroup: the alpha of a UI group (the game's loading screen).
namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}
