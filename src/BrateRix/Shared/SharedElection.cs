using System;
using System.Collections.Generic;

namespace BrateRix.Shared;

// Election shared by mods that may each install the same change to the game. The offers are
// kept in AppDomain data under a slot, so copies of this code compiled into different
// assemblies all see the same list. The winner is the highest priority whose runs-test passes,
// and only the winner's install runs.
internal static class SharedElection {
    internal const string Nobody = "nobody";

    // An offer is object[3 + n]: { priority, name, install, n runs-tests? }. The list lives in
    // AppDomain data so that every copy of this code finds the same one.
    internal static List<object[]> Offers(string slot) {
        // AppDomain data outlives any one assembly, so the list is found by slot name and never by
        // a static field of this class.
        var offers = AppDomain.CurrentDomain.GetData(slot) as List<object[]>;
        if (offers == null) AppDomain.CurrentDomain.SetData(slot, offers = new List<object[]>());
        return offers;
    }

    // Decide once everyone has bid: the highest priority wins, and a tie goes to the one
    // better() prefers. Runs only once per slot.
    internal static void Elect(string slot, int runsAt = -1, Func<object[], object[], bool> better = null) {
        var offers = Offers(slot);
        if (offers.Count == 0 || AppDomain.CurrentDomain.GetData(slot + ".elected") != null) return;
        Install(slot, Best(offers, runsAt, better));
    }

    // Called by a mod whose offer no longer runs: the election is held again among the
    // offers that remain. True when the caller's offer was found and has stopped running.
    internal static bool HandedOn(string slot, Type copy, int runsAt, Func<object[], object[], bool> better = null) {
        var offers = Offers(slot);
        // A copy is found by the type declaring its install delegate, so each assembly's copy of
        // this code matches only its own offer.
        var retired = offers.Find(o => o[2] is Delegate d && d.Method.DeclaringType == copy);
        // Nothing is handed on while the caller's offer still runs, or when it never offered.
        if (retired == null || Runs(retired, runsAt)) return false;
        Install(slot, Best(offers, runsAt, better));
        return true;
    }

    private static void Install(string slot, object[] best) {
        // When no offer runs the slot is marked with Nobody, so "not decided yet" can be
        // told apart from "decided against everyone".
        AppDomain.CurrentDomain.SetData(slot + ".elected", best?[1] ?? Nobody);
        // The slot is marked before the install runs, so an install that throws still counts as
        // decided and Elect will not retry it.
        if (best != null) ((Action)best[2])();
    }

    private static object[] Best(List<object[]> offers, int runsAt, Func<object[], object[], bool> better) {
        object[] best = null;
        foreach (var o in offers)
            if (Runs(o, runsAt) && (best == null || (int)o[0] > (int)best[0]
                || o[0].Equals(best[0]) && better != null && better(o, best))) best = o;
        return best;
    }

    private static bool Runs(object[] offer, int runsAt) {
        // A negative index or a short offer has no runs-test at that place and counts as running.
        if (runsAt < 0 || offer.Length <= runsAt) return true;
        // A test that throws counts as not running, so one failing mod cannot stop the election.
        try { return !(offer[runsAt] is Func<bool> test) || test(); } catch { return false; }
    }
}
