// Stand-in for HarmonyX's Patches.ILManipulators, which Lib.Harmony lacks: no IL manipulators exist here.
using System.Collections.Generic;

namespace HarmonyLib
{
    public static class PatchesExtensions
    {
        private static readonly Patch[] None = new Patch[0];

        extension(Patches info)
        {
            public IReadOnlyList<Patch> ILManipulators => None;
        }

        // HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony lacks: removes this instance's own patches.
        extension(Harmony harmony)
        {
            public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
        }
    }
}
