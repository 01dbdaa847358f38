// Stand-in for UnityEngine.LayerMask: the project's layer names (Unity's built-in ones and the game's).
namespace UnityEngine
{
    public struct LayerMask
    {
        // The stand-in project's layers; the game's own start at 8.
        static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "InstanceRenderer"
        };

        public static int NameToLayer(string layerName) => System.Array.IndexOf(names, layerName ?? "") is var i && i >= 0 && names[i] != "" ? i : -1;
    }
}
