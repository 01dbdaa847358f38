// Stand-in for Valheim Community Patch's API receiver: the fix states, turning a fix off (its
// Harmony patches go), and the terrain build loop's priority zones, ghost-zone skipping and
// finished-build hand-over.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace ValheimCommunityPatch
{
    public static class APIReceiver
    {
        public const string Guid = "MidnightsFX.ValheimCommunityPatch";
        public const int Active = 1, TurnedOff = 2, SwitchedOff = 3;

        // Fix id (the patch class's name) to state; a fix not listed is unknown (0).
        public static readonly Dictionary<string, int> States = new Dictionary<string, int>();
        // Fixes VCP's rules keep on: they cannot be turned off.
        public static readonly HashSet<string> Locked = new HashSet<string>();
        // The terrain loop builds these zones first.
        public static readonly HashSet<Vector2s> PriorityZones = new HashSet<Vector2s>();
        // With this on, the terrain loop leaves builds nobody waits for in the queue.
        public static bool SkipGhostZones;
        internal static Action<HeightmapBuilder.HMBuildData> Finished;

        public static int GetApiVersion() => 1;

        public static int GetFixState(string fix) => fix != null && States.TryGetValue(fix, out int state) ? state : 0;

        public static bool CanDisableFix(string fix) => GetFixState(fix) == Active && !Locked.Contains(fix);

        public static bool DisableFix(string fix, string reason)
        {
            if (!CanDisableFix(fix)) return false;
            var harmony = new Harmony(Guid);
            foreach (var method in Harmony.GetAllPatchedMethods().ToList())
            {
                var info = Harmony.GetPatchInfo(method);
                foreach (var patch in info.Prefixes.ToList())
                    if (patch.owner == Guid && patch.PatchMethod.DeclaringType.Name == fix) harmony.Unpatch(method, patch.PatchMethod);
            }
            States[fix] = TurnedOff;
            Plugin.Log?.LogInfo($"{fix} turned off: {reason}");
            return true;
        }

        public static bool IsTerrainBuildLoopActive() => GetFixState(nameof(TerrainBuildLoopPatch)) == Active;

        public static bool SetTerrainPriorityZones(IList<Vector2s> zones)
        {
            if (!IsTerrainBuildLoopActive() || zones == null) return false;
            PriorityZones.Clear();
            PriorityZones.UnionWith(zones);
            return true;
        }

        public static void ClearTerrainPriorityZones() => PriorityZones.Clear();

        public static void AddTerrainBuildFinished(Action<HeightmapBuilder.HMBuildData> handler) => Finished += handler;

        // A finished build given back is applied: it waits in the builder's ready list.
        public static bool SubmitFinishedTerrainBuild(HeightmapBuilder.HMBuildData data)
        {
            if (!IsTerrainBuildLoopActive() || data == null) return false;
            HeightmapBuilder.instance.m_toBuild.RemoveAll(d => d.IsEqual(data.m_center, data.m_width, data.m_scale, data.m_distantLod));
            HeightmapBuilder.instance.AddReady(data);
            return true;
        }

        public static void SetSkipGhostZones(bool skip) => SkipGhostZones = skip;

        public static bool IsSkipGhostZonesSupported() => true;
    }
}
