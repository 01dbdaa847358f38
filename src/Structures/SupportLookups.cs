/*
 * Caches, for each collider, the WearNTear found by searching its parents, and caches a HashSet
 * for each collider array. It then rewrites WearNTear.UpdateSupport so its parent searches call
 * OwnerOf and its Contains calls call IsOwn. Both lookups fall back to the game's own search when
 * the config is missing, the plugin is disabled or the structures module is off. When support
 * lookup verification is on, each call also computes the game's answer, reports agreement or
 * divergence, and returns the game's answer, so the caches shape the result only while
 * verification is off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using SteadyFrame.Core;
using UnityEngine;

namespace SteadyFrame.Structures;

/// Caches the structure piece that owns a collider, and turns collider arrays into sets,
/// for the lookups in WearNTear.UpdateSupport.
internal static class SupportLookups
{
    /// <summary>
    /// True only when the config exists, the plugin is enabled and the structures module is on.
    /// </summary>
    private static bool Active
        => SteadyFramePlugin.Cfg != null && SteadyFramePlugin.Cfg.Enabled.Value && SteadyFramePlugin.Cfg.StructuresModule.Value;

    public static WearNTear OwnerOf(Component collider)
    {
        // Inactive lookups, non-Collider components, destroyed colliders and colliders inactive in
        // the hierarchy bypass the cache, so inactive objects never enter it.
        if (!Active || collider is not Collider c || c == null || !c.gameObject.activeInHierarchy)
            return collider.GetComponentInParent<WearNTear>();
        if (!Owners.TryGetValue(c, out var owner))
        {
            // A null result is cached as well, so a collider with no WearNTear parent is searched
            // only once.
            owner = c.GetComponentInParent<WearNTear>();
            // The sweep runs before the new entry is added, so the count it compares against
            // excludes that entry.
            if (Owners.Count >= _sweepAt) Sweep();
            Owners.Add(c, owner);
        }
        Verification v = SteadyFramePlugin.Cfg.VerifySupportLookups;
        if (v.On)
        {
            WearNTear game = c.GetComponentInParent<WearNTear>();
            if (game == owner) v.Agreed();
            else v.Diverged($"owner of collider {c.name}: cached " +
                            $"{(owner ? owner.name : "none")}, game {(game ? game.name : "none")}");
            // The fresh search is returned, so a stale cached owner shows up as a divergence
            // instead of as a wrong result.
            return game;
        }
        return owner;
    }

    /// Owner per collider, keyed on reference. When the count reaches the threshold,
    /// destroyed colliders are dropped and the threshold becomes twice what remains,
    /// but at least 8192.
    private static readonly Dictionary<Collider, WearNTear> Owners =
        new Dictionary<Collider, WearNTear>(4096, ReferenceComparer<Collider>.Instance);
    /// <summary>
    /// Destroyed keys are gathered here first because the dictionary cannot be changed while its
    /// keys are enumerated.
    /// </summary>
    private static readonly List<Collider> Dead = new List<Collider>();
    private static int _sweepAt = 8192;

    private static void Sweep()
    {
        // Unity's overloaded equality makes a destroyed collider compare equal to null even though
        // the dictionary still holds its reference.
        foreach (Collider k in Owners.Keys)
            if (k == null)
                Dead.Add(k);
        foreach (Collider c in Dead)
            Owners.Remove(c);
        Dead.Clear();
        // Example: with 5000 live entries the next sweep comes at 10000, while with 3000 live
        // entries it stays at 8192.
        _sweepAt = System.Math.Max(8192, Owners.Count * 2);
    }

    internal static void ResetState()
    {
        // OwnColliders is not cleared here, because its entries go away together with their
        // arrays.
        Owners.Clear();
        _sweepAt = 8192;
    }

    /// Sets built from collider arrays, kept only as long as their array lives.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Collider[], HashSet<Collider>>
        OwnColliders = new System.Runtime.CompilerServices.ConditionalWeakTable<Collider[], HashSet<Collider>>();

    public static bool IsOwn(IEnumerable<Collider> colliders, Collider collider)
    {
        // Anything that is not a Collider array uses the plain Contains with no caching.
        if (!Active || colliders is not Collider[] cols)
            return colliders.Contains(collider);
        // The set is built on the first call with a given array instance and is reused on later
        // calls with that same instance.
        if (!OwnColliders.TryGetValue(cols, out var set))
        {
            set = new HashSet<Collider>(cols);
            OwnColliders.Add(cols, set);
        }
        Verification v = SteadyFramePlugin.Cfg.VerifySupportLookups;
        if (v.On)
        {
            bool game = colliders.Contains(collider);
            if (game == set.Contains(collider)) v.Agreed();
            else v.Diverged($"own collider {(collider ? collider.name : "null")}: set {set.Contains(collider)}, array {game}");
            return game;
        }
        return set.Contains(collider);
    }

    /// Replaces the three owner lookups and two Contains calls in WearNTear.UpdateSupport
    /// with the cached ones, and leaves the method as it is when the counts differ.
    [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
    private static class Patch_UpdateSupport
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = new List<CodeInstruction>(instructions);
            // This is the parameterless GetComponentInParent<T>() closed over WearNTear, which is
            // the form UpdateSupport calls.
            var parentSearch = AccessTools
                .Method(typeof(Component), nameof(Component.GetComponentInParent), Type.EmptyTypes)
                ?.MakeGenericMethod(typeof(WearNTear));
            // This picks the two-argument Contains(source, value) overload with no comparer,
            // closed over Collider.
            var contains = typeof(System.Linq.Enumerable).GetMethods()
                .FirstOrDefault(m => m.Name == nameof(System.Linq.Enumerable.Contains) && m.GetParameters().Length == 2)
                ?.MakeGenericMethod(typeof(Collider));
            var ownerOf = AccessTools.Method(typeof(SupportLookups), nameof(OwnerOf));
            var isOwn = AccessTools.Method(typeof(SupportLookups), nameof(IsOwn));

            int owners = 0, containsCount = 0;
            foreach (var ci in list)
            {
                if (ci.operand is not System.Reflection.MethodInfo mi) continue;
                if (parentSearch != null && mi == parentSearch) owners++;
                else if (contains != null && mi == contains) containsCount++;
            }
            // Any other count leaves the method body exactly as the game has it.
            if (owners != 3 || containsCount != 2)
            {
                SteadyFramePlugin.Log.LogError($"[structures] UpdateSupport has {owners} owner lookups and " +
                    $"{containsCount} Contains (expected 3 and 2); support lookups unchanged");
                return list;
            }
            foreach (var ci in list)
            {
                if (ci.operand is not System.Reflection.MethodInfo mi) continue;
                // The collider already on the stack becomes OwnerOf's argument, and the Contains
                // arguments match IsOwn, so the stack stays unchanged. The opcode must be Call
                // because both replacements are static.
                if (mi == parentSearch) { ci.opcode = OpCodes.Call; ci.operand = ownerOf; }
                else if (mi == contains) { ci.opcode = OpCodes.Call; ci.operand = isOwn; }
            }
            return list;
        }
    }
}
