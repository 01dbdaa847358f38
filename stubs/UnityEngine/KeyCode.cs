// Stand-in for UnityEngine.KeyCode: the keys used here (Unity's numbering).
namespace UnityEngine
{
    public enum KeyCode
    {
        Home = 278,
        LeftControl = 306
    }
}
