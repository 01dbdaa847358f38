/*
 * Rules for preparing a destination, kept free of game types: callers pass accessors for an item's
 * type, distance and held state. Types 2 and above count as supports. OrderPrefetch filters and
 * orders supports for sending, Covered tells whether every nearby support is held, and Settled
 * decides when a waiting arrival may go ahead.
 */
using System;
using System.Collections.Generic;

namespace SteadyFrame.Transitions
{
    internal static class ArrivalRules
    {
        internal const int Solid = 2;

        internal const int Terrain = 3;

        internal static bool IsSupport(int type)
        {
            return type >= Solid;
        }

        /// <summary>
        /// With solids at 20 and 5 and terrain at 10, the list becomes solid 20, solid 5, terrain
        /// 10, so a consumer taking from the end sends terrain first and then the nearest solids.
        /// </summary>
        internal static void OrderPrefetch<T>(List<T> items, Func<T, int> type, Func<T, float> distance)
        {
            items.RemoveAll(item => !IsSupport(type(item)));
            // Supports only, grouped by type, farthest first within a type.
            items.Sort((a, b) =>
            {
                int at = type(a), bt = type(b);
                if (at != bt)
                {
                    return at.CompareTo(bt);
                }
                return distance(b).CompareTo(distance(a));
            });
        }

        internal static bool Covered<T>(List<T> listed, Func<T, int> type, Func<T, float> horizontalDistance,
            Func<T, bool> held, float radius)
        {
            foreach (var item in listed)
            {
                int t = type(item);
                if (!IsSupport(t))
                {
                    continue;
                }
                // Terrain counts at any distance, other supports only within radius; a NaN
                // distance also counts as near because it fails the greater-than test. An empty
                // list, or one with no supports, is covered.
                bool near = t == Terrain || !(horizontalDistance(item) > radius);
                if (near && !held(item))
                {
                    return false;
                }
            }
            return true;
        }

        internal readonly struct Timing
        {
            internal readonly float Quiet, FirstWaitShallow, FirstWaitDeep, ConfirmWait;

            internal Timing(float quiet, float firstWaitShallow, float firstWaitDeep, float confirmWait)
            {
                Quiet = quiet;
                FirstWaitShallow = firstWaitShallow;
                FirstWaitDeep = firstWaitDeep;
                ConfirmWait = confirmWait;
            }
        }

        internal static bool Settled(bool host, bool serverConfirms, bool confirmed, float sinceStart,
            bool grew, float sinceGrowth, bool shallow, in Timing timing)
        {
            if (host || confirmed)
            {
                return true;
            }
            // When the server can confirm, no fallback timer may end the wait before ConfirmWait
            // has passed.
            if (serverConfirms && sinceStart < timing.ConfirmWait)
            {
                return false;
            }
            // Once anything has grown, the wait ends after Quiet seconds with no growth; otherwise
            // it ends after the first wait, whose length depends on whether the arrival is
            // shallow.
            if (grew)
            {
                return sinceGrowth >= timing.Quiet;
            }
            return sinceStart >= (shallow ? timing.FirstWaitShallow : timing.FirstWaitDeep);
        }
    }
}
