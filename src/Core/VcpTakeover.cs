/*
 * Settles the object streaming module's overlapping fixes one handover at a time. For each, VCP's
 * fix is either turned off, kept through a shared install, or kept while SteadyFrame's matching
 * classes are removed from the module. Apply builds the list only when settings exist, SteadyFrame
 * is enabled and VCP's API answers. Hand then sorts the handovers into replace, share and yield
 * lists, pulls the partners of any yielding handover in with it, and applies nothing at all if the
 * module would still be blocked. StillActive later reads the names recorded in Kept so that those
 * VCP patches stop counting against SteadyFrame's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BrateRix.Shared;

namespace SteadyFrame.Core
{
    // Decides, fix by fix, whether Valheim Community Patch's version or SteadyFrame's runs:
    // VCP's fix is turned off where SteadyFrame's went in, and SteadyFrame's classes stand
    // down where VCP's fix stays.
    //
    // Every line decided here is logged, so the log shows which of the two is running.
    internal static class VcpTakeover
	{
        /// <summary>
        /// Pairs one VCP fix with the SteadyFrame setting and classes that do its job. The
        /// delegates are evaluated inside Hand, not when the list is built.
        /// </summary>
        private sealed class Handover
		{
			public string Fix = null!;
			public Module Module = null!;
			public string Setting = null!;
			// Whether the player wants SteadyFrame's version.
			public Func<SteadySettings, bool> Wanted = null!;
			// Whether SteadyFrame's version went in at all (patch target missing in a
			// future game version, say).
			public Func<bool> Ready = null!;
			// A reason SteadyFrame's version would not do the job, or null.
			public Func<string?>? Idle;
			// The module's classes that stand down when VCP keeps the fix; handovers sharing
			// the array stand or fall together.
			public Type[]? Yield;
			// Where VCP's fix can stay and work beside ours: installs that, true if it went in.
			public Func<bool>? Share;
			/// <summary>
			/// Log text describing how the two share the job, printed only when Share succeeds.
			/// </summary>
			public string? Shared;
		}

        // VCP fixes that never count against SteadyFrame's patches.
        private static readonly HashSet<string> Coexisting = new HashSet<string>(StringComparer.Ordinal)
        {
            "SectorInstanceIndexPatch",
            "RemoveObjectsNrePatch",
            "MissingPrefabLogSpamPatch",
        };

        /// <summary>
        /// Holds only fixes that VCP confirmed it disabled at this process's request; entries are
        /// appended and never removed.
        /// </summary>
        internal static readonly List<string> TurnedOff = new List<string>();
		// VCP fixes left on, whose counterparts here stood down or share the job.
		private static readonly HashSet<string> Kept = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// One array is shared by both unload handovers, so Hand's reference comparison treats them
        /// as partners.
        /// </summary>
        private static readonly Type[] UnloadClasses = { typeof(SteadyFrame.SceneStreaming.ZoneUnload), typeof(SteadyFrame.SceneStreaming.InstanceIndex) };

        // Hands the object streaming module's jobs to one side or the other and logs
        // which VCP fixes SteadyFrame replaces.
        internal static void Apply(Module sceneStreaming)
		{
            var cfg = SteadyFramePlugin.Cfg;
			// Returns before anything is decided when there are no settings, SteadyFrame is
			// disabled or VCP is absent; TurnedOff and Kept then stay empty.
			if (cfg == null || !cfg.Enabled.Value || !VcpApi.Available) return;
            var handovers = new List<Handover>();
			// Wanted is always true here, so this fix is ours whenever the sorted create pass runs
			// and the zone guard holds. With Share set and no Yield, it lands in shareNow or else
			// in turnOffBlocked, and no class is ever removed for it.
			handovers.Add(new Handover
			{
				Fix = "SpawnQueueCachePatch", Module = sceneStreaming,
				Setting = "Object streaming",
				Wanted = c => true,
				Ready = () => sceneStreaming.Runs(typeof(SteadyFrame.SceneStreaming.Patch_ZNetScene_CreateObjectsSorted))
				    && SteadyFrame.SceneStreaming.SpawnRush.ZoneGuarded,
                Share = () => SteadyFrame.SceneStreaming.QueueShare.Install(sceneStreaming.Harmony),
                Shared = "VCP's queue creates the objects, SteadyFrame's pass only while an arrival loads and catches up",
            });
			handovers.Add(new Handover
			{
				Fix = "SceneIdleSkipPatch", Module = sceneStreaming,
				Setting = "Skip idle passes",
				Wanted = c => c.SkipIdlePasses.Value,
				Ready = () => sceneStreaming.Runs(typeof(SteadyFrame.SceneStreaming.IdlePass)),
				Yield = new[] { typeof(SteadyFrame.SceneStreaming.IdlePass) },
				Idle = () => SteadyFrame.SceneStreaming.IdlePass.ListsExtendedByOthers
				    ? "another mod patches ZDOMan.FindSectorObjects, and SteadyFrame's skip never skips then"
				    : null,
			});
			// Both unload fixes follow one setting and one class array. If VCP can turn off one
			// but not the other, the one it cannot turn off yields and pulls the other along, so
			// ZoneUnload and InstanceIndex both leave the module while both VCP fixes stay.
			handovers.AddRange(new[]
			{
				new Handover
				{
					Fix = "ZoneDiffRemovalPatch", Module = sceneStreaming,
					Setting = "Unload by zone",
					Wanted = c => c.UnloadByZone.Value,
					Ready = () => sceneStreaming.Runs(typeof(SteadyFrame.SceneStreaming.ZoneUnload))
					    && sceneStreaming.Runs(typeof(SteadyFrame.SceneStreaming.InstanceIndex)),
					Yield = UnloadClasses,
				},
				new Handover
				{
					Fix = "RemoveSweepPacingPatch", Module = sceneStreaming,
					Setting = "Unload by zone",
					Wanted = c => c.UnloadByZone.Value,
					Ready = () => sceneStreaming.Runs(typeof(SteadyFrame.SceneStreaming.ZoneUnload))
					    && sceneStreaming.Runs(typeof(SteadyFrame.SceneStreaming.InstanceIndex)),
					Yield = UnloadClasses,
				},
				new Handover
				{
					Fix = "DungeonRoomSpreadPatch", Module = sceneStreaming,
					Setting = "Dungeon spawn budget",
					Wanted = c => c.DungeonBudgetMs.Value > 0f,
					Ready = () => sceneStreaming.Runs(typeof(SteadyFrame.SceneStreaming.DungeonSpread)),
					Yield = new[] { typeof(SteadyFrame.SceneStreaming.DungeonSpread) },
				},
			});

            Hand(sceneStreaming, handovers, cfg);
			if (TurnedOff.Count > 0)
				SteadyFramePlugin.Log.LogInfo("[vcp] SteadyFrame runs its own version of: "
					+ string.Join(", ", TurnedOff) + ".");
		}

        private static void Hand(Module module, List<Handover> handovers, SteadySettings cfg)
		{
			// Nothing is settled for a module that did not install or that something other than
			// VCP blocks; every VCP fix then stays as it is.
			if (module == null || !module.Installed || module.BlockedByOthersThanVcp()) return;
            var replaceNow = new List<Handover>();
            var yieldNow = new List<Handover>();
            var shareNow = new List<Handover>();
			string? turnOffBlocked = null;
            foreach (Handover h in handovers)
			{
				if (VcpApi.FixState(h.Fix) != VcpApi.StateActive) continue;
				// A fix is ours only if it is wanted, went in, is not reported idle and VCP can
				// disable it. Otherwise it yields if it has classes to remove, or else blocks
				// every change in this module.
				if (h.Wanted(cfg) && h.Ready() && h.Idle?.Invoke() == null && VcpApi.CanDisable(h.Fix))
				{
                    (h.Share != null ? shareNow : replaceNow).Add(h);
					continue;
				}
				if (h.Yield != null) yieldNow.Add(h);
				else turnOffBlocked ??= h.Fix;  // a fix that cannot be turned
			}
			// Fate follows the class: where one is kept, its partners stand down as well.
			foreach (Handover k in yieldNow.ToList())
			{
                // Partners are found by reference identity of the Yield array, so a handover given
                // its own new array has none. ToList gives the loop a snapshot, so the partners
                // appended here are not visited again; they share an array that has already been
                // handled.
                var kin = replaceNow.Concat(shareNow).Where(h => h.Yield == k.Yield).ToList();
				replaceNow.RemoveAll(kin.Contains);
				shareNow.RemoveAll(kin.Contains);
				yieldNow.AddRange(kin);
			}
            // Every handover still in play counts as settled, so BlockersAfter reports only what
            // would stand in the module's way beyond these fixes.
            var settled = new HashSet<string>(replaceNow.Concat(yieldNow).Concat(shareNow).Select(h => h.Fix), StringComparer.Ordinal);
			// A fix that can neither be ours nor yield names VCP itself as the blocker, and
			// BlockersAfter is not asked.
			var blockers = turnOffBlocked != null
				? new List<string> { "MidnightsFX.ValheimCommunityPatch (" + turnOffBlocked + ")" }
				: module.BlockersAfter(settled);
			// On any blocker nothing below runs: no share is installed, no class is removed and no
			// VCP fix is turned off.
			if (blockers.Count > 0)
				SteadyFramePlugin.Log.LogInfo($"[vcp] [{module.Name}] VCP's fixes for it stay on, "
					+ "since this would still stand down: " + string.Join(", ", blockers) + ".");
            else
			{
				// Shares are tried first, so a refused share joins replaceNow before that list is
				// walked further down.
				foreach (Handover h in shareNow)
				{
					if (h.Share != null && h.Share())
					{
						Kept.Add(h.Fix);
						SteadyFramePlugin.Log.LogInfo($"[vcp] VCP's {h.Fix} stays: {h.Shared}.");
					}
					else
					{
						replaceNow.Add(h);  // share refused: VCP's fix is turned off instead
					}
				}
				// Read before any class is removed, since a removal makes Ready false for its partners too.
				var wentIn = yieldNow.ToDictionary(h => h, h => h.Ready());
				foreach (Handover h in yieldNow)
				{
					module.Remove(h.Yield!);
					Kept.Add(h.Fix);
					// Re-evaluates the delegates but Ready, read before the removals, and takes the first
					// reason that holds. Example:
					// if VCP can disable ZoneDiffRemovalPatch but not RemoveSweepPacingPatch, the
					// latter reads "VCP cannot turn RemoveSweepPacingPatch off" and the former "it
					// goes together with RemoveSweepPacingPatch, which stays VCP's".
					string verdict = !h.Wanted(cfg) ? "\"" + h.Setting
						+ "\" is off; turning it on takes effect after a restart"
						: !wentIn[h] ? "SteadyFrame's \"" + h.Setting + "\" did not go in"
						: h.Idle?.Invoke() is String refusal ? refusal
						: VcpApi.CanDisable(h.Fix) ? "it goes together with " + string.Join(", ",
							yieldNow.Where(k => !ReferenceEquals(k, h) && k.Yield == h.Yield).Select(k => k.Fix)) + ", which stays VCP's"
						: "VCP cannot turn " + h.Fix + " off";
					SteadyFramePlugin.Log.LogInfo($"[vcp] VCP's {h.Fix} does this job for the session: {verdict}.");
				}
				foreach (Handover h in replaceNow)
				{
					// A failed disable is only logged. The fix goes into neither TurnedOff nor
					// Kept, so StillActive keeps counting its patches.
					if (VcpApi.Disable(h.Fix, "SteadyFrame's " + h.Module.Name + " module does the same job")) TurnedOff.Add(h.Fix);
					else SteadyFramePlugin.Log.LogWarning($"[vcp] VCP did not turn off {h.Fix} although it said it could; [{module.Name}] stands down if it overlaps.");
				}
			}
		}

        // The VCP fix a patch belongs to: the name of the outermost type declaring the patch method.
        internal static string FixOf(Patch patch)
        {
            var type = patch.PatchMethod?.DeclaringType;
            while (type?.DeclaringType != null) type = type.DeclaringType;
            return type?.Name;
        }

        // Whether a VCP patch still counts as active against SteadyFrame's: not for fixes that
        // coexist, were kept, are settled, or that VCP reports idle.
		internal static bool StillActive(MethodBase original, Patch patch, bool postfix,
            ICollection<string>? settled = null)
		{
			// A patch counts as active without the VCP API, or when VcpApi cannot tie it to a fix.
			// A postfix on any method named Shutdown never counts.
			if (!VcpApi.Available) return true;
            if (FixOf(patch) is not String fix) return true;
			if (Coexisting.Contains(fix)) return false;
			if (Kept.Contains(fix)) return false;
			if (settled != null && settled.Contains(fix)) return false;
			if (postfix && original.Name == "Shutdown") return false;
			if (VcpApi.KnownIdle(fix)) return false;
			return true;
		}
	}
}
