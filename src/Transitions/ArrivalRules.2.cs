using System;
using System.Collections.Generic;

namespace SteadyFrame.Transitions
{
    internal static class ArrivalRules
    {
        internal const int Solid = 2;
        internal const int Terrain = 3;

        /// <summary>
        /// Type values of Solid and above are supports, which includes Terrain at 3.
        /// </summary>
        internal static bool IsSupport(int type) => type >= Solid;

        /// <summary>
        /// Drops anything that is not a support, then sorts by type ascending and by distance
        /// descending within each type.
        /// </summary>
        internal static void OrderPrefetch<T>(List<T> items, Func<T, int> type, Func<T, float> distance)
        {
            items.RemoveAll(item => !IsSupport(type(item)));
            items.Sort((a, b) =>
            {
                int byType = type(a).CompareTo(type(b));
                if (byType != 0) return byType;
                return distance(b).CompareTo(distance(a));
            });
        }

        /// <summary>
        /// True when every support in range is held. Terrain is checked at any distance, and an
        /// empty list counts as covered.
        /// </summary>
        internal static bool Covered<T>(List<T> listed, Func<T, int> type, Func<T, float> horizontalDistance, Func<T, bool> held, float radius)
        {
            foreach (var item in listed)
            {
                int kind = type(item);
                if (!IsSupport(kind)) continue;
                if (kind != Terrain && horizontalDistance(item) > radius) continue;
                if (!held(item)) return false;
            }
            return true;
        }

        /// <summary>
        /// Host or a confirmed point settles at once. A host that confirms gets ConfirmWait first.
        /// After that, growth must go quiet for Quiet seconds, or with no growth the first wait for
        /// the drop depth must pass.
        /// </summary>
        internal static bool Settled(bool host, bool serverConfirms, bool confirmed, float sinceStart, bool grew, float sinceGrowth, bool shallow, in Timing timing)
        {
            if (host || confirmed) return true;
            if (serverConfirms && sinceStart < timing.ConfirmWait) return false;
            if (grew) return sinceGrowth >= timing.Quiet;
            return sinceStart >= (shallow ? timing.FirstWaitShallow : timing.FirstWaitDeep);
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
    }
}
