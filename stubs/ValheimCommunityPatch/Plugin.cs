// Stand-in for Valheim Community Patch's plug-in: on load it installs its fixes under its Harmony
// id, each fix a class whose name is the fix id; a fix whose game method is missing stays unknown.
// Its config lists the fixes it will not turn off and those switched off (patched, not running).
using System;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace ValheimCommunityPatch
{
    [BepInPlugin(APIReceiver.Guid, "Valheim Community Patch", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private static readonly (Type Fix, Type Type, string Method)[] Fixes =
        {
            (typeof(SpawnQueueCachePatch), typeof(ZNetScene), "CreateObjectsSorted"),
            (typeof(SceneIdleSkipPatch), typeof(ZNetScene), "CreateDestroyObjects"),
            (typeof(ZoneDiffRemovalPatch), typeof(ZNetScene), "RemoveObjects"),
            (typeof(RemoveSweepPacingPatch), typeof(ZNetScene), "RemoveObjects"),
            (typeof(DungeonRoomSpreadPatch), typeof(DungeonGenerator), "Generate"),
            (typeof(SectorInstanceIndexPatch), typeof(ZDOMan), "AddToSector"),
            (typeof(TerrainBuildLoopPatch), typeof(HeightmapBuilder), "Update"),
        };

        private void Awake()
        {
            Log = Logger;
            APIReceiver.Locked.UnionWith(List("Kept on", "Fixes VCP will not turn off"));
            var switchedOff = List("Switched off", "Fixes left in place but not running");
            var harmony = new Harmony(APIReceiver.Guid);
            foreach (var (fix, type, method) in Fixes)
            {
                var original = AccessTools.Method(type, method);
                if (original == null) continue;
                harmony.Patch(original, prefix: new HarmonyMethod(AccessTools.Method(fix, "Prefix")));
                APIReceiver.States[fix.Name] = switchedOff.Contains(fix.Name) ? APIReceiver.SwitchedOff : APIReceiver.Active;
            }
        }

        private string[] List(string key, string description) => Config.Bind("Fixes", key, "", new BepInEx.Configuration.ConfigDescription(description + ", separated by ','"))
            .Value.Split(',').Select(f => f.Trim()).Where(f => f.Length > 0).ToArray();
    }
}
