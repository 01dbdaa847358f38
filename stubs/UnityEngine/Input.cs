// Stand-in for UnityEngine.Input: keys read per frame. There is no keyboard: Input.StandInHold
// (stand-in only) holds keys down during the next StandInLoop.Frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        static HashSet<KeyCode> next = new HashSet<KeyCode>();
        static HashSet<KeyCode> held = new HashSet<KeyCode>();
        static HashSet<KeyCode> before = new HashSet<KeyCode>();

        // Stand-in only: these keys are down during the next frame (and released after it unless held again).
        public static void StandInHold(params KeyCode[] keys) => next.UnionWith(keys);

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !before.Contains(key);

        internal static void NextFrame()
        {
            before = held;
            held = next;
            next = new HashSet<KeyCode>();
        }
    }
}
