using System.Collections.Generic;
using HarmonyLib;
using SteadyFrame.Core;
using SteadyFrame.Transitions;
using UnityEngine;

namespace SteadyFrame.SceneStreaming
{
    // The game places every room of a dungeon in the frame its object appears. Here the
    // rooms it places are queued in its order, each with the position and rotation it chose,
    // and Tick places them over the next frames within the budget shared by all dungeons, at
    // least one a frame. The dungeon's zone counts as loading until its last room is in.
    // Behind a loading screen, or with a budget of 0, the game places them itself.
    internal static class DungeonSpread
    {
        private sealed class Pending
        {
            internal DungeonGenerator Generator;
            internal Room Room;
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal Vector2s Zone;
        }

        private static readonly Queue<Pending> Queue = new Queue<Pending>();
        /// <summary>
        /// Rooms still queued per zone; a zone listed here reports not loaded.
        /// </summary>
        private static readonly Dictionary<Vector2s, int> Loading = new Dictionary<Vector2s, int>();
        /// <summary>
        /// Set only inside a Generate that spreads, so the rooms Tick places go straight to the game.
        /// </summary>
        private static bool _spreading;
        private static int _queued;

        private static bool Active
        {
            get
            {
                return SteadyFramePlugin.Cfg != null && SteadyFramePlugin.Cfg.Enabled.Value
                    && SteadyFramePlugin.Cfg.DungeonBudgetMs.Value > 0f;
            }
        }

        // A portal's loading or the HUD's loading screen fully shown.
        private static bool BehindLoadingScreen => LoadMode.Active || LoadingScreen.Covered;

        internal static void Tick()
        {
            if (Queue.Count == 0 || !SteadyFramePlugin.SceneStreaming.Runs(typeof(DungeonSpread))) return;
            // Switched off live, or a loading screen came up: the rest goes in at once.
            bool all = !Active || BehindLoadingScreen;
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            long budget = all ? 0 : (long)(SteadyFramePlugin.Cfg.DungeonBudgetMs.Value * System.Diagnostics.Stopwatch.Frequency / 1000.0);
            do
            {
                PlaceNext();
            }
            while (Queue.Count > 0 && (all || System.Diagnostics.Stopwatch.GetTimestamp() - start < budget));
        }

        // Rooms left queued are placed, so no dungeon stays half built once the patches are gone.
        internal static void ResetState()
        {
            _spreading = false;
            while (Queue.Count > 0) PlaceNext();
            Loading.Clear();
        }

        private static void PlaceNext()
        {
            Pending next = Queue.Dequeue();
            if (--Loading[next.Zone] == 0) Loading.Remove(next.Zone);
            // A dungeon unloaded before its last room loses the rest.
            if (next.Generator != null) next.Generator.PlaceRoom(next.Room, next.Position, next.Rotation);
            // A dungeon's rooms are queued together, so a different next one means this one is complete.
            if (next.Generator != null && (Queue.Count == 0 || Queue.Peek().Generator != next.Generator)) Sign(next.Generator);
        }

        // With the verification on, a hash of the rooms and every object in them, the same for
        // the same dungeon whether its rooms were spread or not.
        private static void Sign(DungeonGenerator generator)
        {
            if (!SteadyFramePlugin.Cfg.VerifyDungeonSpawn.On) return;
            uint hash = 2166136261;
            int objects = 0;
            foreach (Transform t in generator.GetComponentsInChildren<Transform>(true))
            {
                if (t == generator.transform) continue;
                objects++;
                foreach (char c in t.name + t.position + t.rotation.eulerAngles) hash = (hash ^ c) * 16777619;
            }
            SteadyFramePlugin.Log.LogInfo($"[verify] dungeon at zone {ZoneSystem.GetZone(generator.transform.position)}: "
                + $"{generator.m_placedRooms.Count} rooms, {objects} objects, signature {hash:X8}");
        }

        [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Generate))]
        private static class Patch_Generate
        {
            private static void Prefix()
            {
                // Decided once for the whole dungeon, so its rooms all go the same way.
                _spreading = Active && !BehindLoadingScreen;
                _queued = 0;
            }

            private static void Postfix(DungeonGenerator __instance)
            {
                // Placed by the game in this call: the dungeon is complete now.
                if (_queued == 0) Sign(__instance);
            }

            // A finalizer so the flag is cleared even when Generate throws.
            private static void Finalizer() { _spreading = false; }
        }

        [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.PlaceRoom))]
        private static class Patch_PlaceRoom
        {
            private static bool Prefix(DungeonGenerator __instance, Room room, Vector3 pos, Quaternion rot)
            {
                if (!_spreading) return true;
                Vector2s zone = ZoneSystem.GetZone(__instance.transform.position);
                Queue.Enqueue(new Pending { Generator = __instance, Room = room, Position = pos, Rotation = rot, Zone = zone });
                Loading.TryGetValue(zone, out int count);
                Loading[zone] = count + 1;
                _queued++;
                return false;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.IsZoneLoaded))]
        private static class Patch_IsZoneLoaded
        {
            private static void Postfix(Vector2s zone, ref bool __result)
            {
                if (__result && Loading.ContainsKey(zone)) __result = false;
            }
        }
    }
}
