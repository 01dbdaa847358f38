using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SteadyFrame.Core
{
    /// <summary>
    /// One switchable piece of SteadyFrame.
    /// </summary>
    internal sealed class Module
    {
        /// <summary>
        /// Per patch class, whether every one of its patches applied; a class with no entry was
        /// never processed, and Runs treats it as not running.
        /// </summary>
        private readonly Dictionary<Type, bool> _applied = new Dictionary<Type, bool>();
        internal readonly string Name;
        private readonly string _namespace;
        private readonly ConfigEntry<bool> _toggle;
        private readonly string[] _conflicts;
        internal readonly HarmonyLib.Harmony Harmony;
        internal bool Installed { get; private set; }
        /// <summary>
        /// Restores what the module's features changed; run when the module is uninstalled.
        /// </summary>
        internal System.Action ResetState { get; set; }
        /// <summary>
        /// Whether a conflicting owner stands the module down as soon as it has
        /// any patch at all, not only on a method this module also patches.
        /// </summary>
        internal bool MatchConflictOwnerAnywhere { get; set; }

        static readonly Dictionary<Type, string> Initialisers = new Dictionary<Type, string>();

        internal Module(string name, string ns, ConfigEntry<bool> toggle, params string[] conflicts)
        {
            Name = name;
            _namespace = ns;
            _toggle = toggle;
            _conflicts = conflicts;
            // The Harmony id ends in the namespace's last segment lower-cased, so each module owns
            // its patches separately; every id starts with the prefix that Blockers skips as our
            // own.
            Harmony = new HarmonyLib.Harmony("ru.renvitia.steadyframe." + ns.Substring(ns.LastIndexOf('.') + 1).ToLowerInvariant());
        }

        /// <summary>
        /// Installs every patch class in the namespace unless the module is off.
        /// </summary>
        internal void Install()
        {
            // A null toggle means the module cannot be switched off; with the toggle off,
            // Installed stays false and nothing is patched.
            if (_toggle != null && !_toggle.Value) return;
            // Patch classes are found by namespace alone, so a class placed in another module's
            // namespace is installed by that module.
            foreach (var t in AccessTools.GetTypesFromAssembly(typeof(Module).Assembly).Where(t => t.Namespace == _namespace))
            {
                // A type whose static constructor throws is reported and skipped,
                // so the other classes in the namespace still install.
                var broken = BrokenInitialiser(t);
                if (broken != null)
                {
                    // Recorded as false rather than left out, so Runs reports the feature as off
                    // instead of merely unmatched.
                    _applied[t] = false;
                    SteadyFramePlugin.Log.LogError($"[{Name}] {t.Name} could not be applied and is disabled: {broken}");
                    continue;
                }
                try
                {
                    // A class with no Harmony attributes yields null and gets no entry, so helper
                    // types in the namespace never count against a feature.
                    var patched = Harmony.CreateClassProcessor(t).Patch();
                    // Lib.Harmony answers such a class with an empty list rather than null.
                    if (patched != null && (patched.Count > 0 || HarmonyMethodExtensions.GetFromType(t).Count > 0))
                    {
                        _applied[t] = patched.Count > 0;
                    }
                }
                catch (Exception e)
                {
                    _applied[t] = false;
                    SteadyFramePlugin.Log.LogError($"[{Name}] {t.Name} could not be applied and is disabled: {e.GetBaseException().Message}");
                }
            }
            // Set even when some classes failed; Runs still answers false for those through their
            // entries.
            Installed = true;
        }

        /// <summary>
        /// Whether the type and every type it is nested in can be initialised.
        /// </summary>
        internal static bool Initialises(Type type) => BrokenInitialiser(type) == null;

        // A type whose static initialiser throws is our bug, not a conflict —
        // report it; the feature simply stays off.
        private static string BrokenInitialiser(Type type)
        {
            // Nested patch classes depend on their outer types' static state, so a broken outer
            // type disables every class nested in it.
            for (var outer = type; outer != null; outer = outer.DeclaringType)
            {
                // An open generic type has no static constructor of its own to run.
                if (outer.ContainsGenericParameters) continue;
                // Results are cached per type, success included as a null entry, so a static
                // constructor is only run once and a failure is reported the same way every time.
                if (!Initialisers.TryGetValue(outer, out var broken))
                {
                    try { RuntimeHelpers.RunClassConstructor(outer.TypeHandle); }
                    catch (Exception e) { broken = $"{outer.Name}: {e.GetBaseException().Message}"; }
                    // The cache has no lock, so it is only meant for one thread at a time.
                    Initialisers[outer] = broken;
                }
                if (broken != null) return broken;
            }
            return null;
        }

        /// <summary>
        /// Whether this module's patch on <paramref name="feature"/>
        /// DEFINITELY applied — false when the type cannot be initialised
        /// or any of its patch methods was rejected.
        /// </summary>
        internal bool Runs(Type feature)
        {
            var matched = false;
            // A single rejected class anywhere under the feature makes the whole feature report
            // not running, even when sibling classes applied.
            foreach (var applied in _applied)
            {
                if (!Within(applied.Key, feature)) continue;
                if (!applied.Value) return false;
                matched = true;
            }
            // A feature with no patch classes of its own is never reported as running.
            return Installed && matched;
        }

        /// <summary>
        /// Takes back the patches this module installed on the given types only,
        /// leaving its other features running. Used when a joint configuration
        /// turns out not to be supported by the installed environment.
        /// </summary>
        internal void Remove(params Type[] features)
        {
            // Select patches by owner and by their own declaring type.
            foreach (var method in Harmony.GetPatchedMethods().ToList())
            {
                var info = Harmony.GetPatchInfo(method);
                if (info == null) continue;
                // The ToList copies let Unpatch change the patch info while these loops still walk
                // the snapshot.
                foreach (var patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers).ToList())
                {
                    // Patches other plugins placed on the same method are left in place.
                    if (patch.owner != Harmony.Id) continue;
                    if (!features.Any(f => Within(patch.PatchMethod.DeclaringType, f))) continue;
                    Harmony.Unpatch(method, patch.PatchMethod);
                }
            }
            // Marks the removed features as not running, so Runs answers false for them from now
            // on.
            foreach (var type in _applied.Keys.ToList())
            {
                if (features.Any(f => Within(type, f)))
                {
                    _applied[type] = false;
                }
            }
        }

        private static bool Within(Type type, Type outer)
        {
            for (var t = type; t != null; t = t.DeclaringType)
            {
                if (t == outer) return true;
            }
            return false;
        }

        /// <summary>
        /// Stands the whole module down when one of its patches targets a game
        /// method another plugin also patches.
        /// </summary>
        internal void CheckConflicts()
        {
            if (!Installed) return;
            // Ordinal sorting keeps the logged owner list stable from run to run.
            var sharing = new SortedSet<string>(StringComparer.Ordinal);
            var blockers = Blockers(false, sharing);
            if (blockers.Count > 0)
            {
                // The whole module stands down, not only the patch that clashes, so its features
                // never run half-patched beside the other plugin's.
                Uninstall();
                SteadyFramePlugin.Log.LogWarning($"[{Name}] stands down: {string.Join(", ", blockers)}. That mod's version runs instead; the rest of SteadyFrame is unaffected.");
            }
            else if (sharing.Count > 0)
            {
                SteadyFramePlugin.Log.LogInfo($"[{Name}] shares game methods with: {string.Join(", ", sharing)}.");
            }
        }

        /// <summary>
        /// Whether a conflicting plugin other than VCP blocks this module.
        /// </summary>
        internal bool BlockedByOthersThanVcp() => Blockers(ignoreVcp: true, sharing: null).Count > 0;

        /// <summary>
        /// The blockers, judging VCP's fixes against the given settled set.
        /// </summary>
        internal List<string> BlockersAfter(ICollection<string> vcpSettled) => Blockers(false, null, vcpSettled);

        private List<string> Blockers(bool ignoreVcp, SortedSet<string> sharing, ICollection<string> vcpSettled = null)
        {
            var blockers = new List<string>();
            // A conflicting owner with any patch at all blocks the module.
            if (MatchConflictOwnerAnywhere)
            {
                foreach (var owner in _conflicts)
                {
                    // Only the ignoreVcp query skips VCP here; the patch-by-patch check below
                    // judges VCP by whether its fix is still active.
                    if (ignoreVcp && owner == VcpApi.Guid) continue;
                    if (Harmony.HasAnyPatches(owner)) blockers.Add($"{owner} in the loading pipeline");
                }
            }
            foreach (var method in Harmony.GetPatchedMethods().ToList())
            {
                var info = Harmony.GetPatchInfo(method);
                if (info == null) continue;
                foreach (var owner in info.Owners)
                {
                    // Every SteadyFrame module shares this id prefix, so modules never block one
                    // another.
                    if (owner.StartsWith("ru.renvitia.steadyframe", StringComparison.Ordinal)) continue;
                    // An owner not named as a conflict is only reported as sharing the method and
                    // never blocks.
                    if (Array.IndexOf(_conflicts, owner) < 0)
                    {
                        sharing?.Add(owner);
                        continue;
                    }
                    string adoptedFix = null;
                    if (owner == VcpApi.Guid)
                    {
                        // The assignment runs only when ignoreVcp is false, so adoptedFix stays
                        // null whenever VCP is ignored.
                        if (ignoreVcp || (adoptedFix = ActiveVcpFix(method, info, vcpSettled)) == null)
                        {
                            // A VCP patch whose fix is not active only shares the method.
                            sharing?.Add(owner);
                            continue;
                        }
                    }
                    blockers.Add(adoptedFix != null ? $"{owner} ({adoptedFix}) on {method.DeclaringType?.Name}.{method.Name}" : $"{owner} on {method.DeclaringType?.Name}.{method.Name}");
                }
            }
            return blockers;
        }

        /// <summary>
        /// The id of the VCP fix still active behind one of VCP's patches on
        /// the method, or null.
        /// </summary>
        private static string ActiveVcpFix(MethodBase original, Patches info, ICollection<string> settled)
        {
            // Patch kinds are checked in a fixed order, prefixes first, and the first active fix
            // found is the one named.
            const string VcpOwner = VcpApi.Guid;
            foreach (var p in info.Prefixes)
            {
                if (p.owner == VcpOwner && VcpTakeover.StillActive(original, p, false, settled)) return VcpTakeover.FixOf(p);
            }
            foreach (var p in info.Postfixes)
            {
                // Only postfixes pass true to StillActive; the other three kinds pass false.
                if (p.owner == VcpOwner && VcpTakeover.StillActive(original, p, true, settled)) return VcpTakeover.FixOf(p);
            }
            foreach (var p in info.Transpilers)
            {
                if (p.owner == VcpOwner && VcpTakeover.StillActive(original, p, false, settled)) return VcpTakeover.FixOf(p);
            }
            foreach (var p in info.Finalizers)
            {
                if (p.owner == VcpOwner && VcpTakeover.StillActive(original, p, false, settled)) return VcpTakeover.FixOf(p);
            }
            return null;
        }

        /// <summary>
        /// Removes every patch, so the module leaves the game exactly as it was.
        /// </summary>
        internal void Uninstall()
        {
            // Removes only patches under this module's own Harmony id; other modules and plugins
            // keep theirs.
            Harmony.UnpatchSelf();
            Installed = false;
            // After clearing, Runs answers false for every feature until Install runs again.
            _applied.Clear();
            // A failing reset is logged and swallowed, so the patches stay removed and the caller
            // goes on.
            try { ResetState?.Invoke(); }
            catch (Exception e) { SteadyFramePlugin.Log.LogError($"[{Name}] reset failed: {e.GetBaseException().Message}"); }
        }
    }
}
