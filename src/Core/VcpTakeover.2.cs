/*
 * Decides, for each active Valheim Community Patch (VCP) fix that overlaps a SteadyFrame module,
 * whether VCP turns its fix off or SteadyFrame removes its own patches for the session. Apply
 * builds the list of handovers for the scene streaming module and passes it to Hand. Hand sorts
 * the fixes, checks whether the module would still be blocked, and only then removes our patches
 * or disables VCP's. StillActive reads the Kept set that Hand fills, so its answers for yielded
 * fixes change once Apply has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Application = UnityEngine.Application;

namespace SteadyFrame.Core
{
    /// <summary>
    /// When Valheim Community Patch has a fix on that does the same job as one of our modules, VCP is
    /// asked to turn its fix off so ours runs. Where that cannot happen, our part steps aside and VCP's
    /// fix does the job for the session.
    /// </summary>
    internal static class VcpTakeover
    {
        /// <summary>
        /// One overlap: the VCP fix, the module it clashes with, the setting named in log lines,
        /// whether the setting is on, whether our patches went in, and the patch classes we can
        /// drop instead. A null Yield means we cannot step aside, so a fix that cannot be claimed
        /// blocks the module.
        /// </summary>
        private sealed class Handover
        {
            public string Fix;
            public Module Module;
            public string Setting;

            public Func<SteadySettings, bool> Wanted;
            public Func<bool> Ready;
            public Type[] Yield;
        }

        // VCP fixes that stay on alongside ours; their patches never count as still active.
        private static readonly HashSet<string> Coexisting = new HashSet<string>(StringComparer.Ordinal)
        {
            "SectorInstanceIndexPatch",
            "RemoveObjectsNrePatch",
            "MissingPrefabLogSpamPatch"
        };

        private static readonly Type[] UnloadClasses = { typeof(SceneStreaming.ZoneUnload), typeof(SceneStreaming.InstanceIndex) };

        /// <summary>
        /// Fixes VCP has confirmed turning off at our request; only successful Disable calls are
        /// added.
        /// </summary>
        internal static readonly List<string> TurnedOff = new List<string>();
        /// <summary>
        /// Fixes left running in VCP because our matching patches were removed; StillActive treats
        /// them as no longer overlapping.
        /// </summary>
        private static readonly HashSet<string> Kept = new HashSet<string>(StringComparer.Ordinal);

        internal static void Apply(Module sceneStreaming)
        {
            var cfg = SteadyFramePlugin.Cfg;
            // Nothing happens when there are no settings yet, the plugin is switched off, or VCP
            // is not available.
            if (cfg == null || !cfg.Enabled.Value || !VcpApi.Available)
            {
                return;
            }

            var handovers = new List<Handover>
            {
                new Handover
                {
                    // This fix is always wanted and has no Yield, so if it cannot be claimed, Hand
                    // treats it as blocking.
                    Fix = "SpawnQueueCachePatch",
                    Module = sceneStreaming,
                    Setting = "Object streaming",
                    Wanted = c => true,
                    Ready = () => sceneStreaming.Runs(typeof(SceneStreaming.Patch_ZNetScene_CreateObjectsSorted)) && SceneStreaming.SpawnRush.ZoneGuarded
                },
                new Handover
                {
                    Fix = "SceneIdleSkipPatch",
                    Module = sceneStreaming,
                    Setting = "Skip idle passes",
                    Wanted = c => c.SkipIdlePasses.Value,
                    Ready = () => sceneStreaming.Runs(typeof(SceneStreaming.IdlePass)),
                    Yield = new[] { typeof(SceneStreaming.IdlePass) }
                },
                new Handover
                {
                    Fix = "ZoneDiffRemovalPatch",
                    Module = sceneStreaming,
                    Setting = "Unload by zone",
                    Wanted = c => c.UnloadByZone.Value,
                    Ready = () => sceneStreaming.Runs(typeof(SceneStreaming.ZoneUnload)) && sceneStreaming.Runs(typeof(SceneStreaming.InstanceIndex)),
                    Yield = UnloadClasses
                },
                new Handover
                {
                    Fix = "RemoveSweepPacingPatch",
                    Module = sceneStreaming,
                    Setting = "Unload by zone",
                    Wanted = c => c.UnloadByZone.Value,
                    Ready = () => sceneStreaming.Runs(typeof(SceneStreaming.ZoneUnload)) && sceneStreaming.Runs(typeof(SceneStreaming.InstanceIndex)),
                    Yield = UnloadClasses
                },
                new Handover
                {
                    Fix = "DungeonRoomSpreadPatch",
                    Module = sceneStreaming,
                    Setting = "Dungeon spawn budget",
                    Wanted = c => c.DungeonBudgetMs.Value > 0,
                    Ready = () => sceneStreaming.Runs(typeof(SceneStreaming.DungeonSpread)),
                    Yield = new[] { typeof(SceneStreaming.DungeonSpread) }
                }
            };

            Hand(sceneStreaming, handovers, cfg);

            if (TurnedOff.Count > 0)
            {
                SteadyFramePlugin.Log.LogInfo("[vcp] SteadyFrame runs its own version of: " + string.Join(", ", TurnedOff) + ".");
            }
        }

        private static void Hand(Module module, List<Handover> handovers, SteadySettings cfg)
        {
            // A module that is not installed, or is blocked by something other than VCP, is left
            // alone.
            if (module == null || !module.Installed || module.BlockedByOthersThanVcp())
            {
                return;
            }

            var claimed = new List<Handover>();
            var deferred = new List<Handover>();
            string turnOffBlocked = null;

            foreach (var handover in handovers)
            {
                // Fixes that are not active in VCP neither claim nor block.
                if (VcpApi.FixState(handover.Fix) != VcpApi.StateActive)
                {
                    continue;
                }

                // Claiming needs all three: the setting is on, our patches went in, and VCP
                // reports it can turn the fix off.
                if (handover.Wanted(cfg) && handover.Ready() && VcpApi.CanDisable(handover.Fix))
                {
                    claimed.Add(handover);
                }
                else if (handover.Yield != null)
                {
                    deferred.Add(handover);
                }
                else
                {
                    // Only the first fix that can neither be claimed nor yielded is kept for the
                    // log line.
                    turnOffBlocked = turnOffBlocked ?? handover.Fix;
                }
            }

            // Both claimed and deferred fixes count as settled, because claimed ones will be
            // disabled and deferred ones will no longer overlap once our patches are removed.
            var settled = new HashSet<string>(claimed.Concat(deferred).Select(h => h.Fix), StringComparer.Ordinal);
            var blockers = turnOffBlocked != null
                ? new List<string> { "MidnightsFX.ValheimCommunityPatch (" + turnOffBlocked + ")" }
                : module.BlockersAfter(settled);

            // If any blocker remains, the method returns before changing anything, so nothing is
            // removed and nothing in VCP is disabled.
            if (blockers.Count > 0)
            {
                SteadyFramePlugin.Log.LogInfo("[vcp] [" + module.Name + "] VCP's fixes for it stay on, since this would still stand down: " + string.Join(", ", blockers) + ".");
                return;
            }

            foreach (var handover in deferred)
            {
                module.Remove(handover.Yield);
                Kept.Add(handover.Fix);

                // The reason is picked in order. For example, with "Skip idle passes" on but
                // IdlePass not running, Wanted is true and Ready is false, which gives the "did
                // not go in" message.
                string why = !handover.Wanted(cfg) ? "\"" + handover.Setting + "\" is off; turning it on takes effect after a restart"
                    : !handover.Ready() ? "SteadyFrame's \"" + handover.Setting + "\" did not go in"
                    : "VCP cannot turn " + handover.Fix + " off";

                SteadyFramePlugin.Log.LogInfo("[vcp] VCP's " + handover.Fix + " does this job for the session: " + why + ".");
            }

            foreach (var handover in claimed)
            {
                // Disable can still fail after CanDisable said yes; the fix is then not recorded
                // in TurnedOff, and only a warning is logged.
                if (VcpApi.Disable(handover.Fix, "SteadyFrame's " + handover.Module.Name + " module does the same job"))
                {
                    TurnedOff.Add(handover.Fix);
                }
                else
                {
                    SteadyFramePlugin.Log.LogWarning("[vcp] VCP did not turn off " + handover.Fix + " although it said it could; [" + module.Name + "] stands down if it overlaps.");
                }
            }
        }

        /// <summary>
        /// The VCP fix a patch belongs to: the name of the outermost type declaring the patch method,
        /// found by walking up through any nesting.
        /// </summary>
        internal static string FixOf(Patch patch)
        {
            // A null PatchMethod or declaring type gives a null name. For a method in class B
            // nested in A, the loop climbs to A and returns "A".
            var type = patch.PatchMethod?.DeclaringType;
            while (type?.DeclaringType != null)
            {
                type = type.DeclaringType;
            }

            return type?.Name;
        }

        /// <summary>
        /// Whether a patch still counts as active. Without VCP, or for a patch with no owning fix, it
        /// does. <paramref name="settled"/> names fixes already handed over.
        /// </summary>
        internal static bool StillActive(MethodBase original, Patch patch, bool postfix, ICollection<string> settled = null)
        {
            if (!VcpApi.Available)
            {
                return true;
            }

            var fix = FixOf(patch);
            if (fix == null)
            {
                return true;
            }

            // Fixes that coexist, were kept for the session, or are in the caller's settled set
            // never count as overlapping.
            if (Coexisting.Contains(fix) || Kept.Contains(fix) || (settled != null && settled.Contains(fix)))
            {
                return false;
            }

            // A postfix on any original method named Shutdown never counts as active.
            if (postfix && original.Name == "Shutdown")
            {
                return false;
            }

            var state = VcpApi.FixState(fix);
            // A state of 0 is counted as active, the same as StateActive; any other state is not.
            return state == VcpApi.StateActive || state == 0;
        }
    }
}
